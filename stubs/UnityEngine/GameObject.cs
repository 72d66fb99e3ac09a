// Stand-in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour: components, children,
// active flags, and Awake when a component is added to (or its object becomes) active.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new();
        [NonSerialized] internal bool m_activeSelf = true;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        /// <summary>Used by Instantiate, which brings its own transform.</summary>
        internal GameObject(bool _)
        {
        }

        public Transform transform => (Transform)m_components[0];

        public GameObject gameObject => this;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy => m_activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            // Turning an object off calls nothing in this stub, unlike Unity, which sends
            // OnDisable to the object's enabled behaviours; turning it on also sends no OnEnable
            // here.
            if (value && activeInHierarchy) Engine.AwakeTree(this);
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) Engine.Awake(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found && !component.m_destroyed) return found;
            }
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component is not null;
        }

        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(includeInactive, results);
        }

        private void Collect<T>(bool includeInactive, List<T> results)
        {
            if (m_destroyed || (!includeInactive && !activeInHierarchy)) return;
            results.AddRange(m_components.Where(c => !c.m_destroyed).OfType<T>());
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Collect(includeInactive, results);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject) m_gameObject.name = value;
                else base.name = value;
            }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In this stub, enabled is a plain flag, and switching it calls nothing. Unity calls
        /// OnEnable and OnDisable on a MonoBehaviour when it changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>Unity calls Awake, Start, Update and OnDestroy by name; Engine does the same.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_started;
    }
}
