// Stand-in of the game's type Vintagestory.API.Datastructures.TreeAttribute: an attribute tree, with a byte form (through Json) and a JSON form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Datastructures
{
    public class TreeAttribute : ITreeAttribute
    {
        public void SetAttribute(string key, IAttribute value) => attributes[key] = value;
        public void Clear() => attributes.Clear();
        public Dictionary<string, IAttribute> attributes = new Dictionary<string, IAttribute>();
        /// <summary>Attribute type id (first byte of an attribute's byte form) to attribute class.</summary>
        public static Dictionary<int, Type> AttributeIdMapping = new Dictionary<int, Type>
        {
            { 1, typeof(IntAttribute) }, { 2, typeof(LongAttribute) }, { 3, typeof(DoubleAttribute) }, { 4, typeof(FloatAttribute) },
            { 5, typeof(StringAttribute) }, { 6, typeof(TreeAttribute) }, { 7, typeof(ItemstackAttribute) }, { 8, typeof(ByteArrayAttribute) },
            { 9, typeof(BoolAttribute) }, { 10, typeof(StringArrayAttribute) }, { 11, typeof(IntArrayAttribute) }, { 12, typeof(FloatArrayAttribute) },
            { 13, typeof(TreeArrayAttribute) }
        };
        public static int AttributeIdOf(Type type) => AttributeIdMapping.FirstOrDefault(kv => kv.Value == type).Key;
        public int GetAttributeId() => AttributeIdOf(typeof(TreeAttribute));
        /// <summary>The attribute at a slash-separated path ("a/b/c"), or null.</summary>
        public IAttribute GetAttributeByPath(string path)
        {
            IAttribute a = this;
            foreach (var part in path.Split('/')) { if (a is not ITreeAttribute t) return null; a = t[part]; }
            return a;
        }
        public void DeleteAttributeByPath(string path)
        {
            int i = path.LastIndexOf('/');
            var parent = i < 0 ? this : GetAttributeByPath(path.Substring(0, i)) as ITreeAttribute;
            parent?.RemoveAttribute(path.Substring(i + 1));
        }
        public IAttribute this[string key] { get => attributes.TryGetValue(key, out var a) ? a : null; set => attributes[key] = value; }
        public int Count => attributes.Count;
        public IAttribute[] Values => attributes.Values.ToArray();
        public string[] Keys => attributes.Keys.ToArray();
        public object GetValue() => this;
        public bool HasAttribute(string key) => attributes.ContainsKey(key);
        public bool TryGetAttribute(string key, out IAttribute value) => attributes.TryGetValue(key, out value);
        public void RemoveAttribute(string key) => attributes.Remove(key);
        T Get<T>(string key, T def) => attributes.TryGetValue(key, out var a) && a.GetValue() is T v ? v : def;
        T? TryGet<T>(string key) where T : struct => attributes.TryGetValue(key, out var a) && a.GetValue() is T v ? v : null;
        public virtual void SetInt(string key, int value) => attributes[key] = new IntAttribute(value);
        public int GetInt(string key, int defaultValue = 0) => attributes.TryGetValue(key, out var a) ? a.GetValue() switch { int i => i, long l => (int)l, float f => (int)f, double d => (int)d, _ => defaultValue } : defaultValue;
        public int? TryGetInt(string key) => HasAttribute(key) ? GetInt(key) : null;
        /// <summary>Reads any numeric, boolean or numeric-text attribute as an int.</summary>
        public int GetAsInt(string key, int defaultValue = 0) => attributes.TryGetValue(key, out var a) ? a.GetValue() switch { int i => i, long l => (int)l, float f => (int)f, double d => (int)d, bool b => b ? 1 : 0, string s when int.TryParse(s, out int v) => v, _ => defaultValue } : defaultValue;
        public virtual void SetLong(string key, long value) => attributes[key] = new LongAttribute(value);
        public long GetLong(string key, long defaultValue = 0) => attributes.TryGetValue(key, out var a) ? a.GetValue() switch { long l => l, int i => i, double d => (long)d, _ => defaultValue } : defaultValue;
        public long? TryGetLong(string key) => HasAttribute(key) ? GetLong(key) : null;
        public virtual void SetFloat(string key, float value) => attributes[key] = new FloatAttribute(value);
        public float GetFloat(string key, float defaultValue = 0) => attributes.TryGetValue(key, out var a) ? a.GetValue() switch { float f => f, double d => (float)d, int i => i, long l => l, _ => defaultValue } : defaultValue;
        public float? TryGetFloat(string key) => HasAttribute(key) ? GetFloat(key) : null;
        public virtual void SetDouble(string key, double value) => attributes[key] = new DoubleAttribute(value);
        public double GetDouble(string key, double defaultValue = 0) => attributes.TryGetValue(key, out var a) ? a.GetValue() switch { double d => d, float f => f, int i => i, long l => l, _ => defaultValue } : defaultValue;
        public double? TryGetDouble(string key) => HasAttribute(key) ? GetDouble(key) : null;
        public virtual void SetBool(string key, bool value) => attributes[key] = new BoolAttribute(value);
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public bool? TryGetBool(string key) => TryGet<bool>(key);
        /// <summary>Reads a boolean, a non-zero number or the text "true" as true.</summary>
        public bool GetAsBool(string key, bool defaultValue = false) => attributes.TryGetValue(key, out var a) ? a.GetValue() switch { bool b => b, int i => i != 0, long l => l != 0, string s => s == "true" || s == "1", _ => defaultValue } : defaultValue;
        public virtual void SetString(string key, string value) => attributes[key] = new StringAttribute(value);
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
        public void SetBytes(string key, byte[] value) => attributes[key] = new ByteArrayAttribute(value);
        public byte[] GetBytes(string key, byte[] defaultValue = null) => Get(key, defaultValue);
        public void SetStringArray(string key, string[] value) => attributes[key] = new StringArrayAttribute(value);
        public string[] GetStringArray(string key, string[] defaultValue = null) => Get(key, defaultValue);
        public void SetItemstack(string key, ItemStack stack) => attributes[key] = new ItemstackAttribute(stack);
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => Get(key, defaultValue);
        public void SetBlockPos(string key, BlockPos pos) { SetInt(key + "X", pos.X); SetInt(key + "Y", pos.Y); SetInt(key + "Z", pos.Z); }
        public BlockPos GetBlockPos(string key, BlockPos defaultValue = null) => HasAttribute(key + "X") ? new BlockPos(GetInt(key + "X"), GetInt(key + "Y"), GetInt(key + "Z")) : defaultValue;
        public void SetVec3i(string key, Vec3i v) { SetInt(key + "X", v.X); SetInt(key + "Y", v.Y); SetInt(key + "Z", v.Z); }
        public Vec3i GetVec3i(string key, Vec3i defaultValue = null) => HasAttribute(key + "X") ? new Vec3i(GetInt(key + "X"), GetInt(key + "Y"), GetInt(key + "Z")) : defaultValue;
        public ITreeAttribute GetTreeAttribute(string key) => Get<ITreeAttribute>(key, null);
        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (GetTreeAttribute(key) is ITreeAttribute t) return t;
            var tree = new TreeAttribute(); attributes[key] = tree; return tree;
        }
        public TreeAttribute Clone()
        {
            var t = new TreeAttribute();
            foreach (var kv in attributes) t.attributes[kv.Key] = kv.Value?.Clone();
            return t;
        }
        ITreeAttribute ITreeAttribute.Clone() => Clone();
        IAttribute IAttribute.Clone() => Clone();
        public void MergeTree(ITreeAttribute tree)
        {
            foreach (var kv in tree)
            {
                if (kv.Value is ITreeAttribute sub && GetTreeAttribute(kv.Key) is ITreeAttribute mine) mine.MergeTree(sub);
                else attributes[kv.Key] = kv.Value?.Clone();
            }
        }
        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        // Byte form: a typed JSON document, so every attribute kind survives the round trip.
        public byte[] ToBytes() => System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(ToTyped()));
        public void ToBytes(BinaryWriter writer) { var b = ToBytes(); writer.Write(b.Length); writer.Write(b); }
        public static TreeAttribute CreateFromBytes(byte[] data)
        {
            var t = new TreeAttribute();
            if (data == null || data.Length == 0) return t;
            t.FromTyped(Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(data)));
            return t;
        }
        /// <summary>
        /// The game's TreeAttribute reads and writes binary entries of attribute id, key and value.
        /// This stub reads an int length followed by the JSON bytes that ToBytes(BinaryWriter)
        /// writes, so data written by one cannot be read by the other.
        /// </summary>
        public void FromBytes(BinaryReader reader) { int n = reader.ReadInt32(); var t = CreateFromBytes(reader.ReadBytes(n)); attributes = t.attributes; }

        Newtonsoft.Json.Linq.JObject ToTyped()
        {
            var o = new Newtonsoft.Json.Linq.JObject();
            foreach (var kv in attributes)
            {
                if (kv.Value == null) continue;
                object v = kv.Value is TreeAttribute t ? t.ToTyped() : kv.Value is TreeArrayAttribute ta ? (object)ta.value?.Select(x => (x ?? new TreeAttribute()).ToTyped()).ToArray() : kv.Value is ItemstackAttribute isa ? (object)(isa.value == null ? null : Convert.ToBase64String(isa.value.ToBytes())) : kv.Value.GetValue();
                o[kv.Key] = new Newtonsoft.Json.Linq.JArray(kv.Value.GetType().Name, v == null ? Newtonsoft.Json.Linq.JValue.CreateNull() : Newtonsoft.Json.Linq.JToken.FromObject(v));
            }
            return o;
        }
        void FromTyped(Newtonsoft.Json.Linq.JObject o)
        {
            foreach (var p in o.Properties())
            {
                var arr = (Newtonsoft.Json.Linq.JArray)p.Value; string kind = (string)arr[0]; var v = arr[1];
                IAttribute a = kind switch
                {
                    nameof(IntAttribute) => new IntAttribute((int)v), nameof(LongAttribute) => new LongAttribute((long)v),
                    nameof(FloatAttribute) => new FloatAttribute((float)v), nameof(DoubleAttribute) => new DoubleAttribute((double)v),
                    nameof(BoolAttribute) => new BoolAttribute((bool)v), nameof(StringAttribute) => new StringAttribute((string)v),
                    nameof(ByteArrayAttribute) => new ByteArrayAttribute(v.Type == Newtonsoft.Json.Linq.JTokenType.Null ? null : Convert.FromBase64String((string)v)),
                    nameof(StringArrayAttribute) => new StringArrayAttribute(v.ToObject<string[]>()),
                    nameof(IntArrayAttribute) => new IntArrayAttribute(v.ToObject<int[]>()),
                    nameof(FloatArrayAttribute) => new FloatArrayAttribute(v.ToObject<float[]>()),
                    nameof(TreeArrayAttribute) => new TreeArrayAttribute(v.Type == Newtonsoft.Json.Linq.JTokenType.Null ? null : v.Select(x => SubTree((Newtonsoft.Json.Linq.JObject)x)).ToArray()),
                    nameof(ItemstackAttribute) => new ItemstackAttribute(v.Type == Newtonsoft.Json.Linq.JTokenType.Null ? null : ItemStack.FromBytes(Convert.FromBase64String((string)v))),
                    _ => SubTree((Newtonsoft.Json.Linq.JObject)v)
                };
                attributes[p.Name] = a;
            }
        }
        static TreeAttribute SubTree(Newtonsoft.Json.Linq.JObject o) { var t = new TreeAttribute(); t.FromTyped(o); return t; }

        public string ToJsonToken() => ToPlainJson().ToString(Newtonsoft.Json.Formatting.None);
        Newtonsoft.Json.Linq.JObject ToPlainJson()
        {
            var o = new Newtonsoft.Json.Linq.JObject();
            foreach (var kv in attributes)
                o[kv.Key] = kv.Value is TreeAttribute t ? t.ToPlainJson() : kv.Value?.GetValue() is object v && v is not ItemStack ? Newtonsoft.Json.Linq.JToken.FromObject(v) : Newtonsoft.Json.Linq.JValue.CreateNull();
            return o;
        }
        public override string ToString() => ToJsonToken();
    }
}
