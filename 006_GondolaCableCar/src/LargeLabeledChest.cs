/*
 * Applies a pigment-based label to a chest inside a large cabin by running the game's own
 * labeled-chest right-click on a block entity that is never placed in the world. TryTransfer, on
 * the server, checks the request's revision, text, size, held pigment, authorization and chest
 * type, then calls TryNative. It confirms the hand stack did not change meanwhile, stores the
 * label through furnishings and the owner, and puts the leftover pigment in the hand. TryNative
 * gives the native handler a clone of the hand stack through proxy player, inventory and API
 * objects that throw on any unexpected access, then reads the chosen colour from the block
 * entity's private fields.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.GameContent;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using System;
using Vintagestory.Server;

namespace GondolaCableCar;
internal static class LargeLabeledChest
{
    internal const string Key = "gccChestLabel";
    /// <summary>
    /// Exact type match, so subclasses of BlockLabeledChest do not count.
    /// </summary>
    internal static bool IsChest(Block block) => block?.GetType() == typeof(BlockLabeledChest);
    internal static bool IsPigment(ItemStack stack) => stack?.StackSize > 0 && (stack.ItemAttributes?["pigment"]?["color"].Exists ?? false);
    /// <summary>
    /// Text up to 1024 characters, font 4 to 80, revision non-negative and below long.MaxValue so
    /// that revision + 1 cannot overflow.
    /// </summary>
    internal static bool Valid(string text, float font, long revision) => text != null && text.Length <= 1024 && float.IsFinite(font) && font is >= 4 and <= 80 && revision is >= 0 and < long.MaxValue;
    internal static bool TryTransfer(ICoreAPI api, LargeHouseFurnishing furnishings, LargeNativeContainer owner, LargeChestLabelCommand request, ItemSlot hand, Func<bool> authorized, out bool changed)
    {
        changed = false;
        // The revision must equal the placement's current LabelRevision, so a stale edit is
        // refused; authorized is checked here and again after the native run.
        if (api.Side != EnumAppSide.Server || hand?.Inventory == null || hand.Inventory.TakeLocked || hand.Inventory.PutLocked || !furnishings.TryGetPlacement(request.Module, out var p) || p.LabelRevision != request.Revision || !Valid(request.Text, request.FontSize, request.Revision) || !IsPigment(hand.Itemstack) || !authorized() || !IsChest(owner.CaptureStack().Block)) return false;
        // The hand stack's reference and serialized bytes are taken here and compared after
        // TryNative to detect any change to the real slot.
        var before = hand.Itemstack; var bytes = before.ToBytes();
        // Leftover pigment must fit the hand: the slot's spare space must cover remaining minus
        // the original count. Example: 5 pigment leaving 4 needs space for -1, which always
        // passes.
        if (!TryNative(api, (BlockLabeledChest)owner.CaptureStack().Block, hand, request.Text, request.FontSize, out var attr, out var remaining) || before != hand.Itemstack || !bytes.AsSpan().SequenceEqual(before.ToBytes()) || !authorized() || hand.Inventory.TakeLocked || hand.Inventory.PutLocked || remaining != null && (!hand.CanHold(new DummySlot(remaining)) || hand.GetRemainingSlotSpace(remaining) < remaining.StackSize - before.StackSize) || !furnishings.TrySetContainerLabel(request.Module, request.Revision, attr)) return false;
        // The stored label carries revision + 1, so the next edit must quote the new number; the
        // hand then holds remaining, which may be null.
        attr.SetLong("revision", request.Revision + 1); owner.SetLabel(attr); hand.Itemstack = remaining; changed = true; hand.MarkDirty(); return true;
    }
    internal static bool TryNative(ICoreAPI source, BlockLabeledChest block, ItemSlot hand, string text, float size, out TreeAttribute label, out ItemStack remaining)
    {
        label = null; remaining = null;
        // Revision 0 is passed because this path carries no revision of its own.
        if (hand == null || !Valid(text, size, 0) || !IsPigment(hand.Itemstack)) return false;
        // The native code sees only a clone in a DummySlot; the real slot stays untouched until
        // TryTransfer assigns remaining.
        var slot = new DummySlot(hand.Itemstack.Clone());
        var player = new EntityPlayer { Controls = { ShiftKey = true } };
        // Answers only ActiveHotbarSlot, with the cloned slot, and TryGiveItemstack, by merging
        // into that slot and returning true only if the whole stack fit; any other member throws.
        var inventory = CreateProxy<IPlayerInventoryManager>((m, a) => m.Name switch { "get_ActiveHotbarSlot" => slot, "TryGiveItemstack" when a[0] is ItemStack s => new DummySlot(s.Clone()).TryPutInto(source.World, slot, s.StackSize) == s.StackSize, _ => throw new InvalidOperationException("Unexpected native label inventory access: " + m.Name) });
        var invoker = NativePlayer.Create(inventory, player);
        // Reports the server side and throws on any other member.
        var api = CreateProxy<ICoreAPI>((m, a) => m.Name == "get_Side" ? EnumAppSide.Server : throw new InvalidOperationException("Unexpected native label API access: " + m.Name));
        var probe = new Candidate { Api = api, Block = block, Pos = new BlockPos(0, 0, 0) };
        // Native right-click on the north face; false means the handler declined and no label is
        // produced.
        if (!probe.OnPlayerRightClick(invoker, new BlockSelection { Position = probe.Pos, Face = BlockFacing.NORTH })) return false;
        // The colour comes from the private tempColor field, read through Harmony's AccessTools
        // after the native call.
        label = new TreeAttribute(); label.SetString("text", text); label.SetFloat("fontSize", size); label.SetInt("color", (int)AccessTools.Field(typeof(BlockEntityLabeledChest), "tempColor").GetValue(probe));
        // With probability 0.85, any stack left in tempStack must be given back into the cloned
        // slot; if that fails, no label is produced.
        if (source.World.Rand.NextDouble() < .85 && AccessTools.Field(typeof(BlockEntityLabeledChest), "tempStack").GetValue(probe) is ItemStack lost && !inventory.TryGiveItemstack(lost, false)) return false;
        remaining = slot.Itemstack; return true;
    }
    internal static T CreateProxy<T>(Func<System.Reflection.MethodInfo, object[], object> call) where T : class
    {
        var proxy = System.Reflection.DispatchProxy.Create<T, LargeWorkshopBoundary.BoundaryProxy>(); ((LargeWorkshopBoundary.BoundaryProxy)(object)proxy).Call = call; return proxy;
    }
    sealed class Candidate : BlockEntityLabeledChest
    {
        /// <summary>
        /// MarkDirty does nothing and tick listeners throw, keeping this entity out of world
        /// updates.
        /// </summary>
        public override void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) { }
        public override long RegisterGameTickListener(Action<float> tick, int interval, int initialDelayOffsetMs = 0) => throw new InvalidOperationException("Mobile labels have no world listener.");
    }
    sealed class NativePlayer : ServerPlayer, IPlayer
    {
        IPlayerInventoryManager manager; EntityPlayer actor;
        private NativePlayer() : base(null, null) { }
        internal static NativePlayer Create(IPlayerInventoryManager manager, EntityPlayer actor)
        {
            // Created without running the ServerPlayer constructor; only the two explicit IPlayer
            // members below are backed, by manager and actor.
            var value = (NativePlayer)RuntimeHelpers.GetUninitializedObject(typeof(NativePlayer));
            value.manager = manager; value.actor = actor;
            return value;
        }
        IPlayerInventoryManager IPlayer.InventoryManager => manager;
        EntityPlayer IPlayer.Entity => actor;
    }
}
