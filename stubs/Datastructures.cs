// Stand-in for the host game's API (attribute trees and JSON attributes): written from the mod's calls.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute
    {
        object GetValue();
        IAttribute Clone();
    }

    /// <summary>A plain value held in an attribute tree.</summary>
    public class ScalarAttribute<T> : IAttribute
    {
        public T value;
        public ScalarAttribute(T value) { this.value = value; }
        public object GetValue() => value;
        public IAttribute Clone() => new ScalarAttribute<T>(value);
    }

    public class ItemstackAttribute : IAttribute
    {
        public ItemStack value;
        public ItemstackAttribute(ItemStack value) { this.value = value; }
        public object GetValue() => value;
        public IAttribute Clone() => new ItemstackAttribute(value?.Clone());
    }

    /// <summary>
    /// Declares only the members the mod calls; the game's ITreeAttribute has many more, among them
    /// getters and setters for doubles, longs and nested trees.
    /// </summary>
    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        int Count { get; }
        bool HasAttribute(string key);
        int GetInt(string key, int defaultValue = 0);
        void SetInt(string key, int value);
        float GetFloat(string key, float defaultValue = 0);
        void SetFloat(string key, float value);
        bool GetBool(string key, bool defaultValue = false);
        void SetBool(string key, bool value);
        string GetString(string key, string defaultValue = null);
        void MergeTree(ITreeAttribute source);
    }

    public class TreeAttribute : ITreeAttribute
    {
        private readonly Dictionary<string, IAttribute> _values = new();

        public IAttribute this[string key]
        {
            get => _values.TryGetValue(key, out var value) ? value : null;
            set
            {
                if (value == null) _values.Remove(key);
                else _values[key] = value;
            }
        }

        public int Count => _values.Count;
        public bool HasAttribute(string key) => _values.ContainsKey(key);

        private T Get<T>(string key, T defaultValue) => this[key] is ScalarAttribute<T> a ? a.value : defaultValue;

        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public void SetInt(string key, int value) => this[key] = new ScalarAttribute<int>(value);
        public float GetFloat(string key, float defaultValue = 0) => this[key] is ScalarAttribute<int> i ? i.value : Get(key, defaultValue);
        public void SetFloat(string key, float value) => this[key] = new ScalarAttribute<float>(value);
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => this[key] = new ScalarAttribute<bool>(value);
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);

        /// <summary>Copies every entry of the source in, replacing entries of the same key.</summary>
        public void MergeTree(ITreeAttribute source)
        {
            foreach (var entry in source) this[entry.Key] = entry.Value.Clone();
        }

        public object GetValue() => this;

        public IAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (var entry in _values) copy._values[entry.Key] = entry.Value.Clone();
            return copy;
        }

        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => _values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Read access to a JSON value of a content file; a missing key reads as the default.</summary>
    public class JsonObject
    {
        private readonly JToken _token;
        public JsonObject(JToken token) { _token = token; }

        public JsonObject this[string key] => new(_token is JObject obj ? obj[key] : null);
        public bool Exists => _token != null && _token.Type != JTokenType.Null;

        public string AsString(string defaultValue = null) => Exists ? _token.ToString() : defaultValue;
        public int AsInt(int defaultValue = 0) => Exists ? _token.Value<int>() : defaultValue;
        public bool AsBool(bool defaultValue = false) => Exists ? _token.Value<bool>() : defaultValue;
    }
}
