// Stand-in for the game's ECS targeting systems (Landfall.TABS.AI.Systems), written from the plug-in's calls. Each
// OnUpdate is the game's own two-team version: it looks at Red (0) and Blue (1) only and queues its picks through
// the end-of-frame barrier.
using System;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Range = Landfall.TABS.AI.Components.Range;

namespace Landfall.TABS.AI.Systems
{
    /// <summary>Names the group (index into ComponentGroups) a system filters by team.</summary>
    public partial class TeamFilterSystemFilter
    {
        public int GroupIndex;
    }

    /// <summary>What the four targeting systems share: their groups and their frame.</summary>
    internal static class TeamTargeting
    {
        /// <summary>The game's own teams: Red and Blue.</summary>
        private static readonly int[] GameTeams = { (int)Landfall.TABS.Team.Red, (int)Landfall.TABS.Team.Blue };

        /// <summary>Every unit entity can be a target of every targeting system.</summary>
        private static readonly Type[] TargetComponents =
        {
            typeof(Landfall.TABS.AI.Components.Team), typeof(HipPosition), typeof(TargetPriority), typeof(TargetThickness),
            typeof(BeingTargetedBy), typeof(IsTarget), typeof(UnitCost), typeof(Range), typeof(UnitType), typeof(Health)
        };

        /// <summary>
        /// The system's barrier and its two groups: group 0 its units (their team, target and attack thickness and the
        /// given components), group 1 every target.
        /// </summary>
        internal static void Create(World world, Func<Type[], ComponentGroup> getComponentGroup, out EndFrameBarrier barrier,
            out TeamFilterSystemFilter filter, out TeamFilterSystemFilter targetFilter, params Type[] unitComponents)
        {
            barrier = world.GetOrCreateManager<EndFrameBarrier>();
            getComponentGroup(unitComponents.Concat(new[] { typeof(Landfall.TABS.AI.Components.Team), typeof(HasTargetTag), typeof(AttackThickness) }).ToArray());
            getComponentGroup(TargetComponents);
            filter = new TeamFilterSystemFilter { GroupIndex = 0 };
            targetFilter = new TeamFilterSystemFilter { GroupIndex = 1 };
        }

        /// <summary>
        /// One frame, Red's units then Blue's: each unit gets the target (not itself) of its own team, or of the other
        /// team for enemies, with the highest score(units, targets)(unit, target), queued as AttackThickness 0,
        /// HasTargetTag and the target's IsTarget; for enemies each target's BeingTargetedBy counts its picks.
        /// </summary>
        internal static void Update(ComponentGroup units, ComponentGroup targets, EndFrameBarrier barrier, bool enemies,
            Func<ComponentGroup, ComponentGroup, Func<int, int, float>> score)
        {
            EntityCommandBuffer buffer = barrier.CreateCommandBuffer();
            foreach (int team in GameTeams)
            {
                Filter(units, team);
                Filter(targets, enemies ? 1 - team : team);
                NativeArray<Entity> unitEntities = units.GetEntityArray();
                NativeArray<Entity> targetEntities = targets.GetEntityArray();
                Func<int, int, float> scoreOf = score(units, targets);
                var counts = new float[targetEntities.Length];
                for (int u = 0; u < unitEntities.Length; u++)
                {
                    int best = -1;
                    float bestScore = float.NegativeInfinity;
                    for (int t = 0; t < targetEntities.Length; t++)
                    {
                        if (targetEntities[t].Equals(unitEntities[u]))
                            continue;
                        float s = scoreOf(u, t);
                        if (s > bestScore)
                        {
                            bestScore = s;
                            best = t;
                        }
                    }
                    buffer.SetComponent(unitEntities[u], new AttackThickness { Value = 0f });
                    if (best < 0)
                        continue;
                    buffer.SetComponent(unitEntities[u], new HasTargetTag { Target = targetEntities[best] });
                    buffer.SetComponent(targetEntities[best], new IsTarget { Targetee = unitEntities[u] });
                    counts[best]++;
                }
                for (int t = 0; enemies && t < targetEntities.Length; t++)
                    buffer.SetComponent(targetEntities[t], new BeingTargetedBy { Value = counts[t] });
            }
            units.ResetFilter();
            targets.ResetFilter();
        }

