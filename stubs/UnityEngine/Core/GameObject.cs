// Stand-in for UnityEngine.GameObject, written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// An object in a scene: a list of components (the first is its Transform), an active flag,
    /// and the scene it belongs to.
    /// </summary>
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal SceneManagement.SceneData m_scene;

        public GameObject(string name)
        {
            m_name = name;
            Transform t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            Engine.Register(this, SceneManagement.SceneManager.ActiveSceneData);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
                AddComponent(type);
        }

        /// <summary>A GameObject without a Transform or scene, filled in by Instantiate.</summary>
        internal GameObject(bool bare)
        {
        }

        public Transform transform => (Transform)m_components[0];

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                // A destroyed object simply reads as inactive here. Unity throws
                // MissingReferenceException when a destroyed GameObject is used.
                if (m_destroyed)
                    return false;
                for (Transform t = transform; t != null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf)
                        return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
                return;
            m_activeSelf = value;
            Engine.RefreshHierarchy(this);
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            return Engine.AddComponent(this, componentType);
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c))
                    return c;
            }
            return null;
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Engine.Collect(this, typeof(T), true, includeInactive, found);
            return found.Count > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Engine.Collect(this, typeof(T), true, includeInactive, found);
            return found.ToArray();
        }

        /// <summary>The first T on this object or an ancestor, skipping inactive objects.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!go.activeInHierarchy)
                    continue;
                Component c = go.GetComponent(typeof(T));
                if (c != null)
                    return (T)(object)c;
            }
            return default(T);
        }
    }
}
