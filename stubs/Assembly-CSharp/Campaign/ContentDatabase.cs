// Stand-in for the game's content databases (ContentDatabase, LandfallContentDatabase, UserContentDatabase), written from the plug-in's calls.
using System.Collections.Generic;

namespace Landfall.TABS
{
    public partial class ContentDatabase
    {
        private static ContentDatabase s_instance;

        public LandfallContentDatabase LandfallContentDatabase { get; } = new LandfallContentDatabase();

        public UserContentDatabase UserContentDatabase { get; } = new UserContentDatabase();

        public static ContentDatabase Instance()
        {
            if (s_instance == null)
            {
                s_instance = new ContentDatabase();
            }
            return s_instance;
        }
    }

    // The game's own content.
    public partial class LandfallContentDatabase
    {
        private readonly Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();

        public void AddUnitBlueprint(UnitBlueprint blueprint)
        {
            m_unitBlueprints[blueprint.Entity.GUID] = blueprint;
        }

        public UnitBlueprint GetUnitBlueprint(DatabaseID id)
        {
            return m_unitBlueprints.TryGetValue(id, out UnitBlueprint blueprint) ? blueprint : null;
        }
    }

    // Content the player made.
    public partial class UserContentDatabase
    {
        private readonly Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();

        public UnitBlueprint GetUnitBlueprint(DatabaseID id)
        {
            return m_unitBlueprints.TryGetValue(id, out UnitBlueprint blueprint) ? blueprint : null;
        }
    }
}
