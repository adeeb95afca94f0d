// Stand-in of the game's type Vintagestory.API.Common.JsonItemStack: an item stack as written in JSON, resolved to an ItemStack.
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
    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        public JsonObject Attributes;
        public ItemStack ResolvedItemstack;
        [Newtonsoft.Json.JsonIgnore] public ItemStack ResolvedItemStack { get => ResolvedItemstack; set => ResolvedItemstack = value; }
        // Recipes may write the size as "quantity".
        public int Quantity { get => StackSize; set => StackSize = value; }
        // A stack matches when it is of the same class and its code equals (or fits the wildcard of) this code.
        public bool Matches(IWorldAccessor world, ItemStack stack)
        {
            var code = stack?.Collectible?.Code;
            if (code == null || Code == null || stack.Class != Type) return false;
            return Code.IsWildCard ? Code.WildCardMatch(code) : Code.Equals(code);
        }
        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging = null, bool printWarningOnError = true)
        {
            CollectibleObject c = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
            if (c == null) { if (printWarningOnError) resolver.Logger?.Warning("Failed resolving a {0} with code {1} in {2}", Type, Code, sourceForErrorLogging); return false; }
            ResolvedItemstack = new ItemStack(c, StackSize);
            if (Attributes?.Token is Newtonsoft.Json.Linq.JObject) ResolvedItemstack.Attributes = Attributes.ToAttribute();
            return true;
        }
        public JsonItemStack Clone() => new JsonItemStack { Type = Type, Code = Code?.Clone(), StackSize = StackSize, Attributes = Attributes?.Clone(), ResolvedItemstack = ResolvedItemstack?.Clone() };
    }
}
