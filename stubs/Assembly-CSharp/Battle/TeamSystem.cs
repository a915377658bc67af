// Stand-in for the game's TeamSystem (the living units of each team), written from the plug-in's calls.
using System.Collections.Generic;
using Landfall.TABS.GameMode;
using Unity.Entities;

namespace Landfall.TABS.AI.Systems
{
    public partial class TeamSystem : ComponentSystem
    {
        private Dictionary<Team, List<Unit>> m_teamUnits = new Dictionary<Team, List<Unit>>();

        private Dictionary<Team, List<Unit>> m_winConditionUnits = new Dictionary<Team, List<Unit>>();

        public bool OnlyOneTeamAlive { get; set; }

        public List<Unit> GetTeamUnits(Team team)
        {
            return m_teamUnits.TryGetValue(team, out List<Unit> units) ? units : new List<Unit>();
        }

        public List<Unit> GetWinConditionTeamUnits(Team team)
        {
            return m_winConditionUnits.TryGetValue(team, out List<Unit> units) ? units : new List<Unit>();
        }

        /// <summary>A unit joins its team's lists.</summary>
        public void AddUnit(Unit unit)
        {
            Add(m_teamUnits, unit);
            Add(m_winConditionUnits, unit);
        }

        /// <summary>A unit leaves its team's lists.</summary>
        public void RemoveUnit(Unit unit)
        {
            foreach (List<Unit> units in m_teamUnits.Values)
                units.Remove(unit);
            foreach (List<Unit> units in m_winConditionUnits.Values)
                units.Remove(unit);
        }

        /// <summary>Every unit on the field is removed.</summary>
        public void RemoveAll()
        {
            foreach (List<Unit> units in m_teamUnits.Values)
            {
                foreach (Unit unit in units)
                {
                    if (unit != null)
                        UnityEngine.Object.Destroy(unit.gameObject);
                }
            }
            m_teamUnits.Clear();
            m_winConditionUnits.Clear();
            OnlyOneTeamAlive = false;
        }

        /// <summary>
        /// A unit died: it leaves the lists, OnlyOneTeamAlive is set for Red and Blue, and the game mode is
        /// told. A unit already dead is ignored.
        /// </summary>
        public void TriggerUnitDeathAction(Unit unit)
        {
            if (unit == null || unit.dead)
                return;
            unit.dead = true;
            RemoveUnit(unit);
            OnlyOneTeamAlive = (GetWinConditionTeamUnits(Team.Red).Count > 0) != (GetWinConditionTeamUnits(Team.Blue).Count > 0);
            ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.ReportUnitDeath(unit);
        }

        private static void Add(Dictionary<Team, List<Unit>> lists, Unit unit)
        {
            if (!lists.TryGetValue(unit.Team, out List<Unit> units))
            {
                units = new List<Unit>();
                lists[unit.Team] = units;
            }
            if (!units.Contains(unit))
                units.Add(unit);
        }
    }
}
