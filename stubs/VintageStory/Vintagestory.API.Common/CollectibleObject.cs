// Stand-in of the game's type Vintagestory.API.Common.CollectibleObject: the base of blocks and items.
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

namespace Vintagestory.API.Common
{
    public abstract class CollectibleObject : RegistryObject
    {
        /// <summary>Light the item gives off when held (hue, saturation, value); null for none.</summary>
        public byte[] LightHsv;
        public CombustibleProperties CombustibleProps;
        public GrindingProperties GrindingProps;
        public FoodNutritionProperties NutritionProps;
        public virtual CombustibleProperties GetCombustibleProperties(IWorldAccessor world, ItemStack stack, BlockPos pos) => CombustibleProps;
        public virtual FoodNutritionProperties GetNutritionProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) => NutritionProps;
        public virtual float GetMeltingPoint(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot) => CombustibleProps?.MeltingPoint ?? 0;
        public virtual int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority) => Equals(sinkStack, sourceStack, "temperature") ? Math.Max(0, MaxStackSize - sinkStack.StackSize) : 0;
        public virtual void SetTemperature(IWorldAccessor world, ItemStack itemstack, float temperature, bool delayCooldown = true) { var t = itemstack.Attributes.GetOrAddTreeAttribute("temperature"); t.SetFloat("temperature", temperature); t.SetDouble("temperatureLastUpdate", world?.Calendar?.TotalHours ?? 0); t.SetFloat("cooldownSpeed", delayCooldown ? 0 : 1); }
        /// <summary>Brings the stack's transitions (perishing, drying...) up to the world's hour and returns their states, null when it has none.
        /// Each advances by the hours passed times its slot's inventory speed for that type; once one is complete the stack turns into its
        /// transitioned stack, the ratio times as many. The stack keeps its fresh, transition and transitioned hours in "transitionstate".</summary>
        public virtual TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inslot)
        {
            var stack = inslot.Itemstack;
            var props = stack == null ? null : GetTransitionableProperties(world, stack, null);
            if (props == null || props.Length == 0) return null;
            double now = world.Calendar.TotalHours;
            var tree = stack.Attributes.GetOrAddTreeAttribute("transitionstate");
            float[] Hours(string key, Func<TransitionableProperties, float> initial)
            {
                if (!(tree[key] is FloatArrayAttribute a) || a.value.Length != props.Length) tree[key] = a = new FloatArrayAttribute(props.Select(initial).ToArray());
                return a.value;
            }
            if (!tree.HasAttribute("createdTotalHours")) { tree.SetDouble("createdTotalHours", now); tree.SetDouble("lastUpdatedTotalHours", now); }
            float[] fresh = Hours("freshHours", p => p.FreshHours), transition = Hours("transitionHours", p => p.TransitionHours), transitioned = Hours("transitionedHours", p => 0);
            float passed = (float)Math.Max(0, now - tree.GetDouble("lastUpdatedTotalHours", now));
            tree.SetDouble("lastUpdatedTotalHours", now);
            var states = new TransitionState[props.Length];
            for (int i = 0; i < props.Length; i++)
            {
                transitioned[i] += passed * (inslot.Inventory?.GetTransitionSpeedMul(props[i].Type, stack) ?? 1f);
                states[i] = new TransitionState { Props = props[i], FreshHours = fresh[i], TransitionHours = transition[i], TransitionedHours = transitioned[i],
                    FreshHoursLeft = Math.Max(0, fresh[i] - transitioned[i]), TransitionLevel = Math.Clamp((transitioned[i] - fresh[i]) / Math.Max(0.001f, transition[i]), 0, 1) };
            }
            var done = states.FirstOrDefault(t => t.TransitionLevel >= 1 && t.Props.TransitionedStack != null);
            if (done != null && done.Props.TransitionedStack.Resolve(world, "transition of " + Code))
            {
                var result = done.Props.TransitionedStack.ResolvedItemstack.Clone();
                result.StackSize = (int)(stack.StackSize * done.Props.TransitionRatio);
                inslot.Itemstack = result.StackSize > 0 ? result : null;
                inslot.MarkDirty();
            }
            return states;
        }
        public ICoreAPI api;
        public JsonObject Attributes;
        public int MaxStackSize = 64;
        public int Durability;
        public EnumTool? Tool;
        public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();
        public CreativeTabAndStackList[] CreativeInventoryStacks;
        public TransitionableProperties[] TransitionableProps;
        /// <summary>The variant values of the code, by variant group (only the groups the collectible names).</summary>
        public RelaxedReadOnlyDictionary<string, string> VariantStrict => Variant;
        public virtual TransitionableProperties[] GetTransitionableProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) => TransitionableProps;
        public virtual EnumTool? GetTool(ItemSlot slot) => Tool;
        /// <summary>The damage a hit with this item deals (its type's "attackpower").</summary>
        public float AttackPower = 0.5f;
        public virtual float GetAttackPower(IItemStack withItemStack) => AttackPower;
        /// <summary>
        /// This stub returns the stored temperature unchanged, with no cooling for the hours since
        /// temperatureLastUpdate. The game lowers the temperature as time passes.
        /// </summary>
        public virtual float GetTemperature(IWorldAccessor world, ItemStack itemstack)
        {
            var t = itemstack?.Attributes?.GetTreeAttribute("temperature");
            return t == null ? 20f : (float)t.GetDouble("temperature", 20);
        }
        public abstract int Id { get; }
        public abstract EnumItemClass ItemClass { get; }
        public bool IsMissing { get; set; }
        public T GetCollectibleBehavior<T>(bool withInheritance) where T : CollectibleBehavior => CollectibleBehaviors.OfType<T>().FirstOrDefault(b => withInheritance || b.GetType() == typeof(T));
        public T GetBehavior<T>() where T : CollectibleBehavior => CollectibleBehaviors.OfType<T>().FirstOrDefault();
        public bool HasBehavior<T>(bool withInheritance = false) where T : CollectibleBehavior => GetCollectibleBehavior<T>(withInheritance) != null;
        public virtual void OnLoaded(ICoreAPI api) { this.api = api; foreach (var b in CollectibleBehaviors) b.OnLoaded(api); }
        public virtual void OnUnloaded(ICoreAPI api) { foreach (var b in CollectibleBehaviors) b.OnUnloaded(api); }
        /// <summary>True when thisStack is the same collectible as otherStack with the same attributes.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual bool Equals(ItemStack thisStack, ItemStack otherStack, params string[] ignoreAttributeSubTrees)
            => thisStack != null && otherStack != null && thisStack.Class == otherStack.Class && thisStack.Id == otherStack.Id && thisStack.Equals(api?.World, otherStack, ignoreAttributeSubTrees);
        public virtual bool Satisfies(ItemStack thisStack, ItemStack otherStack)
            => thisStack != null && otherStack != null && thisStack.Class == otherStack.Class && thisStack.Id == otherStack.Id && thisStack.Equals(api?.World, otherStack);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual string GetHeldItemName(ItemStack itemStack)
        {
            var sb = new System.Text.StringBuilder(Lang.GetMatching(Code?.Domain + ":" + ItemClass.ToString().ToLowerInvariant() + "-" + Code?.Path));
            foreach (var b in CollectibleBehaviors) b.GetHeldItemName(sb, itemStack);
            return sb.ToString();
        }
        /// <summary>The "{domain}:{itemclass}desc-{path}" lang text with a newline, or empty when it has none.</summary>
        public virtual string GetItemDescText()
        {
            string key = Code?.Domain + ":" + ItemClass.ToString().ToLowerInvariant() + "desc-" + Code?.Path;
            return Lang.HasTranslation(key) ? Lang.Get(key) + "\n" : "";
        }
        /// <summary>The collectible itself, or the first of its behaviors, that implements T.</summary>
        public T GetCollectibleInterface<T>() where T : class => this as T ?? CollectibleBehaviors.OfType<T>().FirstOrDefault();
        public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            foreach (var b in CollectibleBehaviors) b.OnBeforeRender(capi, itemstack, target, ref renderinfo);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void GetHeldItemInfo(ItemSlot inSlot, System.Text.StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            // This stub writes no lines of its own, only the behaviours' text, and for blocks not
            // even that. The game's GetHeldItemInfo writes lines such as durability and nutrition
            // itself.
            if (this is not Block) foreach (var b in CollectibleBehaviors) b.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }
        public ModelTransform GuiTransform;
        public virtual int GetMaxDurability(ItemStack itemstack) => Durability;
        public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1)
        {
            // Unlike the game, this stub plays no tool-break sound when the item wears out.
            var stack = itemslot.Itemstack; if (stack == null || GetMaxDurability(stack) <= 0) return;
            int left = GetRemainingDurability(stack) - amount;
            stack.Attributes.SetInt("durability", Math.Max(0, left));
            if (left <= 0) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }
        /// <summary>As the 4-argument form; without destroyOnZeroDurability a worn-out item stays in the slot at zero durability.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemSlot, int amount, bool destroyOnZeroDurability)
        {
            if (destroyOnZeroDurability) { DamageItem(world, byEntity, itemSlot, amount); return; }
            var stack = itemSlot.Itemstack; if (stack == null || GetMaxDurability(stack) <= 0) return;
            stack.Attributes.SetInt("durability", Math.Max(0, GetRemainingDurability(stack) - amount));
            itemSlot.MarkDirty();
        }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            EnumHandHandling bhHandling = EnumHandHandling.NotHandled;
            foreach (var b in CollectibleBehaviors)
            {
                EnumHandling h = EnumHandling.PassThrough;
                b.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref bhHandling, ref h);
                if (h == EnumHandling.PreventSubsequent) break;
            }
            if (bhHandling != EnumHandHandling.NotHandled) handling = bhHandling;
            // Food is eaten by holding the use button (tryEatStop finishes it).
            else if (slot?.Itemstack != null && GetNutritionProperties(byEntity?.World, slot.Itemstack, byEntity) != null) handling = EnumHandHandling.PreventDefault;
        }
        /// <summary>Eating goes on for about a second.</summary>
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
            => slot?.Itemstack != null && GetNutritionProperties(byEntity?.World, slot.Itemstack, byEntity) != null && secondsUsed < 0.95f;
        public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason) => true;
        /// <summary>Called each tick while the item is held and not in use.</summary>
        public virtual void OnHeldIdle(ItemSlot slot, EntityAgent byEntity) { }
        /// <summary>Moves what fits of the source stack onto the sink stack.</summary>
        public virtual void TryMergeStacks(ItemStackMergeOperation op)
        {
            var sink = op.SinkSlot.Itemstack; var source = op.SourceSlot.Itemstack;
            int moved = Math.Min(GetMergableQuantity(sink, source, op.CurrentPriority), Math.Min(op.RequestedQuantity, source.StackSize));
            if (moved <= 0) return;
            sink.StackSize += moved; source.StackSize -= moved;
            if (source.StackSize <= 0) op.SourceSlot.Itemstack = null;
            op.MovedQuantity = moved;
        }
        public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity) => null;
        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => Array.Empty<WorldInteraction>();
        public Dictionary<EnumBlockMaterial, float> MiningSpeed;
        public int ToolTier;
        public EnumItemDamageSource[] DamagedBy;
        public virtual float GetMiningSpeed(IItemStack itemstack, BlockSelection blockSel, Block block, IPlayer forPlayer)
            => MiningSpeed != null && block != null && MiningSpeed.TryGetValue(block.BlockMaterial, out float speed) ? speed : 1f;
        /// <summary>The player broke a block with this item: the block breaks (drops times dropQuantityMultiplier) and a tool damaged by breaking loses one durability.</summary>
        public virtual bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            IPlayer byPlayer = (byEntity as EntityPlayer)?.Player;
            world.BlockAccessor.GetBlock(blockSel.Position).OnBlockBroken(world, blockSel.Position, byPlayer, dropQuantityMultiplier);
            if (DamagedBy != null && Array.IndexOf(DamagedBy, EnumItemDamageSource.BlockBreaking) >= 0) DamageItem(world, byEntity, itemslot, 1, true);
            return true;
        }
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => tryEatStop(secondsUsed, slot, byEntity);
        /// <summary>Finishes eating: after about a second an edible item is used up (one of the stack) and its satiety goes to the eater's hunger.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void tryEatStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity)
        {
            var nutrition = slot?.Itemstack == null ? null : GetNutritionProperties(byEntity?.World, slot.Itemstack, byEntity);
            if (nutrition == null || secondsUsed < 0.95f || byEntity?.World?.Side != EnumAppSide.Server) return;
            // This stub adds the satiety straight to the hunger behaviour's Saturation, with no
            // food category, no cap and no change to health. The game passes it through the
            // entity's ReceiveSaturation with the food's category.
            var hunger = byEntity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHunger>();
            if (hunger != null) hunger.Saturation += nutrition.Satiety;
            slot.TakeOut(1);
            slot.MarkDirty();
        }
        /// <summary>The held item's attack animation has started (after a handled attack start, on the client).</summary>
        public virtual void OnHeldActionAnimStart(ItemSlot slot, EntityAgent byEntity, EnumHandInteract type) { }
        public virtual void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling)
        {
            foreach (var b in CollectibleBehaviors)
            {
                EnumHandling h = EnumHandling.PassThrough;
                b.OnHeldAttackStart(slot, byEntity, blockSel, entitySel, ref handling, ref h);
                if (h == EnumHandling.PreventSubsequent) break;
            }
        }
        public EnumItemStorageFlags StorageFlags = EnumItemStorageFlags.General;
        /// <summary>The first behaviour that handles it answers; otherwise the collectible's own flags.</summary>
        public virtual EnumItemStorageFlags GetStorageFlags(ItemStack itemstack)
        {
            foreach (var b in CollectibleBehaviors)
            {
                EnumHandling h = EnumHandling.PassThrough;
                var flags = b.GetStorageFlags(itemstack, ref h);
                if (h != EnumHandling.PassThrough) return flags;
            }
            return StorageFlags;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel)
        {
            foreach (var b in CollectibleBehaviors) if (b.GetToolModes(slot, forPlayer, blockSel) is SkillItem[] modes) return modes;
            return null;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection)
        {
            foreach (var b in CollectibleBehaviors) { int m = b.GetToolMode(slot, byPlayer, blockSelection); if (m != 0) return m; }
            return 0;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
        {
            foreach (var b in CollectibleBehaviors) b.SetToolMode(slot, byPlayer, blockSelection, toolMode);
        }
        public override string ToString() => Code?.ToString();
    }
}
