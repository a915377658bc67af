// Stand-in for the game's UnitPlacementBrush, its layout placement (the battle's part), written from the
// plug-in's calls.
using System;
using System.Collections;
using Landfall.TABS.GameMode;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS.UnitPlacement
{
    public partial class UnitPlacementBrush
    {
        private int m_runningPlacements;

        public bool IsRunningPlacementRoutine => m_runningPlacements > 0;

        public void OnEnterPlacementState()
        {
            ShouldUpdate(true);
        }

        /// <summary>Places a team's layout, a unit a frame, adding each to the layout; then calls back.</summary>
        public Coroutine PlaceLayout(TABSCampaignLevelAsset.TABSLayoutUnit[] layout, Team team, Action onDone)
        {
            m_runningPlacements++;
            return StartCoroutine(PlaceLayoutRoutine(layout, team, onDone));
        }

        private IEnumerator PlaceLayoutRoutine(TABSCampaignLevelAsset.TABSLayoutUnit[] layout, Team team, Action onDone)
        {
            TeamLayouts teamLayouts = ServiceLocator.GetService<GameModeService>().CurrentGameMode.TeamLayouts;
            foreach (TABSCampaignLevelAsset.TABSLayoutUnit layoutUnit in layout)
            {
                PlaceUnitInternal(layoutUnit.m_unitBlueprint, team, layoutUnit.m_position, Quaternion.Euler(0f, layoutUnit.Rotation, 0f),
                    false, layoutUnit.RuntimeReference, false, false, 0);
                teamLayouts.GetTeamLayout(team).Add(layoutUnit);
                yield return null;
            }
            m_runningPlacements--;
            onDone?.Invoke();
        }
    }
}
