// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour, written from the plug-in's calls.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A part of a GameObject; the lookups forward to its GameObject.</summary>
    public partial class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return m_gameObject.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_gameObject.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }
    }

    public partial class Behaviour : Component
    {
    }

    /// <summary>
    /// A script: the frame loop calls its Awake, OnEnable, Start, Update, LateUpdate, OnDisable and
    /// OnDestroy methods (public or private) by name, and it runs coroutines.
    /// </summary>
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_onEnableCalled;
        internal bool m_started;

        /// <summary>Runs the routine at once up to its first yield, then each frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine not started: the game object '" + name + "' is inactive.");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }
    }
}
