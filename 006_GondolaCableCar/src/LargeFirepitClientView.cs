/*
 * Builds a client-only firepit view whose inventory lives in a standalone copy rather than in a
 * placed block entity. The constructor checks the opening snapshot against the transport and loads
 * the seven-slot smelting inventory. It then wires the inventory to two proxy objects that pass
 * only a short list of world and API members through to the real client. Later, ApplyProgress and
 * ApplyInventory take newer-revision updates for the same cabin, module and session. Inventory
 * contents reach the copy only through ReplicaNetwork.ApplyContents, and Dispose locks the
 * inventory and detaches that path.
 */
using System.Collections.Concurrent;
using System.Reflection;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>Isolated Vanilla firepit dialog state backed by a mobile snapshot inventory.</summary>
internal sealed class LargeFirepitClientView : IDisposable
{
    private readonly LargeWorkshopClientAddress address;
    private readonly ReplicaNetwork network;
    private bool disposed;

    internal InventorySmelting Inventory { get; }
    internal event Action? LayoutChanged;

    internal LargeFirepitClientView(ICoreClientAPI source, LargeWorkshopOpenSnapshot snapshot,
        LargeWorkshopClientTransport transport)
    {
        address = new LargeWorkshopClientAddress(snapshot.Cabin, snapshot.Module, snapshot.Session);
        // The view and the transport must name the same address and inventory id, and the snapshot
        // must carry a native inventory tree; any mismatch or empty Guid rejects the whole
        // opening.
        if (source.Side != EnumAppSide.Client || snapshot.Kind != LargeHouseModuleKind.Firepit ||
            snapshot.InventoryId != transport.InventoryId || address != transport.Address ||
            transport.SlotCount != 7 || snapshot.Cabin == Guid.Empty ||
            snapshot.Module == Guid.Empty || snapshot.Session == Guid.Empty ||
            snapshot.State.GetTreeAttribute("native")?.GetTreeAttribute("inventory") is not TreeAttribute tree)
        {
            throw new ArgumentException("Invalid mobile firepit opening snapshot.");
        }
        if (tree.GetInt("qslots", -1) != 7) throw new ArgumentException("Invalid firepit slot count.");
        // The API and world proxies refer to each other, so api is captured here and assigned
        // afterwards; get_Api returns null only if it is called before that assignment.
        ICoreAPI? api = null;
        IClientWorldAccessor world = Make<IClientWorldAccessor>((method, args) => method.Name switch
        {
            "get_Api" => api,
            "get_Side" => EnumAppSide.Client,
            "SpawnItemEntity" => null,
            "GetItem" or "get_Rand" or "GetBlock" or "get_Calendar" or "get_Config" or "get_Logger" or "get_ElapsedMilliseconds" => Forward(method, source.World, args),
            _ => throw new InvalidOperationException("Unsupported mobile inventory world access: " + method.Name)
        });
        api = Make<ICoreClientAPI>((method, args) => method.Name switch
        {
            "get_World" => world,
            "get_Side" => EnumAppSide.Client,
            "get_Logger" or "get_Assets" or "get_ModLoader" or "get_ObjectCache" => Forward(method, source, args),
            _ => throw new InvalidOperationException("Unsupported mobile inventory API access: " + method.Name)
        });
        var inventory = new SnapshotInventory(snapshot.InventoryId);
        inventory.Load(tree);
        if (inventory.Count != 7) throw new ArgumentException("Invalid firepit slot count.");
        inventory.Api = api;
        // The smelting inventory expects a block position, so a fixed origin is written into its
        // private field.
        AccessTools.Field(typeof(InventorySmelting), "pos").SetValue(inventory, new BlockPos(0, 0, 0));
        inventory.AfterBlocksLoaded(world);
        // Slot 1's stack decides the cooking-slot storage type, so it is recomputed once after the
        // load, which suppresses slot notifications.
        AccessTools.Method(typeof(InventorySmelting), "updateStorageTypeFromContainer", null, null)
            .Invoke(inventory, [inventory[1].Itemstack]);
        inventory.InvNetworkUtil = network = new ReplicaNetwork(inventory, transport.Api);
        Inventory = inventory;
        ReplaceValues(snapshot.DialogValues);
    }

    internal bool ApplyProgress(LargeWorkshopClientAddress target, long revision, TreeAttribute values)
    {
        // Revisions must strictly increase, so a repeat of revision 5 after 5 was applied returns
        // false and changes nothing.
        if (disposed || target != address || revision < 0 || revision <= progressRevision) return false;
        // Only a change in container presence, cooking slot count or output text counts as a
        // layout change; temperature-only updates refresh values without a relayout.
        bool layout = DialogValues.GetInt("haveCookingContainer", 0) != values.GetInt("haveCookingContainer", 0) ||
            DialogValues.GetInt("quantityCookingSlots", 0) != values.GetInt("quantityCookingSlots", 0) ||
            DialogValues.GetString("outputText", null) != values.GetString("outputText", null);
        ReplaceValues(values);
        progressRevision = revision;
        // The temperature path is marked dirty on every accepted update, so listeners redraw it
        // even when its value is unchanged.
        DialogValues.MarkPathDirty("furnaceTemperature");
        if (layout) LayoutChanged?.Invoke();
        return true;
    }

