// Stand-in of the game's type Vintagestory.GameContent.BlockLiquidContainerBase: a block class of the game.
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
    public class BlockLiquidContainerBase : Block
    {
        /// <summary>Declared override so the held interaction can be patched on this type (the game's container pours/picks up here).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }

        /// <summary>The liquid held by the container stack (its "contents" attribute, slot 0).</summary>
        public ItemStack GetContent(ItemStack containerStack)
        {
            var stack = (containerStack?.Attributes?["contents"] as ITreeAttribute)?.GetItemstack("0");
            stack?.ResolveBlockOrItem(api?.World);
            return stack;
        }

        public void SetContent(ItemStack containerStack, ItemStack content)
        {
            if (containerStack == null) return;
            if (content == null) { containerStack.Attributes.RemoveAttribute("contents"); return; }
            var tree = new TreeAttribute(); tree.SetItemstack("0", content);
            containerStack.Attributes["contents"] = tree;
        }

        /// <summary>The liquid's container properties from its "waterTightContainerProps" attribute.</summary>
        public static WaterTightContainableProps GetContainableProps(ItemStack stack)
            => stack?.Collectible?.Attributes?["waterTightContainerProps"].AsObject<WaterTightContainableProps>();

        /// <summary>Drinks the contents: their satiety per litre goes to the drinker's hunger and the container is emptied.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void tryEatStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity)
        {
            var content = GetContent(slot?.Itemstack);
            var nutrition = GetContainableProps(content)?.NutritionPropsPerLitre;
            if (content == null || nutrition == null || secondsUsed < 0.95f || byEntity?.World?.Side != EnumAppSide.Server) return;
            float litres = content.StackSize / Math.Max(0.0001f, GetContainableProps(content).ItemsPerLitre);
            var hunger = byEntity.GetBehavior<EntityBehaviorHunger>();
            if (hunger != null) hunger.Saturation += nutrition.Satiety * litres;
            SetContent(slot.Itemstack, null);
            slot.MarkDirty();
        }
    }
}
