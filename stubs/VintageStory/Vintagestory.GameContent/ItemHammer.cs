// Stand-in of the game's type Vintagestory.GameContent.ItemHammer: the smithing hammer item.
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
    public class ItemHammer : Item
    {
        public string HeldTpHitAnimation => "smithing";
        /// <summary>The six strike modes on the anvil: a plain hit, an upset towards each side, and a split.</summary>
        SkillItem[] toolModes;
        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            toolModes = new[] { "hit", "upsetnorth", "upseteast", "upsetsouth", "upsetwest", "split" }.Select(code => new SkillItem { Code = new AssetLocation(code), Name = code }).ToArray();
        }
        public override SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) => toolModes;
        /// <summary>The chosen mode is kept on the hammer's stack.</summary>
        public override int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection) => slot.Itemstack.Attributes.GetInt("toolMode");
        public override void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode) => slot.Itemstack.Attributes.SetInt("toolMode", toolMode);
        // The hammer's swing and anvil strike (the game's smithing runs on the anvil block entity; here the swing's strike is a no-op).
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual string GetHeldTpHitAnimation(ItemSlot slot, Entity byEntity) => HeldTpHitAnimation;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
            => base.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnHeldActionAnimStart(ItemSlot slot, EntityAgent byEntity, EnumHandInteract type) { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual bool OnHeldAttackStep(float secondsPassed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSelection, EntitySelection entitySel) => false;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void strikeAnvil(EntityAgent byEntity, ItemSlot slot, ItemStack strikingItem) => strikeAnvilSound(byEntity, strikingItem);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void strikeAnvilSound(EntityAgent byEntity, ItemStack strikingItem) { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        /// <summary>The swing reaches its hit frame: the held stack, marked as an anvil action, strikes.</summary>
        protected void startHitAction(ItemSlot slot, EntityAgent byEntity, bool merge)
        {
            if (slot?.Itemstack == null) return;
            slot.Itemstack.TempAttributes.SetBool("isAnvilAction", true);
            strikeAnvil(byEntity, slot, slot.Itemstack);
        }
    }
}
