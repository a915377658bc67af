// Stand-in for the game's runtime references (an id a unit keeps for the battle) and their service, written
// from the plug-in's calls.
using System;
using UnityEngine;

namespace Landfall.TABS.WinConditions
{
    public partial class RuntimeReference
    {
        public Guid Guid { get; set; }

        public RuntimeReference(Guid guid)
        {
            Guid = guid;
        }
    }

    /// <summary>A request for the object that carries a given reference id.</summary>
    [Serializable]
    public partial class ReferenceRequest<T>
    {
        public Guid Guid { get; set; }

        public ReferenceRequest(string guid)
        {
            Guid = Guid.Parse(guid);
        }
    }

    /// <summary>Resolves a reference id to the unit on the field that carries it.</summary>
    public partial class RuntimeReferenceService : MonoBehaviour
    {
        public T GetReferenceTarget<T>(ReferenceRequest<T> request) where T : Component
        {
            if (request == null)
                return null;
            foreach (Unit unit in FindObjectsOfType<Unit>())
            {
                if (unit.RuntimeReference != null && unit.RuntimeReference.Guid == request.Guid)
                    return unit.GetComponent<T>();
            }
            return null;
        }
    }
}
