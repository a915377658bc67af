// Stand-in for Unity.Entities' ComponentGroup, ComponentDataFromEntity and EntityCommandBuffer, written from the
// plug-in's calls.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    public partial class ComponentGroup
    {
        private readonly EntityManager m_entityManager;
        private readonly Type[] m_types;
        private object m_filter;

        internal ComponentGroup(EntityManager entityManager, Type[] types)
        {
            m_entityManager = entityManager;
            m_types = types;
        }

        /// <summary>From now on only entities whose shared component of this type equals the value are in the group.</summary>
        public void SetFilter<T>(T sharedComponent1) where T : struct, ISharedComponentData
        {
            m_filter = sharedComponent1;
        }

        public void ResetFilter()
        {
            m_filter = null;
        }

        public NativeArray<Entity> GetEntityArray()
        {
            return new NativeArray<Entity>(m_entityManager.Query(m_types, m_filter).ToArray(), Allocator.Temp);
        }

        public NativeArray<T> GetComponentDataArray<T>() where T : struct, IComponentData
        {
            return Read<T>();
        }

        public NativeArray<T> GetSharedComponentDataArray<T>() where T : struct, ISharedComponentData
        {
            return Read<T>();
        }

        /// <summary>The component of each entity in the group, index-aligned with GetEntityArray.</summary>
        private NativeArray<T> Read<T>()
        {
            if (Array.IndexOf(m_types, typeof(T)) < 0)
                throw new InvalidOperationException($"{typeof(T).Name} is not a component of this group");
            List<Entity> entities = m_entityManager.Query(m_types, m_filter);
            var values = new T[entities.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = (T)m_entityManager.Component(entities[i], typeof(T));
            return new NativeArray<T>(values, Allocator.Temp);
        }
    }

    public partial struct ComponentDataFromEntity<T> where T : struct, IComponentData
    {
        private readonly EntityManager m_entityManager;

        internal ComponentDataFromEntity(EntityManager entityManager)
        {
            m_entityManager = entityManager;
        }

        public bool Exists(Entity entity)
        {
            return m_entityManager.HasComponent<T>(entity);
        }

        public T this[Entity entity] => m_entityManager.GetComponentData<T>(entity);
    }

    /// <summary>Records component writes; Playback applies them later in recording order.</summary>
    public partial struct EntityCommandBuffer
    {
        private readonly List<Action<EntityManager>> m_commands;

        public EntityCommandBuffer(Allocator label)
        {
            m_commands = new List<Action<EntityManager>>();
        }

        public void SetComponent<T>(Entity e, T component) where T : struct, IComponentData
        {
            m_commands.Add(manager => manager.SetComponentData(e, component));
        }

        public void Playback(EntityManager mgr)
        {
            foreach (Action<EntityManager> command in m_commands)
                command(mgr);
            m_commands.Clear();
        }

        public Concurrent ToConcurrent()
        {
            // The returned Concurrent is empty and not tied to this buffer. In Unity.Entities,
            // commands recorded through it are played back together with this buffer.
            return new Concurrent();
        }

        /// <summary>The buffer's form for parallel jobs.</summary>
        public partial struct Concurrent
        {
        }
    }
}
