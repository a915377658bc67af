// Stand-in for the game's Unit (its data part), written from the plug-in's calls.
namespace Landfall.TABS
{
    public partial class Unit
    {
        /// <summary>The unit's DataHandler on its object or a child.</summary>
        public DataHandler data => GetComponentInChildren<DataHandler>();
    }
}
