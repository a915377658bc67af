// Stand-in for the game's team lock of the reference-picker brush, written from the plug-in's calls.
namespace Landfall.TABS.UI.UIGroups.Attributes
{
    public enum TeamLock
    {
        Allow_All
    }
}
