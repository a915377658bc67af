// Stand-in for the game's unit blueprint, written from the plug-in's calls: what a unit is, its cost and
// the object the game spawns for it.
using UnityEngine;

namespace Landfall.TABS
{
    public partial class UnitBlueprint
    {
        /// <summary>Its id and name (a localisation key).</summary>
        public DatabaseEntity Entity;

        public uint Cost;

        /// <summary>The inactive template the game instantiates for each unit of this blueprint.</summary>
        public GameObject UnitBase;

        public uint GetUnitCost(bool includeExtras)
        {
            return Cost;
        }
    }
}