    internal bool ApplyInventory(LargeWorkshopInventorySnapshot snapshot)
    {
        // Payloads must be between 1 and 1048576 bytes and newer than the last applied inventory
        // revision.
        if (disposed || snapshot.Address != address || snapshot.Revision < 0 || snapshot.Revision <= inventoryRevision ||
            snapshot.Contents == null || snapshot.Contents.Length is 0 or > 1048576)
        {
            return false;
        }
        Packet_InventoryContents? packet;
        try
        {
            packet = Packet_InventoryContentsSerializer.DeserializeBuffer(snapshot.Contents, snapshot.Contents.Length, new());
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            return false;
        }
        // The packet must target this inventory and carry at least one stack per slot before any
        // slot is touched.
        if (packet.InventoryId != Inventory.InventoryID || packet.ItemstacksCount != Inventory.Count ||
            packet.Itemstacks == null || packet.Itemstacks.Length < Inventory.Count) return false;
        // The revision is recorded before applying, so an exception during ApplyContents does not
        // let the same revision be retried.
        inventoryRevision = snapshot.Revision;
        network.ApplyContents(Inventory.Api.World, packet);
        return true;
    }

    /// <summary>Owns a private observer value instead of exposing the authority's opening snapshot.</summary>
    private long progressRevision = -1;
    private long inventoryRevision = -1;
    internal SyncedTreeAttribute DialogValues { get; } = new();

    private void ReplaceValues(TreeAttribute values)
    {
        // Values are cloned into a cleared tree, so keys missing from the new set disappear and
        // later changes to the caller's tree do not leak in.
        DialogValues.Clear();
        foreach (KeyValuePair<string, IAttribute> entry in values) DialogValues[entry.Key] = entry.Value.Clone();
    }

    public void Dispose()
    {
        if (disposed) return;
        // Locking both directions stops further item moves in a dialog that may still be showing,
        // and clearing the network util cuts off replication.
        Inventory.TakeLocked = Inventory.PutLocked = true;
        Inventory.InvNetworkUtil = null;
        disposed = true;
    }

    private static object? Forward(MethodInfo method, object target, object?[]? args)
    {
        // Exceptions from the forwarded member are unwrapped and rethrown with their original
        // stack; the trailing throw is never reached because Throw does not return.
        try { return method.Invoke(target, args); }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            throw;
        }
    }
    private static T Make<T>(Func<MethodInfo, object?[]?, object?> call) where T : class
    {
        // Every interface member called on the proxy goes to the supplied delegate, which selects
        // behaviour by the member's name.
        T value = DispatchProxy.Create<T, ViewProxy>();
        ((ViewProxy)(object)value).Call = call;
        return value;
    }

    /// <summary>Lets deterministic replication replace this view's headless, disposed inventory while mutations remain use-locked.</summary>
    private sealed class SnapshotInventory : InventorySmelting
    {
        private static readonly Action<InventorySmelting, ItemStack?> UpdateContainer =
            AccessTools.Method(typeof(InventorySmelting), "updateStorageTypeFromContainer", null, null)
                .CreateDelegate<Action<InventorySmelting, ItemStack?>>();
        /// <summary>
        /// Bound non-virtually, so the InventoryBase handler runs without InventorySmelting's
        /// override.
        /// </summary>
        private static readonly Action<InventoryBase, ItemSlot?, ItemStack?> NotifyNative =
            AccessTools.MethodDelegate<Action<InventoryBase, ItemSlot?, ItemStack?>>(
                AccessTools.Method(typeof(InventoryBase), nameof(DidModifyItemSlot), null, null), virtualCall: false);
        private bool loading, receiving;
        public SnapshotInventory(string id) : base(id, null) { }
        internal void Receive(Action update)
        {
            // Receive rejects nested calls, and its finally block recomputes the storage type from
            // slot 1 even when the update throws.
            if (receiving) throw new InvalidOperationException("Reentrant mobile inventory update.");
            receiving = true;
            try { update(); }
            finally
            {
                receiving = false;
                UpdateContainer(this, this[1].Itemstack);
            }
        }
        internal void Load(TreeAttribute tree)
        {
            loading = true;
            // The tree is cloned before loading, and the loading flag silences slot notifications
            // raised by FromTreeAttributes.
            try { FromTreeAttributes((ITreeAttribute)tree.Clone()); }
            finally { loading = false; }
        }
        public override void DidModifyItemSlot(ItemSlot slot, ItemStack? extractedStack = null)
        {
            if (loading) return;
            // The native packet callback already owns this replica transaction; do not replay UpdateSlotCount.
            if (receiving) NotifyNative(this, slot, extractedStack);
            else base.DidModifyItemSlot(slot, extractedStack);
        }
    }

    /// <summary>Updates this isolated C# replica without replaying Vanilla smelting's server-side hooks.</summary>
    private sealed class ReplicaNetwork(SnapshotInventory inventory, ICoreAPI api) : InventoryNetworkUtil(inventory, api)
    {
        /// <summary>
        /// This is the only route that applies contents, because the public UpdateFromPacket
        /// overrides below do nothing when called by ordinary network handling.
        /// </summary>
        internal void ApplyContents(IWorldAccessor world, Packet_InventoryContents packet)
            => inventory.Receive(() => base.UpdateFromPacket(world, packet));
        public override void UpdateFromPacket(IWorldAccessor world, Packet_InventoryContents packet) { }
        public override void UpdateFromPacket(IWorldAccessor world, Packet_InventoryUpdate packet) { }
        public override void UpdateFromPacket(IWorldAccessor world, Packet_InventoryDoubleUpdate packet) { }
    }

    /// <summary>Supplies exactly the client interfaces used by firepit content validation.</summary>
    public class ViewProxy : DispatchProxy
    {
        internal Func<MethodInfo, object?[]?, object?> Call = null!;
        /// <summary>
        /// A null argument array is replaced with an empty one, so delegates and forwarded calls
        /// never receive null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
            => Call(method!, args ?? Array.Empty<object>());
    }
}
