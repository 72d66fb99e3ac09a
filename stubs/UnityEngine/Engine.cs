// Stand-in for the Unity player loop, and its Time class. The host calls Engine.Frame once a frame:
// it advances Time, calls Start and Update on enabled MonoBehaviours of active objects, raises
// Camera.onPreRender for enabled cameras, and carries out the destroys asked for during the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float delta)
        {
            // The stub has no Time.timeScale, so deltaTime always equals unscaledDeltaTime. In
            // Unity, deltaTime and time are scaled by timeScale.
            deltaTime = unscaledDeltaTime = delta;
            time += delta;
            unscaledTime += delta;
        }
    }

    public static class Engine
    {
        private static readonly HashSet<Object> s_live = new();
        private static readonly List<MonoBehaviour> s_behaviours = new();
        private static readonly Queue<Object> s_destroyQueue = new();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

        internal static IEnumerable<Object> Live => s_live.ToArray();

        internal static void Register(Object obj)
        {
            s_live.Add(obj);
            if (obj is MonoBehaviour behaviour) s_behaviours.Add(behaviour);
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
            {
                if (!behaviour || !behaviour.m_awoken || !behaviour.enabled || !behaviour.gameObject || !behaviour.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!behaviour.m_started)
                {
                    behaviour.m_started = true;
                    Send(behaviour, "Start");
                }
                if (behaviour) Send(behaviour, "Update");
            }

            foreach (Camera camera in s_live.OfType<Camera>().ToArray())
            {
                if (camera && camera.enabled && camera.gameObject.activeInHierarchy) Run(() => Camera.onPreRender?.Invoke(camera));
            }

            FlushDestroys();
        }

        internal static void Awake(MonoBehaviour behaviour)
        {
            if (behaviour.m_awoken) return;
            behaviour.m_awoken = true;
            Send(behaviour, "Awake");
        }

        /// <summary>Wakes every behaviour of an object that has become active, parents first.</summary>
        internal static void AwakeTree(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in root.GetComponents<MonoBehaviour>()) Awake(behaviour);
            foreach (Transform child in root.transform) AwakeTree(child.gameObject);
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = Message(behaviour.GetType(), message);
            if (method != null) Run(() => method.Invoke(behaviour, null));
        }

        private static MethodInfo Message(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            }
            return s_messages[(type, message)] = found;
        }

        /// <summary>As in Unity, an exception in one script is logged and the frame goes on.</summary>
        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Exception shown = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
                Console.WriteLine($"[exception] {shown}");
            }
        }

        internal static void QueueDestroy(Object obj) => s_destroyQueue.Enqueue(obj);

        private static void FlushDestroys()
        {
            while (s_destroyQueue.Count > 0) DestroyNow(s_destroyQueue.Dequeue());
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject gameObject:
                    foreach (Transform child in gameObject.transform) DestroyNow(child.gameObject);
                    foreach (Component component in gameObject.m_components.ToArray()) DestroyNow(component);
                    gameObject.transform.m_parent?.m_children.Remove(gameObject.transform);
                    gameObject.transform.m_parent = null;
                    break;
                case Component component:
                    if (component is MonoBehaviour { m_awoken: true } behaviour) Send(behaviour, "OnDestroy");
                    if (component is not Transform) component.m_gameObject?.m_components.Remove(component);
                    if (component is MonoBehaviour destroyed) s_behaviours.Remove(destroyed);
                    break;
            }
            obj.m_destroyed = true;
            s_live.Remove(obj);
        }

        /// <summary>
        /// Instantiate: a deep copy of a GameObject (or of a component's GameObject), its children and
        /// components. References inside the copied tree point into the copy; Awake runs on the copies.
        /// </summary>
        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original switch
            {
                GameObject gameObject => gameObject,
                Component component => component.gameObject,
                _ => throw new ArgumentException($"Cannot instantiate {original}")
            };

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
            {
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map);
            }

            copy.name = source.name + "(Clone)";
            if (parent) copy.transform.SetParent(parent, worldPositionStays);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            AwakeTree(copy);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(true) { name = source.name, hideFlags = source.hideFlags, m_activeSelf = source.m_activeSelf };
            map[source] = copy;
            foreach (Component component in source.m_components.Where(c => !c.m_destroyed))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                map[component] = clone;
            }

            foreach (Transform child in source.transform)
            {
                if (child.m_destroyed) continue;
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.m_parent = copy.transform;
                copy.transform.m_children.Add(childCopy.transform);
            }
            return copy;
        }

        /// <summary>Copies what Unity would serialize: every field not marked NonSerialized.</summary>
        private static void CopyFields(object source, object target, Type type, Dictionary<Object, Object> map)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // The stub copies every field not marked NonSerialized, private ones included.
                    // Unity's Instantiate copies only public fields and fields marked
                    // SerializeField. So a plain private field in Unity keeps the copy's own
                    // initializer value, but here it gets the source's value.
                    if (field.IsNotSerialized || field.IsInitOnly) continue;
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                case string:
                    return value;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
            }

            Type type = value.GetType();
            // Objects of types not marked Serializable, and delegates, are shared by reference
            // between the original and the copy here. Unity does not serialize such fields, so its
            // copy keeps the value its own initializer gave.
            if (type.IsValueType || !type.IsSerializable || typeof(Delegate).IsAssignableFrom(type)) return value;
            object copy = Activator.CreateInstance(type, true) ?? RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, type, map);
            return copy;
        }
    }
}
