// Stand-in of the game's type Vintagestory.API.Datastructures.ITreeAttribute: a keyed attribute tree.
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
    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        int Count { get; }
        IAttribute[] Values { get; }
        string[] Keys { get; }
        bool HasAttribute(string key);
        bool TryGetAttribute(string key, out IAttribute value);
        void RemoveAttribute(string key);
        void SetInt(string key, int value); int GetInt(string key, int defaultValue = 0); int? TryGetInt(string key);
        void SetLong(string key, long value); long GetLong(string key, long defaultValue = 0); long? TryGetLong(string key);
        void SetFloat(string key, float value); float GetFloat(string key, float defaultValue = 0); float? TryGetFloat(string key);
        void SetDouble(string key, double value); double GetDouble(string key, double defaultValue = 0); double? TryGetDouble(string key);
        void SetBool(string key, bool value); bool GetBool(string key, bool defaultValue = false); bool? TryGetBool(string key);
        void SetString(string key, string value); string GetString(string key, string defaultValue = null);
        void SetBytes(string key, byte[] value); byte[] GetBytes(string key, byte[] defaultValue = null);
        void SetStringArray(string key, string[] value); string[] GetStringArray(string key, string[] defaultValue = null);
        void SetItemstack(string key, ItemStack stack); ItemStack GetItemstack(string key, ItemStack defaultValue = null);
        void SetBlockPos(string key, BlockPos pos); BlockPos GetBlockPos(string key, BlockPos defaultValue = null);
        void SetVec3i(string key, Vec3i v); Vec3i GetVec3i(string key, Vec3i defaultValue = null);
        string GetAsString(string key, string defaultValue = null) => TryGetAttribute(key, out var a) ? a?.GetValue()?.ToString() : defaultValue;
        int GetAsInt(string key, int defaultValue = 0) => TryGetAttribute(key, out var a) ? Convert.ToInt32(a.GetValue(), System.Globalization.CultureInfo.InvariantCulture) : defaultValue;
        bool GetAsBool(string key, bool defaultValue = false) => TryGetAttribute(key, out var a) ? a.GetValue() is bool b ? b : a.GetValue() is string s ? s == "true" : Convert.ToInt32(a.GetValue()) != 0 : defaultValue;
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
        new ITreeAttribute Clone();
        void MergeTree(ITreeAttribute tree);
        byte[] ToBytes();
        new void ToBytes(System.IO.BinaryWriter writer) { var b = ToBytes(); writer.Write(b.Length); writer.Write(b); }
        string ToJsonToken();
        /// <summary>True when every attribute of this tree is in the other tree with the same value.</summary>
        bool IsSubSetOf(IWorldAccessor worldForResolve, IAttribute other)
        {
            if (other is not ITreeAttribute o) return false;
            foreach (var kv in this)
            {
                var ov = o[kv.Key];
                if (ov == null) return false;
                if (kv.Value is ITreeAttribute t) { if (!t.IsSubSetOf(worldForResolve, ov)) return false; }
                else if (kv.Value.ToJsonToken() != ov.ToJsonToken()) return false;
            }
            return true;
        }
    }
}
