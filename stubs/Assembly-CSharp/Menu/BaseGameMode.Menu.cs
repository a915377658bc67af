// Stand-in for the game's BaseGameMode, the team-clearing part the team menu calls, written from the plug-in's calls.
namespace Landfall.TABS.GameMode
{
    public partial class BaseGameMode
    {
        /// <summary>The team's placed units leave the field and its layout.</summary>
        public void OnClearedTeam(Team team)
        {
            TeamLayouts.ClearTeamLayout(team, true);
        }
    }
}
