// Stand-in of the game's type Vintagestory.API.Common.CraftingRecipeIngredient: one ingredient (or the output) of a crafting recipe.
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
    public class CraftingRecipeIngredient
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public string Name;
        /// <summary>The letter of the pattern this ingredient fills.</summary>
        public string Id;
        public EnumRecipeMatchType MatchingType => IsWildCard ? EnumRecipeMatchType.Wildcard : EnumRecipeMatchType.Exact;
        public int Quantity = 1;
        public JsonObject Attributes;
        public bool IsTool;
        public bool IsWildCard => Code?.Path?.Contains('*') == true;
        public string[] AllowedVariants;
        public ItemStack ResolvedItemStack;
        public ItemStack ResolvedItemstack { get => ResolvedItemStack; set => ResolvedItemStack = value; }
        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging)
        {
            if (IsWildCard) return true;
            CollectibleObject c = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
            // This stub returns false without logging, unlike the game, which logs a warning
            // naming sourceForErrorLogging.
            if (c == null) return false;
            ResolvedItemStack = new ItemStack(c, Quantity);
            if (Attributes?.Token is Newtonsoft.Json.Linq.JObject) ResolvedItemStack.Attributes = Attributes.ToAttribute();
            return true;
        }
        public bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true)
        {
            if (inputStack?.Collectible?.Code == null) return false;
            if (IsWildCard)
            {
                if (Type != inputStack.Class || Code.Domain != inputStack.Collectible.Code.Domain) return false;
                string pattern = "^" + System.Text.RegularExpressions.Regex.Escape(Code.Path).Replace("\\*", "(.*)") + "$";
                var m = System.Text.RegularExpressions.Regex.Match(inputStack.Collectible.Code.Path, pattern);
                if (!m.Success) return false;
                if (AllowedVariants != null && m.Groups.Count > 1 && !AllowedVariants.Contains(m.Groups[1].Value)) return false;
            }
            else if (ResolvedItemStack == null || ResolvedItemStack.Collectible?.Code != inputStack.Collectible.Code) return false;
            return !checkStacksize || inputStack.StackSize >= Quantity;
        }
        public CraftingRecipeIngredient Clone() => CloneTo<CraftingRecipeIngredient>();
        public T CloneTo<T>() where T : CraftingRecipeIngredient, new() => new T
        {
            Type = Type, Code = Code?.Clone(), Name = Name, Id = Id, Quantity = Quantity, Attributes = Attributes?.Clone(), IsTool = IsTool,
            AllowedVariants = (string[])AllowedVariants?.Clone(), ResolvedItemStack = ResolvedItemStack?.Clone()
        };
    }
}
