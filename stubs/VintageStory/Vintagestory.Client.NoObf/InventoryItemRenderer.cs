// Stand-in of the game's type Vintagestory.Client.NoObf.InventoryItemRenderer: the client's item icon renderer: it resolves the stack a slot shows (drawing is a no-op).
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

namespace Vintagestory.Client.NoObf
{
    public class InventoryItemRenderer
    {
        private readonly ClientMain game;

        public InventoryItemRenderer(ClientMain game) { this.game = game; }

        /// <summary>The stack of the slot last drawn as an icon.</summary>
        public ItemStack LastRenderedStack { get; private set; }
        /// <summary>The stack the last render info was built for.</summary>
        public static ItemStack LastRenderInfoStack { get; private set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, float dt, bool shading = true, bool origRotate = false, bool showStackSize = true)
        {
            LastRenderedStack = inSlot?.Itemstack;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ItemRenderInfo GetItemStackRenderInfo(ClientMain game, ItemSlot inSlot, EnumItemRenderTarget ground, float dt)
        {
            ItemStack stack = inSlot.Itemstack;
            LastRenderInfoStack = stack;
            return new ItemRenderInfo();
        }
    }
}
