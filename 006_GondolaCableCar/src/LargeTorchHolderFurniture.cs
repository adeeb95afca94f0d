/*
 * Handles torch holders placed as lamp modules. It checks the module and the hand, then runs
 * BlockTorchHolder.OnBlockInteractStart against DispatchProxy objects. These objects allow only a
 * block exchange at the origin, block lookups, a sound and access to a copy of the held slot. The
 * exchanged block is recorded, the revisions and the hand are checked again, and the holder's new
 * variant is written into the module state. The held slot then takes the result of the copy unless
 * the player is in creative mode.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace GondolaCableCar;

internal static class LargeTorchHolderFurniture
{
    // Only intact south-facing holder variants are accepted.
    internal static bool ValidCode(string code) => code is
        "game:torchholder-brass-empty-south" or
        "game:torchholder-brass-filled-south" or
        "game:torchholder-aged-empty-south" or
        "game:torchholder-aged-filled-south" or
        "game:torchholder-ruined-empty-south" or
        "game:torchholder-ruined-filled-south";

    /// <summary>
    /// The type must match exactly, so subclasses of BlockTorchHolder are not accepted; the domain,
    /// material and state must also match.
    /// </summary>
    internal static bool IsHolder(ItemStack stack) =>
        stack?.Block?.GetType() == typeof(BlockTorchHolder) &&
        stack.Block.Code?.Domain == "game" &&
        stack.Block.Variant?["material"] is "brass" or "aged" or "ruined" &&
        stack.Block.Variant?["state"] is "empty" or "filled";

    /// <summary>
    /// Returns the south-facing holder block matching the stack's material
    /// and state, or null when the stack is no supported holder.
    /// </summary>
    internal static Block Canonical(ICoreAPI api, ItemStack stack) =>
        !IsHolder(stack)
            ? null
            : api.World.GetBlock(new AssetLocation(
                "game:torchholder-" + stack.Block.Variant["material"] + "-" +
                stack.Block.Variant["state"] + "-south"));

    /// <summary>
    /// Lights or empties a placed torch holder by running the vanilla holder
    /// interaction against stand-in world, block accessor, inventory and
    /// player objects, then commits the resulting variant to the module state
    /// and the held slot.
    /// </summary>
    internal static bool TryTransfer(
        ICoreAPI api,
        LargeHouseFurnishing furnishings,
        Guid id,
        long layout,
        long revision,
        ItemSlot hand,
        bool creative,
        out bool changed,
        out SoundAttributes? sound)
    {
        changed = false;
        sound = null;
        if (api.Side != EnumAppSide.Server || hand?.Inventory is null ||
            hand.Inventory.TakeLocked || hand.Inventory.PutLocked ||
            layout != furnishings.Revision || revision < 0 ||
            revision == long.MaxValue ||
            furnishings.IsLive(id) ||
            !furnishings.TryGet(id, out LargeHouseModule placed) ||
            placed.Kind != LargeHouseModuleKind.Lamp ||
            placed.StateRevision != revision ||
            placed.State.GetTreeAttribute("workplace")
                ?.GetString("block", null) is not string current ||
            !ValidCode(current) ||
            api.World.GetBlock(new AssetLocation(current)) is not BlockTorchHolder holder)
        {
            return false;
        }
        // An empty holder needs a lit basic torch in the hand. A filled holder needs a hand that
        // could take one torch, which is tested by putting a new torch into a copy of the hand.
        bool empty = holder.Variant["state"] == "empty";
        var original = hand.Itemstack;
        byte[] before = original?.ToBytes();
        if (empty && original?.Collectible.Code?.ToString() != "game:torch-basic-lit-up" ||
            !empty && new DummySlot(
                    new ItemStack(api.World.GetBlock(
                        new AssetLocation("game:torch-basic-lit-up")), 1)).TryPutInto(
                        api.World, new DummySlot(original?.Clone()), 1) != 1)
        {
            return false;
        }
        // The interaction changes only this copy of the hand; the real slot is left alone until
        // every check has passed.
        var candidate = new DummySlot(original?.Clone());
        Block replacement = null;
        SoundAttributes? audible = null;
        // The accessor allows only ExchangeBlock at position 0,0,0, and any other call throws,
        // which stops the interaction.
        var accessor = Proxy<IBlockAccessor>((m, a) =>
        {
            if (m.Name != nameof(IBlockAccessor.ExchangeBlock) ||
                a[1] is not BlockPos pos || pos.X != 0 || pos.Y != 0 || pos.Z != 0)
            {
                throw new InvalidOperationException("Unexpected native holder world write.");
            }
            return Exchange((int)a[0]);

            object Exchange(int blockId)
            {
                // An exchange is accepted only once, and only to a valid holder code with the same
                // material and the opposite state, for example from brass-empty to brass-filled.
                if (api.World.GetBlock(blockId) is not { } next ||
                    !ValidCode(next.Code?.ToString()) ||
                    next.Variant["material"] != holder.Variant["material"] ||
                    next.Variant["state"] != (empty ? "filled" : "empty") ||
                    replacement != null)
                {
                    throw new InvalidOperationException("Invalid holder exchange.");
                }
                replacement = next;
                return null;
            }
        });
        // The world allows only the block accessor, block lookup by asset and PlaySoundAt; the
        // sound is recorded and passed back to the caller.
        var world = Proxy<IWorldAccessor>((m, a) =>
        {
            switch (m.Name)
            {
                case "get_BlockAccessor": return accessor;
                case "GetBlock" when a[0] is AssetLocation asset: return api.World.GetBlock(asset);
                case "PlaySoundAt" when a[0] is SoundAttributes next:
                    audible = next;
                    return 0;
                default:
                    throw new InvalidOperationException(
                        "Unexpected native holder API operation: " + m.Name);
            }
        });
        // The active hotbar slot is the copy of the hand, and a give succeeds only when the whole
        // stack fits into it.
        var inventory = Proxy<IPlayerInventoryManager>((m, a) =>
            m.Name switch
            {
                "get_ActiveHotbarSlot" => candidate,
                "TryGiveItemstack" when a[0] is ItemStack give =>
                    new DummySlot(give.Clone())
                        .TryPutInto(api.World, candidate, give.StackSize) == give.StackSize,
                _ => throw new InvalidOperationException(
                    "Unexpected native holder inventory access.")
            });
        // The interaction must report that it was handled and must also have exchanged a block;
        // otherwise nothing is written.
        if (!holder.OnBlockInteractStart(world, NativePlayer.Create(inventory),
                new BlockSelection { Position = new BlockPos(0, 0, 0) }) ||
            replacement is null)
        {
            return false;
        }
        // Only the growth of the stack has to fit. For example, an empty hand that ends up with
        // one torch needs space for one.
        if (!creative && candidate.Itemstack is { } remainder &&
            (!hand.CanHold(new DummySlot(remainder)) ||
             hand.GetRemainingSlotSpace(remainder) <
                remainder.StackSize - (original?.StackSize ?? 0)))
        {
            return false;
        }
        // This is the same staleness and hand check as before, done again after the interaction
        // has run.
        if (!ReferenceEquals(original, hand.Itemstack) ||
            original is not null && !before.AsSpan().SequenceEqual(original.ToBytes()) ||
            furnishings.Revision != layout ||
            !furnishings.TryGet(id, out LargeHouseModule confirmed) ||
            confirmed.StateRevision != revision)
        {
            return false;
        }
        var state = (TreeAttribute)placed.State.Clone();
        state.GetTreeAttribute("workplace")
            .SetString("block", replacement.Code.ToString());
        // The stored furniture item must still resolve to a supported holder before it is
        // replaced.
        if (state.GetItemstack("furnitureItem") is not { } old ||
            !old.ResolveBlockOrItem(api.World) || !IsHolder(old))
        {
            return false;
        }
        // Keep the item's attributes so a dropped item spawns as the replaced variant.
        state.SetItemstack("furnitureItem",
            new ItemStack(replacement, 1) { Attributes = old.Attributes.Clone() });
        if (!furnishings.TryUpdateState(id, revision, state))
        {
            return false;
        }
        // The held slot takes whatever the copy holds after the interaction, which may be null.
        if (!creative) hand.Itemstack = candidate.Itemstack;
        changed = true;
        sound = audible;
        if (!creative) hand.MarkDirty();
        return true;

        // Each proxy sends every member call, property getters included, to the given delegate
        // through BoundaryProxy.Call.
        static T Proxy<T>(Func<MethodInfo, object[], object> call) where T : class
        {
            T result = DispatchProxy.Create<T, LargeWorkshopBoundary.BoundaryProxy>();
            ((LargeWorkshopBoundary.BoundaryProxy)(object)result).Call = call;
            return result;
        }
    }

    /// <summary>
    /// NativePlayer is built without running any constructor, so only the manager field is set; the
    /// interaction is given only IPlayer.InventoryManager, which returns that field.
    /// </summary>
    private sealed class NativePlayer : ServerPlayer, IPlayer
    {
        private IPlayerInventoryManager manager;
        private NativePlayer() : base(null, null) { }
        internal static NativePlayer Create(IPlayerInventoryManager manager)
        {
            var player = (NativePlayer)RuntimeHelpers.GetUninitializedObject(typeof(NativePlayer));
            player.manager = manager;
            return player;
        }

        IPlayerInventoryManager IPlayer.InventoryManager => this.manager;
    }
}
