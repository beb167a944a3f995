// Stand-in for the host game's tesselator and mesh pool: no renderer, only box meshes so the mod's
// drawing code runs and its results can be counted. Not the game itself.
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace HostStandIn
{
    public class HostTesselator : ITesselatorAPI
    {
        /// <summary>A unit cube, whatever the block.</summary>
        public void TesselateBlock(Block block, out MeshData modeldata)
        {
            modeldata = new MeshData();
            modeldata.AddBox(0, 0, 0, 1, 1, 1);
        }

        /// <summary>One box per shape element; shape units are sixteenths of a block.</summary>
        public void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata)
        {
            modeldata = new MeshData();
            foreach (var element in shape.Elements ?? [])
                modeldata.AddBox(element.From[0] / 16, element.From[1] / 16, element.From[2] / 16,
                    element.To[0] / 16, element.To[1] / 16, element.To[2] / 16);
        }
    }

    /// <summary>Collects the meshes a block entity adds.</summary>
    public class MeshPool : ITerrainMeshPool
    {
        public List<MeshData> Meshes { get; } = new();
        public void AddMeshData(MeshData data, int lodlevel = 1) => Meshes.Add(data);
    }
}
