/*
 * Runs on the server only and works on a snapshot of the three rack slots. The transfer is first
 * checked against the state as it is. The hand and the revisions are then checked again, and only
 * after that is a cloned state written with its revision raised by one. The held slot changes only
 * after TryUpdateState accepts that state, and never in creative mode. The busy flag covers the
 * whole attempt.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

/// <summary>
/// Moves one tool between the held slot and a placed tool rack. An empty hand
/// removes the selected tool; otherwise the held tool goes into the selected
/// slot, or the first free one. Stale revisions, locked inventories or
/// unsupported items are rejected before anything changes.
/// </summary>
internal sealed class LargeToolRackTransfer
{
    private readonly ICoreAPI api;
    private readonly LargeHouseFurnishing furnishings;
    /// <summary>
    /// While a transfer on this instance is running, any further call returns false at once.
    /// </summary>
    private bool busy;
    public LargeToolRackTransfer(ICoreAPI api, LargeHouseFurnishing furnishings)
    {
        this.api = api;
        this.furnishings = furnishings;
    }

    /// <summary>
    /// Here selected is -1 for the first free slot or 0 to 2 for a given slot, and changed is true
    /// only when the call returns true.
    /// </summary>
    internal bool TryTransfer(
        Guid module,
        long layout,
        long revision,
        int selected,
        ItemSlot hand,
        bool creative,
        out bool changed)
    {
        changed = false;
        // A revision equal to long.MaxValue is rejected so that revision + 1 below cannot
        // overflow.
        if (busy || api.Side != EnumAppSide.Server ||
            layout != furnishings.Revision ||
            selected < -1 || selected >= 3 ||
            hand?.Inventory is null || hand.Inventory.TakeLocked ||
            hand.Inventory.PutLocked ||
            !furnishings.TryGet(module, out LargeHouseModule placed) ||
            placed.Kind != LargeHouseModuleKind.ToolRack ||
            placed.StateRevision != revision ||
            revision == long.MaxValue ||
            furnishings.IsLive(module) || furnishings.VisualRevision == long.MaxValue ||
            !LargeToolRackFurniture.ValidPrivate(placed.State))
        {
            return false;
        }
        busy = true;
        try
        {
            var tools = new ItemStack[3];
            for (int i = 0; i < tools.Length; i++)
            {
                tools[i] = LargeToolRackFurniture.GetTool(
                    placed.State,
                    i,
                    api.World);
            }
            var original = hand.Itemstack;
            // These serialized bytes let the second check notice whether the held stack's contents
            // changed, even when the reference did not.
            byte[] before = original?.ToBytes();
            bool removing = hand.Empty;
            // A removal needs a chosen, occupied slot and, outside creative mode, room in the hand
            // for that tool. An insertion needs a supported tool and either a free slot, when none
            // is chosen, or an empty chosen slot.
            if (!(removing
                ? selected >= 0 && tools[selected] is not null &&
                    (creative ||
                     hand.CanHold(new DummySlot(tools[selected])) &&
                     hand.GetRemainingSlotSpace(tools[selected]) >= 1)
                : LargeToolRackFurniture.Tool(original) &&
                    (selected >= 0 || Array.FindIndex(tools, t => t is null) >= 0) &&
                    (selected < 0 || tools[selected] is null)))
            {
                return false;
            }
            // This repeats the revision checks and makes sure the hand still holds the same,
            // unchanged stack before anything is written.
            if (!ReferenceEquals(original, hand.Itemstack) ||
                original is not null && !before.AsSpan().SequenceEqual(original.ToBytes()) ||
                !furnishings.TryGet(module, out LargeHouseModule confirmed) ||
                confirmed.StateRevision != revision ||
                furnishings.Revision != layout)
            {
                return false;
            }
            if (selected < 0)
            {
                // The earlier check made sure a free slot exists, so this index is never -1.
                selected = Array.FindIndex(tools, t => t is null);
            }
            ItemStack removed = tools[selected];
            if (removing)
            {
                tools[selected] = null;
            }
            else
            {
                // The rack stores a one-item copy, so it never shares the stack object with the
                // hand.
                tools[selected] = original.Clone();
                tools[selected].StackSize = 1;
            }
            var state = (TreeAttribute)placed.State.Clone();
            LargeToolRackFurniture.SetTools(state, tools, revision + 1);
            if (!furnishings.TryUpdateState(module, revision, state))
            {
                return false;
            }
            // In creative mode the hand is left as it is: a removal gives no tool, and an
            // insertion uses up no item.
            if (!creative)
            {
                if (removing) hand.Itemstack = removed;
                else
                {
                    original.StackSize--;
                    // For example, a hand holding one tool drops to zero here and is cleared
                    // instead of keeping an empty stack.
                    if (original.StackSize == 0) hand.Itemstack = null;
                }
            }
            changed = true;
            if (!creative) hand.MarkDirty();
            return true;
        }
        finally
        {
            busy = false;
        }
    }
}
