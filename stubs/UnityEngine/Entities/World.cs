// Stand-in for Unity.Entities' World and system base classes, written from the plug-in's calls: each frame
// (UnityEngine.Frames.SystemsUpdate) every world updates its systems, then its barriers play back their buffers.
using System;
using System.Collections.Generic;
using Unity.Jobs;
using UnityEngine;

namespace Unity.Entities
{
    public partial class World
    {
        private static readonly List<World> s_worlds = new List<World>();
        private readonly List<ScriptBehaviourManager> m_managers = new List<ScriptBehaviourManager>();

        public static World Active { get; set; }

        public EntityManager EntityManager { get; } = new EntityManager();

        static World()
        {
            Frames.SystemsUpdate += UpdateAll;
        }

        public World(string name)
        {
            // The name is not kept. Unity.Entities stores it as the world's Name.
            s_worlds.Add(this);
        }

        public T GetOrCreateManager<T>() where T : ScriptBehaviourManager, new()
        {
            T manager = GetExistingManager<T>();
            if (manager != null)
                return manager;
            manager = new T();
            manager.m_World = this;
            m_managers.Add(manager);
            manager.CreateManager();
            return manager;
        }

        public T GetExistingManager<T>() where T : ScriptBehaviourManager
        {
            foreach (ScriptBehaviourManager manager in m_managers)
            {
                if (manager is T found)
                    return found;
            }
            return null;
        }

        /// <summary>One frame: the systems in creation order, then the barriers (their command buffers).</summary>
        private void Update()
        {
            foreach (ScriptBehaviourManager manager in m_managers.ToArray())
            {
                if (!(manager is BarrierSystem))
                    manager.InternalUpdate();
            }
            foreach (ScriptBehaviourManager manager in m_managers.ToArray())
            {
                if (manager is BarrierSystem)
                    manager.InternalUpdate();
            }
        }

        private static void UpdateAll()
        {
            foreach (World world in s_worlds.ToArray())
                world.Update();
        }
    }

    public abstract partial class ScriptBehaviourManager
    {
        internal World m_World;

        internal void CreateManager()
        {
            OnCreateManager();
        }

        protected virtual void OnCreateManager()
        {
        }

        internal abstract void InternalUpdate();
    }

    public abstract partial class ComponentSystemBase : ScriptBehaviourManager
    {
        private readonly List<ComponentGroup> m_groups = new List<ComponentGroup>();

        protected World World => m_World;

        protected EntityManager EntityManager => m_World.EntityManager;

        public ComponentGroup[] ComponentGroups => m_groups.ToArray();

        /// <summary>The group of entities that carry every given component type; its index in ComponentGroups is its order here.</summary>
        protected ComponentGroup GetComponentGroup(params Type[] componentTypes)
        {
            var group = new ComponentGroup(m_World.EntityManager, componentTypes);
            m_groups.Add(group);
            return group;
        }

        public ComponentDataFromEntity<T> GetComponentDataFromEntity<T>(bool isReadOnly = false) where T : struct, IComponentData
        {
            // isReadOnly is ignored. In Unity.Entities it marks the access as read-only for job
            // dependency checks.
            return new ComponentDataFromEntity<T>(m_World.EntityManager);
        }
    }

    public abstract partial class ComponentSystem : ComponentSystemBase
    {
        internal override void InternalUpdate()
        {
            OnUpdate();
        }

        protected virtual void OnUpdate()
        {
        }
    }

    public abstract partial class JobComponentSystem : ComponentSystemBase
    {
        internal override void InternalUpdate()
        {
            // The returned handle is completed at once. Unity.Entities instead keeps it as a
            // dependency for later systems and barriers.
            OnUpdate(new JobHandle()).Complete();
        }

        protected virtual JobHandle OnUpdate(JobHandle inputDeps)
        {
            return inputDeps;
        }
    }

    /// <summary>Hands out command buffers and plays them back, in the order they were created, when it updates.</summary>
    public partial class BarrierSystem : ComponentSystem
    {
        private readonly List<EntityCommandBuffer> m_pending = new List<EntityCommandBuffer>();

        public EntityCommandBuffer CreateCommandBuffer()
        {
            var buffer = new EntityCommandBuffer(Unity.Collections.Allocator.TempJob);
            m_pending.Add(buffer);
            return buffer;
        }

        protected override void OnUpdate()
        {
            EntityCommandBuffer[] buffers = m_pending.ToArray();
            m_pending.Clear();
            foreach (EntityCommandBuffer buffer in buffers)
                buffer.Playback(EntityManager);
        }
    }

    public partial class EndFrameBarrier : BarrierSystem
    {
    }
}
