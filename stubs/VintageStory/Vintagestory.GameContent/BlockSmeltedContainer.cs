// Stand-in of the game's type Vintagestory.GameContent.BlockSmeltedContainer: a crucible of molten metal, its contents (a stack and its units) in the stack's attributes.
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
    public class BlockSmeltedContainer : Block
    {
        /// <summary>Declared override so the held interaction can be patched on this type (the game's container pours/picks up here).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }
        /// <summary>The molten metal the crucible holds, as the stack of its metal ("output") and its units ("units", 100 an ingot).</summary>
        internal KeyValuePair<ItemStack, int> GetContents(IWorldAccessor world, ItemStack stack)
        {
            var output = stack.Attributes.GetItemstack("output");
            output?.ResolveBlockOrItem(world);
            return new KeyValuePair<ItemStack, int>(output, stack.Attributes.GetInt("units"));
        }
        /// <summary>True once the crucible has cooled below its metal's melting point.</summary>
        internal bool HasSolidifed(ItemStack ownStack, ItemStack contentstack, IWorldAccessor world)
            => contentstack != null && ownStack.Collectible.GetTemperature(world, ownStack) < contentstack.Collectible.GetMeltingPoint(world, null, new DummySlot(contentstack));
    }
}