        private static void Filter(ComponentGroup group, int team)
        {
            group.ResetFilter();
            group.SetFilter(new Landfall.TABS.AI.Components.Team { Value = team });
        }
    }

    /// <summary>Units target the nearest enemy by distance over the target's priority.</summary>
    public partial class FindEnemyTargetSystem : JobComponentSystem
    {
        private EndFrameBarrier m_barrier;
        private TeamFilterSystemFilter m_filter;
        private TeamFilterSystemFilter m_targetFilter;

        protected override void OnCreateManager()
        {
            TeamTargeting.Create(World, GetComponentGroup, out m_barrier, out m_filter, out m_targetFilter,
                typeof(FindEnemyTargeting), typeof(Range), typeof(PredictedPosition));
        }

        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            TeamTargeting.Update(ComponentGroups[m_filter.GroupIndex], ComponentGroups[m_targetFilter.GroupIndex], m_barrier, true,
                (units, targets) =>
                {
                    var positions = units.GetComponentDataArray<PredictedPosition>();
                    var hips = targets.GetComponentDataArray<HipPosition>();
                    var priorities = targets.GetComponentDataArray<TargetPriority>();
                    return (u, t) => -math.length(hips[t].Value - positions[u].Value) / priorities[t].Value;
                });
            return inputDeps;
        }
    }

    /// <summary>Units target the most costly unit of their own team.</summary>
    public partial class FindFriendlyHighestPriceTargetSystem : JobComponentSystem
    {
        private EndFrameBarrier m_barrier;
        private TeamFilterSystemFilter m_filter;
        private TeamFilterSystemFilter m_targetFilter;

        protected override void OnCreateManager()
        {
            TeamTargeting.Create(World, GetComponentGroup, out m_barrier, out m_filter, out m_targetFilter,
                typeof(FindFriendlyHighestPriceTargeting), typeof(PredictedPosition), typeof(UnitType));
        }

        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            TeamTargeting.Update(ComponentGroups[m_filter.GroupIndex], ComponentGroups[m_targetFilter.GroupIndex], m_barrier, false,
                (units, targets) =>
                {
                    var costs = targets.GetComponentDataArray<UnitCost>();
                    return (u, t) => costs[t].Value;
                });
            return inputDeps;
        }
    }

    /// <summary>Units target the most hurt unit of their own team.</summary>
    public partial class FindFriendlyTargetSystem : JobComponentSystem
    {
        private EndFrameBarrier m_barrier;
        private TeamFilterSystemFilter m_filter;
        private TeamFilterSystemFilter m_targetFilter;

        protected override void OnCreateManager()
        {
            TeamTargeting.Create(World, GetComponentGroup, out m_barrier, out m_filter, out m_targetFilter,
                typeof(FindFriendlyTargeting), typeof(PredictedPosition));
        }

        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            TeamTargeting.Update(ComponentGroups[m_filter.GroupIndex], ComponentGroups[m_targetFilter.GroupIndex], m_barrier, false,
                (units, targets) =>
                {
                    var healths = targets.GetComponentDataArray<Health>();
                    return (u, t) => healths[t].MaxHealth - healths[t].CurrentHealth;
                });
            return inputDeps;
        }
    }

    /// <summary>Units target the nearest unit of their own team.</summary>
    public partial class FindNearestFriendTargetSystem : JobComponentSystem
    {
        private EndFrameBarrier m_barrier;
        private TeamFilterSystemFilter m_filter;
        private TeamFilterSystemFilter m_targetFilter;

        protected override void OnCreateManager()
        {
            TeamTargeting.Create(World, GetComponentGroup, out m_barrier, out m_filter, out m_targetFilter,
                typeof(FindNearestFriendTargeting), typeof(PredictedPosition), typeof(UnitType));
        }

        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            TeamTargeting.Update(ComponentGroups[m_filter.GroupIndex], ComponentGroups[m_targetFilter.GroupIndex], m_barrier, false,
                (units, targets) =>
                {
                    var positions = units.GetComponentDataArray<PredictedPosition>();
                    var hips = targets.GetComponentDataArray<HipPosition>();
                    return (u, t) => -math.length(hips[t].Value - positions[u].Value);
                });
            return inputDeps;
        }
    }
}
