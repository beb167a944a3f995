// Stand-in for the host game's API (entities): written from the mod's calls, not the game itself.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public IWorldAccessor World;
        public EntityPos Pos = new();
    }

    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw;
        public Vec3d XYZ => new(X, Y, Z);
    }

    public class EntityControls
    {
        public bool Sneak;
        public bool ShiftKey;
    }

    /// <summary>Stat multipliers by name; 1 unless set.</summary>
    public class EntityStats
    {
        private readonly Dictionary<string, float> _values = new();
        public void Set(string key, float value) => _values[key] = value;
        public float GetBlended(string key) => _values.TryGetValue(key, out var value) ? value : 1f;
    }
}
