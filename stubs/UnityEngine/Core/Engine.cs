// Stand-in for the Unity engine's object lifetime, message calls and cloning, written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The engine's bookkeeping: live objects, message calls by name (Awake, OnEnable, Start,
    /// Update, LateUpdate, OnDisable, OnDestroy), activation, pending destroys, coroutines and
    /// Instantiate's deep copy.
    /// </summary>
    internal static class Engine
    {
        private static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly MethodInfo s_memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // ---- Registration and activation ----

        internal static void Register(GameObject go, SceneManagement.SceneData scene)
        {
            s_gameObjects.Add(go);
            go.m_scene = scene;
            scene.roots.Add(go);
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return ReplaceTransform(go, type);
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = go;
            go.m_components.Add(c);
            if (c is MonoBehaviour mb)
            {
                s_behaviours.Add(mb);
                RefreshBehaviour(mb);
            }
            return c;
        }

        /// <summary>Puts a Transform of the given type in place of the object's Transform, keeping its place and children.</summary>
        private static Transform ReplaceTransform(GameObject go, Type type)
        {
            Transform old = go.transform;
            if (type.IsInstanceOfType(old))
                return old;
            Transform t = (Transform)Activator.CreateInstance(type, true);
            t.m_gameObject = go;
            t.m_parent = old.m_parent;
            t.m_children = old.m_children;
            t.m_localPosition = old.m_localPosition;
            t.rotation = old.rotation;
            foreach (Transform child in t.m_children)
                child.m_parent = t;
            if (t.m_parent != null)
                t.m_parent.m_children[t.m_parent.m_children.IndexOf(old)] = t;
            go.m_components[0] = t;
            old.m_children = new List<Transform>();
            old.m_parent = null;
            old.m_destroyed = true;
            return t;
        }

        /// <summary>Calls Awake, OnEnable or OnDisable as the behaviour's active state now asks.</summary>
        internal static void RefreshBehaviour(MonoBehaviour mb)
        {
            if (mb.m_destroyed)
                return;
            if (!mb.m_awoken && mb.m_gameObject.activeInHierarchy)
            {
                mb.m_awoken = true;
                Send(mb, "Awake");
                if (mb.m_destroyed)
                    return;
            }
            bool active = mb.m_gameObject.activeInHierarchy;
            // Only Awake having run and activeInHierarchy decide OnEnable and OnDisable here; the
            // behaviour's own enabled flag plays no part. In Unity a disabled behaviour gets no
            // OnEnable even on an active object.
            bool want = mb.m_awoken && active;
            if (want && !mb.m_onEnableCalled)
            {
                mb.m_onEnableCalled = true;
                Send(mb, "OnEnable");
            }
            else if (!want && mb.m_onEnableCalled)
            {
                mb.m_onEnableCalled = false;
                Send(mb, "OnDisable");
            }
            if (!active)
                StopCoroutines(mb);
        }

        /// <summary>Refreshes every behaviour in the object's subtree after an active-state change.</summary>
        internal static void RefreshHierarchy(GameObject go)
        {
            foreach (GameObject g in Subtree(go))
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb)
                        RefreshBehaviour(mb);
                }
            }
        }

        private static List<GameObject> Subtree(GameObject go)
        {
            List<GameObject> list = new List<GameObject>();
            AddSubtree(go, list);
            return list;
        }

        private static void AddSubtree(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.transform.m_children.ToArray())
                AddSubtree(child.m_gameObject, list);
        }

        internal static void Reparent(Transform t, Transform parent)
        {
            GameObject go = t.m_gameObject;
            if (t.m_parent != null)
                t.m_parent.m_children.Remove(t);
            else
                go.m_scene?.roots.Remove(go);
            t.m_parent = parent;
            if (parent != null)
            {
                parent.m_children.Add(t);
                SetScene(go, parent.m_gameObject.m_scene);
            }
            else
            {
                go.m_scene?.roots.Add(go);
            }
            RefreshHierarchy(go);
        }

        internal static void MoveToScene(GameObject root, SceneManagement.SceneData scene)
        {
            if (root.m_scene == scene)
                return;
            root.m_scene?.roots.Remove(root);
            scene.roots.Add(root);
            SetScene(root, scene);
        }

        private static void SetScene(GameObject go, SceneManagement.SceneData scene)
        {
            foreach (GameObject g in Subtree(go))
                g.m_scene = scene;
        }

        // ---- Lookups ----

        /// <summary>Live objects of the type on active GameObjects of any scene, in creation order.</summary>
        internal static IEnumerable<Object> FindActive(Type type)
        {
            foreach (GameObject go in s_gameObjects.ToArray())
            {
                if (!go.activeInHierarchy)
                    continue;
                if (type.IsInstanceOfType(go))
                    yield return go;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (!c.m_destroyed && type.IsInstanceOfType(c))
                        yield return c;
                }
            }
        }

        internal static void Collect<T>(GameObject go, Type type, bool children, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            foreach (Component c in go.m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c))
                    found.Add((T)(object)c);
            }
            if (!children)
                return;
            foreach (Transform child in go.transform.m_children)
                Collect(child.m_gameObject, type, true, includeInactive, found);
        }

        // ---- Messages ----

        /// <summary>Calls the behaviour's parameterless method of that name, public or not; an exception is logged.</summary>
        internal static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (method != null)
                        break;
                }
                s_messages[(type, message)] = method;
            }
            if (method == null)
                return;
            try
            {
                // A Start method that returns IEnumerator is only invoked here, and the iterator
                // it returns is dropped, so its body never runs. Unity runs such a Start as a
                // coroutine.
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
            }
        }

        internal static void LogException(Exception e)
        {
            Debug.LogError(e.ToString());
        }

        // ---- Frame phases ----

        internal static void RunStart()
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (!mb.m_destroyed && !mb.m_started && mb.m_onEnableCalled)
                {
                    mb.m_started = true;
                    Send(mb, "Start");
                }
            }
        }

        internal static void RunMessage(string message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (!mb.m_destroyed && mb.m_started && mb.m_onEnableCalled)
                    Send(mb, message);
            }
        }

        // ---- Destroy ----

        internal static void QueueDestroy(Object obj)
        {
            if (!s_pendingDestroy.Contains(obj))
                s_pendingDestroy.Add(obj);
        }

        internal static void RunPendingDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object[] batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object obj in batch)
                    DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed)
                return;
            if (obj is GameObject go)
            {
                List<GameObject> tree = Subtree(go);
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.m_components.ToArray())
                    {
                        if (c is MonoBehaviour mb && mb.m_onEnableCalled)
                        {
                            mb.m_onEnableCalled = false;
                            Send(mb, "OnDisable");
                        }
                    }
                }
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.m_components.ToArray())
                    {
                        if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed)
                            Send(mb, "OnDestroy");
                    }
                }
                Transform t = go.transform;
                if (t.m_parent != null)
                    t.m_parent.m_children.Remove(t);
                else
                    go.m_scene?.roots.Remove(go);
                foreach (GameObject g in tree)
                {
                    g.m_destroyed = true;
                    s_gameObjects.Remove(g);
                    foreach (Component c in g.m_components)
                    {
                        c.m_destroyed = true;
                        if (c is MonoBehaviour mb)
                        {
                            StopCoroutines(mb);
                            s_behaviours.Remove(mb);
                        }
                    }
                }
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour mb)
                {
                    if (mb.m_onEnableCalled)
                    {
                        mb.m_onEnableCalled = false;
                        Send(mb, "OnDisable");
                    }
                    if (mb.m_awoken)
                        Send(mb, "OnDestroy");
                    StopCoroutines(mb);
                    s_behaviours.Remove(mb);
                }
                // A Transform is removed here like any other component, which leaves the object
                // without its first component. Unity refuses to destroy a Transform and logs an
                // error instead.
                component.m_gameObject.m_components.Remove(component);
                component.m_destroyed = true;
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        // ---- Coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine();
            c.m_owner = owner;
            c.m_stack.Push(routine);
            s_coroutines.Add(c);
            Resume(c);
            return c;
        }

        private static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (Coroutine c in s_coroutines)
            {
                if (ReferenceEquals(c.m_owner, mb))
                    c.m_done = true;
            }
        }

        /// <summary>Runs the coroutine until its next wait; a yielded IEnumerator runs nested in it.</summary>
        private static void Resume(Coroutine c)
        {
            while (c.m_stack.Count > 0)
            {
                IEnumerator top = c.m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e);
                    c.m_done = true;
                    return;
                }
                if (c.m_done)
                    return;
                if (!moved)
                {
                    c.m_stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    c.m_stack.Push(nested);
                    continue;
                }
                c.m_wait = yielded;
                c.m_waitFrame = Time.frameCount;
                if (yielded is WaitForSeconds seconds)
                    c.m_resumeAt = Time.s_time + seconds.m_seconds;
                else if (yielded is WaitForSecondsRealtime realtime)
                    c.m_resumeAt = Time.s_time + realtime.m_seconds;
                return;
            }
            c.m_done = true;
        }

        private static bool Ready(Coroutine c)
        {
            if (Time.frameCount <= c.m_waitFrame)
                return false;
            switch (c.m_wait)
            {
                case WaitForSeconds _:
                case WaitForSecondsRealtime _:
                    // WaitForSecondsRealtime is measured against the same Time.s_time clock as
                    // WaitForSeconds. Unity counts it in unscaled real time, so time scale does
                    // not affect it there.
                    return Time.s_time + 1e-6 >= c.m_resumeAt;
                case WaitUntil until:
                    return until.m_predicate();
                case Coroutine other:
                    return other.m_done;
                default:
                    return true;
            }
        }

        /// <summary>Resumes every coroutine whose wait is over; stops those of inactive or destroyed owners.</summary>
        internal static void TickCoroutines()
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_done)
                    continue;
                if (c.m_owner.m_destroyed || !c.m_owner.m_gameObject.activeInHierarchy)
                {
                    c.m_done = true;
                    continue;
                }
                bool ready;
                try
                {
                    ready = Ready(c);
                }
                catch (Exception e)
                {
                    LogException(e);
                    c.m_done = true;
                    continue;
                }
                if (ready)
                    Resume(c);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        // ---- Instantiate ----

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject source = original as GameObject ?? ((Component)original).m_gameObject;
            GameObject root = CloneTree(source, null, map);
            foreach (object clone in map.Values.ToArray())
            {
                if (clone is Component)
                    CopyFields(clone, map);
            }
            root.m_name = source.m_name + "(Clone)";
            List<GameObject> tree = Subtree(root);
            foreach (GameObject g in tree)
            {
                s_gameObjects.Add(g);
                foreach (Component c in g.m_components)
                {
                    if (c is MonoBehaviour mb)
                        s_behaviours.Add(mb);
                }
            }

            Transform t = root.transform;
            Vector3 world = source.transform.position;
            if (parent == null)
            {
                SceneManagement.SceneData scene = SceneManagement.SceneManager.ActiveSceneData;
                SetScene(root, scene);
                scene.roots.Add(root);
                t.m_localPosition = world;
            }
            else
            {
                SetScene(root, parent.m_gameObject.m_scene);
                t.m_parent = parent;
                parent.m_children.Add(t);
                if (worldPositionStays)
                    t.position = world;
            }
            RefreshHierarchy(root);
            return (Object)map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parentClone, Dictionary<object, object> map)
        {
            GameObject go = new GameObject(true);
            go.m_name = source.m_name;
            go.m_activeSelf = source.m_activeSelf;
            map[source] = go;
            foreach (Component c in source.m_components)
            {
                if (c.m_destroyed)
                    continue;
                // MemberwiseClone carries every instance field of the component into the copy,
                // including private and non-serialized ones, and CopyFields then deep-copies their
                // lists, arrays and dictionaries. Unity's Instantiate copies only serialized
                // fields. A non-serialized field in Unity, or a Dictionary, which Unity does not
                // serialize, starts at its declared initial value in the clone rather than holding
                // the original's contents.
                Component copy = (Component)s_memberwiseClone.Invoke(c, null);
                copy.m_instanceId = Object.NewInstanceId();
                copy.m_gameObject = go;
                if (copy is Transform ct)
                {
                    ct.m_parent = parentClone;
                    ct.m_children = new List<Transform>();
                }
                if (copy is MonoBehaviour mb)
                {
                    mb.m_awoken = false;
                    mb.m_onEnableCalled = false;
                    mb.m_started = false;
                }
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = CloneTree(child.m_gameObject, go.transform, map);
                go.transform.m_children.Add(childCopy.transform);
            }
            return go;
        }

        private static bool IsEngineCore(Type t)
        {
            return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                || t == typeof(Transform) || t == typeof(GameObject);
        }

        /// <summary>
        /// Gives the copy its own copies of the fields' arrays, List&lt;T&gt;s, Dictionary&lt;K, V&gt;s and [Serializable] objects of
        /// non-System assemblies (other objects and delegates stay shared), and points references that are
        /// originals inside the copied hierarchy at their copies.
        /// </summary>
        private static void CopyFields(object target, Dictionary<object, object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (IsEngineCore(t))
                    continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(target);
                    object copy = CopyValue(value, map);
                    if (!ReferenceEquals(value, copy))
                        f.SetValue(target, copy);
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null)
                return null;
            if (map.TryGetValue(value, out object mapped))
                return mapped;
            Type type = value.GetType();
            if (value is Object || type.IsValueType || value is string || value is MemberInfo || value is Delegate)
                return value;
            if (value is Array array && array.Rank == 1)
            {
                Array copy = (Array)array.Clone();
                map[value] = copy;
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in (IList)value)
                    copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                IDictionary copy = (IDictionary)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (DictionaryEntry entry in (IDictionary)value)
                    copy[CopyValue(entry.Key, map)] = CopyValue(entry.Value, map);
                return copy;
            }
            if (type.IsSerializable && !type.Assembly.GetName().Name.StartsWith("System"))
            {
                object copy = s_memberwiseClone.Invoke(value, null);
                map[value] = copy;
                CopyFields(copy, map);
                return copy;
            }
            return value;
        }
    }
}
