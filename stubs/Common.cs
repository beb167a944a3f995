// Stand-in for the host game's API (core types): written from the mod's calls, not the game itself.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
    /// <summary>
    /// The game's EnumHandling also has Handled, between PassThrough and PreventDefault. It marks a
    /// call as handled without preventing the default. This enum has only three values, so no
    /// behavior here can report Handled.
    /// </summary>
    public enum EnumHandling { PassThrough, PreventDefault, PreventSubsequent }
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Spear, Bow, Shears, Sickle, Hoe, Saw, Chisel, Scythe, Sling, Wrench, Probe, Meter, Drill, Mace }
    public enum EnumItemClass { Block, Item }
    public enum EnumMergePriority { AutoMerge, DirectMerge, ConfirmedMerge }
    public enum EnumItemUseCancelReason { ReleasedMouse, MovedAway, ChangeSlot, Destroyed, Death, OpenedGui }
    public enum EnumHandInteract { None, HeldItemAttack, HeldItemInteract, BlockInteract }
    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Fire, Meta, Other }
    public enum EnumGameMode { Guest, Survival, Creative, Spectator }

    [Flags]
    public enum EnumItemStorageFlags { General = 1, Backpack = 2, Metallurgy = 4, Jewellery = 8, Alchemy = 16, Agriculture = 32, Currency = 64, Outfit = 128, Offhand = 256, Arrow = 512, Skill = 1024, Custom1 = 2048 }

    /// <summary>A domain and a path; "domain:path", and "path" alone is in the game domain.</summary>
    public class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain { get; }
        public string Path { get; }

        public AssetLocation(string code)
        {
            int colon = code.IndexOf(':');
            Domain = colon < 0 ? "game" : code[..colon];
            Path = colon < 0 ? code : code[(colon + 1)..];
        }

        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

        public AssetLocation WithPathPrefixOnce(string prefix) => Path.StartsWith(prefix) ? this : new(Domain, prefix + Path);
        public AssetLocation WithPathAppendixOnce(string appendix) => Path.EndsWith(appendix) ? this : new(Domain, Path + appendix);

        public bool Equals(AssetLocation other) => other != null && Domain == other.Domain && Path == other.Path;
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public override string ToString() => Domain + ":" + Path;
    }

    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void VerboseDebug(string format, params object[] args);
    }

    public class Mod
    {
        public ILogger Logger { get; set; }
        public string ModId { get; set; }
    }

    public abstract class ModSystem
    {
        public Mod Mod { get; set; }
        public virtual bool ShouldLoad(EnumAppSide side) => true;
        public virtual void StartPre(ICoreAPI api) { }
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void StartServerSide(Server.ICoreServerAPI api) { }
        public virtual void Dispose() { }
    }

    public interface IModLoader
    {
        bool IsModEnabled(string modId);
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public interface IAsset
    {
        T ToObject<T>();
    }

    public interface IAssetManager
    {
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        IAssetManager Assets { get; }
        Dictionary<string, object> ObjectCache { get; }
        void RegisterBlockClass(string className, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockEntityType);
        void RegisterBlockBehaviorClass(string className, Type behaviorType);
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T config, string filename);
    }

    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        ICoreAPI Api { get; }
        IBlockAccessor BlockAccessor { get; }
        ILogger Logger { get; }
        Random Rand { get; }
        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        IEnumerable<CollectibleObject> Collectibles { get; }
        Block GetBlock(AssetLocation code);
        Block GetBlock(int blockId);
        Item GetItem(AssetLocation code);
        Item GetItem(int itemId);
        void SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, double posX, double posY, double posZ, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
        void UnregisterGameTickListener(long listenerId);
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack);
        void ExchangeBlock(int blockId, BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos pos);
        void RemoveBlockEntity(BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        void TriggerNeighbourBlockUpdate(BlockPos pos);
    }

    /// <summary>
    /// Only the position and the face are kept. The game's selection also carries the hit position
    /// within the block and the index of the selection box that was hit.
    /// </summary>
    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        IInventory GetOwnInventory(string inventoryClassName);
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    }

    /// <summary>
    /// Only the entity, the inventory manager and the world data are given. The game's player also
    /// exposes its player id, name and other per-player state.
    /// </summary>
    public interface IPlayer
    {
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        IWorldPlayerData WorldData { get; }
    }

    public interface IBlockEntityContainer
    {
        IInventory Inventory { get; }
    }

    public interface IAnimationManager
    {
        bool StartAnimation(string animCode);
        void StopAnimation(string animCode);
    }

    public class AnimationMetaData
    {
        public string Animation;
        public string Code;
        public float AnimationSpeed = 1;
        public float EaseInSpeed = 1;
        public float EaseOutSpeed = 1;
    }

    /// <summary>A shape file: boxes given by their two corners, in sixteenths of a block.</summary>
    public class Shape
    {
        public ShapeElement[] Elements;

        public static Shape TryGet(ICoreAPI api, AssetLocation location) => api.Assets.TryGet(location)?.ToObject<Shape>();
    }

    public class ShapeElement
    {
        public string Name;
        public double[] From;
        public double[] To;
    }

    public class BlockSounds
    {
        public AssetLocation Break;
        public AssetLocation GetBreakSound(IPlayer byPlayer) => Break;
    }

    /// <summary>A player's entity.</summary>
    public class EntityPlayer : Entity
    {
        public IPlayer Player;
        public Vec3d LocalEyePos = new(0, 1.6, 0);
        public EntityControls Controls = new();
        public EntityStats Stats = new();
        public IAnimationManager AnimManager;
        public ItemSlot LeftHandItemSlot;
    }
}
