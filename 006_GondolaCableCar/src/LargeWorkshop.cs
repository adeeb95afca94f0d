/*
 * Supports mobile workshop, radio and roller furniture. A client session rebuilds a two-slot quern
 * or cable-extruder inventory from an open snapshot, then accepts only newer inventory and
 * progress revisions. Server-side helpers drive a native quern block entity through its private
 * members, reached by reflection. Radio helpers check receiver codes and shapes, build and edit a
 * per-item settings tree, and wrap the client API so a borrowed radio menu can send only its close
 * packet. A render clock trails sample time by a fixed buffer, and roller visuals turn circuit or
 * route motion into a wheel angle.
 */
using HarmonyLib;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// Client copy of one open quern or extruder workshop. The constructor checks the snapshot and
/// builds a local inventory whose network util ignores normal inventory packets, so later changes
/// arrive only through ApplyInventory and ApplyProgress.
/// </summary>
internal sealed class LargeQuernClientSession : ILargeInventoryClientSession
{
    private readonly LargeWorkshopClientTransport transport;
    private readonly InventoryBase inventory;
    private readonly ReplicaNetwork network;
    private readonly LargeContainerDialog dialog;
    private bool disposed;
    /// <summary>
    /// Both start at -1 so the first revision of 0 or more is accepted; each Apply method then
    /// rejects anything not strictly newer, which drops duplicates and reordered updates.
    /// </summary>
    private long revision = -1;
    private long progressRevision = -1;

    internal LargeQuernClientSession(ICoreClientAPI api, LargeWorkshopOpenSnapshot snapshot, Func<string, int?> personal, Action<LargeWorkshopClientCommand> send, Action<LargeWorkshopClientAddress> close, Func<Vec3d> position, Func<bool> allowed)
    {
        var workshop = snapshot.Kind == LargeHouseModuleKind.Quern || snapshot.Kind == LargeHouseModuleKind.CableExtruder;
        var state = workshop ? snapshot.State.GetTreeAttribute("native")?.GetTreeAttribute("inventory") as TreeAttribute : null;
        // Only quern or extruder snapshots whose native inventory tree records exactly two slots
        // are accepted; anything else throws before the transport exists, so nothing is left to
        // dispose.
        if (state is null || state.GetInt("qslots", -1) != 2) throw new ArgumentException("Invalid mobile quern inventory snapshot.");
        Address = new(snapshot.Cabin, snapshot.Module, snapshot.Session);
        transport = new(api, snapshot.Cabin, snapshot.Module, snapshot.Session, 2, personal, send, close);
        // If any later step throws, the transport is disposed before rethrowing, because the
        // caller never receives a session it could dispose.
        try
        {
            if (snapshot.Kind == LargeHouseModuleKind.CableExtruder) inventory = new InventoryCableExtruder(null, transport.Api);
            else
            {
                inventory = new InventoryQuern(null, transport.Api);
                inventory.Api = transport.Api;
            }
            // Sets the private class name and instance ID by reflection, tying the inventory's id
            // to this cabin and module; ApplyInventory compares each packet's InventoryId against
            // it.
            AccessTools.Field(typeof(InventoryBase), "className").SetValue(inventory, "gccworkplace");
            AccessTools.Field(typeof(InventoryBase), "instanceID").SetValue(inventory, snapshot.Cabin.ToString("N") + "/" + snapshot.Module.ToString("N"));
            // Loads from a clone so the snapshot's tree is not shared with the live inventory.
            inventory.FromTreeAttributes(state.Clone());
            inventory.AfterBlocksLoaded(api.World);
            // The replica util's public update overloads do nothing, so only the session's Receive
            // can change slot contents.
            inventory.InvNetworkUtil = network = new(inventory, transport.Api);
            dialog = new(Lang.Get(snapshot.Kind == LargeHouseModuleKind.CableExtruder ? "gondolacablecar:block-cableextruder-north" : "Quern"), inventory, transport, position, allowed, null, null, true, null);
            dialog.Progress(snapshot.DialogValues.GetFloat("grindTime"), snapshot.DialogValues.GetFloat("maxGrindTime"));
        }
        catch { transport.Dispose(); throw; }
    }

