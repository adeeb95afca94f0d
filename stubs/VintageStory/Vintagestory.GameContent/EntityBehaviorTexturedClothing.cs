// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorTexturedClothing: the player's skin behaviour; reloadSkin reads the worn stacks (the transmog patch rewrites that read).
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
    public abstract class EntityBehaviorTexturedClothing : EntityBehaviorContainer
    {
        protected ICoreClientAPI capi;
        public EntityBehaviorTexturedClothing(Entity entity) : base(entity) { capi = entity?.Api as ICoreClientAPI; }

        /// <summary>The stacks whose textures were laid onto the skin at the last reload.</summary>
        public List<ItemStack> SkinStacks { get; } = new List<ItemStack>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void reloadSkin()
        {
            SkinStacks.Clear();
            if (Inventory == null) return;
            foreach (ItemSlot slot in Inventory)
            {
                ItemStack stack = slot.Itemstack;
                if (stack != null) SkinStacks.Add(stack);
            }
        }
    }
}
