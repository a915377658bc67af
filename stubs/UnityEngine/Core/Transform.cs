// Stand-in for UnityEngine.Transform, written from the plug-in's calls.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// The place of a GameObject in the hierarchy: parent, ordered children, local position and a
    /// stored rotation. The world position is the parent's position plus the local one.
    /// </summary>
    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;

        public Transform parent => m_parent;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null)
                    t = t.m_parent;
                return t;
            }
        }

        public int childCount => m_children.Count;

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.position + m_localPosition;
            set => m_localPosition = m_parent == null ? value : value - m_parent.position;
        }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// Moves this transform under the new parent (or to the scene root), as the last child.
        /// With worldPositionStays the world position is kept, else the local one.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent))
                return;
            for (Transform t = parent; t != null; t = t.m_parent)
            {
                if (ReferenceEquals(t, this))
                    return;
            }
            Vector3 world = position;
            Engine.Reparent(this, parent);
            if (worldPositionStays)
                position = world;
        }

        public int GetSiblingIndex()
        {
            if (m_parent != null)
                return m_parent.m_children.IndexOf(this);
            return m_gameObject.m_scene != null ? m_gameObject.m_scene.roots.IndexOf(m_gameObject) : 0;
        }

        public void SetSiblingIndex(int index)
        {
            if (m_parent != null)
            {
                List<Transform> siblings = m_parent.m_children;
                siblings.Remove(this);
                siblings.Insert(System.Math.Clamp(index, 0, siblings.Count), this);
            }
            else if (m_gameObject.m_scene != null)
            {
                List<GameObject> roots = m_gameObject.m_scene.roots;
                roots.Remove(m_gameObject);
                roots.Insert(System.Math.Clamp(index, 0, roots.Count), m_gameObject);
            }
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        /// <summary>Finds a descendant by a '/'-separated path of names, active or not.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                    continue;
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.m_gameObject.m_name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        /// <summary>Enumerates the children as they are when the enumeration starts.</summary>
        public IEnumerator GetEnumerator()
        {
            return new List<Transform>(m_children).GetEnumerator();
        }
    }
}
