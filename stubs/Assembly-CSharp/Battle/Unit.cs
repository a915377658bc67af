// Stand-in for the game's Unit component, written from the plug-in's calls: a unit of a team that joins
// the TeamSystem when it starts and leaves it when it dies or is destroyed.
using System;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.WinConditions;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS
{
    public partial class Unit : MonoBehaviour
    {
        public Team Team;

        public bool dead;

        public UnitBlueprint unitBlueprint;

        public RuntimeReference RuntimeReference;

        private void Awake()
        {
            DataHandler handler = data;
            if (handler != null)
                handler.unit = this;
            if (RuntimeReference == null)
                RuntimeReference = new RuntimeReference(Guid.NewGuid());
        }

        private void Start()
        {
            if (!dead)
                World.Active?.GetOrCreateManager<TeamSystem>().AddUnit(this);
        }

        private void OnDestroy()
        {
            World.Active?.GetExistingManager<TeamSystem>()?.RemoveUnit(this);
        }
    }
}
