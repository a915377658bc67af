// Stand-in for the game's ECS world and AI systems, written from the plug-in's calls: the world whose systems run
// each frame, and an explosion effect prefab for AddTargetableEffect.
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

namespace Host
{
    public static partial class Game
    {
        /// <summary>Gives each unit its ECS entity (GetEntity) and keeps the entity's team and position current.</summary>
        public static UnitEntitySystem UnitEntities;
        /// <summary>An effect with one automatic Explosion child, kept under an inactive "Prefabs" object.</summary>
        public static UnitEffectBase ExplosionEffectPrefab;

        public static EntityManager EntityManager => World.Active.EntityManager;

        static partial void BuildAI()
        {
            World world = World.Active = new World("Default World");
            UnitEntities = world.GetOrCreateManager<UnitEntitySystem>();
            world.GetOrCreateManager<FindEnemyTargetSystem>();
            world.GetOrCreateManager<FindFriendlyHighestPriceTargetSystem>();
            world.GetOrCreateManager<FindFriendlyTargetSystem>();
            world.GetOrCreateManager<FindNearestFriendTargetSystem>();

            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var effect = new GameObject("ExplosionEffect");
            effect.transform.SetParent(prefabs.transform, false);
            ExplosionEffectPrefab = effect.AddComponent<UnitEffectBase>();
            var explosion = new GameObject("Explosion");
            explosion.transform.SetParent(effect.transform, false);
            explosion.AddComponent<Explosion>().automatic = true;
        }
    }
}
