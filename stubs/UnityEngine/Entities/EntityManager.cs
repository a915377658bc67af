// Stand-in for Unity.Entities' EntityManager, written from the plug-in's calls: entities with their component data.
using System;
using System.Collections.Generic;

namespace Unity.Entities
{
    public partial class EntityManager
    {
        private int m_nextIndex = 1;
        // Components of each live entity by type; shared components are stored the same way.
        private readonly SortedDictionary<int, Dictionary<Type, object>> m_entities = new SortedDictionary<int, Dictionary<Type, object>>();

        public Entity CreateEntity()
        {
            // Indexes only grow and the version is always 1. Unity.Entities reuses a destroyed
            // entity's index and raises its version, which is how it tells an old Entity apart
            // from a new one.
            var entity = new Entity { Index = m_nextIndex++, Version = 1 };
            m_entities[entity.Index] = new Dictionary<Type, object>();
            return entity;
        }

        public void DestroyEntity(Entity entity)
        {
            if (Exists(entity))
                m_entities.Remove(entity.Index);
        }

        public bool Exists(Entity entity)
        {
            // Indexes are never reused, so the index alone names one entity.
            return m_entities.ContainsKey(entity.Index);
        }

        public bool HasComponent<T>(Entity entity)
        {
            return Exists(entity) && m_entities[entity.Index].ContainsKey(typeof(T));
        }

        public void AddComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            Components(entity).Add(typeof(T), componentData);
        }

        public T GetComponentData<T>(Entity entity) where T : struct, IComponentData
        {
            return (T)Component(entity, typeof(T));
        }

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            Component(entity, typeof(T));
            Components(entity)[typeof(T)] = componentData;
        }

        public void AddSharedComponentData<T>(Entity entity, T componentData) where T : struct, ISharedComponentData
        {
            Components(entity).Add(typeof(T), componentData);
        }

        public void SetSharedComponentData<T>(Entity entity, T componentData) where T : struct, ISharedComponentData
        {
            Component(entity, typeof(T));
            Components(entity)[typeof(T)] = componentData;
        }

        public void RemoveComponent<T>(Entity entity)
        {
            Components(entity).Remove(typeof(T));
        }

        /// <summary>The live entities that carry every given type, in creation order.</summary>
        internal List<Entity> Query(Type[] types, object sharedFilter)
        {
            var result = new List<Entity>();
            // Entities come out sorted by index. Unity.Entities orders them by archetype chunk, so
            // creation order is not promised there.
            foreach (var pair in m_entities)
            {
                bool match = Array.TrueForAll(types, pair.Value.ContainsKey);
                if (match && sharedFilter != null)
                    match = pair.Value.TryGetValue(sharedFilter.GetType(), out object value) && value.Equals(sharedFilter);
                if (match)
                    result.Add(new Entity { Index = pair.Key, Version = 1 });
            }
            return result;
        }

        internal object Component(Entity entity, Type type)
        {
            if (!Components(entity).TryGetValue(type, out object value))
                throw new ArgumentException($"{entity} has no component {type.Name}");
            return value;
        }

        private Dictionary<Type, object> Components(Entity entity)
        {
            if (!Exists(entity))
                throw new ArgumentException($"{entity} does not exist");
            return m_entities[entity.Index];
        }
    }
}
