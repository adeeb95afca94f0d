/*
 * Runs a native block and its block entity inside a cabin module with no real world position. It
 * hands them proxy objects for ICoreAPI, the server world, the block accessor and the calendar,
 * and each proxy routes calls by method name to a handler. A handler answers a fixed set of
 * members itself, forwards a few to the real server world, and throws for anything else. Block
 * access is confined to position 0,0,0 in dimension 0. Items the block spawns are captured in a
 * return queue, which is persisted through SaveReturns/RestoreReturns and drained by callers.
 * Revision counts every change, and AtHours pins calendar time for a single operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Buffers;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal sealed class LargeWorkshopBoundary
{
    /// <summary>
    /// The real server API that forwarded calls and item resolution go through.
    /// </summary>
    private readonly ICoreAPI source;
    private readonly IGameCalendar calendar;
    /// <summary>
    /// FIFO queue of stacks captured from SpawnItemEntity, capped at 4096 both when adding and when
    /// restoring.
    /// </summary>
    private readonly List<ItemStack> returns = [];
    /// <summary>
    /// Non-null only while AtHours is running; it then replaces the calendar's real TotalHours and
    /// TotalDays.
    /// </summary>
    private double? processingHours;
    /// <summary>
    /// Returned as-is for every GetClimateAt call; the default reports a temperature of 20.
    /// </summary>
    internal ClimateCondition Climate { get; set; } = new() { Temperature = 20 };

    public ICoreAPI Api { get; }
    public IWorldAccessor World { get; }
    public IBlockAccessor Accessor { get; }
    public Block Block { get; internal set; }
    public BlockEntity Owner { get; set; }
    internal bool BloomeryChimney { get; set; }
    internal Action<AssetLocation> NativeSound { get; set; }
    internal Action<SoundAttributes> NativeAttributedSound { get; set; }
    /// <summary>
    /// True when the owning entity is a tool mold or ingot mold; this silences particles and
    /// reroutes sounds in WorldCall.
    /// </summary>
    internal bool NativeMold => this.Owner is BlockEntityToolMold or BlockEntityIngotMold;
    public long Revision { get; private set; }
    public string InventoryId { get; }
    internal Guid CabinId { get; }
    internal Guid ModuleId { get; }
    /// <summary>
    /// Each read builds a new list of clones, so callers cannot change the queue or its stacks
    /// through it.
    /// </summary>
    public IReadOnlyList<ItemStack> PendingReturns => this.returns.ConvertAll(static stack => stack.Clone());

    internal bool TryPeekFirstReturn(out ItemStack stack)
    {
        stack = this.returns.Count == 0 ? null : this.returns[0].Clone();
        return stack != null;
    }

    /// <summary>
    /// Mold blocks get an ICoreServerAPI proxy and other blocks a plain ICoreAPI proxy, so casting
    /// Api to ICoreServerAPI works only for molds. The handlers read the other proxies' properties
    /// at call time, so the order of the Make calls does not matter. For example, InventoryId
    /// becomes "gccworkplace-" followed by two 32-hex-digit ids joined by "/".
    /// </summary>
    public LargeWorkshopBoundary(ICoreAPI source, Guid cabinId, Guid moduleId, Block block)
    {
        if (source.Side != EnumAppSide.Server || cabinId == Guid.Empty || moduleId == Guid.Empty)
            throw new ArgumentException("A mobile workplace needs a server and stable cabin/module identities.");
        this.source = source;
        this.CabinId = cabinId;
        this.ModuleId = moduleId;
        this.Block = block ?? throw new ArgumentNullException(nameof(block));
        this.InventoryId = "gccworkplace-" + cabinId.ToString("N") + "/" + moduleId.ToString("N");
        this.calendar = Make<IGameCalendar>(this.CalendarCall);
        this.Accessor = Make<IBlockAccessor>(this.Access);
        this.World = Make<IServerWorldAccessor>(this.WorldCall);
        this.Api = block is BlockToolMold or BlockIngotMold
            ? Make<ICoreServerAPI>(this.ApiCall) : Make<ICoreAPI>(this.ApiCall);
    }

    /// <summary>
    /// Every mutation path, including captured spawns, dirty marks, block exchanges and return
    /// commits, goes through here.
    /// </summary>
    public void MarkChanged() => this.Revision++;

    /// <summary>
    /// Nesting is rejected, and the finally block clears the override even if the operation throws.
    /// For example, AtHours(48, op) with 24 hours per day makes TotalDays read 2 during op.
    /// </summary>
    internal void AtHours(double hours, Action operation)
    {
        if (!double.IsFinite(hours) || hours < 0 || this.processingHours.HasValue)
            throw new InvalidOperationException("Invalid or nested workplace clock.");
        this.processingHours = hours;
        try { operation(); }
        finally { this.processingHours = null; }
    }

    /// <summary>
    /// TotalHours falls back to the real calendar when no override is set, while TotalDays is
    /// computed only under an override. Any other property getter is forwarded, and methods or
    /// setters throw.
    /// </summary>
    private object CalendarCall(MethodInfo method, object[] args)
    {
        if (method.Name == "get_TotalHours")
            return this.processingHours ?? this.source.World.Calendar.TotalHours;
        if (method.Name == "get_TotalDays" && this.processingHours is { } hours)
            return hours / this.source.World.Calendar.HoursPerDay;
        if (method.IsSpecialName && method.Name.StartsWith("get_", StringComparison.Ordinal))
            return Forward(method, this.source.World.Calendar, args);
        throw Denied(method);
    }

    /// <summary>
    /// Keys are "count" plus "0" to "count-1", the same shape RestoreReturns expects.
    /// </summary>
    public TreeAttribute SaveReturns()
    {
        var tree = new TreeAttribute();
        tree.SetInt("count", this.returns.Count);
        for (var index = 0; index < this.returns.Count; index++)
            tree.SetItemstack(index.ToString(), this.returns[index].Clone());
        return tree;
    }

    /// <summary>
    /// Removes the head at once. TryPeekFirstReturn followed by TryCommitFirstReturn is the
    /// alternative when the caller may accept only part of the stack.
    /// </summary>
    internal bool TryTakeFirstReturn(out ItemStack stack)
    {
        stack = null;
        if (this.returns.Count == 0)
            return false;
        stack = this.returns[0].Clone();
        this.returns.RemoveAt(0);
        this.MarkChanged();
        return true;
    }

    /// <summary>
    /// A non-null remainder replaces the head with a clone, recording a partial hand-over, while
    /// null removes the head. A remainder with StackSize 0 or less throws instead of being treated
    /// as fully taken.
    /// </summary>
    internal bool TryCommitFirstReturn(ItemStack remainder)
    {
        if (this.returns.Count == 0)
            return false;
        if (remainder != null)
        {
            if (remainder.StackSize <= 0)
                throw new ArgumentException("Invalid return remainder.");
            this.returns[0] = remainder.Clone();
        }
        else
            this.returns.RemoveAt(0);
        this.MarkChanged();
        return true;
    }

    /// <summary>
    /// Every stack is validated into a temporary list before the queue is cleared, so a failure
    /// leaves the current queue untouched. A missing "count" key reads as -1 and throws. Restoring
    /// does not bump Revision.
    /// </summary>
    public void RestoreReturns(ITreeAttribute tree)
    {
        var count = tree.GetInt("count", -1);
        if (count is < 0 or > 4096)
            throw new InvalidOperationException("Invalid workplace return count.");
        var restored = new List<ItemStack>();
        for (var index = 0; index < count; index++)
        {
            var stack = tree.GetItemstack(index.ToString())?.Clone();
            if (stack == null || stack.StackSize <= 0 || !stack.ResolveBlockOrItem(this.source.World))
                throw new InvalidOperationException("Unresolved workplace return; state was not modified.");
            restored.Add(stack);
        }
        this.returns.Clear();
        this.returns.AddRange(restored);
    }

    /// <summary>
    /// The proxied API always reports the server side, and its World is the proxied world.
    /// </summary>
    private object ApiCall(MethodInfo method, object[] args)
    {
        return method.Name switch
        {
            "get_World" => this.World,
            "get_Side" => EnumAppSide.Server,
            "get_Logger" or "get_Assets" or "get_ModLoader" or "get_ObjectCache"
                => Forward(method, this.source, args),
            _ => throw Denied(method)
        };
    }

    private object WorldCall(MethodInfo method, object[] args)
    {
        switch (method.Name)
        {
            case "get_BlockAccessor":
                return this.Accessor;
            case "get_Api":
                return this.Api;
            case "get_Side":
                return EnumAppSide.Server;
            case "get_Calendar":
                return this.calendar;
            case "get_ClassRegistry":
            case "GetItem":
            case "get_Rand":
            case "GetBlock":
            case "get_Config":
            case "get_Logger":
            case "get_ElapsedMilliseconds":
                return Forward(method, this.source.World, args);
            case "SpawnItemEntity":
                // Only stacks with a positive size are queued, as clones, and other arguments are
                // ignored. Null is returned instead of an entity.
                if (args[0] is ItemStack spawned && spawned.StackSize > 0)
                {
                    if (this.returns.Count >= 4096)
                        throw new InvalidOperationException("Workplace return queue is full.");
                    this.returns.Add(spawned.Clone());
                    this.MarkChanged();
                }
                return null;
            case "PlaySoundAt":
                // For molds and mold racks the sound goes to the NativeSound callbacks rather than
                // the world. SoundAttributes without a Location are replaced by
                // LargeMoldFurniture.PlacementSound(null).
                if (this.NativeMold || this.Owner is BlockEntityMoldRack)
                {
                    if (args[0] is AssetLocation moldSound) this.NativeSound?.Invoke(moldSound);
                    else if (args[0] is SoundAttributes attributes)
                        this.NativeAttributedSound?.Invoke(attributes.Location == null
                            ? LargeMoldFurniture.PlacementSound(null) : attributes);
                    // An int-returning overload needs a non-null value from the proxy, so it gets
                    // 0.
                    return method.ReturnType == typeof(int) ? 0 : null;
                }
                // Bloomery bases pass only AssetLocation sounds to the callback, and other
                // overloads are dropped.
                if (this.Block.Code?.Path.StartsWith("bloomerybase-", StringComparison.Ordinal) == true)
                {
                    if (args[0] is AssetLocation bloomerySound) this.NativeSound?.Invoke(bloomerySound);
                    return null;
                }
                if (this.Block.GetType() == typeof(BlockCrate)
                    && args.Length > 1 && args[0] is SoundAttributes && args[1] is Entity)
                {
                    // The arguments are cloned so that clearing the third argument does not alter
                    // the caller's array.
                    var crateArgs = (object[])args.Clone();
                    crateArgs[2] = null;
                    return Forward(method, this.source.World, crateArgs);
                }
                if ((this.Block.GetType() == typeof(BlockClayOven)
                        || this.Block.GetType() == typeof(BlockMoldRack))
                    && args.Length > 1 && args[0] is SoundAttributes && args[1] is Entity)
                {
                    var deviceArgs = (object[])args.Clone();
                    deviceArgs[2] = null;
                    return Forward(method, this.source.World, deviceArgs);
                }
                break;
            case "SpawnParticles":
                // Molds drop particle spawns. Other blocks fall through and throw.
                if (this.NativeMold) return null;
                break;
        }
        throw Denied(method);
    }

    private object Access(MethodInfo method, object[] args)
    {
        // This check runs before the position guard, so 0,1,0 is reachable only by a north
        // bloomery base asking for a single block. That block reads as chimney or air depending on
        // BloomeryChimney.
        if (method.Name == "GetBlock" && args.Length == 1
            && args[0] is BlockPos { X: 0, Y: 1, Z: 0, dimension: 0 }
            && this.Block.Code?.ToString() == "game:bloomerybase-north")
            return this.source.World.GetBlock(
                new AssetLocation(this.BloomeryChimney ? "game:bloomerychimney" : "game:air"));
        // Any BlockPos argument other than the origin in dimension 0 throws, whatever the method.
        foreach (var argument in args)
            if (argument is BlockPos position
                && (position.X != 0 || position.Y != 0 || position.Z != 0 || position.dimension != 0))
                throw new InvalidOperationException("Native workplace accessed outside its private cell.");
        switch (method.Name)
        {
            case "GetBlock" when args.Length == 1 && args[0] is BlockPos:
                return this.Block;
            // The arguments are not examined; the entity is returned for any position that passed
            // the guard.
            case "GetBlockEntity":
                return this.Owner;
            case "GetChunkAtBlockPos":
                return null;
            case "GetClimateAt":
                return this.Climate;
            case "MarkBlockDirty":
            case "MarkBlockEntityDirty":
                this.MarkChanged();
                return null;
            case "ExchangeBlock":
                // args[0] is the new block id, resolved through the real world.
                var replacement = this.source.World.GetBlock((int)args[0]);
                // An ingot mold may only change into a fired game-domain ingot mold. The entity
                // gets a shallow copy of the new block whose api field points at the proxied Api,
                // so the shared block instance is not modified.
                if (this.Owner is BlockEntityIngotMold && this.Block.GetType() == typeof(BlockIngotMold)
                    && replacement?.GetType() == typeof(BlockIngotMold)
                    && replacement.Code.Domain == "game"
                    && replacement.Variant?["type"] == "fired")
                {
                    this.Block = replacement;
                    var working = (Block)AccessTools.Method(typeof(object), "MemberwiseClone")
                        .Invoke(replacement, null);
                    AccessTools.Field(typeof(CollectibleObject), "api").SetValue(working, this.Api);
                    this.Owner.Block = working;
                    this.MarkChanged();
                    return null;
                }
                // Apart from the ingot mold case, the only exchange allowed is between game-domain
                // firepit variants. Anything else throws.
                if (this.Block.Code?.Domain != "game" || !this.Block.Code.Path.StartsWith("firepit-", StringComparison.Ordinal)
                    || replacement?.Code?.Domain != "game" || !replacement.Code.Path.StartsWith("firepit-", StringComparison.Ordinal))
                    throw new InvalidOperationException("Unexpected mobile workplace block replacement.");
                this.Block = replacement;
                this.MarkChanged();
                return null;
        }
        throw Denied(method);
    }

    private static InvalidOperationException Denied(MethodInfo method)
        => new("Unsupported mobile workplace API operation: " + method.DeclaringType?.Name + "." + method.Name);

    /// <summary>
    /// Calls through reflection and rethrows the inner exception with its original stack trace. The
    /// following throw is never reached because Throw always raises.
    /// </summary>
    private static object Forward(MethodInfo method, object target, object[] args)
    {
        try { return method.Invoke(target, args); }
        catch (TargetInvocationException exception) when (exception.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            throw;
        }
    }

    private static T Make<T>(Func<MethodInfo, object[], object> call) where T : class
    {
        var proxy = DispatchProxy.Create<T, BoundaryProxy>();
        ((BoundaryProxy)(object)proxy).Call = call;
        return proxy;
    }

    /// <summary>
    /// Null args, as in parameterless calls, become an empty array, so handlers can iterate or
    /// index args without a null check.
    /// </summary>
    public class BoundaryProxy : DispatchProxy
    {
        internal Func<MethodInfo, object[], object> Call;
        protected override object Invoke(MethodInfo method, object[] args)
            => this.Call(method, args ?? []);
    }
}
