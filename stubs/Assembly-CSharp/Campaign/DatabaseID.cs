// Stand-in for the game's content ids (DatabaseID) and the entity record they sit in, written from the plug-in's calls.
using System;

namespace Landfall.TABS
{
    // The id of a piece of content (unit blueprint, level): a mod id and an id within it.
    [Serializable]
    public partial struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_modID;
        public int m_ID;

        public DatabaseID(int modID, int id)
        {
            m_modID = modID;
            m_ID = id;
        }

        // A fresh id for new user content (mod id -1 marks user content).
        public static DatabaseID NewID()
        {
            return new DatabaseID(-1, Guid.NewGuid().GetHashCode());
        }

        public bool Equals(DatabaseID other)
        {
            return m_modID == other.m_modID && m_ID == other.m_ID;
        }

        public override bool Equals(object obj)
        {
            return obj is DatabaseID other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(m_modID, m_ID);
        }

        public static bool operator ==(DatabaseID a, DatabaseID b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(DatabaseID a, DatabaseID b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return m_modID + "_" + m_ID;
        }
    }

    // The entity record of a piece of content: its id and its name.
    [Serializable]
    public partial class DatabaseEntity
    {
        public DatabaseID GUID;
        public string Name;

        public DatabaseEntity(DatabaseID guid, string name)
        {
            GUID = guid;
            Name = name;
        }
    }
}
