// Stand-in for the host game's world: blocks by position, block entities, tick listeners, and lists
// of what was spawned and played. Not the game: no engine, renderer or network.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace HostStandIn
{
    public class HostWorld : IWorldAccessor, IBlockAccessor
    {
        private readonly GameHost _host;
        private readonly Dictionary<BlockPos, Block> _cells = new();
        private readonly Dictionary<BlockPos, BlockEntity> _entities = new();
        private readonly Dictionary<long, TickListener> _listeners = new();
        private long _nextListenerId = 1;
        private double _time;

        public List<Block> BlockList { get; } = new();
        public List<Item> ItemList { get; } = new();
        public List<(ItemStack Stack, Vec3d Position, Vec3d Velocity)> SpawnedItems { get; } = new();
        public List<(AssetLocation Sound, Vec3d Position)> PlayedSounds { get; } = new();

        public HostWorld(GameHost host) { _host = host; }

        public EnumAppSide Side => _host.Side;
        public ICoreAPI Api => _host;
        public IBlockAccessor BlockAccessor => this;
        public ILogger Logger => _host.Logger;
        public Random Rand { get; } = new();
        public IList<Block> Blocks => BlockList;
        public IList<Item> Items => ItemList;
        public IEnumerable<CollectibleObject> Collectibles => BlockList.Cast<CollectibleObject>().Concat(ItemList);

        public Block GetBlock(AssetLocation code) => BlockList.FirstOrDefault(b => b.Code.Equals(code));
        public Block GetBlock(int blockId) => blockId >= 0 && blockId < BlockList.Count ? BlockList[blockId] : null;
        public Item GetItem(AssetLocation code) => ItemList.Skip(1).FirstOrDefault(i => i.Code.Equals(code));
        public Item GetItem(int itemId) => itemId > 0 && itemId < ItemList.Count ? ItemList[itemId] : null;

        /// <summary>
        /// Only records the stack, position and velocity, while Vintage Story spawns an item entity
        /// into the world.
        /// </summary>
        public void SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null) =>
            SpawnedItems.Add((itemstack, position, velocity));

        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) =>
            PlaySoundAt(location, pos.X + 0.5, pos.Y + 0.5 + yOffset, pos.Z + 0.5, dualCallByPlayer, randomizePitch, range, volume);

        /// <summary>
        /// Only records the sound and position: pitch, range and volume are ignored, while the game
        /// plays the sound for players in range.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, double posX, double posY, double posZ, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) =>
            PlayedSounds.Add((location, new Vec3d(posX, posY, posZ)));

        // ── Tick listeners ───────────────────────────────────────────────
        private class TickListener
        {
            public Action<float> Callback;
            public double Interval, Last, Next;
        }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
        {
            double interval = millisecondInterval / 1000.0;
            _listeners[_nextListenerId] = new TickListener { Callback = onGameTick, Interval = interval, Last = _time, Next = _time + interval };
            return _nextListenerId++;
        }

        public void UnregisterGameTickListener(long listenerId) => _listeners.Remove(listenerId);

        /// <summary>Moves the clock on, running each listener as it falls due, with dt in seconds.</summary>
        public void AdvanceTime(float seconds)
        {
            double target = _time + seconds + 1e-9;
            while (true)
            {
                var due = _listeners.Values.Where(l => l.Next <= target).OrderBy(l => l.Next).FirstOrDefault();
                if (due == null) break;
                _time = due.Next;
                float dt = (float)(due.Next - due.Last);
                due.Last = due.Next;
                due.Next += due.Interval;
                due.Callback(dt);
            }
            _time = target;
        }

        // ── Blocks ───────────────────────────────────────────────────────
        public Block GetBlock(BlockPos pos) => _cells.TryGetValue(pos, out var block) ? block : BlockList[0];
        /// <summary>
        /// The layer argument is ignored and the same block is always given, while the game can
        /// give another layer's block here, such as its fluid.
        /// </summary>
        public Block GetBlock(BlockPos pos, int layer) => GetBlock(pos);

        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);

        /// <summary>
        /// The old block leaves (its OnBlockRemoved removes its entity), the new one is set, and its
        /// entity is created when it names an entity class.
        /// </summary>
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack)
        {
            Block old = GetBlock(pos);
            if (old.Id != 0 || _entities.ContainsKey(pos)) old.OnBlockRemoved(this, pos);
            Block block = GetBlock(blockId);
            if (blockId == 0) _cells.Remove(pos);
            else _cells[pos.Copy()] = block;
            if (block.EntityClass == null) return;

            var entity = (BlockEntity)Activator.CreateInstance(_host.EntityClasses[block.EntityClass]);
            entity.Pos = pos.Copy();
            entity.Block = block;
            foreach (var name in block.EntityBehaviorNames)
                entity.Behaviors.Add((BlockEntityBehavior)Activator.CreateInstance(_host.EntityBehaviorClasses[name], entity));
            _entities[pos.Copy()] = entity;
            entity.Initialize(_host);
        }

        /// <summary>Swaps the block and keeps its entity, which now belongs to the new block.</summary>
        public void ExchangeBlock(int blockId, BlockPos pos)
        {
            Block block = GetBlock(blockId);
            _cells[pos.Copy()] = block;
            if (_entities.TryGetValue(pos, out var entity)) entity.Block = block;
        }

        public BlockEntity GetBlockEntity(BlockPos pos) => _entities.TryGetValue(pos, out var entity) ? entity : null;

        public void RemoveBlockEntity(BlockPos pos)
        {
            if (!_entities.Remove(pos, out var entity)) return;
            entity.OnBlockRemoved();
        }

        /// <summary>The host's own break, as its tree felling uses it.</summary>
        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) =>
            GetBlock(pos).OnBlockBroken(this, pos, byPlayer, dropQuantityMultiplier);

        /// <summary>No block in the stand-in reacts to its neighbours.</summary>
        public void TriggerNeighbourBlockUpdate(BlockPos pos) { }
    }
}
