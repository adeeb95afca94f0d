/*
 * Swaps the cushion cloth on an installed parlor seat, or removes it, on the server only. It
 * starts with the caller's layout and visual revisions, which must still match. It reads the seat
 * item and cushion from the module's state and builds the new seat code from the cloth colour and
 * the old wood. It picks a slot to receive the old cloth, then builds a cloned state and re-checks
 * every precondition. It commits through a revision-checked state update. Only after that update
 * succeeds are the held cloth consumed and the old cloth handed back.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

// Swaps the cushion cloth of an installed seat, keeping its wood, and returns the old cloth to the player.
internal sealed class LargeSeatCushionTransfer
{
    private readonly ICoreAPI api;
    private readonly LargeHouseFurnishing furnishings;
    private readonly Func<Guid, bool> occupied;
    /// <summary>
    /// Set for the whole of TryChange and cleared in its finally block, so a re-entrant call during
    /// a transfer returns false.
    /// </summary>
    private bool transferring;

    public LargeSeatCushionTransfer(ICoreAPI api, LargeHouseFurnishing furnishings, Func<Guid, bool> occupied)
    {
        this.api = api;
        this.furnishings = furnishings;
        this.occupied = occupied;
    }

    /// <summary>
    /// Returns the text after the "cloth-" prefix of a game-domain item, e.g. game:cloth-red gives
    /// "red". It returns null for a null stack, blocks, other domains and other item codes.
    /// </summary>
    internal static string ClothColor(ItemStack stack) => stack is not null && stack.Class == EnumItemClass.Item &&
        stack.Collectible.Code.Domain == "game" && stack.Collectible.Code.Path.StartsWith("cloth-", StringComparison.Ordinal)
            ? stack.Collectible.Code.Path[6..] : null;

    /// <summary>
    /// Returns false with changed left false on any rejection. changed becomes true only once the
    /// module state update has succeeded. The two revisions must equal the furnishings' current
    /// values, both on entry and again just before committing.
    /// </summary>
    internal bool TryChange(Guid module, long layoutRevision, long visualRevision, ItemSlot held, bool creative,
        out bool changed, IEnumerable<ItemSlot> personalSlots = null)
    {
        changed = false;
        if (transferring || api.Side != EnumAppSide.Server || furnishings.Revision != layoutRevision ||
            furnishings.VisualRevision != visualRevision || occupied(module) || held?.Inventory is null || held.Inventory.TakeLocked ||
            held.Inventory.PutLocked || !furnishings.TryGet(module, out LargeHouseModule current) || current.Kind != LargeHouseModuleKind.ParlorSeat ||
            furnishings.IsLive(module)) return false;
        // The observed stack bytes are checked again before committing.
        transferring = true;
        try
        {
            ItemStack stored = held.Itemstack;
            // Serialized snapshot of the held stack, compared with a fresh serialization before
            // commit to detect any change to the same stack object meanwhile.
            byte[] heldBefore = stored?.ToBytes();
            ItemStack storedFurniture = current.State.GetItemstack("furnitureItem", null)?.Clone();
            // Requires exactly one resolvable seat whose item attributes name a cushion (possibly
            // "none") and whose variant names a wood.
            if (storedFurniture is null || !storedFurniture.ResolveBlockOrItem(api.World) || !LargeSeatFurniture.IsSeat(storedFurniture) ||
                storedFurniture.StackSize != 1 || storedFurniture.ItemAttributes?["comfortableCushion"].AsString() is not { } oldCloth ||
                storedFurniture.Collectible.Variant?["wood"] is not { } wood) return false;
            string heldColor = ClothColor(held.Itemstack);
            // An empty hand removes an installed cushion; a different cloth colour replaces it.
            bool removal = held.Empty && oldCloth != "none";
            // Rejects an empty hand on an uncushioned seat, a non-cloth item, a cloth matching the
            // installed colour, and a non-positive stack.
            if (!removal && (heldColor is null || heldColor == oldCloth || held.StackSize <= 0)) return false;
            string newCloth = removal ? "none" : heldColor;
            // A null part concatenates as empty text. For example, red on wood oak gives
            // gondola-seat-comfortable-red-oak, white gives gondola-seat-comfortable-oak, and
            // "none" gives gondola-seat-oak.
            string newCode = "gondolacablecar:gondola-seat-" +
                (newCloth == "none" ? null : "comfortable-" + (newCloth == "white" ? null : newCloth + "-")) + wood;
            CollectibleObject newItem = LargeSeatFurniture.Resolve(api, newCode);
            if (newItem is null) return false;
            ItemStack restored = null;
            ItemSlot storedCushionSlot = null;
            // In creative mode no old cloth is returned, and later nothing is consumed.
            if (oldCloth != "none" && !creative)
            {
                restored = current.State.GetItemstack("cushionItem", null)?.Clone();
                // Without a stored cushion, fall back to one plain cloth of the old colour.
                restored ??= api.World.GetItem(new AssetLocation("game", "cloth-" + oldCloth)) is not { } cloth ? null : new ItemStack(cloth);
                if (restored is null || !restored.ResolveBlockOrItem(api.World) || restored.StackSize != 1 || ClothColor(restored) != oldCloth) return false;
                // The held slot is used when it will end up empty: after a removal, or when its
                // last cloth is consumed. Otherwise the first empty, unlocked personal slot other
                // than the held one that can take one cloth is used.
                if (removal || held.StackSize == 1) storedCushionSlot = held;
                else if (personalSlots is not null) foreach (ItemSlot slot in personalSlots) if (!ReferenceEquals(slot, held) && slot?.Inventory is not null && slot.Empty &&
                    !slot.Inventory.PutLocked && slot.CanHold(new DummySlot(restored)) && slot.GetRemainingSlotSpace(restored) >= 1) { storedCushionSlot = slot; break; }
                    // Without a slot to receive the old cloth nothing changes.
                if (storedCushionSlot is null || !storedCushionSlot.CanHold(new DummySlot(restored)) ||
                    (storedCushionSlot.GetRemainingSlotSpace(restored) < 1 && !ReferenceEquals(storedCushionSlot, held))) return false;
            }
            // Edits go into a clone, so any later rejection leaves the module's stored state
            // untouched.
            TreeAttribute state = (TreeAttribute)current.State.Clone();
            // The new seat keeps the stored seat's attributes.
            ItemStack furniture = new(newItem, 1) { Attributes = storedFurniture.Attributes.Clone() };
            state.SetItemstack("furnitureItem", furniture);
            state["seat"] = LargeSeatFurniture.Descriptor(newCode);
            if (removal) state.RemoveAttribute("cushionItem");
            else
            {
                // One consumed clicked stack becomes the canonical inner cushion without changing the variant wood.
                ItemStack replacement = stored.Clone(); replacement.StackSize = 1;
                state.SetItemstack("cushionItem", replacement);
            }
            // Final re-check before commit. Nothing may have changed since entry: not occupancy,
            // revisions, locks, the held stack's identity or bytes, or the emptiness of a separate
            // target slot.
            if (occupied(module) || furnishings.Revision != layoutRevision || furnishings.VisualRevision != visualRevision ||
                held.Inventory.TakeLocked || held.Inventory.PutLocked || storedCushionSlot?.Inventory?.PutLocked == true || !ReferenceEquals(stored, held.Itemstack) ||
                (heldBefore is not null && !heldBefore.AsSpan().SequenceEqual(stored.ToBytes())) ||
                (storedCushionSlot is not null && !ReferenceEquals(storedCushionSlot, held) && !storedCushionSlot.Empty)) return false;
            // Uses the state revision read at the start; a failed update means the state moved on,
            // and the player's items stay as they were.
            if (!furnishings.TryUpdateState(module, current.StateRevision, state)) return false;
            changed = true;
            if (!creative)
            {
                // The held slot is cleared at zero before the old cloth is written, so a held
                // target slot ends up holding exactly the returned cloth.
                if (!removal) { stored.StackSize--; if (stored.StackSize == 0) held.Itemstack = null; }
                if (storedCushionSlot is not null) storedCushionSlot.Itemstack = restored;
                // The finally ensures a separate target slot is marked dirty even if marking the
                // held slot throws.
                try { held.MarkDirty(); }
                finally { if (storedCushionSlot is not null && !ReferenceEquals(storedCushionSlot, held)) storedCushionSlot.MarkDirty(); }
            }
            return true;
        }
        finally { transferring = false; }
    }
}
