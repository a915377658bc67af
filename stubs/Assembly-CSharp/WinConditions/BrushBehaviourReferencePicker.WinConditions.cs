// Stand-in for the game's reference-picker brush (picking a unit for a win condition), written from the
// plug-in's calls.
using System;
using Landfall.TABS.UI.UIGroups.Attributes;
using Landfall.TABS.WinConditions;
using UnityEngine;

namespace Landfall.TABS.UnitPlacement
{
    public partial class BrushBehaviourReferencePicker
    {
        private Team m_lockedTeam;
        private TeamLock m_teamLock;

        /// <summary>The editor field that started the pick; it is handed the picked reference.</summary>
        public Action<RuntimeReference> InitiatedFromField { get; set; }

        /// <summary>The last reference picked.</summary>
        public RuntimeReference PickedReference { get; private set; }

        public void LockToTeam(Team team, TeamLock teamLock)
        {
            m_lockedTeam = team;
            m_teamLock = teamLock;
        }

        partial void PickObject(GameObject go)
        {
            Unit unit = go.GetComponent<Unit>();
            if (unit == null || unit.RuntimeReference == null)
                return;
            PickedReference = unit.RuntimeReference;
            InitiatedFromField?.Invoke(PickedReference);
        }
    }
}
