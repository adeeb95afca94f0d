// Stand-in of the maker's library type ArcanumLib.Items.ItemChargeConfig: where an item keeps its charge attributes and how charges are shown and gated.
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

namespace ArcanumLib.Items
{
    public class ItemChargeConfig
    {
        /// <summary>Prefix of the charge value attributes ("prefix" + short key).</summary>
        public string AttributePrefix = "arcanumlib:attr:";
        public List<string> LegacyAttributePrefixes = new List<string>();
        /// <summary>Prefix of the charge metadata attributes (max, per unit, materials).</summary>
        public string MetaPrefix = "arcanumlib:";
        public List<string> LegacyMetaPrefixes = new List<string>();
        public float DefaultChargeMax = 100f;
        public float DefaultChargePerUnit = 8f;
        /// <summary>Charge at or above which the item works at full strength.</summary>
        public float FullChargeThreshold = 24f;
        public float MinActiveMultiplier = 0.4f;
        public float MaxActiveMultiplier = 1f;
        /// <summary>Charge below which the item counts as empty.</summary>
        public float DepletedThreshold = 0.05f;
        public Func<string, string> DisplayNameResolver;
        public Func<string, string> UnitResolver;
        public Func<string, ItemStack, string> MaterialDisplayNameResolver;

        public bool IsTimeChargeAttribute(string shortKey) => shortKey != null && shortKey.EndsWith("chargehours", StringComparison.OrdinalIgnoreCase);
        public bool IsUseChargeAttribute(string shortKey) => shortKey != null && (shortKey.EndsWith("charges", StringComparison.OrdinalIgnoreCase) || (shortKey.EndsWith("charge", StringComparison.OrdinalIgnoreCase)));
        public bool IsChargeAttribute(string shortKey) => IsTimeChargeAttribute(shortKey) || IsUseChargeAttribute(shortKey);
    }
}
