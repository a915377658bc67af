// Stand-in for the game's TeamHolder (who spawned an object, and how effects get their holder), written from the
// plug-in's calls.
using UnityEngine;

namespace Landfall.TABS
{
    public partial class TeamHolder
    {
        /// <summary>The object (a unit) that spawned the one this holder is on.</summary>
        public GameObject spawner;

        /// <summary>Fills the unit and TeamHolder found under root.</summary>
        public static void GetTeamRelevantComponents(Transform root, ref Unit unit, ref TeamHolder teamHolder)
        {
            unit = root.GetComponentInChildren<Unit>();
            teamHolder = root.GetComponentInChildren<TeamHolder>();
        }

        /// <summary>Gives go a TeamHolder carrying the unit's team (or the source holder's), spawned by that unit.</summary>
        public static TeamHolder AddTeamHolder(GameObject go, Unit unit, TeamHolder source)
        {
            TeamHolder holder = go.GetComponent<TeamHolder>();
            if (holder == null)
                holder = go.AddComponent<TeamHolder>();
            if (unit != null)
            {
                holder.team = unit.Team;
                holder.spawner = unit.gameObject;
            }
            else if (source != null)
            {
                holder.team = source.team;
                holder.spawner = source.spawner;
            }
            return holder;
        }
    }
}
