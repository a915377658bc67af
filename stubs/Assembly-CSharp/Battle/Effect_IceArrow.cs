// Stand-in for the game's ice-arrow effect and the part of a unit's DataHandler it uses, written from the
// plug-in's calls: the frozen unit is removed at once and only then is its death reported through data.unit.
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

public partial class Effect_IceArrow : MonoBehaviour
{
    private DataHandler data;

    private void Awake()
    {
        data = transform.root.GetComponentInChildren<DataHandler>();
    }

    /// <summary>The frozen unit shatters.</summary>
    public void DoEffect()
    {
        StandardDeath();
    }

    /// <summary>Removes the unit at once; then, unless it is dead already, reports the death of data.unit.</summary>
    private void StandardDeath()
    {
        DestroyImmediate(data.unit.gameObject);
        if (!data.dead)
            World.Active?.GetExistingManager<TeamSystem>()?.TriggerUnitDeathAction(data.unit);
    }
}

namespace Landfall.TABS
{
    public partial class DataHandler
    {
        /// <summary>Set as the unit dies; Dead reads it.</summary>
        internal bool dead;

        public Unit unit;
    }
}
