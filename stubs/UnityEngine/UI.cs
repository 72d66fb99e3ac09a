// Stand-in for UnityEngine.Events and UnityEngine.UI: events with runtime listeners, graphics, images
// and buttons. Nothing is drawn; a click is the button's onClick being invoked.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private readonly List<UnityAction> m_listeners = new();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in m_listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        private Color m_color = Color.white;
        private Material m_material;
        private bool m_raycastTarget = true;

        public Color color
        {
            get => m_color;
            set => m_color = value;
        }

        public Material material
        {
            get => m_material;
            set => m_material = value;
        }

        public bool raycastTarget
        {
            get => m_raycastTarget;
            set => m_raycastTarget = value;
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        private Sprite m_sprite;
        private Type m_type;
        private bool m_preserveAspect;

        public Sprite sprite
        {
            get => m_sprite;
            set => m_sprite = value;
        }

        public Type type
        {
            get => m_type;
            set => m_type = value;
        }

        public bool preserveAspect
        {
            get => m_preserveAspect;
            set => m_preserveAspect = value;
        }
    }

    public class Selectable : MonoBehaviour
    {
        private Graphic m_targetGraphic;
        private bool m_interactable = true;

        public Graphic targetGraphic
        {
            get => m_targetGraphic;
            set => m_targetGraphic = value;
        }

        public bool interactable
        {
            get => m_interactable;
            set => m_interactable = value;
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        private ButtonClickedEvent m_onClick = new();

        public ButtonClickedEvent onClick
        {
            get => m_onClick;
            set => m_onClick = value;
        }
    }
}
