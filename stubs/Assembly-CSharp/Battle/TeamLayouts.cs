// Stand-in for the game's TeamLayouts (the units each team has placed), written from the plug-in's calls.
using System.Collections.Generic;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS.UnitPlacement
{
    public partial class TeamLayouts
    {
        private readonly Dictionary<Team, List<TABSCampaignLevelAsset.TABSLayoutUnit>> m_layouts = new Dictionary<Team, List<TABSCampaignLevelAsset.TABSLayoutUnit>>();

        /// <summary>The team's live list of placed units.</summary>
        public List<TABSCampaignLevelAsset.TABSLayoutUnit> GetTeamLayout(Team team)
        {
            if (!m_layouts.TryGetValue(team, out List<TABSCampaignLevelAsset.TABSLayoutUnit> layout))
            {
                layout = new List<TABSCampaignLevelAsset.TABSLayoutUnit>();
                m_layouts[team] = layout;
            }
            return layout;
        }

        public bool TeamLayoutHasUnits(Team team)
        {
            return GetTeamLayout(team).Count > 0;
        }

        public void SetTeamLayout(Team team, TABSCampaignLevelAsset.TABSLayoutUnit[] units)
        {
            List<TABSCampaignLevelAsset.TABSLayoutUnit> layout = GetTeamLayout(team);
            layout.Clear();
            layout.AddRange(units);
        }

        /// <summary>Empties the team's layout; with removeUnits its units leave the field too.</summary>
        public void ClearTeamLayout(Team team, bool removeUnits)
        {
            GetTeamLayout(team).Clear();
            if (!removeUnits)
                return;
            foreach (Unit unit in Object.FindObjectsOfType<Unit>())
            {
                if (unit.Team == team)
                    Object.Destroy(unit.gameObject);
            }
        }

        public void ClearAllTeamLayouts()
        {
            m_layouts.Clear();
        }
    }
}
