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

        /// <summary>
        /// Only listeners added through AddListener run. The serialized persistent listeners that
        /// Unity's UnityEvent also invokes are not kept.
        /// </summary>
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
        public Color color { get; set; } = Color.white;

        public Material material { get; set; }

        public bool raycastTarget { get; set; } = true;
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

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public bool preserveAspect { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }

        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new();
    }
}
