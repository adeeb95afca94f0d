/*
 * Defines the per-route motion snapshot and the batch that carries it, both serialized with
 * protobuf and checked field by field. The client cache accepts a batch only when it matches the
 * current plan generation and is newer than the last publication. It stores a private copy of each
 * accepted route state with its arrival time, and feeds the render clock and both lean inertias.
 * Readers extrapolate distance for at most a quarter second, and speed falls to zero after two
 * seconds without news. A plan change clears everything, including the publication counter, so the
 * first batch of the new generation is accepted.
 */
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace GondolaCableCar;

[ProtoContract]
internal sealed class LargeSingleMotionState
{
    [ProtoMember(1)] public string RouteId { get; set; } = string.Empty;
    [ProtoMember(2)] public long Revision { get; set; }
    [ProtoMember(3)] public long Sequence { get; set; }
    [ProtoMember(4)] public bool Exists { get; set; }
    [ProtoMember(5)] public Guid CabinId { get; set; }
    [ProtoMember(6)] public long EntityId { get; set; }
    [ProtoMember(7)] public double Distance { get; set; }
    [ProtoMember(8)] public double Speed { get; set; }
    [ProtoMember(9)] public int Direction { get; set; }
    [ProtoMember(10)] public bool Paused { get; set; }
    [ProtoMember(11)] public bool FacingReversed { get; set; }
    [ProtoMember(12)] public double SampleSeconds { get; set; }
    [ProtoMember(13)] public double PreviousSampleSeconds { get; set; }
    [ProtoMember(14)] public double PreviousSignedSpeed { get; set; }

    /// <summary>
    /// Requires finite, non-negative distance and timing, a speed of 0 to 4.001, a previous sample
    /// time not after the current one, and a direction of -1, 0 or 1. An existing cabin needs a
    /// non-empty id and a positive entity id. An absent cabin must have an empty id, entity 0 and
    /// speed 0.
    /// </summary>
    internal bool Valid()
    {
        return !string.IsNullOrWhiteSpace(RouteId) && RouteId.Length <= 128
            && Revision >= 0 && Sequence >= 0 && double.IsFinite(Distance) && Distance >= 0
            && double.IsFinite(Speed) && Speed >= 0 && Speed <= 4.001
            && double.IsFinite(SampleSeconds) && double.IsFinite(PreviousSampleSeconds) && double.IsFinite(PreviousSignedSpeed)
            && SampleSeconds >= 0 && PreviousSampleSeconds >= 0 && PreviousSampleSeconds <= SampleSeconds && Math.Abs(PreviousSignedSpeed) <= 4.001
            && Direction is >= -1 and <= 1 && (Exists ? CabinId != Guid.Empty && EntityId > 0 : CabinId == Guid.Empty && EntityId == 0 && Speed == 0);
    }

    /// <summary>
    /// A cabin counts as existing only when it is flagged and has a positive entity id. Otherwise
    /// its id, entity and speed are zeroed, which satisfies Valid's absent-cabin rule. Distance is
    /// copied either way, and the sample-time fields stay at zero. Paused is set by the fence flag
    /// or by any of the cabin's pause, spawn-suspension or stopped-location states.
    /// </summary>
    internal static LargeSingleMotionState From(LargeSingleRouteRecord route, bool fenced = false)
        => new()
        {
            RouteId = route.Id,
            Revision = route.Revision,
            Sequence = route.MotionSequence,
            Exists = route.Cabin.Exists && route.Cabin.EntityId > 0,
            CabinId = route.Cabin.Exists && route.Cabin.EntityId > 0 ? route.CabinIdentity : Guid.Empty,
            EntityId = route.Cabin.Exists && route.Cabin.EntityId > 0 ? route.Cabin.EntityId : 0,
            Distance = route.Cabin.DistanceAlongRoute,
            Speed = route.Cabin.Exists && route.Cabin.EntityId > 0 ? route.Cabin.Speed : 0,
            Direction = LargeSingleDrive.MotionDirection(route),
            Paused = fenced || route.Cabin.MotionPaused || route.Cabin.SpawnSuspended || route.Cabin.StoppedLocation is not null,
            FacingReversed = route.HouseFacingReversed
        };
}

