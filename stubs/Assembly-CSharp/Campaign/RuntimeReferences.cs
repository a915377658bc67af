// Stand-in for the game's saved unit references (ReferenceType<T>, SerializedRuntimeReference), written from the plug-in's calls.
using System;

namespace Landfall.TABS
{
    // A typed reference to a runtime object by its Guid.
    public partial class ReferenceType<T>
    {
        public Guid Guid;

        public ReferenceType(string guid)
        {
            Guid = Guid.Parse(guid);
        }
    }

    // The saved form of a runtime reference: the Guid as text.
    [Serializable]
    public partial class SerializedRuntimeReference
    {
        public string m_guid;

        public SerializedRuntimeReference(ReferenceType<Unit> reference)
        {
            m_guid = reference.Guid.ToString();
        }
    }
}
