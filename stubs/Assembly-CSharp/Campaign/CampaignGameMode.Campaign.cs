// Stand-in for the campaign game mode's placement step, written from the plug-in's calls.
namespace Landfall.TABS.GameMode
{
    public partial class CampaignGameMode
    {
        // Entering placement resets the layouts to the level being played: Red's and Blue's saved units, nobody else's.
        public void OnEnterPlacementState()
        {
            var level = Landfall.TABS.Workshop.CampaignPlayerDataHolder.GetCurrentLevel();
            if (level == null)
            {
                return;
            }
            TeamLayouts.ClearAllTeamLayouts();
            TeamLayouts.SetTeamLayout(Team.Red, level.RedUnits);
            TeamLayouts.SetTeamLayout(Team.Blue, level.BlueUnits);
        }
    }
}
