// Stand-in for the host game's client API: no renderer, only plain meshes of vertex positions so
// the mod's drawing code runs. Written from the mod's calls, not the game itself.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumMouseButton { Left, Middle, Right }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public ItemStack[] Itemstacks;
        public bool RequireFreeHand;
        public string HotKeyCode;
    }

    public interface IClientPlayer : IPlayer
    {
        void TriggerFpAnimation(EnumHandInteract anim);
    }

    /// <summary>Vertex positions (x, y, z per vertex) with real transforms.</summary>
    public class MeshData
    {
        public List<float> xyz = new();

        /// <summary>
        /// Only capacityVertices is used here; the other flags are ignored and only positions are
        /// kept. In the game, withNormals, withUv, withRgba and withFlags decide which vertex
        /// arrays get allocated.
        /// </summary>
        public MeshData(int capacityVertices = 24, int capacityIndices = 36, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
        {
            xyz.Capacity = capacityVertices * 3;
        }

        public int VerticesCount => xyz.Count / 3;

        private MeshData Each(Func<float, float, float, (float, float, float)> map)
        {
            for (int i = 0; i < xyz.Count; i += 3)
                (xyz[i], xyz[i + 1], xyz[i + 2]) = map(xyz[i], xyz[i + 1], xyz[i + 2]);
            return this;
        }

        public MeshData Translate(float x, float y, float z) => Each((px, py, pz) => (px + x, py + y, pz + z));

        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ) =>
            Each((px, py, pz) => (origin.X + (px - origin.X) * scaleX, origin.Y + (py - origin.Y) * scaleY, origin.Z + (pz - origin.Z) * scaleZ));

        /// <summary>Turns about the origin: about X first, then Y, then Z (radians).</summary>
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ) => Each((px, py, pz) =>
        {
            double x = px - origin.X, y = py - origin.Y, z = pz - origin.Z;
            (y, z) = (y * Math.Cos(radX) - z * Math.Sin(radX), y * Math.Sin(radX) + z * Math.Cos(radX));
            (x, z) = (x * Math.Cos(radY) + z * Math.Sin(radY), -x * Math.Sin(radY) + z * Math.Cos(radY));
            (x, y) = (x * Math.Cos(radZ) - y * Math.Sin(radZ), x * Math.Sin(radZ) + y * Math.Cos(radZ));
            return ((float)x + origin.X, (float)y + origin.Y, (float)z + origin.Z);
        });

        public void AddMeshData(MeshData other) => xyz.AddRange(other.xyz);

        public MeshData Clone()
        {
            var copy = new MeshData();
            copy.xyz.AddRange(xyz);
            return copy;
        }

        /// <summary>The eight corners of a box.</summary>
        public void AddBox(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            foreach (var x in new[] { x1, x2 })
                foreach (var y in new[] { y1, y2 })
                    foreach (var z in new[] { z1, z2 })
                        xyz.AddRange(new[] { (float)x, (float)y, (float)z });
        }
    }

    public interface ITesselatorAPI
    {
        void TesselateBlock(Block block, out MeshData modeldata);
        void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata);
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
    }
}