    /// <summary>
    /// Counts as closed once disposed or once the dialog is no longer open.
    /// </summary>
    public bool Closed => disposed || !dialog.IsOpened();
    public LargeWorkshopClientAddress Address { get; }
    public bool TryOpen() => !disposed && dialog.TryOpen();
    public bool ApplyProgress(LargeWorkshopClientAddress address, long revision, TreeAttribute values)
    {
        if (disposed || address != Address || revision <= progressRevision) return false;
        progressRevision = revision;
        dialog.Progress(values.GetFloat("grindTime"), values.GetFloat("maxGrindTime"));
        return true;
    }
    public bool ApplyInventory(LargeWorkshopInventorySnapshot snapshot)
    {
        if (disposed || snapshot.Address != Address || snapshot.Revision <= revision) return false;
        var contents = snapshot.Contents;
        // Rejects empty payloads and anything over 1 MiB (1048576 bytes) before deserializing.
        if (contents is null || contents.Length == 0 || contents.Length > 1048576) return false;
        Packet_InventoryContents packet;
        try { packet = Packet_InventoryContentsSerializer.DeserializeBuffer(contents, contents.Length, new()); }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException) { return false; }
        // The packet must target this inventory and carry at least two stacks. The revision
        // advances only after every check passes, so a bad packet cannot block a later valid one
        // with the same revision.
        if (packet.InventoryId != inventory.InventoryID || packet.ItemstacksCount != 2 || packet.Itemstacks is not { Length: >= 2 }) return false;
        revision = snapshot.Revision;
        network.Receive(inventory.Api.World, packet);
        return true;
    }
    /// <summary>
    /// Repeated calls do nothing. The finally block runs even if closing the dialog throws: it
    /// locks take and put, detaches the network util and releases the transport, so the leftover
    /// inventory can no longer change.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { dialog.Dispose(); }
        finally { inventory.TakeLocked = inventory.PutLocked = true; inventory.InvNetworkUtil = null; transport.Dispose(); }
    }

    private sealed class ReplicaNetwork : Vintagestory.Common.InventoryNetworkUtil
    {
        public ReplicaNetwork(InventoryBase inventory, ICoreAPI api) : base(inventory, api) { }
        /// <summary>
        /// Calls the base implementation directly, bypassing the no-op overrides below.
        /// </summary>
        internal void Receive(IWorldAccessor api, Packet_InventoryContents packet) => base.UpdateFromPacket(api, packet);
        public override void UpdateFromPacket(IWorldAccessor world, Packet_InventoryContents packet) { }
        public override void UpdateFromPacket(IWorldAccessor world, Packet_InventoryUpdate packet) { }
        public override void UpdateFromPacket(IWorldAccessor world, Packet_InventoryDoubleUpdate packet) { }
    }
}

/// <summary>
/// Quern control through private BlockEntityQuern members, reached by field refs and delegates that
/// are bound once when the type is first used.
/// </summary>
internal static class LargeQuernFurniture
{
    /// <summary>
    /// The quern's count of grinding players; this code only ever sets it to 0 or 1.
    /// </summary>
    private static readonly AccessTools.FieldRef<BlockEntityQuern, int> Hands = AccessTools.FieldRefAccess<BlockEntityQuern, int>("quantityPlayersGrinding");
    private static readonly AccessTools.FieldRef<BlockEntityQuern, float> Time = AccessTools.FieldRefAccess<BlockEntityQuern, float>("inputGrindTime");
    /// <summary>
    /// Calls the quern's private Every100ms with any elapsed time, letting Advance step grinding by
    /// the seconds it is given.
    /// </summary>
    private static readonly Action<BlockEntityQuern, float> Tick = AccessTools.Method(typeof(BlockEntityQuern), "Every100ms").CreateDelegate<Action<BlockEntityQuern, float>>();
    private static readonly Func<BlockEntityQuern, float> Maximum = AccessTools.Method(typeof(BlockEntityQuern), "maxGrindingTime").CreateDelegate<Func<BlockEntityQuern, float>>();

    /// <summary>
    /// Writes grindTime and maxGrindTime under the same keys the client session reads for its
    /// progress bar.
    /// </summary>
    internal static void Dialog(BlockEntityQuern quern, TreeAttribute values)
    {
        values.SetFloat("grindTime", Time(quern));
        values.SetFloat("maxGrindTime", Maximum(quern));
        values.SetBool("grinding", quern.GrindSpeed > 0);
    }

