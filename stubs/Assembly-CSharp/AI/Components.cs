// Stand-in for the game's ECS targeting components (Landfall.TABS.AI.Components), written from the plug-in's calls.
using Unity.Entities;
using Unity.Mathematics;

namespace Landfall.TABS.AI.Components
{
    /// <summary>The unit's team as a shared component: groups filter on it.</summary>
    public partial struct Team : ISharedComponentData
    {
        public int Value;
    }

    public partial struct Range : IComponentData
    {
        public float AttackRange;
    }

    public partial struct PredictedPosition : IComponentData
    {
        public float3 Value;
    }

    public partial struct HipPosition : IComponentData
    {
        public float3 Value;
    }

    public partial struct TargetPriority : IComponentData
    {
        public float Value;
    }

    public partial struct TargetThickness : IComponentData
    {
    }

    public partial struct AttackThickness : IComponentData
    {
        public float Value;
    }

    /// <summary>How many units target this one.</summary>
    public partial struct BeingTargetedBy : IComponentData
    {
        public float Value;
    }

    public partial struct Health : IComponentData
    {
        public float MaxHealth;
        public float CurrentHealth;
    }

    public partial struct UnitCost : IComponentData
    {
        public float Value;
    }

    public partial struct UnitType : IComponentData
    {
        public int Value;
        public int IsRider;
    }

    /// <summary>Marks a unit that looks for the nearest friend (FindNearestFriendTargetSystem).</summary>
    public partial struct FindNearestFriendTargeting : IComponentData
    {
        public int PrioritizeMount;
    }
}

namespace Landfall.TABS.AI.Components.Tags
{
    /// <summary>The entity this unit targets.</summary>
    public partial struct HasTargetTag : IComponentData
    {
        public Entity Target;
    }

    /// <summary>The unit that targets this entity.</summary>
    public partial struct IsTarget : IComponentData
    {
        public Entity Targetee;
    }

    /// <summary>Marks a unit that looks for enemies (FindEnemyTargetSystem).</summary>
    public partial struct FindEnemyTargeting : IComponentData
    {
    }

    /// <summary>Marks a unit that looks for its most costly friend (FindFriendlyHighestPriceTargetSystem).</summary>
    public partial struct FindFriendlyHighestPriceTargeting : IComponentData
    {
    }

    /// <summary>Marks a unit that looks for its most hurt friend (FindFriendlyTargetSystem).</summary>
    public partial struct FindFriendlyTargeting : IComponentData
    {
    }
}
