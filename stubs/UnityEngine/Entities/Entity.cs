// Stand-in for Unity.Entities' Entity and component interfaces, written from the plug-in's calls.
using System;

namespace Unity.Entities
{
    /// <summary>Marks a struct as per-entity component data.</summary>
    public interface IComponentData
    {
    }

    /// <summary>Marks a struct as a shared component: entities with equal values form one chunk (filterable).</summary>
    public interface ISharedComponentData
    {
    }

    public partial struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => new Entity();

        public bool Equals(Entity other)
        {
            return Index == other.Index && Version == other.Version;
        }

        public override bool Equals(object obj)
        {
            return obj is Entity other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Index * 397 ^ Version;
        }

        public static bool operator ==(Entity a, Entity b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Entity a, Entity b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return $"Entity({Index}:{Version})";
        }
    }
}