[ProtoContract]
internal sealed class LargeSingleMotionBatch
{
    [ProtoMember(1)] public int Version { get; set; } = 1;
    [ProtoMember(2)] public long GeometryGeneration { get; set; }
    [ProtoMember(3)] public List<LargeSingleMotionState> States { get; set; } = new();
    [ProtoMember(4)] public long Publication { get; set; }

    /// <summary>
    /// Besides the per-state checks, duplicate route ids are rejected, and so are duplicate cabin
    /// ids or entity ids among existing cabins. For example, two states sharing entity 42 fail even
    /// on different routes. Publication must be positive, so a cache whose counter is 0 still
    /// accepts its first valid batch.
    /// </summary>
    internal bool Valid()
        => Version == 1 && GeometryGeneration >= 0 && Publication > 0 && States is { Count: <= 32768 }
            && States.All(s => s is not null && s.Valid())
            && States.Select(s => s.RouteId).Distinct(StringComparer.Ordinal).Count() == States.Count
            && States.Where(s => s.Exists).Select(s => s.CabinId).Distinct().Count() == States.Count(s => s.Exists)
            && States.Where(s => s.Exists).Select(s => s.EntityId).Distinct().Count() == States.Count(s => s.Exists);
}

/// <summary>Latest authoritative motion interpolation buffer; silence cannot extend the final snapshot.</summary>
internal sealed class ClientLargeSingleMotionCache : IDisposable
{
    private readonly LargeSinglePlanningNetwork network;
    private readonly ClientLargeSinglePlanningCache plans;
    private readonly GondolaCableCarConfig config;
    private readonly Func<long> clock;
    /// <summary>
    /// Keyed by route id, each entry holds the last accepted state and the clock reading at its
    /// arrival. That reading drives extrapolation and the staleness cutoff.
    /// </summary>
    private readonly Dictionary<string, (LargeSingleMotionState State, long ReceivedMs)> states = new(StringComparer.Ordinal);
    /// <summary>
    /// Paths are built on first request and dropped only on a plan change or on dispose, never by
    /// Apply.
    /// </summary>
    private readonly Dictionary<string, OrderedRoutePath> paths = new(StringComparer.Ordinal);
    /// <summary>
    /// An empty-string value marks a cabin id claimed by more than one route, so FindCabin cannot
    /// resolve it. Valid rejects blank route ids, so no state is ever stored under an empty key.
    /// </summary>
    private readonly Dictionary<Guid, string> cabins = new();
    private readonly LargeLanternInertia lanternInertia = new(3.7, 1.25, 0.7, 8d, 0.21);
    private readonly LargeRenderClock renderClock = new();
    private readonly LargeHouseInertia houseInertia = new();
    /// <summary>
    /// Highest publication applied since the last plan change; batches at or below it are ignored.
    /// </summary>
    private long publication;
    internal long PathBuilds { get; private set; }
    internal ClientLargeSingleMotionCache(
        LargeSinglePlanningNetwork network,
        ClientLargeSinglePlanningCache plans,
        GondolaCableCarConfig config,
        ICoreClientAPI api)
        : this(network, plans, config, () => api.InWorldEllapsedMilliseconds)
    {
    }
    internal ClientLargeSingleMotionCache(LargeSinglePlanningNetwork network, ClientLargeSinglePlanningCache plans, GondolaCableCarConfig config, Func<long> clock)
    {
        this.network = network;
        this.plans = plans;
        this.config = config;
        this.clock = clock;
        // Both subscriptions are removed again in Dispose.
        network.MotionReceived += Receive;
        plans.Changed += Changed;
    }

