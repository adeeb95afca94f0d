/*
 * Extends the rideable-accessories behavior for a small gondola cabin whose module inventory has
 * two slots. Interactions pass through a chain of gates: transport or circuit placement locks
 * swallow them, door anchors pass through untouched, and a plain click on the seat anchor only
 * checks whether mounting is possible. Otherwise the hovered selection box is remapped to an
 * inventory slot and the base handler runs with Ctrl forced on when the attachment modifier was
 * requested. Afterwards selection visibility and module sounds are refreshed. Shape building
 * reparents seats, keeps texture sizes for cushioned items and fits geometry with the slot configs
 * loaded in Initialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

public sealed class EntityBehaviorSmallCabinAccessories : EntityBehaviorRideableAccessories
{
    private readonly GondolaStoredFood storedFood = new();
    /// <summary>
    /// Slot configs from the "wearableSlots" attribute; empty until Initialize runs, which is why
    /// GetInteractionHelp checks the index against its length.
    /// </summary>
    private WearableSlotConfig[] configs = Array.Empty<WearableSlotConfig>();

    public EntityBehaviorSmallCabinAccessories(Entity entity) : base(entity) { }
    public override string PropertyName() => "smallcabinaccessories";

    /// <summary>
    /// Used as the step-parent override only for seat items placed in the small-lower slot.
    /// </summary>
    private static readonly Dictionary<string, StepParentElementTo> SeatParent = new()
    {
        [""] = new StepParentElementTo { ElementName = "Small seat render anchor" }
    };

    public override Shape addGearToShape(
        Shape entityShape,
        ItemStack stack,
        IAttachableToEntity attachable,
        string slotCode,
        string shapePathForLogging,
        ref string[] willDeleteElements,
        Dictionary<string, StepParentElementTo> overrideStepParent = null)
    {
        if (slotCode == "small-lower" && SmallCabinModules.IsSeat(stack)) overrideStepParent = SeatParent;
        // Items without a comfortableCushion attribute take the plain base path; cushioned ones
        // are built through the material wrapper below.
        if (stack.ItemAttributes?["comfortableCushion"].AsString(null) is null)
            return base.addGearToShape(entityShape, stack, attachable, slotCode, shapePathForLogging, ref willDeleteElements, overrideStepParent);

        // Each size array is cloned, so the sizes restored afterwards are the values from before
        // the base call.
        var sizes = entityShape.TextureSizes?.ToDictionary(p => p.Key, p => (int[])p.Value.Clone())
                    ?? new Dictionary<string, int[]>();
        var shape = base.addGearToShape(entityShape, stack,
            new GondolaAttachmentMaterials(attachable, slotCode), slotCode, shapePathForLogging,
            ref willDeleteElements, overrideStepParent);
        GondolaAttachmentMaterials.PreserveParentTextureSizes(shape, sizes, GondolaAttachmentMaterials.Prefix(slotCode, stack.Collectible.Code));
        // The cushion texture always gets a fixed 16 by 16 size.
        if (GondolaAttachmentMaterials.CushionTextureCode(stack) is { } cushion) shape.TextureSizes[cushion] = [16, 16];
        return shape;
    }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        // A missing attribute yields an empty array rather than null.
        configs = attributes["wearableSlots"].AsObject(Array.Empty<WearableSlotConfig>());
        base.Initialize(properties, attributes);
        // Set after base initialization, so this value is the one that stays in effect.
        UseShiftAttach = false;
    }

    public override void storeInv()
    {
        base.storeInv();
        // Every inventory save also refreshes which selection boxes are visible, when the
        // selection behavior is present.
        entity.GetBehavior<EntityBehaviorSmallCabinSelection>()?.RefreshVisibility();
    }

    protected override Shape addGearToShape(
        Shape entityShape,
        ItemSlot gearslot,
        string slotCode,
        string shapePathForLogging,
        ref bool shapeIsCloned,
        ref string[] willDeleteElements,
        Dictionary<string, StepParentElementTo> overrideStepParent = null)
    {
        var shape = base.addGearToShape(entityShape, gearslot, slotCode, shapePathForLogging, ref shapeIsCloned, ref willDeleteElements, overrideStepParent);
        GondolaAttachmentGeometry.FitAttachedSlot(shape, gearslot, configs);
        return shape;
    }

    public override WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player, ref EnumHandling handled)
    {
        // Selection box index to code to inventory slot; a negative slot means the box has no
        // module slot.
        int index = SmallCabinModules.InventorySlot(entity.GetBehavior<EntityBehaviorSmallCabinSelection>()?.CodeAt(es.SelectionBoxIndex));
        return index >= 0 && Inventory is not null && index < Inventory.Count && index < configs.Length && configs[index] is not null
            ? AttachableInteractionHelp.GetOrCreateInteractionHelp(world.Api, this, configs, index, Inventory[index])
              ?? Array.Empty<WorldInteraction>()
            : Array.Empty<WorldInteraction>();
    }

    public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled)
    {
        // While the transport lock is set, client packets stop here and never reach the base
        // handler.
        if (VirtualTransportInteractionLocks.IsLocked(entity)) { handled = EnumHandling.PreventSubsequent; return; }
        base.OnReceivedClientPacket(player, packetid, data, ref handled);
    }

    public override void OnInteract(EntityAgent byEntity, ItemSlot held, Vec3d hit, EnumInteractMode mode, ref EnumHandling handling)
    {
        if (mode != EnumInteractMode.Interact) return;
        if (VirtualTransportInteractionLocks.IsLocked(entity)) { handling = EnumHandling.PreventSubsequent; return; }
        // A placement lock on the cabin's circuit blocks interaction the same way as the transport
        // lock.
        if (entity is EntitySmallGondolaCabin cabin
            && GondolaCableCarModSystem.For(entity.Api)?.SmallPlacement?.IsLocked(cabin.CircuitId) == true)
        {
            handling = EnumHandling.PreventSubsequent;
            return;
        }
        if (byEntity is not EntityPlayer player || player.EntitySelection is null) return;
        var selection = entity.GetBehavior<EntityBehaviorSmallCabinSelection>();
        string code = selection?.CodeAt(player.EntitySelection.SelectionBoxIndex);
        // Door anchors return without setting handling, so other handlers still get them.
        if (code is "small-left-door-ap" or "small-right-door-ap") return;
        bool modifier = GondolaCabinModules.AttachmentModifierRequested(
            entity.Api.Side,
            byEntity.ServerControls.CtrlKey,
            byEntity.Controls.CtrlKey,
            byEntity.MountedOn?.Controls.CtrlKey == true);
        // Plain click on the seat anchor: handling is blocked only when mounting is impossible;
        // otherwise it is left to other behaviors.
        if (code == "small-seat-ap" && !modifier)
        {
            if (Inventory is null || !SmallCabinModules.CanMount(Inventory)) handling = EnumHandling.PreventSubsequent;
            return;
        }
        // From this point every path leaves handling at PreventSubsequent.
        handling = EnumHandling.PreventSubsequent;
        int index = SmallCabinModules.InventorySlot(code);
        // Requires exactly two slots and a selection box that is currently visible for this cabin
        // variant.
        if (index < 0 || Inventory is null || Inventory.Count != 2 ||
            code is null || !SmallCabinModules.SelectionVisible(code, Inventory, entity is EntitySmallGondolaCabin { Rustic: true })) return;
        // With the modifier, insert and remove rules are checked here; without it, only a filled
        // slot holding something other than a seat goes on.
        if (modifier)
        {
            if (index == 0 && TryCushion(player, held)) return;
            var seatable = entity.GetBehavior<EntityBehaviorSeatable>();
            bool occupied = seatable?.Seats?.Any(s => s.Passenger is not null) == true;
            // An empty hand means removal, which is checked against seat occupancy; a held stack
            // means insertion.
            if (held.Empty ? !SmallCabinModules.CanRemove(Inventory, index, occupied, entity) :
                    !SmallCabinModules.CanInsert(Inventory, index, held.Itemstack, entity is EntitySmallGondolaCabin { Rustic: true })) return;
        }
        else if (Inventory[index].Empty || SmallCabinModules.IsSeat(Inventory[index].Itemstack)) return;
        // The selection is remapped to the slot index for the base call, and the handle is
        // disposed when the method ends; null aborts.
        using var _ = selection?.Remap(player.EntitySelection, index);
        if (_ is null) return;
        var controls = byEntity.Controls;
        var vehicleControls = byEntity.MountedOn?.Controls;
        // Original Ctrl states are saved so the finally block can restore them after they are
        // forced on.
        bool heldCtrl = controls.CtrlKey;
        bool vehicleCtrl = vehicleControls?.CtrlKey == true;
        var sounds = CabinModuleSounds.Before(entity.World, Inventory);
        // Only a modifier removal with an empty hand prepares a content return for the detached
        // module.
        using var contentReturn = modifier && held.Empty
            ? EmptyContainerReturn.BeforeDetach(Inventory[index], entity, index, player.Player)
            : null;
        try
        {
            if (modifier)
            {
                // The base handler sees Ctrl held, matching the modifier decision even when it
                // came from the mount's controls.
                controls.CtrlKey = true;
                if (vehicleControls is not null) vehicleControls.CtrlKey = true;
            }
            base.OnInteract(byEntity, held, hit, mode, ref handling);
        }
        finally
        {
            controls.CtrlKey = heldCtrl;
            if (vehicleControls is not null) vehicleControls.CtrlKey = vehicleCtrl;
            // Forced again after the base call, whatever value the base call set.
            handling = EnumHandling.PreventSubsequent;
            selection?.RefreshVisibility();
            CabinModuleSounds.After(entity.World, Inventory, sounds, entity.Pos.XYZ, entity.Pos.Dimension);
        }
    }

    /// <summary>
    /// True means the interaction is consumed: on the client as soon as a change is possible, and
    /// on the server even when an item lookup fails. Example: holding game:cloth-red on an oak seat
    /// gives gondola-seat-comfortable-red-oak, white omits the colour part, and an empty hand gives
    /// gondola-seat-oak and returns cloth-&lt;old&gt;.
    /// </summary>
    private bool TryCushion(EntityPlayer player, ItemSlot held)
    {
        var seat = Inventory[0].Itemstack;
        if (!SmallCabinModules.IsSeat(seat) || seat?.ItemAttributes?["comfortableCushion"].AsString(null) is not { } oldCushion) return false;
        var target = held.Itemstack?.Collectible.Code;
        string newCushion = target is { Domain: "game" } && target.Path.StartsWith("cloth-", StringComparison.Ordinal)
            ? target.Path[6..] : null;
        // An empty hand on a seat without a cushion gives neither remove nor a new cushion, so the
        // method returns false.
        bool remove = held.Empty && oldCushion != "none";
        if (!remove && newCushion is null) return false;
        if (entity.Api.Side != EnumAppSide.Server) return true;

        string cushion = remove ? "none" : newCushion!;
        string wood = seat.Collectible.Variant["wood"];
        string code = cushion == "none" ? $"gondola-seat-{wood}" :
            $"gondola-seat-comfortable-{(cushion == "white" ? "" : cushion + "-")}{wood}";
        var item = entity.World.GetItem(new AssetLocation("gondolacablecar", code));
        var old = oldCushion == "none" ? null : entity.World.GetItem(new AssetLocation("game", $"cloth-{oldCushion}"));
        if (item is null || (oldCushion != "none" && old is null)) return true;
        // Attributes are cloned from the old seat so its stored data carries over to the new item.
        var replacement = new ItemStack(item) { Attributes = seat.Attributes.Clone() };
        if (!remove)
        {
            held.TakeOut(1);
            held.MarkDirty();
        }
        Inventory[0].Itemstack = replacement;
        Inventory[0].MarkDirty();
        // Saved at once, which also refreshes selection visibility.
        storeInv();
        if (old is not null)
        {
            var given = new ItemStack(old);
            // Cloth that does not fit into the player's inventory is dropped at the player's
            // position.
            if (!player.Player.InventoryManager.TryGiveItemstack(given, false))
                entity.World.SpawnItemEntity(given, player.Pos.XYZ);
        }
        return true;
    }
}
