// Stand-in for the game's win conditions, written from the plug-in's calls: the two-team (Red/Blue) rules.
using System;
using System.Globalization;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace Landfall.TABS.WinConditions
{
    public abstract partial class WinCondition
    {
        public Guid Guid { get; set; } = Guid.NewGuid();

        public Team OwningTeam { get; set; }

        public BaseGameMode GameMode { get; set; }

        public TeamSystem TeamSystem { get; set; }

        /// <summary>Called by the propagator when the battle starts.</summary>
        public virtual void OnBattleStart()
        {
        }

        public virtual void OnUnitDied(Unit unit)
        {
        }

        public virtual void OnUpdate()
        {
        }

        public abstract string GetWinDescription();

        public virtual ReferenceRequest<Unit> GetUnitToKill()
        {
            return null;
        }

        /// <summary>The condition's own settings as text, kept by SerializedWinCondition.</summary>
        public virtual string SaveData()
        {
            return "";
        }

        public virtual void LoadData(string data)
        {
        }

        protected string GetWhiteColor()
        {
            return "<color=#FFFFFF>";
        }

        protected string GetColoredText(Team team)
        {
            return team == Team.Red ? "<color=#FF0000>" : "<color=#0000FF>";
        }

        protected string GetTeamText(Team team)
        {
            return team == Team.Red ? "Red" : "Blue";
        }
    }

    /// <summary>The side that still has units when the other has none wins.</summary>
    public partial class LastTeamStandingWinCondition : WinCondition
    {
        private Team m_winningTeam;

        public override void OnUnitDied(Unit unit)
        {
            if (GameMode == null || TeamSystem == null || GameMode.MatchOver)
                return;
            bool redAlive = TeamSystem.GetWinConditionTeamUnits(Team.Red).Count > 0;
            bool blueAlive = TeamSystem.GetWinConditionTeamUnits(Team.Blue).Count > 0;
            if (redAlive == blueAlive)
                return;
            m_winningTeam = redAlive ? Team.Red : Team.Blue;
            GameMode.DecideWinner(m_winningTeam, GetWinDescription());
        }

        public override string GetWinDescription()
        {
            return GetColoredText(m_winningTeam) + GetTeamText(m_winningTeam) + "</color>" + GetWhiteColor() + " is the last team standing</color>";
        }
    }

    /// <summary>The owning team wins when it survives the given time.</summary>
    public partial class TimeLimitWinCondition : WinCondition
    {
        private float m_secondsToSurvive;
        private float m_secondsLeft;
        private bool m_triggered;

        public float SecondsToSurvive
        {
            get { return m_secondsToSurvive; }
            set
            {
                m_secondsToSurvive = value;
                m_secondsLeft = value;
            }
        }

        public float SecondsLeft => m_secondsLeft;

        public override void OnBattleStart()
        {
            m_secondsLeft = m_secondsToSurvive;
            m_triggered = false;
        }

        public override void OnUpdate()
        {
            if (m_triggered)
                return;
            m_secondsLeft -= Time.deltaTime;
            if (m_secondsLeft <= 0f)
            {
                m_triggered = true;
                GameMode?.DecideWinner(OwningTeam, GetWinDescription());
            }
        }

        /// <summary>When the owning team has no units left, the other team wins.</summary>
        public override void OnUnitDied(Unit unit)
        {
            if (GameMode == null || TeamSystem == null || GameMode.MatchOver)
                return;
            if (TeamSystem.GetWinConditionTeamUnits(OwningTeam).Count == 0)
                GameMode.DecideWinner(TeamUtlity.GetOtherTeam(OwningTeam), GetNoUnitsLeftWinDescription());
        }

        public override string GetWinDescription()
        {
            return GetColoredText(OwningTeam) + GetTeamText(OwningTeam) + "</color>" + GetWhiteColor() + " survived the time limit</color>";
        }

        private string GetNoUnitsLeftWinDescription()
        {
            Team winner = TeamUtlity.GetOtherTeam(OwningTeam);
            return GetColoredText(winner) + GetTeamText(winner) + "</color>" + GetWhiteColor() + " wins: no units left to survive</color>";
        }

        public override string SaveData()
        {
            return m_secondsToSurvive.ToString(CultureInfo.InvariantCulture);
        }

        public override void LoadData(string data)
        {
            SecondsToSurvive = float.Parse(data, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The owning team wins when the named unit dies.</summary>
    public partial class MustKillUnitWinCondition : WinCondition
    {
        public ReferenceRequest<Unit> UnitToKill { get; set; }

        public override ReferenceRequest<Unit> GetUnitToKill()
        {
            return UnitToKill;
        }

        public override void OnUnitDied(Unit unit)
        {
            if (GameMode == null || GameMode.MatchOver || UnitToKill == null)
                return;
            if (unit.RuntimeReference != null && unit.RuntimeReference.Guid == UnitToKill.Guid)
                GameMode.DecideWinner(OwningTeam, GetWinDescription());
        }

        /// <summary>The condition left the editor: its target loses its icon.</summary>
        public void OnRemovedFromgGUI()
        {
            UnityEngine.Object.FindObjectOfType<Landfall.TABS.UI.ReferenceRenderer>()?.RemoveIconedUnit(UnitToKill);
        }

        public override string GetWinDescription()
        {
            return GetColoredText(OwningTeam) + GetTeamText(OwningTeam) + "</color>" + GetWhiteColor() + " defeated the target</color>";
        }

        public override string SaveData()
        {
            return UnitToKill == null ? "" : UnitToKill.Guid.ToString();
        }

        public override void LoadData(string data)
        {
            UnitToKill = string.IsNullOrEmpty(data) ? null : new ReferenceRequest<Unit>(data);
        }
    }
}
