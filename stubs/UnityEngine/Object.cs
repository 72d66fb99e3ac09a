// Stand-in for UnityEngine.Object, ScriptableObject, Resources and HideFlags: Unity's null rule
// (a destroyed object equals null and is false), names, Instantiate and end-of-frame Destroy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int s_nextId;

        [NonSerialized] private readonly int m_instanceId;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal bool m_destroyPending;
        [NonSerialized] private string m_name = string.Empty;
        [NonSerialized] private HideFlags m_hideFlags;

        public Object()
        {
            m_instanceId = ++s_nextId;
            Engine.Register(this);
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? string.Empty;
        }

        public HideFlags hideFlags
        {
            get => m_hideFlags;
            set => m_hideFlags = value;
        }

        public int GetInstanceID() => m_instanceId;

        private static bool IsNull(Object o) => o is null || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);

        public override int GetHashCode() => m_instanceId;

        /// <summary>Marks the object for destruction at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.m_destroyPending) return;
            obj.m_destroyPending = true;
            Engine.QueueDestroy(obj);
        }

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Clone(original, null, false, position, rotation);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is only constructed here, unlike Unity, which calls Awake and OnEnable on a
        /// new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live.OfType<T>().Where(o => o).ToArray();
    }
}
