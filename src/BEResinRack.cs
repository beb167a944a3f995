using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LoggingMod
{
    /// <summary>
    /// Resin rack sitting above a firepit. It holds one trunk. While the
    /// firepit below is within the configured heat band (Min..Max), every
    /// server tick drains resin from the trunk's resin pool at
    /// ResinDrainMlPerSecond and banks it in the rack. Banked resin is
    /// extracted in whole units of MlPerResinUnit.
    ///
    /// Above the band the rack accumulates "char heat seconds". Once they
    /// reach CharHeatSecondsRequired the trunk is charred and stops
    /// draining.
    ///
    /// The trunk is kept as an ItemStack. On retrieval the drained and char
    /// state is written back into the stack's attributes.
    /// </summary>
    public class BEResinRack : BlockEntity
    {
        // ------------------------------------------------------------------
        // Slot contents
        // ------------------------------------------------------------------

        ItemStack _trunk;
        float _resinMaxMl;
        float _resinDrainedMl;
        float _charHeatSeconds;
        bool _charred;
        float _bankedMl;

        /// <summary>
        /// Last draining state pushed to clients; a change alone forces a sync even when no resin
        /// moved.
        /// </summary>
        bool _wasActivelyDraining;

        /// <summary>
        /// Draining flag synced from the server via tree attributes. Drives
        /// the rack's "draining" animation on the client (see UpdateDrainAnimation).
        /// </summary>
        bool _syncedIsActivelyDraining;

        /// <summary>
        /// Meshes are volatile because tesselation may read them from another thread while
        /// InvalidateMesh clears them.
        /// </summary>
        volatile MeshData _mesh;
        string _lastMeshedKey;
        volatile MeshData _fillMesh;
        string _lastFillKey;

        public bool IsEmpty => _trunk == null;
        public bool IsCharred => _charred;

        /// <summary>
        /// Ready once at least one whole unit is banked; the trunk may already be gone.
        /// </summary>
        public bool IsReadyToScrape => _bankedMl >= LoggingConfig.Current.MlPerResinUnit;
        public float BankedMl => _bankedMl;

        // ------------------------------------------------------------------
        // Ticking
        // ------------------------------------------------------------------

        long _listenerId;
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // The tick only does work on the server, where the heat reading
            // is authoritative. 500 ms is plenty for a process that takes minutes.
            _listenerId = RegisterGameTickListener(OnServerTick, 500);
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            UnregisterGameTickListener(_listenerId);
        }

        public bool IsActivelyDraining
        {
            get
            {
                // A charred or absent trunk never drains, whatever the heat.
                if (_trunk == null || _charred) return false;
                // Spent trunks stop draining; with a capacity of 0 this is true at once.
                if (_resinDrainedMl >= _resinMaxMl) return false;
                float t = GetFirepitTemperature();
                var cfg = LoggingConfig.Current;
                // Both band limits are inclusive.
                return t >= cfg.MinHeatForResin && t <= cfg.MaxHeatForResin;
            }
        }

        void OnServerTick(float dt)
        {
            // The listener is registered on both sides, so the client returns here.
            if (Api.Side != EnumAppSide.Server) return;
            if (_trunk == null || _charred) return;

            float temp = GetFirepitTemperature();
            var cfg = LoggingConfig.Current;

            bool dirty = false;
            if (IsActivelyDraining)
            {
                // Clamped to what remains so drained never exceeds capacity. Example: 2 ml/s over
                // 0.5 s with 0.4 ml left drains 0.4.
                float drain = Math.Min(cfg.ResinDrainMlPerSecond * dt, _resinMaxMl - _resinDrainedMl);
                _resinDrainedMl += drain;
                // Banked resin is kept apart from drained resin so it stays collectable after the
                // trunk is removed.
                _bankedMl       += drain;
                dirty = true;
            }
            else if (temp > cfg.MaxHeatForResin)
            {
                // Char time only accumulates above the band and is never reduced by cooling.
                _charHeatSeconds += dt;
                dirty = true;
                if (_charHeatSeconds >= cfg.CharHeatSecondsRequired && !_charred)
                {
                    _charred = true;
                    InvalidateMesh();
                }
            }

            // Track draining state transitions and push them to clients so
            // the draining animation can start or stop.
            bool nowDraining = IsActivelyDraining;
            // Written every tick so the saved tree carries the current state.
            _syncedIsActivelyDraining = nowDraining;
            if (nowDraining != _wasActivelyDraining)
            {
                _wasActivelyDraining = nowDraining;
                dirty = true;
            }

            if (dirty) MarkDirty(true);
        }

        float GetFirepitTemperature()
        {
            var firepitBE = Api.World.BlockAccessor.GetBlockEntity(Pos.DownCopy()) as BlockEntityFirepit;
            // No firepit below reads as 0, which is below any positive minimum heat.
            return firepitBE?.furnaceTemperature ?? 0f;
        }

        // ------------------------------------------------------------------
        // Slot operations
        // ------------------------------------------------------------------

        public bool TryStoreTrunk(ItemStack trunk, IPlayer byPlayer)
        {
            if (_trunk != null) return false;
            // Cloned so later attribute writes do not touch the caller's stack.
            _trunk = trunk.Clone();
            // Use the capacity stored on the stack when present. Otherwise
            // compute it from the trunk's log counts and store it on the stack.
            if (_trunk.Attributes.HasAttribute("resinMaxMl"))
            {
                // A stored capacity wins even for wood no longer in the resin list.
                _resinMaxMl = _trunk.Attributes.GetFloat("resinMaxMl", 0f);
            }
            else if (IsResinCapable(_trunk))
            {
                var trunkInventory = new TreeTrunkInventory(Api, null);
                trunkInventory.FromTreeAttributes(_trunk.Attributes);
                var cfg = LoggingConfig.Current;
                int leakyCount = _trunk.Attributes.GetInt("resinLogCount", 0);
                // Example: 10 logs at 5 ml plus 2 leaky at 20 ml gives 90 ml.
                _resinMaxMl = trunkInventory.LogCount * cfg.MlPerLog + leakyCount * cfg.MlPerLeakyLog;
                // Saved on the stack so the capacity stays fixed across later placements.
                _trunk.Attributes.SetFloat("resinMaxMl", _resinMaxMl);
            }
            else
            {
                // Non-resin wood: keep the trunk but leave nothing to drain.
                _resinMaxMl = 0f;
            }
            // Drained and char state come from the stack, so a retrieved trunk resumes where it
            // stopped.
            _resinDrainedMl = _trunk.Attributes.GetFloat("resinDrainedMl", 0f);
            _charHeatSeconds = _trunk.Attributes.GetFloat("charHeatSeconds", 0f);
            _charred = _trunk.Attributes.GetBool("charred", false);
            InvalidateMesh();
            MarkDirty(true);
            return true;
        }

        public ItemStack TryRetrieveTrunk()
        {
            if (_trunk == null) return null;
            // Banked resin stays in the rack and is not written to the stack.
            var stack = _trunk;
            // Write the drained and char state back into the stack so it
            // survives being taken out and stored again.
            stack.Attributes.SetFloat("resinDrainedMl", _resinDrainedMl);
            stack.Attributes.SetFloat("charHeatSeconds", _charHeatSeconds);
            stack.Attributes.SetBool("charred", _charred);
            _trunk = null;
            _resinMaxMl = 0f;
            _resinDrainedMl = 0f;
            _charHeatSeconds = 0f;
            _charred = false;
            // The tick no longer runs without a trunk, so the draining flag is cleared here.
            _syncedIsActivelyDraining = _wasActivelyDraining = false;
            InvalidateMesh();
            MarkDirty(true);
            return stack;
        }

        /// <summary>
        /// True if the trunk's wood variant (with any "grown-" prefix removed)
        /// appears in LoggingConfig.ResinCapableWoods.
        /// </summary>
        public static bool IsResinCapable(ItemStack trunk)
        {
            string wood = trunk.Block?.Variant?.ContainsKey("wood") == true ? trunk.Block.Variant["wood"] : null;
            if (wood == null) return false;
            // Grown variants count as their base wood.
            string baseWood = wood.StartsWith("grown-") ? wood.Substring("grown-".Length) : wood;
            foreach (var cap in LoggingConfig.Current.ResinCapableWoods)
                if (baseWood == cap) return true;
            return false;
        }

        /// <summary>
        /// Removes whole resin units from the banked pool and returns the count.
        /// </summary>
        public int TryExtractResin()
        {
            // Example: 250 ml banked at 100 ml per unit yields 2 units and leaves 50 ml.
            int units = (int)(_bankedMl / LoggingConfig.Current.MlPerResinUnit);
            if (units <= 0) return 0;
            _bankedMl -= units * LoggingConfig.Current.MlPerResinUnit;
            MarkDirty(true);
            return units;
        }

        // ------------------------------------------------------------------
        // Serialization
        // ------------------------------------------------------------------

        /// <summary>
        /// Writes this rack's state into the given stack's attributes.
        /// </summary>
        public void ToItemStack(ItemStack rackStack)
        {
            var tree = new TreeAttribute();
            ToTreeAttributes(tree);
            // Merged so unrelated attributes already on the stack are kept.
            rackStack.Attributes.MergeTree(tree);
        }

        /// <summary>
        /// Reverse of <see cref="ToItemStack"/>: restores this rack's state
        /// from the given stack's attributes.
        /// </summary>
        public void FromItemStack(ItemStack rackStack)
        {
            FromTreeAttributes(rackStack.Attributes, Api.World);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (_trunk != null) tree["trunk"] = new ItemstackAttribute(_trunk);
            tree.SetFloat("resinMaxMl", _resinMaxMl);
            tree.SetFloat("resinDrainedMl", _resinDrainedMl);
            tree.SetFloat("charHeatSeconds", _charHeatSeconds);
            tree.SetBool("charred", _charred);
            tree.SetFloat("bankedMl", _bankedMl);
            tree.SetBool("isActivelyDraining", _syncedIsActivelyDraining);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            var prevPos = Pos;
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // If the base call left Pos at the origin, keep the previous
            // non-origin position.
            if (Pos.X == 0 && Pos.Y == 0 && Pos.Z == 0 &&
                prevPos != null && (prevPos.X != 0 || prevPos.Y != 0 || prevPos.Z != 0))
            {
                // Keeps a rack restored from an item stack at its placed position.
                Pos = prevPos;
            }
            var trunkAttr = tree["trunk"] as ItemstackAttribute;
            if (trunkAttr?.GetValue() is ItemStack trunk)
            {
                // Stacks loaded from attributes must be resolved before Block or Collectible can
                // be read.
                trunk.ResolveBlockOrItem(worldAccessForResolve);
                _trunk = trunk;
            }
            else _trunk = null;
            _resinMaxMl = tree.GetFloat("resinMaxMl", 0f);
            _resinDrainedMl = tree.GetFloat("resinDrainedMl", 0f);
            _charHeatSeconds = tree.GetFloat("charHeatSeconds", 0f);
            _charred = tree.GetBool("charred", false);
            _bankedMl = tree.GetFloat("bankedMl", 0f);
            _syncedIsActivelyDraining = tree.GetBool("isActivelyDraining", false);
            InvalidateMesh();
            // Server-side the flag is only stored; the animation runs on clients.
            if (Api?.Side == EnumAppSide.Client) UpdateDrainAnimation();
        }

        public void InvalidateMesh()
        {
            _mesh = null;
            _lastMeshedKey = null;
        }

        BlockEntityAnimationUtil animUtil => GetBehavior<BEBehaviorAnimatable>()?.animUtil;

        // ------------------------------------------------------------------
        // Tesselation
        // ------------------------------------------------------------------

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tess)
        {
            // The animator is created once, on the first tesselation, with the facing rotation.
            if (animUtil?.animator == null)
            {
                float rot = GetFacingAngleRad() * GameMath.RAD2DEG;
                animUtil?.InitializeAnimator("resinrack", null, null, new Vec3f(0f, rot, 0f));
            }
            bool baseOk = base.OnTesselation(mesher, tess);

            // Resin fill indicator: rises as BankedMl approaches the
            // MlPerResinUnit threshold. Cached on a bucket key (BankedMl
            // *10 floored) so we only re-tesselate when the displayed fill
            // ticks up by 0.1 ml.
            string fillKey = $"fill-{(int)(_bankedMl * 10)}";
            // Any change to the banked amount past 0.1 ml rebuilds the fill mesh, even when there
            // is no trunk.
            if (_fillMesh == null || _lastFillKey != fillKey)
            {
                _fillMesh = BuildFillIndicatorMesh(tess);
                _lastFillKey = fillKey;
            }
            // The fill mesh is added even with no trunk, since banked resin persists.
            if (_fillMesh != null) mesher.AddMeshData(_fillMesh, 1);
            if (_trunk == null) return baseOk;

            string woodType = _trunk.Block?.Variant?.ContainsKey("wood") == true ? _trunk.Block.Variant["wood"] : null;
            if (woodType == null) return baseOk;

            // Cache key includes the char flag so a freshly charred trunk
            // re-tesselates.
            string key = $"{woodType}-{_charred}";
            if (_mesh == null || _lastMeshedKey != key)
            {
                _mesh = BuildMesh(tess, woodType);
                _lastMeshedKey = key;
            }
            if (_mesh != null) mesher.AddMeshData(_mesh);
            return baseOk;
        }

        /// <summary>
        /// Maps the block's `side` variant ("south" default / east / north /
        /// west) to a Y rotation in radians.
        /// </summary>
        float GetFacingAngleRad()
        {
            string side = Block.Variant.ContainsKey("side") ? Block.Variant["side"] : "south";
            return (side switch
            {
                "south" => 0f,
                "west" => 90f,
                "north" => 180f,
                "east" => 270f,
                _ => 0f,
            }) * GameMath.DEG2RAD;
        }

        /// <summary>
        /// Fill indicator mesh from the resinrack-fill shape, raised in Y
        /// with the banked fraction of MlPerResinUnit and rotated to the
        /// rack's facing. Returns null when nothing is banked.
        /// </summary>
        MeshData BuildFillIndicatorMesh(ITesselatorAPI tess)
        {
            float threshold = LoggingConfig.Current.MlPerResinUnit;
            // Clamped to 1 so surplus past one unit does not raise it further. A zero unit size
            // gives infinity or NaN here.
            float fill = Math.Min(1f, _bankedMl / threshold);
            if (fill <= 0f) return null;

            var shapeLoc = new AssetLocation("loggingmod:resinrack-fill").WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            var shape = Shape.TryGet(Api, shapeLoc);
            if (shape == null) return null;

            // Tesselate with the rack block so the shape's textures resolve
            // against it.
            tess.TesselateShape(Block, shape, out MeshData meshdata);
            // At full fill the surface rises 0.055 blocks.
            meshdata.Translate(0, fill * 0.055f, 0);
            // Rotate around the block's centre to match the facing.
            meshdata.Rotate(new Vec3f(0.5f, 0f, 0.5f), 0f, GetFacingAngleRad(), 0f);
            return meshdata;
        }

        /// <summary>
        /// Starts or stops the rack's "draining" animation according to the
        /// synced draining flag. Only called on the client.
        /// </summary>
        void UpdateDrainAnimation()
        {
            if (animUtil == null) return;
            bool want = _syncedIsActivelyDraining;
            bool has = animUtil.activeAnimationsByAnimCode.ContainsKey("draining");

            if (want && !has)
            {
                animUtil.StartAnimation(new AnimationMetaData
                {
                    Animation = "draining",
                    Code = "draining",
                    AnimationSpeed = 1f,
                    EaseOutSpeed = 6f,
                    EaseInSpeed = 15f
                });
            }
            else if (!want && has)
            {
                animUtil.StopAnimation("draining");
            }
        }

        MeshData BuildMesh(ITesselatorAPI tess, string wood)
        {
            // Look up the placed log block for the wood type, preferring the
            // "ns" orientation.
            var baseWood = wood.StartsWith("grown-") ? wood.Substring("grown-".Length) : wood;
            // Falls back to the default orientation when no "ns" log block exists; id 0 counts as
            // missing.
            var logCode = TreeManager.Instance?.GetPlacedLogCode(baseWood, "ns");
            var logBlock = logCode != null ? Api.World.GetBlock(logCode) : null;
            if (logBlock == null || logBlock.Id == 0)
            {
                var uprightLogCode = TreeManager.Instance?.GetPlacedLogCode(baseWood);
                logBlock = uprightLogCode != null ? Api.World.GetBlock(uprightLogCode) : null;
            }
            if (logBlock == null || logBlock.Id == 0) return null;

            tess.TesselateBlock(logBlock, out var mesh);
            if (mesh == null) return null;

            tess.TesselateBlock(logBlock, out var innerMesh);
            if (innerMesh == null) return null;

            // Two overlapping scaled copies of the log, stretched along Z.
            mesh.Scale(new Vec3f(0.5f, 0.5f, 0.5f), 0.6f, 0.54f, 1.9f);
            mesh.Translate(0, 0.25f, 0);

            innerMesh.Scale(new Vec3f(0.5f, 0.5f, 0.5f), 0.54f, 0.6f, 1.9f);
            // The small Z offset separates the coincident faces of the two copies.
            innerMesh.Translate(0f, 0.25f, 0.001f);

            if (_charred)
            {
                ApplyCharredTint(mesh);
                ApplyCharredTint(innerMesh);
            }

            mesh.AddMeshData(innerMesh);

            // Rotated after merging so both copies turn together around the block centre.
            mesh.Rotate(new Vec3f(0.5f, 0f, 0.5f), 0f, GetFacingAngleRad(), 0f);
            return mesh;
        }

        /// <summary>
        /// Hook for tinting a charred trunk's mesh; currently leaves the mesh
        /// unchanged.
        /// </summary>
        static void ApplyCharredTint(MeshData mesh)
        {
        }

        // ------------------------------------------------------------------
        // Hover-info
        // ------------------------------------------------------------------

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            dsc.AppendLine(Lang.Get("loggingmod:resinrack-banked", (int)_bankedMl, (int)LoggingConfig.Current.MlPerResinUnit));
            if (_trunk == null)
            {
                dsc.AppendLine(Lang.Get("loggingmod:resinrack-empty"));
                return;
            }
            if (_charred)
            {
                dsc.AppendLine(Lang.Get("loggingmod:resinrack-charred"));
                return;
            }
            // A trunk with zero capacity reads as spent.
            if (_resinDrainedMl >= _resinMaxMl)
            {
                dsc.AppendLine(Lang.Get("loggingmod:resinrack-trunkspent"));
                return;
            }
            var cfg = LoggingConfig.Current;
            float t = GetFirepitTemperature();
            if (t < cfg.MinHeatForResin)
                dsc.AppendLine(Lang.Get("loggingmod:resinrack-toocold"));
            else if (t > cfg.MaxHeatForResin)
                dsc.AppendLine(Lang.Get("loggingmod:resinrack-overheating"));
            else
                dsc.AppendLine(Lang.Get("loggingmod:resinrack-draining", (int)_resinDrainedMl, (int)_resinMaxMl));
        }
    }
}
