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
        public static World World;
        /// <summary>Gives each unit its ECS entity (GetEntity) and keeps the entity's team and position current.</summary>
        public static UnitEntitySystem UnitEntities;
        public static FindEnemyTargetSystem FindEnemyTargets;
        public static FindFriendlyHighestPriceTargetSystem FindFriendlyHighestPriceTargets;
        public static FindFriendlyTargetSystem FindFriendlyTargets;
        public static FindNearestFriendTargetSystem FindNearestFriendTargets;
        /// <summary>An effect with one automatic Explosion child, kept under an inactive "Prefabs" object.</summary>
        public static UnitEffectBase ExplosionEffectPrefab;

        public static EntityManager EntityManager => World.EntityManager;

        static partial void BuildAI()
        {
            World = World.Active ?? (World.Active = new World("Default World"));
            UnitEntities = World.GetOrCreateManager<UnitEntitySystem>();
            FindEnemyTargets = World.GetOrCreateManager<FindEnemyTargetSystem>();
            FindFriendlyHighestPriceTargets = World.GetOrCreateManager<FindFriendlyHighestPriceTargetSystem>();
            FindFriendlyTargets = World.GetOrCreateManager<FindFriendlyTargetSystem>();
            FindNearestFriendTargets = World.GetOrCreateManager<FindNearestFriendTargetSystem>();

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