    private void Receive(LargeSingleMotionBatch batch) => Apply(batch);
    private void Changed()
    {
        states.Clear(); paths.Clear(); cabins.Clear(); lanternInertia.Clear(); houseInertia.Clear(); renderClock.Clear(); publication = 0;
    }
    internal bool Apply(LargeSingleMotionBatch batch)
    {
        // The whole batch is dropped for any of these: another plan generation, failed validation,
        // a publication no newer than the last one, or any route the plans do not know.
        if (batch is null || batch.GeometryGeneration != plans.Generation || !batch.Valid() || batch.Publication <= publication || batch.States.Any(s => !plans.Routes.ContainsKey(s.RouteId))) return false;
        bool changed = false;
        long now = clock();
        foreach (LargeSingleMotionState next in batch.States)
        {
            // Within a route, a newer revision always wins, and within the same revision the
            // sequence may not go backwards. For example, with rev 2 seq 9 stored, rev 2 seq 9 is
            // taken again (refreshing the arrival time), while rev 2 seq 8 and rev 1 seq 50 are
            // skipped.
            if (!states.TryGetValue(next.RouteId, out var previous) || next.Revision > previous.State.Revision || (next.Revision == previous.State.Revision && next.Sequence >= previous.State.Sequence))
            {
                // The state is stored as a clone, so later changes to the batch object do not
                // reach it.
                states[next.RouteId] = (Serializer.DeepClone(next), now);
                renderClock.Apply(next.SampleSeconds, now);
                lanternInertia.Apply(next);
                houseInertia.Apply(next);
                changed = true;
            }
        }
        // The cabin index is rebuilt from every stored state, not just this batch, so routes
        // missing from the batch keep their cabins.
        cabins.Clear();
        foreach (var state in states.Values.Where(e => e.State.Exists)) if (!cabins.TryAdd(state.State.CabinId, state.State.RouteId)) cabins[state.State.CabinId] = string.Empty;
        // The publication advances even when no state in the batch was newer.
        publication = batch.Publication;
        return changed;
    }
    internal LargeSingleMotionState Get(string route) => states.TryGetValue(route, out var value) ? value.State : null;
    internal double RenderSeconds => renderClock.Read(clock());
    internal double LanternLean(string route, double seconds) => lanternInertia.Lean(route, seconds);
    internal double HouseLean(string route, double seconds) => houseInertia.Lean(route, seconds);
    /// <summary>
    /// Resolves only when the cabin id maps to exactly one route and that route's stored entity id
    /// equals the given one; any other entity id yields null.
    /// </summary>
    internal LargeSingleMotionState FindCabin(Guid cabin, long entity) => cabins.TryGetValue(cabin, out string route) && Get(route) is { EntityId: var value } state && value == entity ? state : null;
    internal OrderedRoutePath Path(string route)
    {
        if (paths.TryGetValue(route, out OrderedRoutePath cached)) return cached;
        if (!plans.Routes.TryGetValue(route, out LargeSingleRouteRecord record)) return null;
        ++PathBuilds;
        // The result is cached even when TryPath yields null, so the lookup above returns that
        // null without building again.
        LargeSingleTopology.TryPath(record, config, out OrderedRoutePath value, out _, out _, false);
        paths.Add(route, value);
        return value;
    }
    internal double SignedSpeed(string route)
    {
        // Speed counts as zero with no cabin, while paused, or when the state arrived more than
        // 2000 ms ago. Silence therefore stops motion instead of extending it.
        if (!states.TryGetValue(route, out var value) || !value.State.Exists || value.State.Paused || clock() - value.ReceivedMs > 2000L) return 0;
        return value.State.Speed * value.State.Direction;
    }
    internal double AudioSignedSpeed(string route)
    {
        // Unlike SignedSpeed, pause and staleness are ignored, so the last speed is reported as
        // long as a cabin exists.
        if (!states.TryGetValue(route, out var value) || !value.State.Exists) return 0;
        return value.State.Speed * value.State.Direction;
    }
    internal double Distance(string route)
    {
        if (!states.TryGetValue(route, out var value)) return 0;
        // Without a path, the stored distance itself is the upper bound, so extrapolation can only
        // hold or move backward.
        double limit = Path(route)?.TotalLength ?? value.State.Distance;
        // Extrapolation runs for at most 0.25 s after arrival. Example: distance 10, speed 2,
        // direction -1 and 400 ms since arrival give 10 + (-2 × 0.25) = 9.5, clamped to 0..length.
        return Math.Clamp(value.State.Distance + SignedSpeed(route) * Math.Clamp((clock() - value.ReceivedMs) / 1000d, 0, 0.25), 0, limit);
    }
    internal string RouteForNode(string node) => plans.OwnerOf(node);
    public void Dispose()
    {
        network.MotionReceived -= Receive; plans.Changed -= Changed; states.Clear(); paths.Clear(); cabins.Clear(); lanternInertia.Clear(); houseInertia.Clear(); renderClock.Clear();
    }
}
