// Stand-in for the host game's API (math types): written from the mod's calls, not the game itself.
using System;

namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public const float DEG2RAD = (float)Math.PI / 180f;
        public const float RAD2DEG = 180f / (float)Math.PI;
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// Add, Sub and Mul return new vectors and leave this one unchanged. The game's Vec3d
        /// methods change the vector itself and return it.
        /// </summary>
        public Vec3d Add(double x, double y, double z) => new(X + x, Y + y, Z + z);
        public Vec3d Sub(Vec3d other) => new(X - other.X, Y - other.Y, Z - other.Z);
        public Vec3d Mul(double factor) => new(X * factor, Y * factor, Z * factor);
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>
        /// The game's Normalize scales the vector itself and leaves a zero vector as it is; this
        /// stub returns a new vector, or a copy for zero length.
        /// </summary>
        public Vec3d Normalize()
        {
            double length = Length();
            return length == 0 ? new Vec3d(X, Y, Z) : Mul(1 / length);
        }
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class Vec3i
    {
        public int X, Y, Z;
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }

        /// <summary>The 26 cells around a cell: faces, edges and corners.</summary>
        public static readonly Vec3i[] DirectAndIndirectNeighbours = BuildNeighbours();

        private static Vec3i[] BuildNeighbours()
        {
            var list = new System.Collections.Generic.List<Vec3i>();
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                        if (x != 0 || y != 0 || z != 0) list.Add(new Vec3i(x, y, z));
            return list.ToArray();
        }
    }

    public class Vec4i
    {
        public int X, Y, Z, W;
        public Vec4i(BlockPos pos, int w) { X = pos.X; Y = pos.Y; Z = pos.Z; W = w; }
    }

    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public int dimension;

        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos(int x, int y, int z, int dim) : this(x, y, z) { dimension = dim; }

        public BlockPos Copy() => new(X, Y, Z, dimension);
        public BlockPos AddCopy(int dx, int dy, int dz) => new(X + dx, Y + dy, Z + dz, dimension);
        public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
        public BlockPos DownCopy() => AddCopy(0, -1, 0);
        public Vec3d ToVec3d() => new(X, Y, Z);

        public float HorDistanceSqTo(double x, double z)
        {
            double dx = X - x, dz = Z - z;
            return (float)(dx * dx + dz * dz);
        }

        public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z && dimension == other.dimension;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    /// <summary>
    /// Six faces. North is -Z, east +X, south +Z, west -X. A yaw of 0 looks north, and each quarter
    /// turn of yaw turns the look one face counter-clockwise seen from above (north, west, south, east).
    /// </summary>
    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new("north", new Vec3i(0, 0, -1));
        public static readonly BlockFacing EAST = new("east", new Vec3i(1, 0, 0));
        public static readonly BlockFacing SOUTH = new("south", new Vec3i(0, 0, 1));
        public static readonly BlockFacing WEST = new("west", new Vec3i(-1, 0, 0));
        public static readonly BlockFacing UP = new("up", new Vec3i(0, 1, 0));
        public static readonly BlockFacing DOWN = new("down", new Vec3i(0, -1, 0));
        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

        public string Code { get; }
        public Vec3i Normali { get; }

        private BlockFacing(string code, Vec3i normal) { Code = code; Normali = normal; }

        public BlockFacing Opposite => Array.Find(ALLFACES, f =>
            f.Normali.X == -Normali.X && f.Normali.Y == -Normali.Y && f.Normali.Z == -Normali.Z);

        public static BlockFacing FromCode(string code) => Array.Find(ALLFACES, f => f.Code == code?.ToLowerInvariant());

        public static BlockFacing HorizontalFromAngle(float yaw)
        {
            BlockFacing[] byQuarterTurn = { NORTH, WEST, SOUTH, EAST };
            int quarter = (int)Math.Round(yaw / (Math.PI / 2));
            return byQuarterTurn[((quarter % 4) + 4) % 4];
        }

        public override string ToString() => Code;
    }
}
