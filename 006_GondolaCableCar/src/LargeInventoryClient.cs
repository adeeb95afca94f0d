/*
 * Client side of one opened large-cabin container. LargeContainerClientSession builds a transport,
 * a LargeContainerClientView and a dialog from an open snapshot, and tears all three down together
 * when construction, opening or closing fails. The view rebuilds the bag's slots from the
 * snapshot's item stack into a local InventoryGeneric. It then takes only newer inventory
 * snapshots for the same cabin, module and session and passes them to the stock network utility
 * through a private subclass that ignores every other update path. Closing reports the address to
 * the owner callback once and puts disposal on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client;
using Vintagestory.Common;
using ProtoBuf;

namespace GondolaCableCar;

/// <summary>One replica container whose only authority is its cabin/module/session address.</summary>
internal sealed class LargeContainerClientSession : ILargeInventoryClientSession, IDisposable
{
    private readonly ICoreClientAPI api;
    private readonly Action<LargeWorkshopClientAddress> close;
    /// <summary>
    /// Created in the order transport, view, dialog, each using the one before; any may stay null
    /// if the constructor throws partway.
    /// </summary>
    private LargeWorkshopClientTransport transport;
    private LargeContainerClientView view;
    private LargeContainerDialog dialog;
    private bool disposed;
    private bool queued;

    public bool Closed { get; private set; }
    public LargeWorkshopClientAddress Address { get; }

    internal LargeContainerClientSession(
        ICoreClientAPI api,
        LargeWorkshopOpenSnapshot snapshot,
        Func<string, int?> personal,
        Action<LargeWorkshopClientCommand> send,
        Action<LargeWorkshopClientAddress> close,
        Func<Vec3d> position,
        Func<bool> allowed)
    {
        this.api = api;
        this.close = close;
        Address = new LargeWorkshopClientAddress(
            snapshot.Cabin, snapshot.Module, snapshot.Session);
        try
        {
            ItemStack stack = LargeContainerClientView.ReadStack(api, snapshot);
            // The slot count comes from the bag's IHeldBag; the view throws if the transport's
            // count differs.
            int slots = stack.Collectible.GetCollectibleInterface<IHeldBag>()
                .GetQuantitySlots(stack);
            transport = new LargeWorkshopClientTransport(api, snapshot.Cabin,
                snapshot.Module, snapshot.Session, slots, personal, send, OnClosed);
            view = new LargeContainerClientView(api, snapshot, transport);
            dialog = new LargeContainerDialog(
                view.Title,
                view.Inventory,
                transport,
                position,
                allowed,
                LargeContainerFurniture.Sound(stack, true),
                LargeContainerFurniture.Sound(stack, false),
                false,
                null);
        }
        catch
        {
            // Dispose tolerates null members, so it releases whatever was built before the
            // rethrow.
            Dispose();
            throw;
        }
    }

    public bool TryOpen()
    {
        // Does nothing and returns false after disposal or close.
        if (disposed || Closed || dialog is null) return false;
        try
        {
            if (dialog.TryOpen()) return true;
        }
        catch
        {
            Dispose();
            throw;
        }
        // A dialog that refuses to open disposes the session, so the caller must not reuse it.
        Dispose();
        return false;
    }

    public bool ApplyInventory(LargeWorkshopInventorySnapshot snapshot)
    {
        return !disposed && !Closed && view?.ApplyInventory(snapshot) == true;
    }

    public bool ApplyProgress(LargeWorkshopClientAddress address, long revision, TreeAttribute values)
    {
        // Containers take no progress updates, so this always reports false.
        return false;
    }

    private void OnClosed(LargeWorkshopClientAddress address)
    {
        // Closed stops repeat notifications, so close runs at most once per session.
        if (Closed) return;
        Closed = true;
        try { close(address); }
        finally
        {
            // Disposal is queued on the main thread instead of running here; queued prevents a
            // second enqueue, and the finally queues it even when close throws.
            if (!disposed && !queued)
            {
                queued = true;
                api.Event.EnqueueMainThreadTask(
                    Dispose, "gcc-dispose-large-container");
            }
        }
    }

    public void Dispose()
    {
        // Safe to call again; disposes dialog, then view, then transport, each step running even
        // if an earlier one throws, and sets Closed last.
        if (disposed) return;
        disposed = true;
        try
        {
            dialog?.Dispose();
        }
        finally
        {
            try { view?.Dispose(); }
            finally { transport?.Dispose(); Closed = true; }
        }
    }
}

/// <summary>
/// Exactly one ItemSlotBagContent per cabin/module.
/// </summary>
internal sealed class LargeContainerClientView : IDisposable
{
    private readonly LargeWorkshopClientAddress address;
    private readonly ReplicaNetwork network;
    private bool disposed;

    internal InventoryGeneric Inventory { get; }
    internal string Title { get; }

    internal static ItemStack ReadStack(ICoreClientAPI api, LargeWorkshopOpenSnapshot snapshot)
    {
        // Needs a Container snapshot whose native tree holds exactly one resolvable stack under
        // "bag" that LargeContainerFurniture accepts as a container; anything else throws
        // ArgumentException.
        ItemStack stack = snapshot.State.GetTreeAttribute("native")?.GetItemstack("bag")?.Clone();
        if (snapshot.Kind != LargeHouseModuleKind.Container ||
            stack?.StackSize != 1 || !stack.ResolveBlockOrItem(api.World) ||
            !LargeContainerFurniture.IsContainer(stack))
            throw new ArgumentException("Invalid mobile container snapshot.");
        return stack;
    }

    internal LargeContainerClientView(
        ICoreClientAPI api,
        LargeWorkshopOpenSnapshot snapshot,
        LargeWorkshopClientTransport transport)
    {
        address = new LargeWorkshopClientAddress(
            snapshot.Cabin, snapshot.Module, snapshot.Session);
        // The view must run on the client and match the transport's address and inventory id, so
        // it cannot bind to another session's transport.
        if (api.Side != EnumAppSide.Client || address != transport.Address ||
            snapshot.InventoryId != transport.InventoryId)
            throw new ArgumentException("Invalid mobile container session.");
        ItemStack stack = ReadStack(api, snapshot);
        IHeldBag bag = stack.Collectible.GetCollectibleInterface<IHeldBag>();
        int slots = bag.GetQuantitySlots(stack);
        // Slot count must be 1 to 256 and equal the transport's.
        if (slots is < 1 or > 256 || slots != transport.SlotCount)
            throw new ArgumentException("Invalid mobile container slot count.");
        Inventory = new InventoryGeneric(null) { Api = transport.Api };
        // The bag creates its own slots in Inventory from index 0; each must sit at its own index
        // and hold nothing or a resolvable stack with a positive size.
        List<ItemSlotBagContent> boundSlots = bag.GetOrCreateSlots(
            stack, Inventory, 0, api.World);
        if (boundSlots.Count != slots)
            throw new ArgumentException("Incomplete mobile container snapshot.");
        for (int i = 0; i < slots; i++)
        {
            if (boundSlots[i] is not { } slot || slot.SlotIndex != i ||
                (slot.Itemstack is { } item && (item.StackSize <= 0 || !item.ResolveBlockOrItem(api.World))))
                throw new ArgumentException("Invalid mobile container item.");
        }
        // The instance id joins cabin and module Guids in 32-digit form; ApplyInventory checks
        // packets against the resulting InventoryID, and Init's factory returns the slots already
        // bound.
        Inventory.Init(slots, "gccworkplace",
            snapshot.Cabin.ToString("N") + "/" + snapshot.Module.ToString("N"),
            (i, _) => boundSlots[i]);
        LargeContainerFurniture.ConfigureInventory(
            stack.Block, LargeContainerFurniture.Type(stack), Inventory);
        // ReplicaNetwork replaces the default utility so that only ApplyInventory can change slot
        // contents.
        Inventory.InvNetworkUtil = network = new ReplicaNetwork(Inventory, transport.Api);
        Title = stack.GetName();
    }

    /// <summary>
    /// Starting at -1 lets the first snapshot, with revision 0, through.
    /// </summary>
    private long revision = -1L;

    internal bool ApplyInventory(LargeWorkshopInventorySnapshot snapshot)
    {
        // Rejects foreign addresses, stale or repeated revisions, and contents that are empty or
        // over 1,048,576 bytes. Example: after revision 5 applies, a later 5 or 4 is ignored.
        if (disposed || snapshot.Address != address || snapshot.Revision < 0 ||
            snapshot.Revision <= revision || snapshot.Contents is not { Length: > 0 and <= 1_048_576 } bytes)
            return false;
        Packet_InventoryContents packet;
        // Any deserialization failure other than out-of-memory or stack overflow becomes a plain
        // false.
        try { packet = Packet_InventoryContentsSerializer.DeserializeBuffer(bytes, bytes.Length, new Packet_InventoryContents()); }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            return false;
        }
        // The packet must name this inventory and carry at least one stack entry for each slot.
        if (packet.InventoryId != Inventory.InventoryID ||
            packet.ItemstacksCount != Inventory.Count || packet.Itemstacks is null ||
            packet.Itemstacks.Length < Inventory.Count) return false;
        // The revision moves forward before Receive, so a snapshot whose apply throws is not
        // accepted again under the same number.
        revision = snapshot.Revision;
        // InventoryNetworkUtil decodes ItemStack.BackCompData bytes and the
        // packet-owned backpack backing array before the serializer pool can
        // reuse this buffer. Never retain a packet after this synchronous call.
        network.Receive(Inventory.Api.World, packet);
        return true;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Locks puts and takes and detaches the network utility, so the inventory stops changing
        // after disposal.
        Inventory.PutLocked = Inventory.TakeLocked = true;
        Inventory.InvNetworkUtil = null;
    }

    /// <summary>
    /// Every public update entry is a no-op; Receive calls the base contents handler directly, so
    /// only checked snapshots reach it.
    /// </summary>
    private sealed class ReplicaNetwork : InventoryNetworkUtil
    {
        public ReplicaNetwork(InventoryGeneric inventory, ICoreAPI api)
            : base(inventory, api) { }
        internal void Receive(IWorldAccessor world, Packet_InventoryContents packet)
        {
            base.UpdateFromPacket(world, packet);
        }
        public override void UpdateFromPacket(IWorldAccessor world, Packet_InventoryContents packet)
        {
        }
        public override void UpdateFromPacket(IWorldAccessor world, Packet_InventoryUpdate packet)
        {
        }
        public override void UpdateFromPacket(IWorldAccessor world, Packet_InventoryDoubleUpdate packet)
        {
        }
    }
}
