/*
 * Holds the logs or firewood loaded onto a sawhorse or splitting-log workstation in a
 * TreeTrunkInventory, persists that inventory with the block, and draws the load on top of the
 * block. OnTesselation chooses a firewood shape or a log mesh and caches it under a key built from
 * the wood type and facing. InvalidateMesh clears that cache whenever the inventory changes.
 * TakeOne removes logs one at a time, while GetSelfDrop and BuildUnloadStack turn the current load
 * into item stacks: either the workstation carrying its inventory, or the logs, firewood or trunk
 * being unloaded.
 */
using System;
using Newtonsoft.Json;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LoggingMod
{
    public class BEWorkstation : BlockEntity
    {
        /// <summary>
        /// Initialize keeps an inventory that FromTreeAttributes has already loaded and only
        /// creates one when none exists.
        /// </summary>
        public TreeTrunkInventory Inventory { get; private set; } = null!;
        /// <summary>
        /// Cached mesh for the current load, read on the tesselation thread; null means rebuild.
        /// </summary>
        private volatile MeshData? _logMesh;
        /// <summary>
        /// Holds "firewood" for a firewood load, or otherwise the wood type plus facing, such as
        /// oak-east; a mismatch forces a rebuild.
        /// </summary>
        private string _lastMeshedKey;
        /// <summary>
        /// Shared by every workstation and loaded from the game's firewood shape the first time one
        /// is needed.
        /// </summary>
        private static Shape _firewoodShape;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (Inventory == null)
            {
                Inventory = new TreeTrunkInventory(api, Pos);
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            Inventory?.ToTreeAttributes(tree);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Each load or sync replaces the inventory with a fresh one filled from the tree, then
            // drops the cached mesh so the new contents are drawn.
            Inventory = new TreeTrunkInventory(worldAccessForResolve.Api, Pos);
            Inventory.FromTreeAttributes(tree);
            InvalidateMesh();
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // Every path returns false, so the workstation's own shape is still drawn and the load
            // mesh is only added on top.
            if (Inventory == null || Inventory.Empty) return false;

            if (Inventory.LoadedFromFirewood)
            {
                if (_logMesh == null || _lastMeshedKey != "firewood")
                {
                    _logMesh = BuildFirewoodMesh(tessThreadTesselator);
                    _lastMeshedKey = "firewood";
                }
                if (_logMesh != null)
                    mesher.AddMeshData(_logMesh, 1);
                return false;
            }

            var woodType = Inventory.WoodType;
            // Nothing extra is drawn for a log load whose wood type is unknown.
            if (woodType == null) return false;

            var facing = Block.Variant.ContainsKey("side") ? Block.Variant["side"] : "north";
            var currentKey = woodType + "-" + facing;
            if (_logMesh == null || _lastMeshedKey != currentKey)
            {
                _logMesh = BuildLogMesh(tessThreadTesselator, woodType, facing);
                _lastMeshedKey = currentKey;
            }
            if (_logMesh != null)
                mesher.AddMeshData(_logMesh, 1);
            return false;
        }

        private MeshData BuildLogMesh(ITesselatorAPI tess, string woodType, string facing)
        {
            // Block codes containing splittinglog get an upright log; every other workstation gets
            // the lengthwise sawhorse log.
            return Block.Code.Path.Contains("splittinglog")
                ? BuildSplittingLogMesh(tess, woodType)
                : BuildSawhorseLogMesh(tess, woodType, facing);
        }

        private MeshData BuildSplittingLogMesh(ITesselatorAPI tess, string woodType)
        {
            var baseWood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;
            AssetLocation placedCode = TreeManager.Instance?.GetPlacedLogCode(baseWood);
            var logBlock = placedCode != null ? Api.World.GetBlock(placedCode) : null;
            if (logBlock == null || logBlock.Id == 0) return null;

            tess.TesselateBlock(logBlock, out var logMesh); if (logMesh == null) return null;

            // Scaling about the block centre to 0.375 in x and z leaves the log spanning 0.3125 to
            // 0.6875 there, and lifting it by 0.375 moves its full height to 0.375 to 1.375.
            logMesh.Scale(new Vec3f(0.5f, 0.5f, 0.5f), 0.375f, 1.0f, 0.375f);
            logMesh.Translate(0f, 0.375f, 0f);
            return logMesh;
        }

        private MeshData BuildSawhorseLogMesh(ITesselatorAPI tess, string woodType, string facing)
        {
            var baseWood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;
            // Tries the ns variant first and falls back to the default placed-log code.
            AssetLocation placedCode = TreeManager.Instance?.GetPlacedLogCode(baseWood, "ns");
            var logBlock = placedCode != null ? Api.World.GetBlock(placedCode) : null;
            if (logBlock == null || logBlock.Id == 0)
            {
                var uprightLogCode = TreeManager.Instance?.GetPlacedLogCode(baseWood);
                logBlock = uprightLogCode != null ? Api.World.GetBlock(uprightLogCode) : null;
            }
            if (logBlock == null || logBlock.Id == 0) return null;

            tess.TesselateBlock(logBlock, out var logMesh);
            if (logMesh == null) return null;
            tess.TesselateBlock(logBlock, out var logMesh2);
            if (logMesh2 == null) return null;

            // Both meshes are stretched to 1.8 blocks along z. About the centre that spans −0.4 to
            // 1.4, and zOff shifts it to about −0.894 to 0.906. The y translate moves the centre
            // from 0.5 to yOff, 1.2125.
            const float baseZ = 1.8f;
            const float s0X = 0.55f;
            const float s0Y = 0.46750003f;
            const float s1X = 0.46750003f;
            const float s1Y = 0.55f;
            const float yOff    = 1.2125f;
            const float zOff    = -0.49375f;

            // The two copies swap their x and y scales, one wider and one taller, and the second
            // sits 0.001 further along z so their coinciding faces do not flicker.
            logMesh.Scale(new Vec3f(0.5f, 0.5f, 0.5f), s0X, s0Y, baseZ);
            logMesh.Translate(0f, yOff - 0.5f, zOff);

            logMesh2.Scale(new Vec3f(0.5f, 0.5f, 0.5f), s1X, s1Y, baseZ);
            logMesh2.Translate(0f, yOff - 0.5f, zOff + 0.001f);
            var angleY = facing switch
            {
                "north" => (float)Math.PI,
                "east"  => -(float)Math.PI / 2f,
                "west"  => (float)Math.PI / 2f,
                _ => 0f,
            };
            if (angleY != 0)
            {
                logMesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, angleY, 0f);
                logMesh2.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, angleY, 0f);
            }
            // After rotation, standard and advanced sawhorses facing north or south get a
            // whole-block shift along z, toward −z for north and +z for south.
            if ((Block.Code.Path.StartsWith("sawhorsestandard") || Block.Code.Path.StartsWith("sawhorseadvanced")) && (facing == "north" || facing == "south"))
            {
                float zShift = facing == "north" ? -1f : 1f;
                logMesh.Translate(0f, 0f, zShift);
                logMesh2.Translate(0f, 0f, zShift);
            }

            // The second copy is merged into the first, so only one mesh is cached and added.
            logMesh.AddMeshData(logMesh2);
            return logMesh;
        }

        private MeshData BuildFirewoodMesh(ITesselatorAPI tess)
        {
            // A failed load leaves the field null, so the asset lookup is retried on the next
            // build.
            if (_firewoodShape == null)
            {
                var asset = Api.Assets.TryGet(new AssetLocation("game:shapes/item/firewood.json"), true);
                _firewoodShape = asset?.ToObject<Shape>();
                if (_firewoodShape == null) return null;
            }
            // Tesselated with this block as the texture source. The shape is moved 0.9375 toward
            // −z before being scaled and then rotated a quarter turn about x, both about the block
            // centre.
            tess.TesselateShape(Block, _firewoodShape, out var mesh);
            if (mesh == null) return null;
            mesh.Translate(0f, 0f, -0.9375f);
            mesh.Scale(new Vec3f(0.5f, 0.5f, 0.5f), 0.9f, 0.9f, 0.8f); // scaled down
            mesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), (float)Math.PI / 2f, 0f, 0f); // lie horizontal
            return mesh;
        }

        /// <summary>
        /// Clearing the key as well as the mesh makes the next OnTesselation rebuild even when the
        /// key would match.
        /// </summary>
        public void InvalidateMesh() { _logMesh = null; _lastMeshedKey = null; }

        /// <summary>Removes one log from inventory.</summary>
        public void TakeOne()
        {
            // Does nothing on an empty inventory. Otherwise it invalidates the mesh, and
            // MarkDirty(true) syncs the change and redraws the block.
            if (Inventory.Empty) return;
            Inventory.DecrementOne();
            InvalidateMesh();
            MarkDirty(true);
        }

        public ItemStack GetSelfDrop()
        {
            if (Inventory.Empty)
                return new ItemStack(Block, 1);

            // A loaded workstation drops as one block item whose attributes carry the serialized
            // inventory.
            var stack = new ItemStack(Block, 1);
            Inventory.ToTreeAttributes(stack.Attributes);
            return stack;
        }

        /// <summary>Creates a stack containing all loaded logs for unloading.</summary>
        public ItemStack BuildUnloadStack(IWorldAccessor world)
        {
            // Returns null when there is nothing to unload, or when the needed item or block
            // cannot be found.
            if (Inventory.Empty) return null;

            if (Inventory.LoadedFromFirewood)
            {
                var firewood = world.GetItem(new AssetLocation("game:firewood"));
                return firewood != null ? new ItemStack(firewood, Inventory.LogCount) : null;
            }

            // A missing wood type falls back to oak, and the grown- prefix is removed before block
            // codes are built.
            var wood = Inventory.WoodType ?? "oak";
            if (wood.StartsWith("grown-")) wood = wood.Substring("grown-".Length);
            var count = Inventory.LogCount;

            Block logBlock = null;
            // Only loads that came from logs unload as placed logs, one item per log. Anything
            // else, or a log block that cannot be resolved, becomes a trunk.
            if (Inventory.LoadedFromLogs)
            {
                var placedCode = TreeManager.Instance?.GetPlacedLogCode(wood);
                logBlock = placedCode != null ? world.GetBlock(placedCode) : null;
            }
            if (logBlock != null && logBlock.Id != 0)
                return new ItemStack(logBlock, count);

            // Trunk drop with correct size class
            var sizeClass = BlockTreeTrunk.GetSizeClass(count);
            // For example, wood pine with size class xs looks up
            // loggingmod:treetrunk-pine-xs-no-north, and if that yields null, the oak xs trunk is
            // used. The single trunk carries the inventory in its attributes.
            var trunkBlock = world.GetBlock(new AssetLocation($"loggingmod:treetrunk-{wood}-{sizeClass}-no-north"))
                ?? world.GetBlock(new AssetLocation("loggingmod:treetrunk-oak-xs-no-north"));
            if (trunkBlock == null) return null;

            var stack = new ItemStack(trunkBlock, 1);
            Inventory.ToTreeAttributes(stack.Attributes);
            return stack;
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            if (Inventory == null || Inventory.Empty)
            {
                dsc.AppendLine(Lang.Get("loggingmod:workstation-empty"));
            }
            else if (Inventory.LoadedFromFirewood)
            {
                // Firewood loads show only a count; log loads show the wood name and log count,
                // using unknown when no wood type is set.
                dsc.AppendLine(Lang.Get("loggingmod:workstation-firewood-loaded", Inventory.LogCount));
            }
            else
            {
                var wood = Inventory.WoodType ?? "unknown";
                dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-wood", Lang.Get("loggingmod:wood-" + wood, wood)));
                dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-logs", Inventory.LogCount));
            }
        }
    }
}
