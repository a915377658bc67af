// Stand-in for the game's WinConditionPropagator (the win conditions of each team), written from the plug-in's
// calls: the game's own version knows Red and Blue only.
using System;
using System.Collections.Generic;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Unity.Entities;

namespace Landfall.TABS.WinConditions
{
    public partial class WinConditionPropagator
    {
        private Dictionary<Team, WinConditionEvaluator> m_evaluators;
        private List<Team> m_allTeams;
        private BaseGameMode m_currentGameMode;

        public WinConditionFinder WinConditionFinder { get; } = new WinConditionFinder();

        /// <summary>The condition every battle has besides the teams' own.</summary>
        private readonly LastTeamStandingWinCondition m_lastTeamStanding = new LastTeamStandingWinCondition();

        public WinConditionPropagator(BaseGameMode gameMode)
        {
            m_currentGameMode = gameMode;
            m_evaluators = new Dictionary<Team, WinConditionEvaluator>
            {
                { Team.Red, new WinConditionEvaluator(Team.Red) },
                { Team.Blue, new WinConditionEvaluator(Team.Blue) }
            };
            m_allTeams = new List<Team> { Team.Red, Team.Blue };
        }

        public void InjectWinConditionEvaluators(SerializedEvaluator[] evaluators)
        {
            foreach (SerializedEvaluator serialized in evaluators)
            {
                WinConditionEvaluator evaluator = serialized.ToEvaluator();
                if (evaluator == null)
                    continue;
                m_evaluators[evaluator.Team] = evaluator;
                foreach (WinCondition winCondition in evaluator.GetWinConditions())
                    Bind(winCondition);
            }
        }

        public WinCondition[] GetWinConditionsForTeam(Team team)
        {
            return m_evaluators[team].GetWinConditions();
        }

        public void AddWinCondition(Team team, WinCondition winCondition)
        {
            m_evaluators[team].AddWinCondition(winCondition);
            Bind(winCondition);
        }

        public WinCondition GetWinConditionFromTeam(Team team, Guid guid)
        {
            return m_evaluators[team].GetWinCondition(guid);
        }

        public SerializedWinCondition[] GetSerializedWinConditionsForTeam(Team team)
        {
            return m_evaluators[team].GetSerializedWinConditions();
        }

        public List<SerializedEvaluator> GetSerializedWinEvaluators()
        {
            return new List<SerializedEvaluator>
            {
                new SerializedEvaluator(m_evaluators[Team.Red]),
                new SerializedEvaluator(m_evaluators[Team.Blue])
            };
        }

        public void RemoveWinCondition(Team team, WinCondition winCondition)
        {
            m_evaluators[team].RemoveWinCondition(winCondition);
        }

        public void RemoveWinCondition(Team team, Guid winConditionGuid)
        {
            m_evaluators[team].RemoveWinCondition(winConditionGuid);
        }

        public void ClearWinConditionsForTeam(Team team)
        {
            m_evaluators[team].ClearWinConditions();
        }

        /// <summary>The game mode calls these three for every condition it holds; the battle start binds them to it.</summary>
        public void OnBattleStart()
        {
            foreach (WinCondition winCondition in AllWinConditions())
            {
                Bind(winCondition);
                winCondition.OnBattleStart();
            }
        }

        public void OnUnitDied(Unit unit)
        {
            foreach (WinCondition winCondition in AllWinConditions())
                winCondition.OnUnitDied(unit);
        }

        public void OnUpdate()
        {
            foreach (WinCondition winCondition in AllWinConditions())
                winCondition.OnUpdate();
        }

        private List<WinCondition> AllWinConditions()
        {
            var all = new List<WinCondition> { m_lastTeamStanding };
            foreach (WinConditionEvaluator evaluator in m_evaluators.Values)
            {
                foreach (WinCondition winCondition in evaluator.GetWinConditions())
                {
                    if (winCondition != null)
                        all.Add(winCondition);
                }
            }
            return all;
        }

        private void Bind(WinCondition winCondition)
        {
            winCondition.GameMode = m_currentGameMode;
            winCondition.TeamSystem = World.Active?.GetOrCreateManager<TeamSystem>();
        }
    }

    /// <summary>Knows the kinds of win condition by class name: their display-name phrase and how to make one.</summary>
    public partial class WinConditionFinder
    {
        private readonly Dictionary<string, (string displayName, Func<WinCondition> create)> m_kinds =
            new Dictionary<string, (string, Func<WinCondition>)>
            {
                { nameof(TimeLimitWinCondition), ("WIN_CONDITION_TIME_LIMIT", () => new TimeLimitWinCondition()) },
                { nameof(MustKillUnitWinCondition), ("WIN_CONDITION_MUST_KILL_UNIT", () => new MustKillUnitWinCondition()) }
            };

        public string GetDisplayName(string className)
        {
            return m_kinds.TryGetValue(className, out var kind) ? kind.displayName : null;
        }

        public WinCondition CreateWinCondition(string className)
        {
            return m_kinds.TryGetValue(className, out var kind) ? kind.create() : null;
        }
    }
}
