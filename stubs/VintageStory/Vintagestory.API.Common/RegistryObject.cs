// Stand-in of the game's type Vintagestory.API.Common.RegistryObject: the base of registered blocks and items: code and variants.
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
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public abstract class RegistryObject
    {
        public AssetLocation Code;
        public string Class;
        public string[] VariantGroups;
        public RelaxedReadOnlyDictionary<string, string> Variant = new RelaxedReadOnlyDictionary<string, string>();
        public string FirstCodePart(int partsToSkip = 0) { var p = Code?.Path.Split('-'); return p != null && p.Length > partsToSkip ? p[partsToSkip] : null; }
        public string LastCodePart(int partsToSkip = 0) { var p = Code?.Path.Split('-'); return p != null && p.Length > partsToSkip ? p[p.Length - 1 - partsToSkip] : null; }
        public string CodeEndWithoutParts(int partsToRemove) { var p = Code.Path.Split('-'); return string.Join("-", p.Take(Math.Max(0, p.Length - partsToRemove))); }
        public AssetLocation CodeWithVariant(string type, string value)
        {
            var v = new System.Collections.Generic.OrderedDictionary<string, string>(); foreach (var kv in Variant) v[kv.Key] = kv.Value; v[type] = value;
            return new AssetLocation(Code.Domain, FirstCodePart() + "-" + string.Join("-", v.Values));
        }
        public AssetLocation CodeWithParts(params string[] parts) { var p = Code.Path.Split('-'); return new AssetLocation(Code.Domain, string.Join("-", p.Take(p.Length - parts.Length).Concat(parts))); }
        public AssetLocation CodeWithPath(string path) => Code.CopyWithPath(path);
        public bool WildCardMatch(AssetLocation pattern) => pattern.WildCardMatch(Code);
        public bool WildCardMatch(string pattern) => new AssetLocation(pattern).WildCardMatch(Code);
    }
}
