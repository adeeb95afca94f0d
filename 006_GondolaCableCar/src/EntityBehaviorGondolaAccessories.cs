/*
 * Extends the rideable accessory behavior for gondola cabins. For Universal cabins it wraps chosen
 * attachables in gondola materials while gear is merged into the cabin shape, and fits attached
 * geometry to the render slots. It also runs player interactions through checks on slot, holder,
 * tool rack, bay, radio, animal post and cushion before the base handler runs. Render slot configs
 * come from the "wearableSlots" attribute in Initialize, and shape building, interaction help and
 * slot lookups all share them. Before base persistence, the server copies the animal post slot and
 * Viking post mask into watched attributes. Interactions briefly force Ctrl on the player's and
 * the mount's controls so the base handler treats them as modifier attach or detach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

// Universal's eleven Wearable render points share the rideable attachable system without changing the cramped slots.
public sealed class EntityBehaviorGondolaAccessories : EntityBehaviorRideableAccessories
{
    private readonly GondolaStoredFood storedFood = new();
    /// <summary>
    /// Starts empty, so slot lookups made before Initialize find nothing and return -1.
    /// </summary>
    private WearableSlotConfig[] renderSlotConfigs = Array.Empty<WearableSlotConfig>();
    public EntityBehaviorGondolaAccessories(Entity entity) : base(entity) { }

    public override Shape addGearToShape(Shape entityShape, ItemStack stack, IAttachableToEntity attachable, string slotCode, string shapePathForLogging, ref string[] willDeleteElements, Dictionary<string, StepParentElementTo>? overrideStepParent = null)
    {
        // Wrapping applies to config index 10 or higher (the eleventh entry onward), to radios, to
        // animal posts and to stacks whose item attributes carry a comfortableCushion value. An
        // unknown slot code gives -1, so only the item checks can select it. Everything else takes
        // the plain base path.
        if (entity is EntityGondolaCabin cabin && GondolaCabinModules.IsUniversal(cabin) && (Array.FindIndex(renderSlotConfigs, config => config.Code == slotCode) >= 10 || GondolaRadioCompatibility.IsRadio(stack) || GondolaAnimalTransport.IsPost(stack) || stack.ItemAttributes?["comfortableCushion"].AsString() != null))
        {
            attachable = new GondolaAttachmentMaterials(attachable, slotCode);
            // Each size array is cloned before the base merge, so the parent sizes survive
            // whatever the merge writes. A shape with no texture sizes starts from an empty
            // dictionary instead of null.
            Dictionary<string, int[]>? textureSizes = entityShape.TextureSizes?.ToDictionary(pair => pair.Key, pair => (int[])pair.Value.Clone());
            textureSizes ??= new();
            Shape shape = base.addGearToShape(entityShape, stack, attachable, slotCode, shapePathForLogging, ref willDeleteElements, overrideStepParent);
            // Restores the parent's sizes using a prefix built from the slot code and the
            // collectible code.
            GondolaAttachmentMaterials.PreserveParentTextureSizes(shape, textureSizes, GondolaAttachmentMaterials.Prefix(slotCode, stack.Collectible.Code));
            string? cushionTexture = GondolaAttachmentMaterials.CushionTextureCode(stack);
            // A cushion texture named by the stack is registered at 16 by 16.
            if (cushionTexture != null) shape.TextureSizes[cushionTexture] = new[] { 16, 16 };
            return shape;
        }
        return base.addGearToShape(entityShape, stack, attachable, slotCode, shapePathForLogging, ref willDeleteElements, overrideStepParent);
    }

    protected override Shape? addGearToShape(Shape entityShape, ItemSlot gearslot, string slotCode, string shapePathForLogging, ref bool shapeIsCloned, ref string[]? willDeleteElements, Dictionary<string, StepParentElementTo>? overrideStepParent = null)
    {
        Shape? shape = base.addGearToShape(entityShape, gearslot, slotCode, shapePathForLogging, ref shapeIsCloned, ref willDeleteElements, overrideStepParent);
        // Runs on whatever the base returned, including a null shape, and uses the same slot
        // configs for fitting.
        if (entity is EntityGondolaCabin cabin && GondolaCabinModules.IsUniversal(cabin)) GondolaAttachmentGeometry.FitAttachedSlot(shape, gearslot, renderSlotConfigs);
        return shape;
    }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        // Read before base initialization. A missing attribute yields the empty array default.
        renderSlotConfigs = attributes["wearableSlots"].AsObject(Array.Empty<WearableSlotConfig>());
        base.Initialize(properties, attributes);
        // Set after the base call so the base's own value for this flag is overwritten.
        UseShiftAttach = false;
    }

    public override void AfterInitialized(bool onFirstSpawn)
    {
        base.AfterInitialized(onFirstSpawn);
        // Holder migration runs before radio tracking. Both steps apply only to gondola cabins.
        if (entity is EntityGondolaCabin cabin) GondolaCabinModules.MigrateWinterHolders(cabin);
        if (entity is EntityGondolaCabin radioCabin) GondolaRadioCompatibility.Track(radioCabin);
    }

    /// <summary>
    /// Lets other gondola code persist the inventory through the override below, so the watched
    /// post attributes are refreshed as well.
    /// </summary>
    internal void PersistAccessoryInventory() => storeInv();

    public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled)
    {
        // While the entity is locked, client packets are marked handled and never reach the base
        // handler.
        if (VirtualTransportInteractionLocks.IsLocked(entity))
        {
            handled = EnumHandling.PreventSubsequent;
            return;
        }
        base.OnReceivedClientPacket(player, packetid, data, ref handled);
    }

    public override void storeInv()
    {
        // Only the server writes these attributes. Each is written only when it differs from the
        // stored value, which avoids needless sync. The defaults are -1 for the slot and 0 for the
        // mask.
        if (entity.Api?.Side == EnumAppSide.Server)
        {
            int postSlot = GondolaAnimalTransport.PostSlot(Inventory);
            if (entity.WatchedAttributes.GetInt("gondolaAnimalPostSlot", -1) != postSlot) entity.WatchedAttributes.SetInt("gondolaAnimalPostSlot", postSlot);
            int vikingPosts = GondolaAnimalTransport.VikingPostMask(Inventory);
            if (entity.WatchedAttributes.GetInt("gondolaVikingAnimalPosts", 0) != vikingPosts) entity.WatchedAttributes.SetInt("gondolaVikingAnimalPosts", vikingPosts);
        }
        base.storeInv();
    }

    public override WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player, ref EnumHandling handled)
    {
        // Non-cabins, a missing selection and selection box 0 produce no help.
        if (entity is not EntityGondolaCabin cabin || es == null || es.SelectionBoxIndex <= 0) return Array.Empty<WorldInteraction>();
        string? code = GondolaCabinModules.SelectionCode(cabin, es.SelectionBoxIndex);
        // The selection code is mapped to a slot by its attachment point code. The result is
        // range-checked against the inventory before use.
        int slot = InteractionHelpSlotIndex(renderSlotConfigs, code);
        if (slot < 0 || Inventory == null || slot >= Inventory.Count || Inventory[slot] == null) return Array.Empty<WorldInteraction>();
        return AttachableInteractionHelp.GetOrCreateInteractionHelp(world.Api, this, renderSlotConfigs, slot, Inventory[slot]) ?? Array.Empty<WorldInteraction>();
    }

    /// <summary>
    /// Returns -1 for a null or empty code, and -1 when nothing matches. Null config entries never
    /// match. For example, a code equal to the third config's AttachmentPointCode gives 2.
    /// </summary>
    internal static int InteractionHelpSlotIndex(WearableSlotConfig[] configs, string? code)
        => string.IsNullOrEmpty(code) ? -1 : Array.FindIndex(configs, config => config?.AttachmentPointCode == code);

    public override void OnInteract(
        EntityAgent byEntity,
        ItemSlot itemslot,
        Vintagestory.API.MathTools.Vec3d hitPosition,
        EnumInteractMode mode,
        ref EnumHandling handling)
    {
        // Non-interact modes return with handling untouched.
        if (mode != EnumInteractMode.Interact) return;
        if (VirtualTransportInteractionLocks.IsLocked(entity))
        {
            handling = EnumHandling.PreventSubsequent;
            return;
        }

        EntityBehaviorGondolaSelectionBoxes? selection = null;
        EntityBehaviorGondolaSelectionBoxes.CanonicalSelectionRemap? remapped = null;
        int selectionIndex = -1;
        bool attachmentPointRetargeted = false;
        int targetedSlot = -1;
        // The original Ctrl states are kept so any Ctrl forced below can be restored exactly. The
        // modifier decision combines the server-side Ctrl, the player's Ctrl and the mount's Ctrl
        // according to the side.
        EntityControls controls = byEntity.Controls;
        EntityControls? mountControls = byEntity.MountedOn?.Controls;
        bool originalCtrl = controls.CtrlKey;
        bool originalMountCtrl = mountControls?.CtrlKey == true;
        bool modifierRequested = GondolaCabinModules.AttachmentModifierRequested(byEntity.Api.Side, byEntity.ServerControls.CtrlKey, originalCtrl, originalMountCtrl);
        if (entity is EntityGondolaCabin cabin && GondolaCabinModules.IsUniversal(cabin) && byEntity is EntityPlayer player)
        {
            selectionIndex = player.EntitySelection?.SelectionBoxIndex ?? -1;
            string? selectionCode = GondolaCabinModules.SelectionCode(cabin, selectionIndex);
            // A point that the cabin variant does not allow blocks the interaction entirely.
            if (!GondolaCabinModules.VariantAllowsPoint(cabin.CabinVariant, selectionCode))
            {
                handling = EnumHandling.PreventSubsequent;
                return;
            }
            int occupantBay = -1;
            bool occupiedSeatRegion = selectionCode != null && GondolaCabinModules.TryGetSeatSelectionBay(selectionCode, out occupantBay);
            // A plain click on a seat region returns with handling untouched, which leaves the
            // seat to later handlers. Only a modifier click continues, as an attachment action on
            // that bay.
            if (occupiedSeatRegion && !modifierRequested) return;
            // Even an attachment pass-through inspects the lower attachment point, not the occupant's seating hitbox.
            if (occupiedSeatRegion)
            {
                selectionCode = GondolaCabinModules.LowerAttachmentPoint(occupantBay);
            }
            bool toolRackTarget = GondolaCabinModules.IsToolRackAttachmentPoint(selectionCode);
            int baseSlot = selectionCode == null ? -1 : GondolaCabinModules.SlotIndex(selectionCode);
            // The winter removal rule can redirect the target from gear to its holder, or back,
            // based on the modifier, an empty hand and which of the two slots are occupied. The
            // selection code then follows the new slot.
            int selectedSlot = GondolaCabinModules.ResolveWinterRemovalTarget(baseSlot, modifierRequested, itemslot.Empty, GondolaCabinModules.IsSlotOccupied(cabin, baseSlot), GondolaCabinModules.IsSlotOccupied(cabin, GondolaCabinModules.HolderForGear(baseSlot)));
            if (selectedSlot != baseSlot)
            {
                baseSlot = selectedSlot;
                selectionCode = GondolaCabinModules.AttachmentPointForSlot(selectedSlot);
            }
            int responsibleHolder = GondolaCabinModules.HolderForGear(baseSlot);
            int holderGear = GondolaCabinModules.GearForHolder(baseSlot);
            // Blocks three cases. Gear whose holder and own slot are both empty. A holder whose
            // gear is still attached. A winter point that is unavailable given whether the ski and
            // snowshoe mods are loaded.
            if (responsibleHolder >= 0 && !GondolaCabinModules.IsSlotOccupied(cabin, responsibleHolder) && !GondolaCabinModules.IsSlotOccupied(cabin, baseSlot)
                || holderGear >= 0 && GondolaCabinModules.IsSlotOccupied(cabin, holderGear)
                || selectionCode != null && !GondolaCabinModules.WinterAttachmentAvailable(selectionCode, cabin.Api.ModLoader.IsModEnabled("skiandsnowboard"), cabin.Api.ModLoader.IsModEnabled("snowshoesforked")))
            {
                handling = EnumHandling.PreventSubsequent;
                return;
            }
            bool toolAttachment = GondolaCabinModules.IsToolAttachmentPoint(selectionCode);
            // The boolean result is ignored. The out values are used only by the tool rack branch
            // below.
            GondolaCabinModules.TryGetToolRackGroup(selectionCode, out int holder, out int firstGear, out int secondGear, out int thirdGear);
            if (!modifierRequested && toolRackTarget)
            {
                // Ordinary tool-rack interaction follows the responsible rendered holder; explicit hooks address their gear directly.
                if (!GondolaCabinModules.IsSlotOccupied(cabin, holder)
                    || !GondolaCabinModules.IsAttachableCategory(itemslot.Itemstack, "toolholding")) return;
                // Picks the first empty gear slot in order. For example, if the first slot is
                // occupied and the second is empty, the second is chosen. When all three are full
                // the value is -1 and the click is ignored.
                int freeGear = !GondolaCabinModules.IsSlotOccupied(cabin, firstGear) ? firstGear : !GondolaCabinModules.IsSlotOccupied(cabin, secondGear) ? secondGear : !GondolaCabinModules.IsSlotOccupied(cabin, thirdGear) ? thirdGear : -1;
                if (freeGear < 0) return;
                selectionCode = GondolaCabinModules.AttachmentPointForSlot(freeGear);
                // Forcing the modifier makes the base handler treat this as an explicit attach
                // into the chosen gear slot. Ctrl is forced for that call further down.
                modifierRequested = true;
            }
            else if (!modifierRequested && toolAttachment)
            {
                int slot = GondolaCabinModules.SlotIndex(selectionCode);
                if (!GondolaCabinModules.CanUseToolTarget(GondolaCabinModules.IsSlotOccupied(cabin, slot), itemslot.Empty, GondolaCabinModules.IsAttachableCategory(itemslot.Itemstack, "toolholding"))) return;
                modifierRequested = true;
            }
            else if (GondolaCabinModules.IsAdditionalAttachmentPoint(selectionCode) && !modifierRequested)
            {
                // Additional attachment points respond only to modifier clicks.
                return;
            }
            if (GondolaCabinModules.IsToolAttachmentPoint(selectionCode))
            {
                int slot = GondolaCabinModules.SlotIndex(selectionCode);
                GondolaCabinModules.TryGetToolRackGroup(selectionCode, out int toolHolder, out _, out _, out _);
                // A tool point with neither its gear nor its holder occupied is blocked.
                if (!GondolaCabinModules.IsSlotOccupied(cabin, slot) && !GondolaCabinModules.IsSlotOccupied(cabin, toolHolder)) { handling = EnumHandling.PreventSubsequent; return; }
            }
            // An occupied rack holder cannot be taken off while its gear occupancy forbids
            // removal.
            if (GondolaCabinModules.IsToolRackAttachmentPoint(selectionCode) && GondolaCabinModules.TryGetToolRackGroup(selectionCode, out int rackHolder, out int firstRackGear, out int secondRackGear, out int thirdRackGear)
                && GondolaCabinModules.IsSlotOccupied(cabin, rackHolder) && !GondolaCabinModules.CanRemoveToolRack(GondolaCabinModules.IsSlotOccupied(cabin, firstRackGear), GondolaCabinModules.IsSlotOccupied(cabin, secondRackGear), GondolaCabinModules.IsSlotOccupied(cabin, thirdRackGear)))
            {
                handling = EnumHandling.PreventSubsequent;
                return;
            }
            if (selectionCode != null && GondolaCabinModules.TryGetBay(selectionCode, out int bay, out bool upper))
            {
                InventoryBase? baySeats = GondolaCabinModules.Inventory(cabin);
                int lowerSlot = GondolaCabinModules.LowerSlotIndex(bay);
                int postSlot = GondolaAnimalTransport.PostSlotForBay(baySeats, bay);
                // A bay point is blocked when it is unavailable. Placing a post is also blocked
                // outside the variant's allowed bays or in a row that is not empty.
                if (!GondolaAnimalTransport.PointAvailable(baySeats, bay, upper) || GondolaAnimalTransport.IsPost(itemslot.Itemstack) && (!GondolaAnimalTransport.AllowedBay(cabin.CabinVariant, bay, upper) || !GondolaAnimalTransport.RowEmpty(baySeats, bay)))
                {
                    handling = EnumHandling.PreventSubsequent;
                    return;
                }
                // Applies only when the lower slot of this bay holds the animal post.
                if (!upper && postSlot == lowerSlot)
                {
                    IMountableSeat? animalSeat = GondolaAnimalTransport.AnimalSeat(cabin, postSlot);
                    // A tied animal blocks post removal, including one only recorded by entity id
                    // before it has loaded.
                    if (modifierRequested && (animalSeat?.Passenger != null || animalSeat?.PassengerEntityIdForInit > 0)) { handling = EnumHandling.PreventSubsequent; return; }
                    if (!modifierRequested && (itemslot.Empty || itemslot.Itemstack?.Collectible is ItemRope))
                    {
                        handling = EnumHandling.PreventSubsequent;
                        // A plain click with an empty hand or a rope unties the animal. Only the
                        // server performs the unmount, but both sides mark the click handled.
                        if (cabin.Api.Side == EnumAppSide.Server) (animalSeat?.Passenger as EntityAgent)?.TryUnmount();
                        return;
                    }
                }
                // A plain click on a lower radio opens it instead of detaching it.
                if (!upper && GondolaRadioCompatibility.IsRadio(baySeats?[lowerSlot].Itemstack) && !modifierRequested)
                {
                    handling = EnumHandling.PreventSubsequent;
                    GondolaRadioCompatibility.Open(cabin, lowerSlot);
                    return;
                }
                // Radios cannot be attached to upper points, or at all while radio support is
                // unavailable.
                if (GondolaRadioCompatibility.IsRadio(itemslot.Itemstack) && (!GondolaRadioCompatibility.Available || upper))
                {
                    handling = EnumHandling.PreventSubsequent;
                    return;
                }
                if (upper && !GondolaCabinModules.IsUpperAvailable(cabin, bay)) { handling = EnumHandling.PreventSubsequent; return; }
                // A non-empty lower slot cannot be removed while the upper occupancy forbids it.
                if (!upper && modifierRequested && !GondolaCabinModules.CanRemoveLower(GondolaCabinModules.IsUpperOccupied(cabin, bay)) && GondolaCabinModules.Inventory(cabin)?[GondolaCabinModules.LowerSlotIndex(bay)].Empty == false) { handling = EnumHandling.PreventSubsequent; return; }
                int slot = GondolaCabinModules.SlotIndex(selectionCode);
                ItemSlot? target = slot >= 0 ? GondolaCabinModules.Inventory(cabin)?[slot] : null;
                ItemStack? attached = target?.Itemstack;
                if (!upper && modifierRequested)
                {
                    string? attachedCushion = attached?.ItemAttributes?["comfortableCushion"].AsString();
                    if (attachedCushion != null)
                    {
                        // Only game cloth counts, and its color is the path after the
                        // six-character "cloth-" prefix, so "cloth-red" gives "red".
                        string? clothColor = itemslot.Itemstack?.Collectible.Code.Domain == "game" && itemslot.Itemstack.Collectible.Code.Path.StartsWith("cloth-", StringComparison.Ordinal) ? itemslot.Itemstack.Collectible.Code.Path[6..] : null;
                        // An empty hand removes an existing cushion, and held cloth applies or
                        // swaps one. An empty hand on a seat without a cushion falls through to
                        // normal handling.
                        bool remove = itemslot.Empty && attachedCushion != "none";
                        if (remove || clothColor != null)
                        {
                            handling = EnumHandling.PreventSubsequent;
                            // The client only marks the click handled. The server does the swap.
                            if (cabin.Api.Side != EnumAppSide.Server) return;
                            string code = remove ? "none" : clothColor!;
                            string wood = attached!.Collectible.Variant["wood"]!;
                            // For example, with wood "oak": "none" gives gondola-seat-oak, "white"
                            // gives gondola-seat-comfortable-oak, and "red" gives
                            // gondola-seat-comfortable-red-oak.
                            string seat = code == "none" ? $"gondola-seat-{wood}" : $"gondola-seat-comfortable-{(code == "white" ? "" : $"{code}-")}{wood}";
                            Item? replacement = cabin.World.GetItem(new AssetLocation("gondolacablecar", seat));
                            Item? cloth = attachedCushion == "none" ? null : cabin.World.GetItem(new AssetLocation("game", $"cloth-{attachedCushion}"));
                            // If either item cannot be resolved, nothing changes, but the click
                            // stays handled.
                            if (replacement == null || (attachedCushion != "none" && cloth == null)) return;
                            // The old seat's attributes carry over to the replacement.
                            ItemStack seatStack = new(replacement, 1) { Attributes = attached.Attributes.Clone() };
                            // Cloth is consumed only when applying, not when removing.
                            if (!remove) { itemslot.TakeOut(1); itemslot.MarkDirty(); }
                            target!.Itemstack = seatStack;
                            target.MarkDirty();
                            PersistAccessoryInventory();
                            if (cloth != null)
                            {
                                ItemStack returned = new(cloth, 1);
                                // The previous cushion's cloth goes to the player, or is dropped
                                // at the player's position when it does not fit.
                                if (!player.Player.InventoryManager.TryGiveItemstack(returned)) cabin.World.SpawnItemEntity(returned, player.Pos.XYZ);
                            }
                            return;
                        }
                    }
                }
                if (modifierRequested && itemslot.Empty && attached != null)
                {
                    // A held bag can be detached only when both the stack and its open workspace
                    // are empty.
                    if (attached.Collectible.GetCollectibleInterface<IHeldBag>() is { } heldBag && !IsAttachedBagEmpty(heldBag, attached, slot)) { handling = EnumHandling.PreventSubsequent; return; }
                }
            }
            if (selectionCode != null && GondolaCabinModules.SlotIndex(selectionCode) >= 0)
            {
                targetedSlot = GondolaCabinModules.SlotIndex(selectionCode);
                attachmentPointRetargeted = true;
                selection = entity.GetBehavior<EntityBehaviorGondolaSelectionBoxes>();
                // The player's selection is remapped to the box for the resolved slot so the base
                // handler acts on it. A failed remap blocks the interaction.
                remapped = selection?.RemapSelectionForAccessories(player, selectionIndex, selectionCode);
                if (remapped == null) { handling = EnumHandling.PreventSubsequent; return; }
                handling = EnumHandling.PreventSubsequent;
            }
        }
        // Ctrl is forced only when a modifier is wanted and was not already held.
        bool temporaryCtrl = modifierRequested && !originalCtrl;
        EntityGondolaCabin? cabinForSound = entity as EntityGondolaCabin;
        InventoryBase? soundInventory = cabinForSound == null ? null : GondolaCabinModules.Inventory(cabinForSound);
        // Module stacks are captured before the base call so the sound step can compare before and
        // after.
        ItemStack?[] previousSounds = CabinModuleSounds.Before(entity.World, soundInventory);
        // Prepared only for empty-hand modifier detaches on a resolved slot, and disposed in the
        // outer finally after the base call.
        IDisposable? cushionReturn = modifierRequested && itemslot.Empty && targetedSlot >= 0 ? EmptyContainerReturn.BeforeDetach(soundInventory?[targetedSlot], entity, targetedSlot, (byEntity as EntityPlayer)?.Player) : null;
        try
        {
            bool temporaryMountCtrl = modifierRequested && mountControls != null && !originalMountCtrl;
            if (temporaryCtrl) controls.CtrlKey = true;
            if (temporaryMountCtrl) mountControls!.CtrlKey = true;
            // The inner finally restores the selection, plays module sounds and resets the forced
            // keys even if the base handler throws.
            try { base.OnInteract(byEntity, itemslot, hitPosition, mode, ref handling); }
            finally
            {
                selection?.RestoreSelectionAfterAccessories(remapped);
                CabinModuleSounds.After(entity.World, soundInventory, previousSounds, entity.Pos.XYZ, entity.Pos.Dimension);
                if (temporaryCtrl) controls.CtrlKey = originalCtrl;
                if (temporaryMountCtrl) mountControls!.CtrlKey = originalMountCtrl;
            }
            // The base handler may reset handling, so a retargeted point is marked handled again
            // to keep later behaviors out.
            if (attachmentPointRetargeted) handling = EnumHandling.PreventSubsequent;
        }
        finally { cushionReturn?.Dispose(); }
    }

    private bool IsAttachedBagEmpty(IHeldBag heldBag, ItemStack stack, int slotIndex)
    {
        if (!heldBag.IsEmpty(stack)) return false;
        if (heldBag is not CollectibleBehaviorHeldBag behavior) return true;
        // A missing workspace or wrapper inventory makes this comparison null == null, so the bag
        // counts as empty.
        return behavior.getContainerWorkspace(slotIndex, entity)?.WrapperInv?.FirstNonEmptySlot == null;
    }

    public override string PropertyName() => "gondolaaccessories";
}
