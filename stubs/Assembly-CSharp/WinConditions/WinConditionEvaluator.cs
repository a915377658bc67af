// Stand-in for the game's WinConditionEvaluator (one team's win conditions) and its saved forms, written from the
// plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Landfall.TABS.WinConditions
{
    public partial class WinConditionEvaluator
    {
        private readonly List<WinCondition> m_winConditions = new List<WinCondition>();

        public Team Team { get; }

        public WinConditionEvaluator(Team team)
        {
            Team = team;
        }

        public void AddWinCondition(WinCondition winCondition)
        {
            m_winConditions.Add(winCondition);
            if (winCondition != null)
                winCondition.OwningTeam = Team;
        }

        public WinCondition[] GetWinConditions()
        {
            return m_winConditions.ToArray();
        }

        public WinCondition GetWinCondition(Guid guid)
        {
            return m_winConditions.FirstOrDefault(w => w != null && w.Guid == guid);
        }

        public SerializedWinCondition[] GetSerializedWinConditions()
        {
            return m_winConditions.Where(w => w != null).Select(w => new SerializedWinCondition(w)).ToArray();
        }

        public void RemoveWinCondition(WinCondition winCondition)
        {
            m_winConditions.Remove(winCondition);
        }

        public void RemoveWinCondition(Guid guid)
        {
            m_winConditions.RemoveAll(w => w != null && w.Guid == guid);
        }

        public void ClearWinConditions()
        {
            m_winConditions.Clear();
        }
    }

    /// <summary>An evaluator as saved: its team by name and its conditions.</summary>
    [Serializable]
    public partial class SerializedEvaluator
    {
        [JsonProperty]
        private string m_team;
        [JsonProperty]
        private List<SerializedWinCondition> m_winConditions;

        public SerializedEvaluator()
        {
        }

        public SerializedEvaluator(WinConditionEvaluator evaluator)
        {
            m_team = evaluator.Team.ToString();
            m_winConditions = evaluator.GetSerializedWinConditions().ToList();
        }

        /// <summary>Only the declared team names load; anything else gives no evaluator.</summary>
        public WinConditionEvaluator ToEvaluator()
        {
            if (!Enum.TryParse(m_team, out Team team) || !Enum.IsDefined(typeof(Team), team))
                return null;
            var evaluator = new WinConditionEvaluator(team);
            foreach (SerializedWinCondition winCondition in m_winConditions)
                evaluator.AddWinCondition(winCondition.ToWinCondition());
            return evaluator;
        }
    }

    /// <summary>A win condition as saved: its class, its id and its own settings as text.</summary>
    [Serializable]
    public partial class SerializedWinCondition
    {
        [JsonProperty]
        private string m_type;
        [JsonProperty]
        private string m_guid;
        [JsonProperty]
        private string m_data;

        public SerializedWinCondition()
        {
        }

        public SerializedWinCondition(WinCondition winCondition)
        {
            m_type = winCondition.GetType().FullName;
            m_guid = winCondition.Guid.ToString();
            m_data = winCondition.SaveData();
        }

        public WinCondition ToWinCondition()
        {
            var winCondition = (WinCondition)Activator.CreateInstance(typeof(WinCondition).Assembly.GetType(m_type));
            winCondition.Guid = Guid.Parse(m_guid);
            winCondition.LoadData(m_data);
            return winCondition;
        }
    }
}
