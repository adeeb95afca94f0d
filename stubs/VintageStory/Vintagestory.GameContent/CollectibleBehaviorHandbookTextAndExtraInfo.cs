// Stand-in of the game's type Vintagestory.GameContent.CollectibleBehaviorHandbookTextAndExtraInfo: the behavior that builds a collectible's handbook text.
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

namespace Vintagestory.GameContent
{
    public class CollectibleBehaviorHandbookTextAndExtraInfo : CollectibleBehavior
    {
        public ExtraHandbookSection[] ExtraHandBookSections;
        public CollectibleBehaviorHandbookTextAndExtraInfo(CollectibleObject collObj) : base(collObj) { }

        /// <summary>Adds the "created by" section of a page: the grid recipes whose output is this stack. Returns whether any was found.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected bool addCreatedByInfo(ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor, ItemStack stack, List<string> components)
        {
            var recipes = capi.World.GridRecipes?.Where(r => r?.Output?.ResolvedItemStack != null && r.Output.ResolvedItemStack.Collectible.Satisfies(r.Output.ResolvedItemStack, stack)).ToList();
            if (recipes == null || recipes.Count == 0) return false;
            foreach (var r in recipes) components?.Add(r.Name?.ToString());
            return true;
        }

        /// <summary>The text of a page: its created-by lines and its extra sections.</summary>
        public List<string> GetHandbookInfo(ItemSlot inSlot, ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor)
        {
            var components = new List<string>();
            addCreatedByInfo(capi, allStacks, openDetailPageFor, inSlot.Itemstack, components);
            foreach (var s in ExtraHandBookSections ?? Array.Empty<ExtraHandbookSection>())
                components.Add(s.Title + ": " + (s.TextIsTranslationKey ? Lang.Get(s.Text) : s.Text));
            return components;
        }
    }
}
