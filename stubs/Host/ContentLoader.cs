// Stand-in for the host game's asset loading: block and item types from JSON in the host's format
// (plainest subset), lang files and a plain asset lookup. Not the game itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace HostStandIn
{
    public class ContentLoader
    {
        private readonly GameHost _host;

        public ContentLoader(GameHost host)
        {
            _host = host;
            if (host.World.BlockList.Count > 0) return;
            // Block 0 is air; item ids start at 1.
            host.World.BlockList.Add(new Block { Code = new AssetLocation("game:air"), Replaceable = 9999, BlockMaterial = EnumBlockMaterial.Air });
            host.World.ItemList.Add(null);
        }

        /// <summary>Loads lang/en.json, every blocktypes/*.json and every itemtypes/*.json of a domain.</summary>
        public void LoadDomain(string domain, string folder)
        {
            string lang = Path.Combine(folder, "lang", "en.json");
            if (File.Exists(lang)) Lang.Load(domain, JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(lang)));
            foreach (var file in Files(folder, "blocktypes")) LoadTypes(domain, file, true);
            foreach (var file in Files(folder, "itemtypes")) LoadTypes(domain, file, false);
        }

        private static IEnumerable<string> Files(string folder, string sub)
        {
            string path = Path.Combine(folder, sub);
            return Directory.Exists(path) ? Directory.GetFiles(path, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal) : [];
        }

        /// <summary>A file holds one type, or an array of types.</summary>
        private void LoadTypes(string domain, string file, bool isBlock)
        {
            var json = JToken.Parse(File.ReadAllText(file), new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
            // Only code, variantgroups, class, attributes, maxstacksize, durability, tool,
            // storageFlags and, for blocks, entityClass, entityBehaviors, replaceable,
            // blockmaterial, sounds.break and behaviors are read. Every other key of a type, such
            // as shapes and textures, which the game loads, is skipped here.
            foreach (var type in json is JArray array ? array.Cast<JObject>() : [(JObject)json]) LoadType(domain, type, isBlock);
        }

        /// <summary>
        /// The attributes of one variant: a "{group}" inside a text value stands for that group's state.
        /// </summary>
        private static JsonObject VariantAttributes(JToken attributes, Dictionary<string, string> variant)
        {
            if (attributes == null) return new JsonObject(null);
            var copy = attributes.DeepClone();
            foreach (var value in copy.SelectTokens("..*").OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
                foreach (var state in variant) value.Value = ((string)value.Value).Replace("{" + state.Key + "}", state.Value);
            return new JsonObject(copy);
        }

        /// <summary>One collectible per combination of the variant groups' states, in group order.</summary>
        private void LoadType(string domain, JObject type, bool isBlock)
        {
            var variants = new List<(string Code, Dictionary<string, string> Variant)> { (type["code"].ToString(), new()) };
            foreach (var group in type["variantgroups"] ?? new JArray())
                variants = variants.SelectMany(v => group["states"].Select(state => (
                    v.Code + "-" + state,
                    new Dictionary<string, string>(v.Variant) { [group["code"].ToString()] = state.ToString() }))).ToList();

            string className = type["class"]?.ToString();
            var classes = isBlock ? _host.BlockClasses : _host.ItemClasses;
            Type classType = className != null ? classes[className] : isBlock ? typeof(Block) : typeof(Item);
            foreach (var (code, variant) in variants)
            {
                var collectible = (CollectibleObject)Activator.CreateInstance(classType);
                collectible.Code = new AssetLocation(domain, code);
                collectible.Attributes = VariantAttributes(type["attributes"], variant);
                collectible.MaxStackSize = type["maxstacksize"]?.Value<int>() ?? 64;
                collectible.Durability = type["durability"]?.Value<int>() ?? 0;
                if (type["tool"] != null) collectible.Tool = Enum.Parse<EnumTool>(type["tool"].ToString(), true);
                if (type["storageFlags"] != null) collectible.StorageFlags = (EnumItemStorageFlags)type["storageFlags"].Value<int>();

                if (collectible is Block block)
                {
                    block.Variant = variant;
                    block.EntityClass = type["entityClass"]?.ToString();
                    block.EntityBehaviorNames = type["entityBehaviors"]?.Select(b => b["name"].ToString()).ToArray() ?? [];
                    block.Replaceable = type["replaceable"]?.Value<int>() ?? 0;
                    if (type["blockmaterial"] != null) block.BlockMaterial = Enum.Parse<EnumBlockMaterial>(type["blockmaterial"].ToString(), true);
                    if (type["sounds"]?["break"] != null) block.Sounds = new BlockSounds { Break = new AssetLocation(type["sounds"]["break"].ToString()) };
                    block.BlockBehaviors = type["behaviors"]?.Select(b =>
                        (BlockBehavior)Activator.CreateInstance(_host.BehaviorClasses[b["name"].ToString()], block)).ToArray() ?? [];
                    block.Id = _host.World.BlockList.Count;
                    _host.World.BlockList.Add(block);
                }
                else
                {
                    collectible.Id = _host.World.ItemList.Count;
                    _host.World.ItemList.Add((Item)collectible);
                }
            }
        }
    }

    /// <summary>Assets by location: {root}/{domain}/{path}, the mod's folder first.</summary>
    public class HostAssets : IAssetManager
    {
        private readonly string[] _roots;
        public HostAssets(params string[] roots) { _roots = roots; }

        public IAsset TryGet(AssetLocation location, bool loadAsset = true)
        {
            foreach (var root in _roots)
            {
                string path = Path.Combine(root, location.Domain, location.Path);
                if (File.Exists(path)) return new HostAsset(File.ReadAllText(path));
            }
            return null;
        }

        private class HostAsset : IAsset
        {
            private readonly string _text;
            public HostAsset(string text) { _text = text; }
            public T ToObject<T>() => JsonConvert.DeserializeObject<T>(_text);
        }
    }
}
