// Stand-in for the host game's server (or client) and mod loader: boots a mod folder the way the
// host does and dispatches a player's actions. Not the game: no engine, renderer or network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace HostStandIn
{
    public class GameHost : ICoreServerAPI, IServerEventAPI, IModLoader, IDisposable
    {
        public EnumAppSide Side { get; }
        public HostWorld World { get; }
        public HostLogger Logger { get; } = new();
        public Dictionary<string, object> ObjectCache { get; } = new();
        public IAssetManager Assets { get; }
        public List<ModSystem> Systems { get; } = new();
        public List<(string Code, string Message)> IngameErrors { get; } = new();

        internal readonly Dictionary<string, Type> BlockClasses = new();
        internal readonly Dictionary<string, Type> ItemClasses = new() { ["ItemAxe"] = typeof(Vintagestory.GameContent.ItemAxe), ["ItemWearable"] = typeof(Vintagestory.GameContent.ItemWearable) };
        internal readonly Dictionary<string, Type> EntityClasses = new() { ["GroundStorage"] = typeof(Vintagestory.GameContent.BlockEntityGroundStorage), ["Firepit"] = typeof(Vintagestory.GameContent.BlockEntityFirepit) };
        internal readonly Dictionary<string, Type> BehaviorClasses = new();
        internal readonly Dictionary<string, Type> EntityBehaviorClasses = new() { ["Animatable"] = typeof(Vintagestory.GameContent.BEBehaviorAnimatable) };

        /// <summary>Where the stand-in itself lies, with its own game content in assets/game.</summary>
        private static string OwnFolder => Path.GetDirectoryName(typeof(GameHost).Assembly.Location);

        private readonly string _modFolder;
        private readonly string _dataFolder;
        private readonly HashSet<string> _enabledMods;

        IWorldAccessor ICoreAPI.World => World;
        ILogger ICoreAPI.Logger => Logger;
        public IModLoader ModLoader => this;
        public IServerEventAPI Event => this;
        public event BlockBreakDelegate BreakBlock;
        public event CanUseDelegate CanUseBlock;

        private GameHost(string modFolder, string dataFolder, EnumAppSide side, IEnumerable<string> enabledMods)
        {
            _modFolder = modFolder;
            _dataFolder = dataFolder;
            _enabledMods = new HashSet<string>(enabledMods);
            Side = side;
            World = new HostWorld(this);
            Assets = new HostAssets(Path.Combine(modFolder, "assets"), Path.Combine(OwnFolder, "assets"));
        }

        /// <summary>
        /// Boots the mod in the folder: its mod systems get StartPre and Start, the game's and the
        /// mod's content is loaded, then AssetsFinalize and, on the server, StartServerSide.
        /// </summary>
        public static GameHost Start(string modFolder, string dataFolder, EnumAppSide side = EnumAppSide.Server, params string[] enabledMods)
        {
            var host = new GameHost(modFolder, dataFolder, side, enabledMods);
            host.Boot();
            return host;
        }

        private void Boot()
        {
            string modId = JObject.Parse(File.ReadAllText(Path.Combine(_modFolder, "modinfo.json")))["modid"].ToString();
            _enabledMods.Add(modId);
            var mod = new Mod { Logger = Logger, ModId = modId };
            var types = new[] { typeof(Vintagestory.GameContent.ModSystemProgressBar) }
                .Concat(Directory.GetFiles(_modFolder, "*.dll").Where(ReferencesApi).SelectMany(dll => Assembly.LoadFrom(dll).GetTypes()))
                .Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract).Distinct();
            foreach (var type in types)
            {
                var system = (ModSystem)Activator.CreateInstance(type);
                system.Mod = mod;
                if (system.ShouldLoad(Side)) Systems.Add(system);
            }

            foreach (var system in Systems) system.StartPre(this);
            foreach (var system in Systems) system.Start(this);
            var content = new ContentLoader(this);
            content.LoadDomain("game", Path.Combine(OwnFolder, "assets", "game"));
            content.LoadDomain(modId, Path.Combine(_modFolder, "assets", modId));
            foreach (var system in Systems) system.AssetsFinalize(this);
            if (Side == EnumAppSide.Server)
                foreach (var system in Systems) system.StartServerSide(this);
        }

        /// <summary>True for an assembly that is built against this API (read without loading it).</summary>
        private static bool ReferencesApi(string dll)
        {
            using var pe = new PEReader(File.OpenRead(dll));
            if (!pe.HasMetadata) return false;
            var reader = pe.GetMetadataReader();
            if (!reader.IsAssembly) return false;
            string apiName = typeof(ModSystem).Assembly.GetName().Name;
            return reader.AssemblyReferences.Any(h => reader.GetString(reader.GetAssemblyReference(h).Name) == apiName);
        }

        public void Dispose()
        {
            foreach (var system in Systems) system.Dispose();
        }

        // ── ICoreAPI ─────────────────────────────────────────────────────
        public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockEntityType) => EntityClasses[className] = blockEntityType;
        public void RegisterBlockBehaviorClass(string className, Type behaviorType) => BehaviorClasses[className] = behaviorType;

        private string ConfigPath(string filename) => Path.Combine(_dataFolder, "ModConfig", filename);

        /// <summary>The settings file in the data folder's ModConfig, or the default when there is none.</summary>
        public T LoadModConfig<T>(string filename)
        {
            string path = ConfigPath(filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T config, string filename)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(filename)));
            File.WriteAllText(ConfigPath(filename), JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        // ── IModLoader ───────────────────────────────────────────────────
        /// <summary>The booted mod and the ids the caller enabled.</summary>
        public bool IsModEnabled(string modId) => _enabledMods.Contains(modId);

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
            Systems.OfType<T>().FirstOrDefault(s => withInheritance || s.GetType() == typeof(T));

        // ── Players and what they do ─────────────────────────────────────
        public HostPlayer AddPlayer(double x = 0, double y = 0, double z = 0, float yaw = 0)
        {
            HostPlayer player = Side == EnumAppSide.Server ? new ServerPlayer(this) : new ClientPlayer(this);
            player.Entity.Pos.X = x;
            player.Entity.Pos.Y = y;
            player.Entity.Pos.Z = z;
            player.Entity.Pos.Yaw = yaw;
            return player;
        }

        private static BlockSelection Select(BlockPos pos) => new() { Position = pos.Copy(), Face = BlockFacing.UP };

        /// <summary>
        /// Right click on a block, held for the given seconds: the CanUseBlock handlers (any false
        /// ends it), then the block's interaction start, steps of 0.1 s while it holds, and its stop
        /// when a step ends the hold, or its cancel when the player lets go first. Returns the
        /// start's result.
        /// </summary>
        public bool Use(HostPlayer player, BlockPos pos, float holdSeconds = 0, Action<float> whileHeld = null)
        {
            var sel = Select(pos);
            Block block = World.GetBlock(pos);
            if (player is IServerPlayer serverPlayer && CanUseBlock != null)
                foreach (CanUseDelegate handler in CanUseBlock.GetInvocationList())
                    if (!handler(serverPlayer, sel)) return false;
            if (!block.OnBlockInteractStart(World, player, sel)) return false;

            float secondsUsed = 0;
            for (int step = 1; ; step++)
            {
                float next = (float)(step * 0.1);
                if (next > holdSeconds + 1e-4f)
                {
                    block.OnBlockInteractCancel(secondsUsed, World, player, sel, EnumItemUseCancelReason.ReleasedMouse);
                    return true;
                }
                secondsUsed = next;
                bool holds = block.OnBlockInteractStep(secondsUsed, World, player, sel);
                whileHeld?.Invoke(secondsUsed);
                if (!holds)
                {
                    block.OnBlockInteractStop(secondsUsed, World, player, sel);
                    return true;
                }
            }
        }

        /// <summary>Breaks a block: the BreakBlock handlers, then, unless one prevents it, the block's own break.</summary>
        public void Break(HostPlayer player, BlockPos pos)
        {
            float multiplier = 1;
            var handling = EnumHandling.PassThrough;
            if (player is IServerPlayer serverPlayer && BreakBlock != null)
                foreach (BlockBreakDelegate handler in BreakBlock.GetInvocationList())
                    handler(serverPlayer, Select(pos), ref multiplier, ref handling);
            if (handling != EnumHandling.PassThrough) return;
            World.GetBlock(pos).OnBlockBroken(World, pos, player, multiplier);
        }

        /// <summary>Places the held block; one item leaves the slot. Returns the failure code, or null when placed.</summary>
        public string Place(HostPlayer player, BlockPos pos)
        {
            var slot = player.InventoryManager.ActiveHotbarSlot;
            Block block = slot.Itemstack?.Block;
            if (block == null) return "noblock";
            string failureCode = null;
            if (!block.TryPlaceBlock(World, player, slot.Itemstack, Select(pos), ref failureCode)) return failureCode ?? "";
            slot.TakeOut(1);
            slot.MarkDirty();
            return null;
        }

        public void AdvanceTime(float seconds) => World.AdvanceTime(seconds);
    }

    /// <summary>Prints each line and keeps it for the caller.</summary>
    public class HostLogger : ILogger
    {
        public List<string> Lines { get; } = new();

        private void Log(string level, string format, object[] args)
        {
            string line = $"[{level}] {(args.Length == 0 ? format : string.Format(format, args))}";
            Lines.Add(line);
            Console.WriteLine(line);
        }

        public void Notification(string format, params object[] args) => Log("Notification", format, args);
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);
        public void VerboseDebug(string format, params object[] args) => Log("VerboseDebug", format, args);
    }
}
