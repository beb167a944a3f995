// Stand-in for the host game's API (block entities): written from the mod's calls and comments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new();

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            foreach (var behavior in Behaviors) behavior.Initialize(api);
        }

        /// <summary>The base entity keeps no state of its own in the tree.</summary>
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }

        /// <summary>Would send the entity to clients; the stand-in has no network.</summary>
        public virtual void MarkDirty(bool redrawOnClient = false) { }

        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }

        /// <summary>Returning true means the entity drew the block itself.</summary>
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;

        public virtual void OnBlockRemoved() { }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval) =>
            Api.World.RegisterGameTickListener(onGameTick, millisecondInterval);

        public void UnregisterGameTickListener(long listenerId) => Api.World.UnregisterGameTickListener(listenerId);

        public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();
    }

    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public ICoreAPI Api;
        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }
        public virtual void Initialize(ICoreAPI api) { Api = api; }
    }
}
