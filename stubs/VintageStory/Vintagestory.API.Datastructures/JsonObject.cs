// Stand-in of the game's type Vintagestory.API.Datastructures.JsonObject: a JSON value over Newtonsoft.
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
    public class JsonObject
    {
        public static JsonObject FromJson(string json) => new JsonObject(Newtonsoft.Json.Linq.JToken.Parse(json));
        readonly Newtonsoft.Json.Linq.JToken token;
        public JsonObject(Newtonsoft.Json.Linq.JToken token) { this.token = token; }
        public Newtonsoft.Json.Linq.JToken Token => token;
        public JsonObject this[string key] => new JsonObject(token is Newtonsoft.Json.Linq.JObject o ? o[key] : null);
        public bool Exists => token != null && token.Type != Newtonsoft.Json.Linq.JTokenType.Null && token.Type != Newtonsoft.Json.Linq.JTokenType.Undefined;
        public bool KeyExists(string key) => token is Newtonsoft.Json.Linq.JObject o && o[key] != null;
        public bool IsArray() => token is Newtonsoft.Json.Linq.JArray;
        /// <summary>The array's items (or an object's property values) as JSON objects.</summary>
        public IEnumerator<JsonObject> GetEnumerator()
        {
            if (token is Newtonsoft.Json.Linq.JArray a) foreach (var t in a) yield return new JsonObject(t);
            else if (token is Newtonsoft.Json.Linq.JObject o) foreach (var p in o.Properties()) yield return new JsonObject(p.Value);
        }
        public JsonObject[] AsArray() => token is Newtonsoft.Json.Linq.JArray a ? a.Select(t => new JsonObject(t)).ToArray() : null;
        T As<T>(T def) { try { return Exists ? token.ToObject<T>() : def; } catch { return def; } }
        public string AsString(string defaultValue = null) => As(defaultValue);
        public int AsInt(int defaultValue = 0) => As(defaultValue);
        public long AsLong(long defaultValue = 0) => As(defaultValue);
        public float AsFloat(float defaultValue = 0) => As(defaultValue);
        public double AsDouble(double defaultValue = 0) => As(defaultValue);
        public bool AsBool(bool defaultValue = false) => As(defaultValue);
        public string[] AsArray(string[] defaultValue) => As(defaultValue);
        /// <summary>
        /// The defaultDomain argument is ignored in this stub. Items are converted by Newtonsoft
        /// alone, while the game uses the domain to resolve asset locations inside the items.
        /// </summary>
        public T[] AsArray<T>(T[] defaultValue = null, string defaultDomain = null) => As(defaultValue);
        public T AsObject<T>(T defaultValue = default) => As(defaultValue);
        /// <summary>
        /// The domain argument is ignored here, unlike in the game, where it serves as the default
        /// domain for asset locations in the deserialized object.
        /// </summary>
        public T AsObject<T>(T defaultValue, string domain) => As(defaultValue);
        public JsonObject Clone() => new JsonObject(token?.DeepClone());
        public ITreeAttribute ToAttribute() => FromJson(token) as ITreeAttribute ?? new TreeAttribute();
        static IAttribute FromJson(Newtonsoft.Json.Linq.JToken t)
        {
            switch (t?.Type)
            {
                case Newtonsoft.Json.Linq.JTokenType.Object:
                    var tree = new TreeAttribute();
                    foreach (var p in ((Newtonsoft.Json.Linq.JObject)t).Properties()) tree[p.Name] = FromJson(p.Value);
                    return tree;
                case Newtonsoft.Json.Linq.JTokenType.Integer: return new LongAttribute((long)t) is var l && (long)t >= int.MinValue && (long)t <= int.MaxValue ? new IntAttribute((int)t) : l;
                case Newtonsoft.Json.Linq.JTokenType.Float: return new DoubleAttribute((double)t);
                case Newtonsoft.Json.Linq.JTokenType.Boolean: return new BoolAttribute((bool)t);
                case Newtonsoft.Json.Linq.JTokenType.Array: return new StringArrayAttribute(t.Select(x => x.ToString()).ToArray());
                default: return new StringAttribute(t?.ToString());
            }
        }
        public bool IsTrue(string attributeKey) => token is Newtonsoft.Json.Linq.JObject o && o[attributeKey] is Newtonsoft.Json.Linq.JToken v && (v.Type == Newtonsoft.Json.Linq.JTokenType.Boolean ? (bool)v : v.Type == Newtonsoft.Json.Linq.JTokenType.String && (string)v == "true");
        public JsonObject WithoutKeys(string[] keys)
        {
            if (token is not Newtonsoft.Json.Linq.JObject o) return new JsonObject(token?.DeepClone());
            var copy = (Newtonsoft.Json.Linq.JObject)o.DeepClone();
            foreach (var k in keys) copy.Remove(k);
            return new JsonObject(copy);
        }
        public JsonObject MergeWith(JsonObject other, bool overwrite)
        {
            var merged = token is Newtonsoft.Json.Linq.JObject o ? (Newtonsoft.Json.Linq.JObject)o.DeepClone() : new Newtonsoft.Json.Linq.JObject();
            if (other?.Token is Newtonsoft.Json.Linq.JObject add)
                foreach (var p in add.Properties())
                    if (overwrite || merged[p.Name] == null) merged[p.Name] = p.Value.DeepClone();
            return new JsonObject(merged);
        }
        public override string ToString() => token?.ToString();
    }
}
