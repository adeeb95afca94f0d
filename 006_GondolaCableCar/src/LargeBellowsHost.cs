/*
 * Runs bellows strokes on the server for bellows installed as house modules rather than as placed
 * blocks. TryPump drives the game's own bellows entity through a sandbox of proxy API, world and
 * block accessor, and records the pending stroke in the module state in calendar hours. Advance
 * later completes it once its real-time delay has passed, first catching a linked forge up to the
 * stroke's due hour. Saved pending strokes are rebuilt after each furnishing revision change, and
 * these restored strokes finish without sound or break events. Wear and breakage reported by the
 * native entity are written back into the module's furniture item or remove the module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal sealed class LargeBellowsHost
{
    private ICoreAPI api;
    private LargeHouseFurnishing furnishings;
    private LargeLoadedWorkshops workshops;
    /// <summary>
    /// Live native bellows per module id; an entry outlives its stroke until its cooldown is Ready,
    /// so a new pump reuses the same timer.
    /// </summary>
    private readonly Dictionary<Guid, Stroke> strokes;
    /// <summary>
    /// Reused snapshot of stroke ids, because Advance removes entries while iterating.
    /// </summary>
    private readonly List<Guid> work;
    /// <summary>
    /// Last furnishings revision scanned for saved pending strokes; -1 forces a scan on the first
    /// Advance.
    /// </summary>
    private long scanned;

    /// <summary>
    /// Sound receives false when a stroke starts and true when it finishes.
    /// </summary>
    internal Action<Guid, bool> Sound;
    internal Action<Guid> Started;
    internal Action<LargeHouseCell> Broke;

    public LargeBellowsHost(
        ICoreAPI source,
        LargeHouseFurnishing furnishings,
        LargeLoadedWorkshops workshops)
    {
        this.api = source;
        this.furnishings = furnishings;
        this.workshops = workshops;
        strokes = [];
        work = [];
        scanned = -1;
    }

    internal int ActiveCount => strokes.Count;

    /// <summary>
    /// Returns false without touching state when the layout revision is stale, the id is not a
    /// bellows module, a stroke is already pending, or the native bellows refuses the interaction.
    /// </summary>
    internal bool TryPump(Guid id, long layoutRevision)
    {
        if (layoutRevision != furnishings.Revision
            || !furnishings.TryGetPlacement(id, out var placement)
            || placement.Kind != LargeHouseModuleKind.Bellows
            || !furnishings.TryGet(id, out var module)
            || module.State.GetBool("bellowsPending"))
        {
            return false;
        }

        // Linked only when a forge receiver is found and faces the bellows: receiver rotation 1
        // needs bellows rotation (1+2)%4 = 3.
        bool linked = LargeBellowsFurniture.TryForge(
            furnishings.Placements, placement.Cell, out var receiver)
            && placement.Rotation == (receiver.Rotation + 2) % 4;
        if (!strokes.TryGetValue(id, out var stroke))
        {
            stroke = new Stroke(api, module);
            // Cooldown is saved in calendar hours; the remainder is turned back into real seconds
            // for the native timer.
            double cooldown = module.State.GetDouble("bellowsCooldownHours");
            if (cooldown > api.World.Calendar.TotalHours)
                stroke.Native.RestoreCooldown(Seconds(
                    cooldown - api.World.Calendar.TotalHours));
            strokes.Add(id, stroke);
        }

        // The native interaction registers its delayed callback through MobileBellows, which also
        // records the DelayMs used below.
        if (!stroke.Native.Interact(null))
            return false;

        double rate = HoursPerSecond();
        var state = module.State;
        state.SetBool("bellowsPending", true);
        state.SetString(
            "bellowsReceiver",
            (linked ? receiver.Id : Guid.Empty).ToString("N"));
        // Real seconds become calendar hours: with SpeedOfTime 60 and CalendarSpeedMul 0.5 the
        // rate is 60*0.5/3600 ≈ 0.00833 h/s, so a 1000 ms delay puts the due hour 0.00833 h ahead.
        state.SetDouble(
            "bellowsDueHours",
            api.World.Calendar.TotalHours
            + stroke.Native.DelayMs / 1000.0 * rate);
        state.SetDouble(
            "bellowsCooldownHours",
            api.World.Calendar.TotalHours
            + stroke.Native.Duration * rate);
        // The write must match the module's revision; a mismatch throws because the native stroke
        // has already started.
        if (!furnishings.TryUpdateState(id, module.StateRevision, state))
            throw new InvalidOperationException(
                "Bellows stroke ownership changed.");
        // DueMs is real server time and is what Advance waits on; the saved hours are used only to
        // rebuild strokes after a reload.
        stroke.DueMs = api.World.ElapsedMilliseconds
            + stroke.Native.DelayMs;
        stroke.Restored = false;
        Started?.Invoke(id);
        Sound?.Invoke(id, false);
        return true;
    }

    internal void Advance()
    {
        // Looks for pending strokes saved in module state that have no live entry, such as after
        // loading.
        if (scanned != furnishings.Revision)
        {
            scanned = furnishings.Revision;
            foreach (var placement in furnishings.Placements)
            {
                if (placement.Kind != LargeHouseModuleKind.Bellows
                    || strokes.ContainsKey(placement.Id)
                    || !furnishings.TryGet(placement.Id, out var module)
                    || !module.State.GetBool("bellowsPending"))
                    continue;

                ValidatePending(module.State);
                var native = new Stroke(api, module);
                // Interacting again re-registers the native callback that Advance will complete.
                if (!native.Native.Interact(null))
                    throw new InvalidOperationException(
                        "Could not restore a native bellows stroke.");
                native.Restored = true;
                // Remaining delay is clamped to 0..DelayMs, so a stroke already past due completes
                // on this Advance and a far-future hour waits at most one delay.
                native.DueMs = api.World.ElapsedMilliseconds
                    + (long)(Math.Clamp(
                        Seconds(module.State.GetDouble("bellowsDueHours")
                            - api.World.Calendar.TotalHours),
                        0,
                        native.Native.DelayMs / 1000.0) * 1000);
                // Remaining cooldown is clamped to 0..Duration seconds.
                native.Native.RestoreCooldown(Math.Clamp(Seconds(
                    module.State.GetDouble("bellowsCooldownHours")
                    - api.World.Calendar.TotalHours),
                    0,
                    native.Native.Duration));
                strokes.Add(placement.Id, native);
            }
        }

        work.Clear();
        work.AddRange(strokes.Keys);
        foreach (var id in work)
        {
            var entry = strokes[id];
            if (!furnishings.TryGet(id, out var module)
                || !furnishings.TryGetPlacement(id, out var placement))
            {
                strokes.Remove(id);
                continue;
            }
            // Finished strokes stay until their cooldown has passed so a new TryPump still sees
            // it.
            if (!module.State.GetBool("bellowsPending"))
            {
                if (entry.Native.Ready)
                    strokes.Remove(id);
                continue;
            }
            if (api.World.ElapsedMilliseconds < entry.DueMs)
                continue;

            ValidatePending(module.State);
            Guid receiverId = Guid.ParseExact(
                module.State.GetString("bellowsReceiver"), "N");
            LargeNativeWorkplace workplace = null;
            if (LargeBellowsFurniture.Linked(
                    furnishings.Placements, placement, receiverId,
                    out _))
            {
                // If the forge workshop cannot be loaded yet, the stroke stays pending and is
                // retried on a later Advance.
                if (!workshops.TryLoad(receiverId, out var loaded, true))
                    continue;
                workplace = loaded.Owner;
                double due = module.State.GetDouble("bellowsDueHours");
                // The forge is advanced to the due hour, or to now if that is earlier, before the
                // blast is applied.
                workplace.AdvanceForge(Math.Min(api.World.Calendar.TotalHours, due));
            }

            var state = module.State;
            state.RemoveAttribute("bellowsPending");
            state.RemoveAttribute("bellowsReceiver");
            state.RemoveAttribute("bellowsDueHours");
            // If the state revision changed meanwhile, the stroke is left for a later pass.
            if (!furnishings.TryUpdateState(id, module.StateRevision, state))
                continue;

            // Target lets the proxied block accessor return the forge's block and entity at the
            // neighbour positions while the native callback runs.
            entry.Target = workplace;
            try { entry.Native.Complete(); }
            finally
            {
                entry.Target = null;
                if (entry.Broken)
                {
                    if (!furnishings.TryRemove(
                            id, furnishings.Revision, out _))
                        throw new InvalidOperationException(
                            "Broken bellows ownership changed.");
                    strokes.Remove(id);
                }
                else if (entry.Native.Wear is { } wear
                    && furnishings.TryGet(id, out var current))
                {
                    var item = current.State.GetItemstack("furnitureItem").Clone();
                    item.Attributes.SetInt(
                        "durability", wear.RemainingDurability);
                    current.State.SetItemstack("furnitureItem", item);
                    if (!furnishings.TryUpdateState(
                            id, current.StateRevision, current.State))
                        throw new InvalidOperationException(
                            "Bellows wear ownership changed.");
                }
            }
            workplace?.Boundary.MarkChanged();
            // Restored strokes finish silently, with no break or sound event.
            if (entry.Broken && !entry.Restored)
                Broke?.Invoke(placement.Cell);
            if (!entry.Restored)
                Sound?.Invoke(id, true);
        }
    }

    /// <summary>
    /// Calendar hours advanced per real second; NaN, infinite or negative rates throw.
    /// </summary>
    private double HoursPerSecond()
    {
        var calendar = api.World.Calendar;
        double value = calendar.SpeedOfTime
            * calendar.CalendarSpeedMul / 3600;
        if (!double.IsFinite(value) || value < 0)
            throw new InvalidOperationException(
                "Invalid bellows calendar rate.");
        return value;
    }

    /// <summary>
    /// Real seconds for a span of calendar hours; when calendar time is frozen, any positive span
    /// maps to a fixed 1.3333334 s and anything else to 0.
    /// </summary>
    private double Seconds(double hours)
    {
        double rate = HoursPerSecond();
        return rate > 0 ? hours / rate : hours > 0 ? 1.3333334 : 0;
    }

    /// <summary>
    /// A saved stroke needs a parsable receiver id (Guid.Empty when unlinked), a finite
    /// non-negative due hour and a cooldown end no earlier than it; otherwise it throws.
    /// </summary>
    private static void ValidatePending(TreeAttribute state)
    {
        double due = state.GetDouble("bellowsDueHours", double.NaN);
        double cooldown = state.GetDouble(
            "bellowsCooldownHours", double.NaN);
        if (!Guid.TryParseExact(
                state.GetString("bellowsReceiver"), "N", out _)
            || !double.IsFinite(due) || due < 0
            || !double.IsFinite(cooldown) || cooldown < due)
            throw new InvalidOperationException(
                "Invalid saved mobile bellows stroke.");
    }

    /// <summary>
    /// Builds a DispatchProxy of T that routes every call to the given delegate.
    /// </summary>
    private static T Make<T>(
        Func<MethodInfo, object?[]?, object?> call)
        where T : class
    {
        T value = DispatchProxy.Create<T,
            LargeWorkshopBoundary.BoundaryProxy>();
        ((LargeWorkshopBoundary.BoundaryProxy)(object)value).Call = call;
        return value;
    }

    private static InvalidOperationException Denied(MethodInfo m) =>
        new($"Unsupported private bellows operation: {m.Name}");

    /// <summary>
    /// One sandboxed native bellows built from the module's furniture item, plus the per-stroke
    /// flags that Advance reads.
    /// </summary>
    private sealed class Stroke
    {
        internal readonly MobileBellows Native;
        internal LargeNativeWorkplace Target;
        internal bool Broken;
        internal bool Restored;
        internal long DueMs;
        private readonly Block block;
        private readonly IWorldAccessor world;
        private readonly IBlockAccessor accessor;

        internal Stroke(ICoreAPI source, LargeHouseModule record)
        {
            // The stored item must resolve, be a bellows and map to a canonical block; otherwise
            // the module record is rejected.
            var item = record.State.GetItemstack("furnitureItem")?.Clone();
            if (item is null || !item.ResolveBlockOrItem(source.World)
                || !LargeBellowsFurniture.IsBellows(item)
                || LargeBellowsFurniture.Canonical(source, item)
                is not { } canonical)
                throw new InvalidOperationException(
                    "Invalid mobile bellows receipt.");
            block = canonical;
            accessor = Make<IBlockAccessor>(Access);
            // The proxy world answers only the few members the native bellows needs; sounds are
            // swallowed and anything else throws.
            world = Make<IWorldAccessor>((method, _) => method.Name switch
            {
                "get_BlockAccessor" => accessor,
                "get_ElapsedMilliseconds" => source.World.ElapsedMilliseconds,
                "get_Side" => EnumAppSide.Server,
                "PlaySoundAt" => null,
                _ => throw Denied(method),
            });
            var api = Make<ICoreAPI>((method, _) => method.Name switch
            {
                "get_World" => world,
                "get_Side" => EnumAppSide.Server,
                _ => throw Denied(method),
            });
            Native = new MobileBellows
            {
                Api = api,
                Pos = new BlockPos(0, 0, 0),
                Block = block,
            };
            // Only crude bellows carry durability; it is read from the item via OnBlockPlaced and
            // kept as Wear so Advance can save it back.
            if (block.Variant["material"] == "crude")
            {
                var durability = new BEBehaviorDurability(Native);
                durability.Initialize(api,
                    Vintagestory.API.Datastructures.JsonObject.FromJson("{}"));
                durability.OnBlockPlaced(item);
                if (durability.RemainingDurability <= 0)
                    throw new InvalidOperationException(
                        "Installed bellows are already broken.");
                Native.Behaviors.Add(durability);
                Native.Wear = durability;
            }
        }

        /// <summary>
        /// Accepts only origin positions with Z -1, 0 or 1: Z 0 is the bellows itself, and Z -1 and
        /// 1 are the neighbour, answered by the current Target, or by the bellows block and a null
        /// entity when there is none.
        /// </summary>
        private object Access(MethodInfo method, object?[]? args)
        {
            if (args is not [BlockPos pos, ..]
                || pos.dimension != 0 || pos.X != 0 || pos.Y != 0
                || pos.Z is not (-1 or 0 or 1))
                throw Denied(method);
            return method.Name switch
            {
                "GetBlock" => pos.Z == 0
                    ? block
                    : Target?.Boundary.Block ?? block,
                "GetBlockEntity" => pos.Z == 0
                    ? Native : Target?.Native,
                "BreakBlock" when pos.Z == 0 => Break(),
                _ => throw Denied(method),
            };
        }

        /// <summary>
        /// Breaking the bellows only sets the flag; Advance then removes the module.
        /// </summary>
        private object Break()
        {
            Broken = true;
            return null;
        }
    }

    /// <summary>
    /// Game bellows entity adapted to run without a placed block: delayed callbacks are captured
    /// rather than scheduled, and dirty marking does nothing.
    /// </summary>
    private sealed class MobileBellows : BlockEntityBellows
    {
        private Action<float> pending;
        internal BEBehaviorDurability Wear;
        internal int DelayMs;

        /// <summary>
        /// Cooldown length in seconds, the animation length divided by pumping speed.
        /// </summary>
        internal float Duration => animationDuration / PumpingSpeed;
        internal bool Ready =>
            Api.World.ElapsedMilliseconds - interactStartTotalMs
            >= Duration * 1000;

        /// <summary>
        /// The start time is set to -2000 ms, so the time since the last stroke reads 2000 ms more
        /// than the server clock.
        /// </summary>
        internal MobileBellows() => interactStartTotalMs = -2000;

        /// <summary>
        /// Backdates the start so exactly the remaining seconds are left: Duration 2 and remaining
        /// 0.5 put the start 1500 ms ago, so Ready turns true after 500 ms more.
        /// </summary>
        internal void RestoreCooldown(double remaining) =>
            interactStartTotalMs = Api.World.ElapsedMilliseconds - (long)((
                Duration - Math.Clamp(remaining, 0, Duration)) * 1000);

        /// <summary>
        /// Captures the native callback and its delay instead of scheduling it; a second capture
        /// before Complete throws, and the returned id is a dummy.
        /// </summary>
        public override long RegisterDelayedCallback(
            Action<float> callback, int millisecondsDelay)
        {
            if (pending != null)
                throw new InvalidOperationException(
                    "Overlapping native bellows strokes.");
            pending = callback;
            DelayMs = millisecondsDelay;
            return 1;
        }

        internal void Complete()
        {
            // Clearing before invoking makes each captured callback run at most once, with the
            // delay passed as elapsed seconds.
            var callback = pending;
            pending = null;
            callback?.Invoke(DelayMs / 1000f);
        }

        public override void MarkDirty(bool redrawOnClient = false,
            IPlayer skipPlayer = null)
        {
        }
    }
}