    /// <summary>
    /// Requires a resolved ground output and the quern's own CanGrind, and the output slot must
    /// take the whole result. Example: an empty slot accepts 4 flour if the max stack is at least
    /// 4, while a slot already holding flour must merge at least 4 more.
    /// </summary>
    internal static bool CanGrind(BlockEntityQuern quern)
    {
        var input = quern.InputGrindProps?.GroundStack?.ResolvedItemstack;
        if (input is null || !quern.CanGrind()) return false;
        var output = quern.OutputSlot;
        return output.Empty ? input.StackSize <= input.Collectible.MaxStackSize : output.Itemstack.Collectible.GetMergableQuantity(output.Itemstack, input, EnumMergePriority.AutoMerge) >= input.StackSize;
    }

    /// <summary>
    /// Ignores non-quern owners and steps that are non-finite, zero, negative or over half a
    /// second. Grinding state is set first, so a stop takes effect even though no tick then runs.
    /// </summary>
    internal static void Advance(LargeNativeWorkplace owner, float seconds, bool grinding)
    {
        if (owner.Native is not BlockEntityQuern quern || !float.IsFinite(seconds) || seconds <= 0 || seconds > .5f) return;
        SetGrinding(owner, grinding);
        if (Hands(quern) == 0) return;
        Tick(quern, seconds);
        owner.Boundary.MarkChanged();
    }

    /// <summary>
    /// Returns true only when the hand count actually changes; grinding is granted only while
    /// CanGrind holds, so missing input or a full output forces 0.
    /// </summary>
    internal static bool SetGrinding(LargeNativeWorkplace owner, bool grinding)
    {
        if (owner.Native is not BlockEntityQuern quern) return false;
        var hands = grinding && CanGrind(quern) ? 1 : 0;
        if (Hands(quern) == hands) return false;
        Hands(quern) = hands;
        owner.Boundary.MarkChanged();
        return true;
    }

    /// <summary>
    /// Clears the hand count without marking the boundary changed.
    /// </summary>
    internal static void Stop(LargeNativeWorkplace owner) { if (owner.Native is BlockEntityQuern quern) Hands(quern) = 0; }
}

/// <summary>
/// Wraps a client API for a radio menu. All calls pass through to the real API except Network,
/// which returns a proxy that accepts only a close packet with no data for the given position; any
/// other network call throws.
/// </summary>
internal static class LargeRadioDialogBoundary
{
    internal static ICoreClientAPI Create(ICoreClientAPI source, BlockPos position)
    {
        var network = Make<IClientNetworkAPI>((method, args) =>
        {
            // args[0] is compared by reference, so only the exact BlockPos instance passed to
            // Create matches, not an equal copy.
            if (method.Name == "SendBlockEntityPacket" && !method.IsGenericMethod && args.Length == 3 && args[0] == (object)position && args[1] is int operation && operation == (int)EnumBlockEntityPacketId.Close && args[2] is null) return null;
            throw new InvalidOperationException("Unsupported mobile radio menu network operation: " + method.Name);
        });
        return Make<ICoreClientAPI>((method, args) =>
        {
            if (method.Name == "get_Network") return network;
            // Unwraps the reflection wrapper and rethrows the inner exception with its original
            // stack trace; the trailing throw is never reached.
            try { return method.Invoke(source, args); }
            catch (System.Reflection.TargetInvocationException exception) when (exception.InnerException is { } inner) { ExceptionDispatchInfo.Capture(inner).Throw(); throw; }
        });
    }

    /// <summary>
    /// Creates a DispatchProxy of T on the transport's proxy class and routes every call through
    /// the given delegate.
    /// </summary>
    private static T Make<T>(Func<System.Reflection.MethodInfo, object[], object> call) where T : class
    {
        var proxy = System.Reflection.DispatchProxy.Create<T, LargeWorkshopClientTransport.ClientTransportProxy>();
        ((LargeWorkshopClientTransport.ClientTransportProxy)(object)proxy).Call = call;
        return proxy;
    }
}

internal static class LargeRadioFurniture
{
    /// <summary>
    /// Codes must be at most 128 characters, start with the receiver prefix and use only lowercase
    /// letters, digits, hyphens and colons.
    /// </summary>
    internal static bool ValidCode(string code) => code is { Length: <= 128 } && code.StartsWith("rpvoicechat:radioreceiver-", StringComparison.Ordinal) && code.All(c => c is >= 'a' and <= 'z' || c is >= '0' and <= '9' or '-' or ':');
    /// <summary>
    /// Also checks the block's runtime type by its full name, so a block that only shares the code
    /// prefix is rejected.
    /// </summary>
    internal static bool IsRadio(ItemStack? stack) => stack is { StackSize: > 0 } && stack.Block is { } block && ValidCode(block.Code?.ToString()) && block.GetType().FullName == "RPVoiceChat.GameContent.Block.RadioReceiverBlock";
    internal static Block? Resolve(ICoreAPI api, string code) => ValidCode(code) && api.World.GetBlock(new AssetLocation(code)) is { Id: > 0 } block && IsRadio(new ItemStack(block)) ? block : null;

