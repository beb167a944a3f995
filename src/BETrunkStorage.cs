/*
 * Keeps a last-in-first-out pile of trunk item stacks at one block position, capped at
 * BlockTrunkStorage.MaxSlots, and draws them as logs laid in a grid inside the block. PushTrunk
 * and PopTrunk change the list and clear the cached mesh. On the server they also swap the block
 * to the variant that matches the new fill level. OnTesselation rebuilds the mesh when it has been
 * cleared or the count has changed. ToTreeAttributes and FromTreeAttributes store the list as a
 * count key plus one indexed key per trunk, and ToItemStack and FromItemStack use the same layout
 * on an item stack's attributes so the pile can travel with the block item.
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
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LoggingMod
{
    public class BETrunkStorage : BlockEntity
    {
        /// <summary>
        /// Index 0 is the bottom of the pile: PushTrunk appends and PopTrunk removes from the end.
        /// The index also chooses the render slot in BuildMesh.
        /// </summary>
        private readonly System.Collections.Generic.List<ItemStack> _trunks = new(BlockTrunkStorage.MaxSlots);
        /// <summary>
        /// Cached terrain mesh, volatile because inventory changes clear it while OnTesselation
        /// reads it; null means rebuild on the next tesselation.
        /// </summary>
        private volatile MeshData? _mesh;
        /// <summary>
        /// Trunk count the cached mesh was built for, so OnTesselation also rebuilds whenever the
        /// list size differs from what was meshed.
        /// </summary>
        private int _lastMeshedCount;

        // ── Public API ──────────────────────────────────────────────
        public int TrunkCount => _trunks.Count;
        public bool IsEmpty => _trunks.Count == 0;
        public bool IsFull => _trunks.Count >= BlockTrunkStorage.MaxSlots;

        /// <summary>
        /// Silently ignores the stack when the pile is already at MaxSlots, so callers that need to
        /// know whether it was stored should check IsFull first.
        /// </summary>
        public void PushTrunk(ItemStack trunk)
        {
            if (_trunks.Count < BlockTrunkStorage.MaxSlots)
            {
                _trunks.Add(trunk);
                _mesh = null;
                UpdateFillVariant();
            }
        }

        public ItemStack PopTrunk()
        {
            // Returns null rather than throwing when the pile is empty.
            if (_trunks.Count == 0) return null;
            var last = _trunks[_trunks.Count - 1];
            _trunks.RemoveAt(_trunks.Count - 1);
            _mesh = null;
            UpdateFillVariant();
            return last;
        }

        /// <summary>
        /// Only the server swaps block variants; the exchanged block and MarkDirty carry the change
        /// to clients. The fill name comes from the count: 0 gives empty, 1 to 3 give the numbered
        /// names, and anything higher gives full. For example, two trunks in a block whose variant
        /// has wood pine and side east look up loggingmod:trunkstorage-pine-2trunk-east, and if
        /// that lookup yields null, the oak block with the same fill and side.
        /// </summary>
        private void UpdateFillVariant()
        {
            if (Api == null || Api.Side != EnumAppSide.Server) return;

            string fill = _trunks.Count switch
            {
                0 => "empty",
                1 => "1trunk",
                2 => "2trunk",
                3 => "3trunk",
                _ => "full"
            };

            // Missing variant keys fall back to north and oak, so the looked-up code always has
            // all three parts.
            string side = Block.Variant.ContainsKey("side") ? Block.Variant["side"] : "north";
            string wood = Block.Variant.ContainsKey("wood") ? Block.Variant["wood"] : "oak";
            var newBlock = Api.World.GetBlock(new AssetLocation($"loggingmod:trunkstorage-{wood}-{fill}-{side}"))
                        ?? Api.World.GetBlock(new AssetLocation($"loggingmod:trunkstorage-oak-{fill}-{side}"));

            // Skips unknown blocks (id 0) and the case where the fill level leaves the variant
            // unchanged, avoiding a redundant exchange and network update.
            if (newBlock != null && newBlock.Id != 0 && newBlock.Id != Block.Id)
            {
                // ExchangeBlock replaces the block in place without removing this block entity, so
                // the trunk list survives the variant swap; MarkDirty(true) then sends the state
                // and requests a redraw.
                Api.World.BlockAccessor.ExchangeBlock(newBlock.Id, Pos);
                MarkDirty(true);
            }
        }

        // ── Serialization ────────────────────────────────────────
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Layout is trunkCount plus keys trunk0, trunk1, and so on; FromTreeAttributes,
            // ToItemStack and FromItemStack all depend on these exact key names.
            tree.SetInt("trunkCount", _trunks.Count);
            for (int i = 0; i < _trunks.Count; i++)
                tree["trunk" + i] = new ItemstackAttribute(_trunks[i]);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
        {
            base.FromTreeAttributes(tree, world);
            // Clearing first makes each sync replace the list rather than append to it. Entries
            // that are missing or hold no stack are skipped, so the loaded list can be shorter
            // than trunkCount.
            _trunks.Clear();
            int cnt = tree.GetInt("trunkCount", 0);
            for (int i = 0; i < cnt; i++)
            {
                if (tree["trunk" + i] is ItemstackAttribute isa && isa.GetValue() is ItemStack s)
                {
                    // Stacks read from attributes need their block or item resolved against the
                    // world before Block, Variant or Clone can be used on them.
                    s.ResolveBlockOrItem(world);
                    _trunks.Add(s);
                }
            }
            _mesh = null;
        }

        public void ToItemStack(ItemStack stack)
        {
            // Write all trunk data to the outgoing item stack so it survives block removal
            var tree = new TreeAttribute();
            // Only trunkCount and the trunk keys are copied from the temporary tree; anything else
            // the base class writes there stays off the stack.
            ToTreeAttributes(tree);
            stack.Attributes.SetInt("trunkCount", tree.GetInt("trunkCount", 0));
            for (int i = 0; i < _trunks.Count; i++)
                stack.Attributes["trunk" + i] = tree["trunk" + i];
        }

        /// <summary>
        /// Uses Api.World, so it must run after the block entity is initialized. It ends with
        /// UpdateFillVariant, which on the server may exchange the block so its variant matches the
        /// restored count.
        /// </summary>
        public void FromItemStack(ItemStack stack)
        {
            // Restore trunk data from an incoming item stack
            _trunks.Clear();
            int cnt = stack.Attributes.GetInt("trunkCount", 0);
            for (int i = 0; i < cnt; i++)
            {
                if (stack.Attributes["trunk" + i] is ItemstackAttribute isa && isa.GetValue() is ItemStack s)
                {
                    s.ResolveBlockOrItem(Api.World);
                    _trunks.Add(s);
                }
            }
            _mesh = null;
            UpdateFillVariant();
        }

        public ItemStack[] GetStoredTrunks()
        {
            // Returns clones so callers cannot change the stored stacks through the array.
            return _trunks.Select(t => t.Clone()).ToArray();
        }

        // ── Tesselation ──────────────────────────────────────────
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tess)
        {
            // An empty pile makes BuildMesh return null, so _mesh stays null and nothing extra is
            // added.
            if (_mesh == null || _lastMeshedCount != _trunks.Count)
            {
                _mesh = BuildMesh(tess);
                _lastMeshedCount = _trunks.Count;
            }
            if (_mesh != null)
                mesher.AddMeshData(_mesh, 1);
            // Returning false lets the game still draw the block's own shape, with the logs added
            // on top.
            return false;
        }

        private MeshData BuildMesh(ITesselatorAPI tess)
        {
            if (_trunks.Count == 0) return null;

            var side = Block.Variant.ContainsKey("side") ? Block.Variant["side"] : "north";

            var mesh = new MeshData(24 * 16, 36 * 16, false, true, true, true);

            // Slot rectangles in block x/y. Slots 0 and 1 form the bottom row (left, right) and 2
            // and 3 the top row, so a growing pile fills the bottom row first. Slot 0 gives width
            // 0.375, height 0.4375 and centre (0.3125, 0.34375).
            var slotBounds = new (float x1, float y1, float x2, float y2)[]
            {
                (0.125f, 0.125f, 0.5f, 0.5625f),
                (0.5f, 0.125f, 0.875f, 0.5625f),
                (0.125f, 0.5625f, 0.5f, 1f),
                (0.5f, 0.5625f, 0.875f, 1f),
            };

            // Per-slot depth nudges, applied along the facing axis in AddLogHalf.
            float[] staggerOffsets = { 0.05f, -0.04f, -0.06f, 0.03f };

            for (int i = 0; i < _trunks.Count && i < BlockTrunkStorage.MaxSlots; i++)
            {
                var stack = _trunks[i];
                var woodType = GetWoodType(stack);
                // Trunks whose wood cannot be read, or whose log block cannot be found, are
                // skipped. Their slot is left empty in the mesh while later trunks keep their own
                // slot positions.
                if (woodType == null) continue;

                var wood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;

                // Use placed log block (log-placed-{wood}-ns) for mesh
                AssetLocation placedCode = TreeManager.Instance?.GetPlacedLogCode(wood, "ns");
                Block logBlock = placedCode != null ? Api.World.GetBlock(placedCode) : null;
                if (logBlock == null || logBlock.Id == 0)
                {
                    // Falls back to the default placed-log code when the ns variant is missing or
                    // unknown.
                    var uprightLogCode = TreeManager.Instance?.GetPlacedLogCode(wood);
                    logBlock = uprightLogCode != null ? Api.World.GetBlock(uprightLogCode) : null;
                }
                if (logBlock == null || logBlock.Id == 0) continue;
                tess.TesselateBlock(logBlock, out var logMesh);
                if (logMesh == null) continue;

                tess.TesselateBlock(logBlock, out var logMesh2);
                if (logMesh2 == null) continue;

                var (x1, y1, x2, y2) = slotBounds[i];
                var w = x2 - x1;
                var h = y2 - y1;

                // Each log is built from two halves along z. Each half is scaled to 0.9625 of a
                // block and shifted by ±0.48125, so together they span about 1.925 blocks deep,
                // centred on the slot.
                const float slotScale = 1.925f;
                var halfZScale = slotScale / 2f;
                var halfOffset = slotScale / 4f; // offset each half by half its post-scale length
                var cx = (x1 + x2) / 2f;
                var cy = (y1 + y2) / 2f;

                // Yaw for the block's side: north turns half a turn, east and west a quarter turn
                // in opposite directions, and south or any other value stays unrotated.
                var angleY = side switch
                {
                    "north" => (float)Math.PI,
                    "east" => -(float)Math.PI / 2f,
                    "west" => (float)Math.PI / 2f,
                    _ => 0f,
                };

                var stagger = staggerOffsets[i];
                var baseZ = -0.4f;

                // Two overlapping pairs are drawn. The first keeps full width at 90% height, and
                // the second uses 90% width at full height, nudged 0.001 along z so the coinciding
                // faces of the two pairs do not flicker.
                AddLogHalf(tess, logBlock, mesh, w, h * 0.9f,  halfZScale, cx, cy, baseZ, -halfOffset, angleY, side, stagger, 0f);
                AddLogHalf(tess, logBlock, mesh, w, h * 0.9f,  halfZScale, cx, cy, baseZ,  halfOffset, angleY, side, stagger, 0f);
                AddLogHalf(tess, logBlock, mesh, w * 0.9f,  h, halfZScale, cx, cy, baseZ, -halfOffset, angleY, side, stagger, 0.001f);
                AddLogHalf(tess, logBlock, mesh, w * 0.9f,  h, halfZScale, cx, cy, baseZ,  halfOffset, angleY, side, stagger, 0.001f);
            }

            // Null when no trunk produced geometry, so OnTesselation adds nothing and tries again
            // next time.
            return mesh.VerticesCount > 0 ? mesh : null;
        }

        /// <summary>
        /// Tesselates a fresh copy of the log for each half, so scaling and moving one half never
        /// touches another. Scaling is about the block centre, so translating by (cx − 0.5, cy −
        /// 0.5) moves the centre onto the slot centre. The rotation then turns the half about the
        /// block centre, and the facing push and stagger that follow act along world axes.
        /// </summary>
        private static void AddLogHalf(ITesselatorAPI tess, Block logBlock, MeshData combined,
            float w, float h, float halfZScale, float cx, float cy, float baseZ, float halfOffset, float angleY, string facing, float stagger, float zFightOffset)
        {
            tess.TesselateBlock(logBlock, out var half);
            if (half == null) return;
            half.Scale(new Vec3f(0.5f, 0.5f, 0.5f), w, h, halfZScale);
            half.Translate(cx - 0.5f, cy - 0.5f, baseZ + zFightOffset);
            half.Translate(0f, 0f, halfOffset);
            if (angleY != 0)
                half.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, angleY, 0f);

            // Push toward open side
            switch (facing)
            {
                // North and south shift 0.925 along z while east and west shift only 0.1 along x;
                // any other side value gets no shift.
                case "north": half.Translate(0f, 0f, -0.925f); break;
                case "south": half.Translate(0f, 0f, 0.925f); break;
                case "east": half.Translate(0.1f, 0f, 0f); break;
                case "west": half.Translate(-0.1f, 0f, 0f); break;
            }

            // Stagger so logs don't look uniformly placed
            switch (facing)
            {
                // The sign depends on the facing, e.g. slot 0's 0.05 moves toward +z when facing
                // north and toward −z when facing south; other side values get no stagger.
                case "north": half.Translate(0f, 0f, stagger); break;
                case "south": half.Translate(0f, 0f, -stagger); break;
                case "east": half.Translate(-stagger, 0f, 0f); break;
                case "west": half.Translate(stagger, 0f, 0f); break;
            }

            combined.AddMeshData(half);
        }

        private static string GetWoodType(ItemStack trunk)
        {
            // Try variant first
            if (trunk.Block?.Variant?.ContainsKey("wood") == true)
                return trunk.Block.Variant["wood"];

            // Otherwise read log-placed-{wood}-{size} from the code inside attributes
            var attrs = trunk.Attributes;
            // Returns null when neither the block variant nor the stored code yields a name.
            if (attrs == null) return null;

            // For a code like log-placed-oak-ud, the prefix is removed to give oak-ud, and the
            // text before the last dash, oak, is returned; lastDash > 0 rejects an empty wood
            // name.
            if (attrs["slots"] is ITreeAttribute attrBag &&
                attrBag["0"] is ITreeAttribute slotAttr)
            {
                var code = slotAttr.GetString("code");
                if (code != null && code.StartsWith("log-placed-"))
                {
                    var rest = code.Substring("log-placed-".Length);
                    var lastDash = rest.LastIndexOf('-');
                    if (lastDash > 0)
                        return rest.Substring(0, lastDash);
                }
            }

            return null;
        }

        // ── Info display ─────────────────────────────────────────
        private static int GetLogCount(ItemStack trunk)
        {
            // Reads slot 0 as a stored item stack and returns its size as the log count; any other
            // attribute shape gives 0.
            if (trunk.Attributes?["slots"] is ITreeAttribute slots &&
                slots["0"] is ItemstackAttribute isa &&
                isa.GetValue() is ItemStack inner)
            {
                return inner.StackSize;
            }
            return 0;
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            var count = _trunks.Count;
            dsc.AppendLine(Lang.Get("loggingmod:trunkstorage-slots", count, BlockTrunkStorage.MaxSlots));
            // Lists from the top of the pile down, numbered by slot, then pads the list with
            // empty-slot lines up to MaxSlots.
            for (int i = count - 1; i >= 0; i--)
            {
                var wood = GetWoodType(_trunks[i]);
                // Size comes only from the trunk block's size variant, and "?" is shown when it
                // has none; an unreadable wood shows as unknown.
                var size = _trunks[i].Block?.Variant?.ContainsKey("size") == true ? _trunks[i].Block.Variant["size"] : null;
                var logs = GetLogCount(_trunks[i]);
                var woodName = wood != null ? Lang.Get("loggingmod:wood-" + wood, wood) : "unknown";
                var sizeName = size ?? "?";
                dsc.AppendLine(Lang.Get("loggingmod:trunkstorage-entry", i + 1, woodName, sizeName, logs));
            }
            if (count < BlockTrunkStorage.MaxSlots)
            {
                // Empty-slot numbers are 1-based and continue after the filled slots.
                for (int i = count; i < BlockTrunkStorage.MaxSlots; i++)
                    dsc.AppendLine(Lang.Get("loggingmod:trunkstorage-slot-empty", i + 1));
            }
        }
    }
}
