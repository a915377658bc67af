// Stand-in for the game's Team enum, written from the plug-in's calls: the game itself declares two teams.
namespace Landfall.TABS
{
    public enum Team
    {
        Red = 0,
        Blue = 1
    }
}