    /// <summary>
    /// Maps a variant to its north-facing code by replacing the text after the last hyphen, e.g.
    /// rpvoicechat:radioreceiver-east becomes rpvoicechat:radioreceiver-north. Returns null if no
    /// hyphen follows the first character or the north block does not resolve.
    /// </summary>
    internal static Block? Canonical(ICoreAPI api, Block block)
    {
        var code = block.Code.ToString();
        var separator = code.LastIndexOf('-');
        return separator <= 0 ? null : Resolve(api, code[..(separator + 1)] + "north");
    }

    /// <summary>
    /// Uses collision boxes, or selection boxes if none. A block fits with 1 to 128 boxes, each
    /// finite, non-empty, within one block horizontally and 3.3125 blocks high.
    /// </summary>
    internal static bool Fits(Block block)
    {
        var boxes = block.CollisionBoxes ?? block.SelectionBoxes;
        if (boxes is not { Length: > 0 and <= 128 }) return false;
        foreach (var box in boxes)
        {
            if (!float.IsFinite(box.X1) || !float.IsFinite(box.X2) || !float.IsFinite(box.Y1) || !float.IsFinite(box.Y2) || !float.IsFinite(box.Z1) || !float.IsFinite(box.Z2) || box.X1 < 0 || box.X2 > 1 || box.Z1 < 0 || box.Z2 > 1 || box.Y1 < 0 || box.Y2 > 3.3125 || box.X1 >= box.X2 || box.Y1 >= box.Y2 || box.Z1 >= box.Z2) return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a fresh state with a new token from the item's gccRadio tree. Missing or invalid
    /// values fall back to frequency 100.0, disabled, range 8 and volume 100; range is clamped to
    /// 0–15 and volume to 0–100, so a stored range of 20 becomes 15.
    /// </summary>
    internal static TreeAttribute InitialState(ItemStack stack)
    {
        var value = stack.Attributes.GetTreeAttribute("gccRadio");
        TreeAttribute state = new();
        state.SetString("token", Guid.NewGuid().ToString("N"));
        var frequency = value?.GetString("frequency", "100.0") ?? "100.0";
        state.SetString("frequency", GondolaRadioCompatibility.ValidSetting("RequestSetFrequency", frequency) ? frequency : "100.0");
        state.SetBool("enabled", value?.GetBool("enabled") == true);
        state.SetInt("range", Math.Clamp(value?.GetInt("range", 8) ?? 8, 0, 15));
        state.SetInt("volume", Math.Clamp(value?.GetInt("volume", 100) ?? 100, 0, 100));
        state.SetString("station", "");
        return state;
    }

    internal static ITreeAttribute? Settings(LargeHouseModule module) => module.Kind == LargeHouseModuleKind.Radio ? module.State.GetItemstack("furnitureItem")?.Attributes.GetTreeAttribute("gccRadio") : null;
    /// <summary>
    /// Matches the InitialState limits: a non-empty GUID token, a valid frequency, range 0–15,
    /// volume 0–100, and a station of at most 256 characters with no control characters.
    /// </summary>
    internal static bool ValidState(ITreeAttribute? state) => state is not null && Guid.TryParseExact(state.GetString("token"), "N", out var token) && token != Guid.Empty && state.GetString("frequency") is { } value && GondolaRadioCompatibility.ValidSetting("RequestSetFrequency", value) && state.GetInt("range", -1) is >= 0 and <= 15 && state.GetInt("volume", -1) is >= 0 and <= 100 && state.GetString("station", "") is { Length: <= 256 } station && !station.Any(char.IsControl);
    /// <summary>
    /// Applies one radio menu request to a stored module whose token must match. It edits clones of
    /// the state, item and radio tree, so nothing changes unless the store accepts the update;
    /// changed reports whether it did.
    /// </summary>
    internal static bool TrySettings(LargeHouseFurnishing store, Guid module, string token, string? operation, string? value, Func<string, string>? stationName, out bool changed)
    {
        changed = false;
        if (operation is null || value is null || stationName is null || !GondolaRadioCompatibility.ValidSetting(operation, value) || !store.TryGet(module, out var stored) || !ValidState(Settings(stored)) || Settings(stored)!.GetString("token") != token) return false;
        var state = (TreeAttribute)stored.State.Clone();
        var furnishing = state.GetItemstack("furnitureItem")!.Clone();
        var radio = (TreeAttribute)furnishing.Attributes.GetTreeAttribute("gccRadio")!.Clone();
        var before = radio.ToBytes();
        // An operation not listed here changes no setting, but the station name is still
        // recomputed.
        switch (operation)
        {
            case "RequestSetFrequency": radio.SetString("frequency", value.Trim()); break;
            case "RequestSetEnabled": radio.SetBool("enabled", bool.Parse(value)); break;
            case "RequestSetPlaybackRange": radio.SetInt("range", int.Parse(value)); break;
            case "RequestSetPlaybackVolume": radio.SetInt("volume", int.Parse(value)); break;
        }
        // The station is looked up only for an enabled radio; names over 256 characters or with
        // control characters become empty, keeping the state within ValidState.
        var station = radio.GetBool("enabled") ? stationName(radio.GetString("frequency", "100.0")) : "";
        if (station.Length > 256 || station.Any(char.IsControl)) station = "";
        radio.SetString("station", station);
        // Comparing serialized bytes skips the store write when a request repeats the current
        // settings; that case returns true with changed still false.
        if (before.AsSpan().SequenceEqual(radio.ToBytes())) return true;
        furnishing.Attributes["gccRadio"] = radio;
        state.SetItemstack("furnitureItem", furnishing);
        // Passes the revision read above; the result is false when TryUpdateState refuses the
        // update.
        return changed = store.TryUpdateState(module, stored.StateRevision, state);
    }
}

/// <summary>
/// Playback clock that runs Buffer (0.35) seconds behind the latest sample at real-time rate. Each
/// read corrects toward the target by at most 5% of the elapsed time, so corrections never jump.
/// </summary>
internal sealed class LargeRenderClock
{
    internal const double Buffer = .35;
    private bool ready;
    private long at, targetAt;
    private double time, target;

    /// <summary>
    /// The first finite sample sets both clock and target; later samples move only the target,
    /// which Read approaches gradually.
    /// </summary>
    internal void Apply(double sample, long now)
    {
        if (!double.IsFinite(sample)) return;
        if (!ready) { ready = true; time = sample - Buffer; at = now; }
        target = sample - Buffer;
        targetAt = now;
    }
    /// <summary>
    /// Example: 1 s after the last read the clock gains 1 s, and if the extrapolated target is 0.2
    /// s further ahead it gains only 0.05 s more. Reads at or before the last read return the
    /// stored time without going backwards.
    /// </summary>
    internal double Read(long now)
    {
        if (!ready) return 0;
        if (now <= at) return time;
        var elapsed = (now - at) / 1000.0;
        var current = time + elapsed;
        var error = target + (now - targetAt) / 1000.0 - current;
        time = current + Math.Clamp(error, -.05 * elapsed, .05 * elapsed);
        at = now;
        return time;
    }
    internal void Clear() { ready = false; at = targetAt = 0; time = target = 0; }
}

/// <summary>
/// Station or tower rollers: one renderer per layout offset, with broken rollers fixed at angle 0
/// and the rest sharing Angle.
/// </summary>
internal sealed class LargeRollerVisuals : IDisposable
{
    private readonly ICoreClientAPI api;
    private readonly string nodeId;
    private readonly double heading;
    private (string Identity, long Revision)? cached;
    private int pathSign;
    private long previousTime;
    private double angle;
    private (string Identity, long Revision)? loopRevision;
    private int loopSign;
    private readonly List<LargeStructureRenderer> rollers = [];

    /// <summary>
    /// Roller height and offsets per shape; unknown shapes get a single roller at height 6.75.
    /// </summary>
    internal static (float Height, float[] Offsets) Layout(string shape) => shape switch
    {
        "towerlarge" => (12, [0]),
        "stationlarge" => (6.75f, [-5.375f, 0, 5.375f]),
        "stationundergroundlarge" => (6.75f, [-3.1875f, 0, 3.1875f]),
        "towerceilinglarge" or "stationceilinglarge" => (.75f, [0]),
        _ => (6.75f, [0]),
    };

    internal LargeRollerVisuals(ICoreClientAPI api, BlockPos origin, BlockPos textureSource, string shape, float rotation, string nodeId, int brokenMask = 0)
    {
        this.api = api;
        this.nodeId = nodeId;
        heading = rotation * Math.PI / 180;
        var (height, offsets) = Layout(shape);
        for (var index = 0; index < offsets.Length; index++)
        {
            // Bit n of brokenMask marks roller n as broken, e.g. mask 5 breaks the first and third
            // rollers of a large station.
            var broken = (brokenMask & 1 << index) != 0;
            // Rollers sit 0.375 below the layout height, the same 0.375 that turns linear speed
            // into an angular rate in Angle.
            rollers.Add(new(api, origin, textureSource, shape + "-detailed-roller-" + index, rotation, broken ? () => 0 : Angle, new(0, height - .375f, offsets[index]), broken));
        }
    }

    /// <summary>
    /// Called by every unbroken roller, so later calls in the same frame see zero elapsed time. The
    /// first call adds no motion, and gaps are capped at 0.25 s so a stall does not spin the
    /// wheels.
    /// </summary>
    private float Angle()
    {
        var now = api.World.ElapsedMilliseconds;
        var elapsed = previousTime == 0 ? 0 : Math.Clamp((now - previousTime) / 1000.0, 0, .25);
        previousTime = now;
        var mediumCircuits = GondolaCableCarModSystem.For(api)?.ClientMediumCircuits;
        var circuitNode = mediumCircuits?.FindStructure(nodeId);
        if (circuitNode is not null)
        {
            // The wheel direction is recomputed only when the circuit id or revision changes; it
            // stays 0 unless this node is an adopted structure with a visual path.
            if (loopRevision is not { } loop || loop.Identity != circuitNode.CircuitId || loop.Revision != circuitNode.Revision)
            {
                loopRevision = (circuitNode.CircuitId, circuitNode.Revision);
                loopSign = 0;
                if (circuitNode.Structures.FirstOrDefault(s => s.Id == nodeId && s.AdoptedNode is not null) is { } structure
                    && mediumCircuits!.VisualPath(circuitNode) is { } path)
                    loopSign = MediumWheelMotion.Direction(path, structure);
            }
            // Example: speed 3 for 0.1 s turns 3 × 0.1 / 0.375 = 0.8 radians; paused motion holds
            // the angle.
            if (!circuitNode.MotionPaused) angle = (angle + elapsed * circuitNode.Speed * loopSign / .375) % (Math.PI * 2);
            return (float)angle;
        }
        // Without a circuit the route is used, and the circuit cache is cleared so rejoining a
        // circuit recomputes its sign.
        loopRevision = null;
        var found = GondolaCableCarModSystem.For(api)?.ClientRoutes.FindNode(nodeId);
        if (found is null) return (float)angle;
        var (route, _) = found.Value;
        // Cached per route id and revision. The step from the previous to the next node, clamped
        // at path ends, is projected on the roller heading, giving -1, 0 or 1.
        if (cached != (route.RouteId, route.Revision))
        {
            cached = (route.RouteId, route.Revision);
            pathSign = 0;
            if (RouteTopology.TryBuildOrderedPath(route, GondolaCableCarModSystem.For(api).Config, out var path, out _, out _))
            {
                var index = path.OrderedNodes.FindIndex(n => n.NodeId == nodeId);
                if (index >= 0 && path.OrderedNodes.Count > 1)
                {
                    var previous = path.OrderedNodes[Math.Max(0, index - 1)].AnchorPosition;
                    var next = path.OrderedNodes[Math.Min(path.OrderedNodes.Count - 1, index + 1)].AnchorPosition;
                    pathSign = Math.Sign((next.X - previous.X) * Math.Sin(heading) + (next.Z - previous.Z) * Math.Cos(heading));
                }
            }
        }
        // Neutral gear, a node missing from the path or a path perpendicular to the heading leaves
        // the rollers still.
        var direction = route.Cabin.Direction == GondolaGearDirection.Forward ? 1 : route.Cabin.Direction == GondolaGearDirection.Reverse ? -1 : 0;
        angle = (angle + elapsed * route.Cabin.Speed * direction * pathSign / .375) % (Math.PI * 2);
        return (float)angle;
    }

    public void Dispose() { foreach (var roller in rollers) roller.Dispose(); rollers.Clear(); }
}
