// Stand-in for the game's ice-arrow effect and the part of a unit's DataHandler it uses, written from the
// plug-in's calls: the frozen unit dies once and is removed.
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

    /// <summary>Marks the unit dead and reports its death, unless it was dead already; then removes it.</summary>
    private void StandardDeath()
    {
        if (!data.dead)
        {
            data.dead = true;
            World.Active?.GetExistingManager<TeamSystem>()?.TriggerUnitDeathAction(data.unit);
        }
        Destroy(data.unit.gameObject);
    }
}

namespace Landfall.TABS
{
    public partial class DataHandler
    {
        internal bool dead;

        public Unit unit;
    }
}
