// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorAttachable: the attachable accessories of an entity: a slot per
// attachment point, filled and emptied by a click with the attach modifier, kept in the watched attributes.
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
    public class EntityBehaviorAttachable : EntityBehaviorContainer
    {
        public EntityBehaviorAttachable(Entity entity) : base(entity) { }
        public override string PropertyName() => "attachable";
        protected InventoryGeneric inv;
        public override InventoryBase Inventory => inv;
        public bool UseShiftAttach = true;
        /// <summary>The slots of the "wearableSlots" list: each names its attachment point and the categories it takes (none listed: any).</summary>
        protected WearableSlotConfig[] wearableSlots = Array.Empty<WearableSlotConfig>();
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            wearableSlots = attributes?["wearableSlots"].AsObject<WearableSlotConfig[]>() ?? Array.Empty<WearableSlotConfig>();
            inv = new InventoryGeneric(wearableSlots.Length, "mountedgearinv-" + entity.EntityId, entity.Api);
            // The worn gear is kept in the entity's watched attributes ("wearablesInv"): read back if saved, else written.
            if (entity.WatchedAttributes.GetTreeAttribute("wearablesInv") is ITreeAttribute saved) inv.FromTreeAttributes(saved);
            else storeInv();
            // A changed slot is stored (and so sent to the clients); a client reads the gear back when it arrives.
            inv.SlotModified += _ => storeInv();
            if (entity.Api?.Side == EnumAppSide.Client)
                entity.WatchedAttributes.RegisterModifiedListener("wearablesInv", () => { if (entity.WatchedAttributes.GetTreeAttribute("wearablesInv") is ITreeAttribute tree) inv.FromTreeAttributes(tree); });
        }

        /// <summary>
        /// A click with the attach modifier (ctrl; sneak while UseShiftAttach) on the selection box of a slot's attachment point:
        /// a held attachable item of one of the slot's categories goes into the empty slot (one of the stack), an empty hand
        /// takes the slot's item into the hand. The server moves the items; both sides take the click.
        /// </summary>
        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
        {
            if (mode != EnumInteractMode.Interact || itemslot == null) return;
            bool modifier = UseShiftAttach ? byEntity.Controls.ShiftKey : byEntity.Controls.CtrlKey || byEntity.MountedOn?.Controls?.CtrlKey == true;
            int slotIndex = SlotIndexOfSelection((byEntity as EntityPlayer)?.EntitySelection);
            if (!modifier || slotIndex < 0) return;
            handled = EnumHandling.PreventSubsequent;
            if (entity.Api.Side != EnumAppSide.Server) return;
            var target = inv[slotIndex];
            if (itemslot.Empty)
            {
                if (target.Empty) return;
                itemslot.Itemstack = target.TakeOutWhole();
                itemslot.MarkDirty();
                return;
            }
            var stack = itemslot.Itemstack;
            var attachable = IAttachableToEntity.FromCollectible(stack.Collectible);
            var categories = wearableSlots[slotIndex]?.ForCategoryCodes;
            if (!target.Empty || attachable == null || !attachable.IsAttachable(entity, stack)
                || categories != null && !categories.Contains(attachable.GetCategoryCode(stack))) return;
            target.Itemstack = itemslot.TakeOut(1);
            itemslot.MarkDirty();
            target.MarkDirty();
        }

        /// <summary>The slot whose attachment point is the selected box's (EntityBehaviorSelectionBoxes, counted from 1), or -1.</summary>
        protected int SlotIndexOfSelection(EntitySelection selection)
        {
            string code = entity.GetBehavior<EntityBehaviorSelectionBoxes>()?.AttachmentPointCodeAt(selection?.SelectionBoxIndex ?? 0);
            int slot = code == null ? -1 : Array.FindIndex(wearableSlots, s => s?.AttachmentPointCode == code);
            return slot < inv.Count ? slot : -1;
        }

        public virtual Shape addGearToShape(Shape entityShape, ItemStack stack, IAttachableToEntity attachable, string slotCode, string shapePathForLogging, ref string[] willDeleteElements, Dictionary<string, StepParentElementTo> overrideStepParent = null) => entityShape;
        protected virtual Shape addGearToShape(Shape entityShape, ItemSlot gearslot, string slotCode, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements, Dictionary<string, StepParentElementTo> overrideStepParent = null) => entityShape;
        public virtual void storeInv()
        {
            var tree = new TreeAttribute();
            inv.ToTreeAttributes(tree);
            entity.WatchedAttributes["wearablesInv"] = tree;
            entity.WatchedAttributes.MarkPathDirty("wearablesInv");
        }
    }
}
