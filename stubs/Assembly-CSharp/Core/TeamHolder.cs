// Stand-in for the game's TeamHolder component and TeamUtlity helper, written from the plug-in's calls.
using UnityEngine;

namespace Landfall.TABS
{
    public partial class TeamHolder : MonoBehaviour
    {
        public Team team;

        /// <summary>The game's two-team switch: the holder moves to the other team.</summary>
        public void SwitchTeam()
        {
            team = TeamUtlity.GetOtherTeam(team);
        }
    }

    public static partial class TeamUtlity
    {
        /// <summary>The game's two-team answer: Red's opponent is Blue, everyone else's is Red.</summary>
        public static Team GetOtherTeam(Team team)
        {
            return team == Team.Red ? Team.Blue : Team.Red;
        }
    }
}
