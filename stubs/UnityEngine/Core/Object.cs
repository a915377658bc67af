// Stand-in for UnityEngine.Object, written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object: a name, an instance id, destroyed-means-null comparison,
    /// Instantiate, Destroy (end of frame), DestroyImmediate, DontDestroyOnLoad and FindObject(s)OfType.
    /// </summary>
    public partial class Object
    {
        private static int s_nextInstanceId;

        internal int m_instanceId = NewInstanceId();
        internal bool m_destroyed;
        internal string m_name = "";

        internal static int NewInstanceId()
        {
            return ++s_nextInstanceId;
        }

        public string name
        {
            get
            {
                Component component = this as Component;
                return component != null && component.m_gameObject != null ? component.m_gameObject.m_name : m_name;
            }
            set
            {
                Component component = this as Component;
                if (component != null && component.m_gameObject != null)
                    component.m_gameObject.m_name = value;
                else
                    m_name = value;
            }
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        /// <summary>Null equals a destroyed object; otherwise only the same object is equal.</summary>
        public override bool Equals(object other)
        {
            if (other == null)
                return m_destroyed;
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        /// <summary>Throws as the engine does when a destroyed object is used.</summary>
        internal void ThrowIfDestroyed()
        {
            if (m_destroyed)
                throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
                return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Engine.Clone(original, null, false);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Engine.Clone(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Engine.Clone(original, parent, worldPositionStays);
        }

        // ---- Destroy ----

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
                return;
            Engine.QueueDestroy(obj);
        }

        /// <summary>Destroys the object at once.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
                return;
            Engine.DestroyNow(obj);
        }

        /// <summary>Moves the root object into the scene that outlives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go))
                return;
            Transform root = go.transform.root;
            Engine.MoveToScene(root.gameObject, SceneManagement.SceneManager.DontDestroyOnLoadScene);
        }

        // ---- Find ----

        /// <summary>The first live object of type T on an active GameObject, in creation order.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Engine.FindActive(typeof(T)))
                return (T)o;
            return null;
        }

        /// <summary>Every live object of type T on an active GameObject, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Engine.FindActive(typeof(T)))
                found.Add((T)o);
            return found.ToArray();
        }
    }

    /// <summary>Thrown when a destroyed object is used.</summary>
    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }
}
