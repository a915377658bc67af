// Stand-in for the game's link between unit objects and their ECS entities, written from the plug-in's calls: every
// live Unit gets an entity with the targeting components and its blueprint's cost, its team, position and health
// follow the unit each frame, a frame's targeting starts each count of attackers afresh, and the entity goes when
// the unit dies or is destroyed.
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;

namespace Landfall.TABS.AI.Systems
{
    public partial class UnitEntitySystem : ComponentSystem
    {
        private readonly Dictionary<Unit, Entity> m_entities = new Dictionary<Unit, Entity>();

        /// <summary>The unit's entity, made now if the unit has none yet (it looks for enemies, as most units do).</summary>
        public Entity GetEntity(Unit unit)
        {
            if (m_entities.TryGetValue(unit, out Entity entity))
                return entity;
            EntityManager manager = EntityManager;
            entity = manager.CreateEntity();
            manager.AddSharedComponentData(entity, new Landfall.TABS.AI.Components.Team { Value = (int)unit.Team });
            manager.AddComponentData(entity, new FindEnemyTargeting());
            manager.AddComponentData(entity, new Range { AttackRange = 1f });
            manager.AddComponentData(entity, new PredictedPosition { Value = Position(unit) });
            manager.AddComponentData(entity, new HipPosition { Value = Position(unit) });
            manager.AddComponentData(entity, new TargetPriority { Value = 1f });
            manager.AddComponentData(entity, new TargetThickness());
            manager.AddComponentData(entity, new AttackThickness());
            manager.AddComponentData(entity, new BeingTargetedBy());
            manager.AddComponentData(entity, new HasTargetTag { Target = Entity.Null });
            manager.AddComponentData(entity, new IsTarget { Targetee = Entity.Null });
            manager.AddComponentData(entity, new UnitCost { Value = unit.unitBlueprint.Cost });
            manager.AddComponentData(entity, new UnitType());
            // The health the unit has when its entity is made is its most.
            manager.AddComponentData(entity, new Health { MaxHealth = unit.data.health, CurrentHealth = unit.data.health });
            m_entities[unit] = entity;
            return entity;
        }

        protected override void OnUpdate()
        {
            EntityManager manager = EntityManager;
            foreach (var pair in new List<KeyValuePair<Unit, Entity>>(m_entities))
            {
                if (pair.Key == null || pair.Key.dead)
                {
                    manager.DestroyEntity(pair.Value);
                    m_entities.Remove(pair.Key);
                }
            }
            foreach (Unit unit in Object.FindObjectsOfType<Unit>())
            {
                if (unit.dead)
                    continue;
                Entity entity = GetEntity(unit);
                manager.SetSharedComponentData(entity, new Landfall.TABS.AI.Components.Team { Value = (int)unit.Team });
                manager.SetComponentData(entity, new PredictedPosition { Value = Position(unit) });
                manager.SetComponentData(entity, new HipPosition { Value = Position(unit) });
                Health health = manager.GetComponentData<Health>(entity);
                health.CurrentHealth = unit.data.health;
                manager.SetComponentData(entity, health);
                // This runs before the targeting systems: their picks of this frame are counted from none.
                manager.SetComponentData(entity, new BeingTargetedBy());
            }
        }

        private static float3 Position(Unit unit)
        {
            Vector3 p = unit.transform.position;
            return new float3(p.x, p.y, p.z);
        }
    }
}
