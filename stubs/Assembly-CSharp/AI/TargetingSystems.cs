// Stand-in for the game's ECS targeting systems (Landfall.TABS.AI.Systems), written from the plug-in's calls. Each
// OnUpdate is the game's own two-team version: it looks at Red (0) and Blue (1) only and queues its picks through
// the end-of-frame barrier.
using System;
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

    /// <summary>Every unit entity can be a target of every targeting system.</summary>
    internal static class TeamTargeting
    {
        /// <summary>The game's own teams: Red and Blue.</summary>
        internal static readonly int[] GameTeams = { (int)Landfall.TABS.Team.Red, (int)Landfall.TABS.Team.Blue };

        internal static readonly Type[] TargetComponents =
        {
            typeof(Landfall.TABS.AI.Components.Team), typeof(HipPosition), typeof(TargetPriority), typeof(TargetThickness),
            typeof(BeingTargetedBy), typeof(IsTarget), typeof(UnitCost), typeof(Range), typeof(UnitType), typeof(Health)
        };

        internal static void Filter(ComponentGroup group, int team)
        {
            group.ResetFilter();
            group.SetFilter(new Landfall.TABS.AI.Components.Team { Value = team });
        }

        /// <summary>
        /// Gives each unit the target (not itself) with the highest score: queues AttackThickness 0, HasTargetTag and
        /// the target's IsTarget. counts, if given, counts the picks per target.
        /// </summary>
        internal static void Assign(NativeArray<Entity> units, NativeArray<Entity> targets, EntityCommandBuffer buffer,
            Func<int, int, float> score, float[] counts = null)
        {
            for (int u = 0; u < units.Length; u++)
            {
                int best = -1;
                float bestScore = float.NegativeInfinity;
                for (int t = 0; t < targets.Length; t++)
                {
                    if (targets[t].Equals(units[u]))
                        continue;
                    float s = score(u, t);
                    if (s > bestScore)
                    {
                        bestScore = s;
                        best = t;
                    }
                }
                buffer.SetComponent(units[u], new AttackThickness { Value = 0f });
                if (best < 0)
                    continue;
                buffer.SetComponent(units[u], new HasTargetTag { Target = targets[best] });
                buffer.SetComponent(targets[best], new IsTarget { Targetee = units[u] });
                if (counts != null)
                    counts[best]++;
            }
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
            m_barrier = World.GetOrCreateManager<EndFrameBarrier>();
            GetComponentGroup(typeof(Landfall.TABS.AI.Components.Team), typeof(FindEnemyTargeting), typeof(Range),
                typeof(PredictedPosition), typeof(HasTargetTag), typeof(AttackThickness));
            GetComponentGroup(TeamTargeting.TargetComponents);
            m_filter = new TeamFilterSystemFilter { GroupIndex = 0 };
            m_targetFilter = new TeamFilterSystemFilter { GroupIndex = 1 };
        }

        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            ComponentGroup units = ComponentGroups[m_filter.GroupIndex];
            ComponentGroup targets = ComponentGroups[m_targetFilter.GroupIndex];
            EntityCommandBuffer buffer = m_barrier.CreateCommandBuffer();
            foreach (int team in TeamTargeting.GameTeams)
            {
                TeamTargeting.Filter(units, team);
                TeamTargeting.Filter(targets, 1 - team);
                var positions = units.GetComponentDataArray<PredictedPosition>();
                var hips = targets.GetComponentDataArray<HipPosition>();
                var priorities = targets.GetComponentDataArray<TargetPriority>();
                var targetEntities = targets.GetEntityArray();
                var counts = new float[targetEntities.Length];
                TeamTargeting.Assign(units.GetEntityArray(), targetEntities, buffer,
                    (u, t) => -math.length(hips[t].Value - positions[u].Value) / priorities[t].Value, counts);
                for (int t = 0; t < targetEntities.Length; t++)
                    buffer.SetComponent(targetEntities[t], new BeingTargetedBy { Value = counts[t] });
            }
            units.ResetFilter();
            targets.ResetFilter();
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
            m_barrier = World.GetOrCreateManager<EndFrameBarrier>();
            GetComponentGroup(typeof(Landfall.TABS.AI.Components.Team), typeof(FindFriendlyHighestPriceTargeting),
                typeof(PredictedPosition), typeof(UnitType), typeof(HasTargetTag), typeof(AttackThickness));
            GetComponentGroup(TeamTargeting.TargetComponents);
            m_filter = new TeamFilterSystemFilter { GroupIndex = 0 };
            m_targetFilter = new TeamFilterSystemFilter { GroupIndex = 1 };
        }

        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            ComponentGroup units = ComponentGroups[m_filter.GroupIndex];
            ComponentGroup targets = ComponentGroups[m_targetFilter.GroupIndex];
            EntityCommandBuffer buffer = m_barrier.CreateCommandBuffer();
            foreach (int team in TeamTargeting.GameTeams)
            {
                TeamTargeting.Filter(units, team);
                TeamTargeting.Filter(targets, team);
                var costs = targets.GetComponentDataArray<UnitCost>();
                TeamTargeting.Assign(units.GetEntityArray(), targets.GetEntityArray(), buffer, (u, t) => costs[t].Value);
            }
            units.ResetFilter();
            targets.ResetFilter();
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
            m_barrier = World.GetOrCreateManager<EndFrameBarrier>();
            GetComponentGroup(typeof(Landfall.TABS.AI.Components.Team), typeof(FindFriendlyTargeting),
                typeof(PredictedPosition), typeof(HasTargetTag), typeof(AttackThickness));
            GetComponentGroup(TeamTargeting.TargetComponents);
            m_filter = new TeamFilterSystemFilter { GroupIndex = 0 };
            m_targetFilter = new TeamFilterSystemFilter { GroupIndex = 1 };
        }

        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            ComponentGroup units = ComponentGroups[m_filter.GroupIndex];
            ComponentGroup targets = ComponentGroups[m_targetFilter.GroupIndex];
            EntityCommandBuffer buffer = m_barrier.CreateCommandBuffer();
            foreach (int team in TeamTargeting.GameTeams)
            {
                TeamTargeting.Filter(units, team);
                TeamTargeting.Filter(targets, team);
                var healths = targets.GetComponentDataArray<Health>();
                TeamTargeting.Assign(units.GetEntityArray(), targets.GetEntityArray(), buffer,
                    (u, t) => healths[t].MaxHealth - healths[t].CurrentHealth);
            }
            units.ResetFilter();
            targets.ResetFilter();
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
            m_barrier = World.GetOrCreateManager<EndFrameBarrier>();
            GetComponentGroup(typeof(Landfall.TABS.AI.Components.Team), typeof(FindNearestFriendTargeting),
                typeof(PredictedPosition), typeof(UnitType), typeof(HasTargetTag), typeof(AttackThickness));
            GetComponentGroup(TeamTargeting.TargetComponents);
            m_filter = new TeamFilterSystemFilter { GroupIndex = 0 };
            m_targetFilter = new TeamFilterSystemFilter { GroupIndex = 1 };
        }

        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            ComponentGroup units = ComponentGroups[m_filter.GroupIndex];
            ComponentGroup targets = ComponentGroups[m_targetFilter.GroupIndex];
            EntityCommandBuffer buffer = m_barrier.CreateCommandBuffer();
            foreach (int team in TeamTargeting.GameTeams)
            {
                TeamTargeting.Filter(units, team);
                TeamTargeting.Filter(targets, team);
                var positions = units.GetComponentDataArray<PredictedPosition>();
                var hips = targets.GetComponentDataArray<HipPosition>();
                TeamTargeting.Assign(units.GetEntityArray(), targets.GetEntityArray(), buffer,
                    (u, t) => -math.length(hips[t].Value - positions[u].Value));
            }
            units.ResetFilter();
            targets.ResetFilter();
            return inputDeps;
        }
    }
}
