// Stand-in for the game's components that look up enemy units through the TeamSystem, written from the plug-in's
// calls: CheckClosestUnitTargets, AssassinPoofEffect, EmperorPoofEffect and DarkPHands. Each asks
// TeamUtlity.GetOtherTeam for the one opposing team of the two-team game.
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS
{
    internal static class EnemyLookup
    {
        internal static TeamSystem TeamSystem => World.Active?.GetExistingManager<TeamSystem>();

        /// <summary>The poof: unit vanishes and reappears at the nearest unit of own's opponent, which it returns (or null).</summary>
        internal static Unit Poof(Unit unit, Team own, Vector3 position)
        {
            Unit target = Closest(TeamSystem.GetTeamUnits(TeamUtlity.GetOtherTeam(own)), position);
            if (target != null)
                unit.transform.position = target.transform.position;
            return target;
        }

        /// <summary>The unit of the list nearest to position, or null.</summary>
        internal static Unit Closest(List<Unit> units, Vector3 position)
        {
            Unit closest = null;
            foreach (Unit unit in units)
            {
                if (closest == null || Vector3.Distance(unit.transform.position, position) < Vector3.Distance(closest.transform.position, position))
                    closest = unit;
            }
            return closest;
        }
    }

    /// <summary>Keeps its unit's list of enemy units, nearest first, up to date each frame.</summary>
    public partial class CheckClosestUnitTargets : MonoBehaviour
    {
        private TeamSystem m_teamSystem;

        public List<Unit> closestUnits = new List<Unit>();

        private void Start()
        {
            m_teamSystem = EnemyLookup.TeamSystem;
        }

        private void Update()
        {
            closestUnits = GetUnitsAndSort();
        }

        private Team GetTeam()
        {
            return GetComponentInParent<Unit>().Team;
        }

        private List<Unit> GetUnitsAndSort()
        {
            var units = new List<Unit>(m_teamSystem.GetTeamUnits(TeamUtlity.GetOtherTeam(GetTeam())));
            Vector3 position = transform.position;
            units.Sort((x, y) => Vector3.Distance(position, x.transform.position).CompareTo(Vector3.Distance(position, y.transform.position)));
            return units;
        }
    }

    /// <summary>Its unit vanishes and reappears at the nearest enemy unit.</summary>
    public partial class AssassinPoofEffect : UnitEffectBase
    {
        public Unit target;

        public override void DoEffect()
        {
            StartCoroutine(DoPoof());
        }

        public IEnumerator DoPoof()
        {
            yield return null;
            Unit unit = GetComponentInParent<Unit>();
            target = EnemyLookup.Poof(unit, unit.Team, transform.position);
        }
    }

    /// <summary>Like the assassin's poof, for the unit's team or a team of its own (useUnitTeam false).</summary>
    public partial class EmperorPoofEffect : UnitEffectBase
    {
        public bool useUnitTeam = true;

        public Team team;

        public Unit target;

        public override void DoEffect()
        {
            StartCoroutine(DoPoof());
        }

        private IEnumerator DoPoof()
        {
            yield return null;
            Unit unit = GetComponentInParent<Unit>();
            target = EnemyLookup.Poof(unit, useUnitTeam ? unit.Team : team, transform.position);
        }
    }

    /// <summary>Reaches for the nearest enemy of its unit each frame.</summary>
    public partial class DarkPHands : MonoBehaviour
    {
        private Unit unit;

        public Unit target;

        private void Start()
        {
            unit = GetComponentInParent<Unit>();
        }

        private void Update()
        {
            target = GetClosestOtherUnit();
        }

        private Unit GetClosestOtherUnit()
        {
            return EnemyLookup.Closest(EnemyLookup.TeamSystem.GetTeamUnits(TeamUtlity.GetOtherTeam(unit.Team)), transform.position);
        }
    }
}
