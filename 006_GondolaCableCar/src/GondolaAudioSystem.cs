/*
 * Mixes the gondola's client-side sound: looping sources for moving cabins, tower rollers,
 * stations and lit workplaces inside large cabins, plus one-shot events such as starts, stops,
 * creaks and tower passes. A 50 ms game tick collects loop candidates from the route cache and
 * from the large, medium and small cabin caches. The slower static candidates are rebuilt only on
 * every second tick, and at most twelve loops are kept playing, chosen by priority and then
 * nearness. One-shots come from network messages and from state changes the tick detects, and
 * share eight slots with priority eviction. Spatial cell indexes over towers and stations are
 * rebuilt lazily when revisions or generations change, and Dispose releases every subscription and
 * sound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar
{
    /// <summary>
    /// Owns every sound it loads: loops live in activeLoops until retired, then in retiringLoops
    /// until their fade ends, and one-shots live in eventSources until they stop or are evicted.
    /// </summary>
    internal sealed class GondolaAudioSystem : IDisposable
    {
        /// <summary>
        /// ApplyContinuousSourceBudget keeps this many candidates by priority, then nearness, and
        /// fades out any other active loop.
        /// </summary>
        internal const int MaximumContinuousSources = 12;
        /// <summary>
        /// When this many one-shots are alive, PlayEvent evicts the lowest-priority one only if the
        /// new event ranks strictly higher; otherwise the new event is dropped.
        /// </summary>
        internal const int MaximumEventSources = 8;
        /// <summary>
        /// Hearing range in blocks for cabin loops and events. CellFor also divides by it, so each
        /// spatial cell is a 32 by 32 block square in X and Z.
        /// </summary>
        internal const double CabinRange = 32;
        internal const double TowerRange = 36;
        internal const double StationRange = 48;
        /// <summary>
        /// Distance at which SmoothApproachLoad falls to zero; at 15 blocks the load is 0.5, and at
        /// 0 blocks it is 1.
        /// </summary>
        internal const double TowerApproachRange = 30;
        private const int SpatialCellSize = 32;
        /// <summary>
        /// Watched cabin attribute that, when true, muffles sounds with a low-pass value below 1;
        /// most uses also require the listener to be inside the cabin.
        /// </summary>
        private const string BothDoorsClosedAttribute = "bothDoorsClosed";

        private readonly ICoreClientAPI api;
        private readonly ClientRouteCache routes;
        private readonly GondolaNetwork network;
        private readonly GondolaCableCarConfig config;
        /// <summary>
        /// Reset to zero after unregistering, so a second Dispose does not unregister again.
        /// </summary>
        private long tickListenerId;
        /// <summary>
        /// Counts ticks; static candidates are rebuilt when it reaches 2, so roughly every 100 ms.
        /// </summary>
        private int staticTickDivider;
        /// <summary>
        /// Null when the mod system exposes no small-circuit cache; the small builders and
        /// OnSmallAudio then do nothing.
        /// </summary>
        private ClientSmallCircuitCache smallAudioRoutes;
        /// <summary>
        /// One counter shared by every small circuit, so small events are accepted only in strictly
        /// increasing sequence across the whole batch stream.
        /// </summary>
        private long lastSmallAudioSequence;
        /// <summary>
        /// Asset and Relative are kept so a candidate asking for a different sound or frame forces
        /// a reload rather than a parameter update.
        /// </summary>
        private sealed record LoopSource(ILoadedSound Sound, AssetLocation Asset, bool Relative);
        /// <summary>
        /// Keyed by LoopCandidate.Key, so the same logical source keeps one playing sound across
        /// ticks.
        /// </summary>
        private readonly Dictionary<string, LoopSource> activeLoops = new(StringComparer.Ordinal);
        /// <summary>
        /// Loops fading out after retirement; CleanupFinishedSounds disposes them once they stop.
        /// </summary>
        private readonly List<ILoadedSound> retiringLoops = new();
        /// <summary>
        /// Priority decides which one-shot PlayEvent evicts when the pool is full.
        /// </summary>
        private sealed record EventSource(ILoadedSound Sound, int Priority);
        private readonly List<EventSource> eventSources = new();
        /// <summary>
        /// Last accepted sequence per route; OnAudioEvent drops messages whose sequence is not
        /// greater.
        /// </summary>
        private readonly Dictionary<string, long> lastEventSequences = new(StringComparer.Ordinal);
        /// <summary>
        /// Next creak time in ElapsedMilliseconds, keyed by route id or by
        /// "large-cabin:"/"medium-cabin:" keys, which keeps the three cabin families apart.
        /// </summary>
        private readonly Dictionary<string, long> nextCreakMs = new(StringComparer.Ordinal);
        /// <summary>
        /// Per-key creak count; it seeds the creak variant and interval jitter, and outlives pauses
        /// so variants keep advancing.
        /// </summary>
        private readonly Dictionary<string, int> creakCounters = new(StringComparer.Ordinal);
        /// <summary>
        /// DistanceAlongRoute is NaN when the node is not on the route's ordered path; DopplerPitch
        /// and BuildStaticCandidates fall back for such nodes.
        /// </summary>
        private sealed record AudioNode(
            string RouteId, RouteNodeRecord Node, double DistanceAlongRoute);
        /// <summary>
        /// The dimension is part of the key, so nodes in different dimensions never share a cell.
        /// </summary>
        private readonly record struct SpatialCell(int Dimension, int X, int Z);
        private readonly Dictionary<SpatialCell, List<AudioNode>> nodeCells = new();
        /// <summary>
        /// Route revisions captured at the last rebuild; OnRoutesChanged compares against them.
        /// </summary>
        private readonly Dictionary<string, long> indexedRevisions = new(StringComparer.Ordinal);
        private readonly Dictionary<string, OrderedRoutePath> indexedPaths = new(StringComparer.Ordinal);
        /// <summary>
        /// Cumulative path distances of every non-station node per route, in path order, as input
        /// to NearestSupportSignedDistance.
        /// </summary>
        private readonly Dictionary<string, double[]> supportDistancesByRoute = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts true so the first static refresh builds the index.
        /// </summary>
        private bool spatialIndexDirty = true;
        /// <summary>
        /// Reused on ticks where the static list is not rebuilt, so static loops keep their
        /// parameters between refreshes.
        /// </summary>
        private List<LoopCandidate> staticCandidates = [];

        /// <summary>
        /// One desired loop for this tick. Key identifies the source across ticks; Priority and
        /// DistanceSquared rank it for the budget.
        /// </summary>
        private sealed record LoopCandidate(
            string Key,
            AssetLocation Asset,
            Vec3d Position,
            bool Relative,
            double Range,
            float ReferenceDistance,
            float Volume,
            float Pitch,
            float LowPass,
            int Priority,
            double DistanceSquared);

        /// <summary>
        /// Station is set for turnaround structures, which BuildMediumStaticCandidates gives the
        /// station loop.
        /// </summary>
        private sealed record MediumAudioNode(
            string Circuit, string Id, string Port, Vec3d Position, int Dimension, bool Station);

        private sealed record SmallAudioNode(
            string Circuit, SmallStructureRecord Structure, string Port, Vec3d Position);

        /// <summary>
        /// Subscribes before registering the 50 ms tick. The spatial index stays empty until the
        /// second tick, so tower-approach loops on routes start only then.
        /// </summary>
        internal GondolaAudioSystem(
            ICoreClientAPI api,
            GondolaCableCarConfig config,
            ClientRouteCache routes,
            GondolaNetwork network)
        {
            this.api = api;
            this.config = config;
            this.routes = routes;
            this.network = network;
            routes.Changed += OnRoutesChanged;
            network.AudioEventReceivedClient += OnAudioEvent;
            AttachSmallAudio();
            tickListenerId = api.Event.RegisterGameTickListener(OnTick, 50);
        }

        public void Dispose()
        {
            // Small and large caches are detached first, then route and network handlers, then the
            // tick, so no callback can create a sound while sounds are being released.
            DisposeSmallAudio();
            DisposeLargeAudio();
            routes.Changed -= OnRoutesChanged;
            network.AudioEventReceivedClient -= OnAudioEvent;
            if (tickListenerId != 0)
            {
                api.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }
            // Stops and disposes every owned sound; fading loops are disposed here without waiting
            // for their fade.
            foreach (var source in activeLoops.Values) DisposeSound(source.Sound);
            foreach (var sound in retiringLoops) DisposeSound(sound);
            foreach (var source in eventSources) DisposeSound(source.Sound);
            activeLoops.Clear();
            retiringLoops.Clear();
            eventSources.Clear();
            nodeCells.Clear();
            indexedPaths.Clear();
            supportDistancesByRoute.Clear();
        }

        private void OnRoutesChanged()
        {
            // Marks the index dirty only when the route count differs or any route's revision
            // differs from the one indexed. An unchanged revision set skips the rebuild.
            if (indexedRevisions.Count != routes.Routes.Count
                || routes.Routes.Any(pair => !indexedRevisions.TryGetValue(pair.Key, out var revision)
                    || revision != pair.Value.Revision))
            {
                spatialIndexDirty = true;
            }
        }

        private void OnTick(float dt)
        {
            // Every builder dereferences the player entity, so no work is done before one exists.
            if (api.World.Player?.Entity is null) return;
            // Runs first so finished one-shots free their slots before this tick's events compete
            // for them.
            CleanupFinishedSounds();
            // The Build methods written as iterators run, and play their one-shots and update
            // their state, only when AddRange enumerates them here.
            var candidates = BuildCabinCandidates();
            candidates.AddRange(BuildSmallCabinCandidates());
            candidates.AddRange(BuildMediumCabinCandidates());
            candidates.AddRange(BuildLargeCabinCandidates());
            candidates.AddRange(BuildLargeWorkplaceCandidates());
            // Static sources change slowly, so they are rebuilt on every second tick and the
            // cached list is reused otherwise.
            if (++staticTickDivider >= 2)
            {
                staticTickDivider = 0;
                // Must run before BuildStaticCandidates, which queries nodeCells, and before the
                // next cabin pass reads supportDistancesByRoute.
                RefreshSpatialIndex();
                staticCandidates = BuildStaticCandidates();
                staticCandidates.AddRange(BuildSmallStaticCandidates());
                staticCandidates.AddRange(BuildMediumStaticCandidates());
                staticCandidates.AddRange(BuildLargeStaticCandidates());
            }
            // Static and cabin candidates share one budget; the order of adding does not matter
            // because the budget sorts.
            candidates.AddRange(staticCandidates);
            ApplyContinuousSourceBudget(candidates);
            UpdateCreaks();
        }

        /// <summary>
        /// One travel loop per moving route cabin within hearing, plus a tower-approach loop whose
        /// volume rises as the cabin nears the closest support along the route.
        /// </summary>
        private List<LoopCandidate> BuildCabinCandidates()
        {
            var candidates = new List<LoopCandidate>();
            foreach (var route in routes.Routes.Values)
            {
                // Speeds of 0.03 or less count as stopped, as in the static pass and UpdateCreaks.
                if (!route.Cabin.Exists || route.Cabin.MotionPaused || route.Cabin.Speed <= 0.03) continue;
                var cabin = FindCabin(route);
                if (cabin is null) continue;
                bool listenerInside = IsListenerInside(cabin);
                double distanceSquared = ListenerDistanceSquared(cabin.Pos.XYZ, cabin.Pos.Dimension);
                // A listener inside the cabin hears it at any distance; otherwise the cabin must
                // be within 32 blocks.
                if (!listenerInside && distanceSquared > 32 * 32) continue;
                // Speed 2.5 gives load 0.5, so the travel loop below plays at volume 0.13 + 0.095
                // = 0.225 and pitch 0.78 + 0.14 = 0.92; speeds of 5 or more cap the load at 1.
                float load = (float)Math.Clamp(route.Cabin.Speed / 5, 0, 1);
                // Derived from the route id, so the route keeps the same travel-loop asset every
                // tick.
                int randomTimetableVariant = StableVariant(route.RouteId, 2);
                candidates.Add(new(
                    $"cabin:{route.RouteId}",
                    Sound($"cabin-travel-loop_{randomTimetableVariant}"),
                    cabin.Pos.XYZ,
                    Relative: false,
                    CabinRange,
                    ReferenceDistance: 4,
                    Volume: 0.13f + load * 0.19f,
                    Pitch: 0.78f + load * 0.28f,
                    LowPass: 1,
                    Priority: 100,
                    distanceSquared));
                // False until the spatial index has support distances for this route, or when the
                // route has no non-station nodes.
                if (TryNearestSupportSignedDistance(route, out var supportDistance))
                {
                    // At 15 blocks from the nearest support the load is 0.5; anything within 0.005
                    // is skipped.
                    var approach = SmoothApproachLoad(Math.Abs(supportDistance));
                    if (approach > 0.005f)
                    {
                        int approachVariant = StableVariant(route.RouteId + ":tower-approach", 2);
                        // A positive signed distance means the support lies further along the
                        // route; it counts as ahead when that matches the travel sign.
                        int travelSign = route.Cabin.Direction == GondolaGearDirection.Reverse ? -1 : 1;
                        bool ahead = Math.Sign(supportDistance) == travelSign;
                        // Within 0.01 of a support the pitch stays 1; otherwise at full load it is
                        // 1.025 ahead and 0.975 behind.
                        float pitch = Math.Abs(supportDistance) < 0.01 ? 1
                            : 1 + (ahead ? 1 : -1) * load * 0.025f;
                        candidates.Add(new(
                            $"cabin-tower-approach:{route.RouteId}",
                            Sound($"tower-approach-interior-loop_{approachVariant}"),
                            cabin.Pos.XYZ,
                            false,
                            CabinRange,
                            4,
                            approach * (0.11f + load * 0.15f),
                            pitch,
                            cabin.WatchedAttributes.GetBool(BothDoorsClosedAttribute) ? 0.48f : 1.0f,
                            96,
                            distanceSquared));
                    }
                }
            }
            return candidates;
        }

        /// <summary>
        /// Tower-roller, tower-load and station loops for nodes near the listener, drawn from the
        /// spatial index over routes whose cabin is moving.
        /// </summary>
        private List<LoopCandidate> BuildStaticCandidates()
        {
            var candidates = new List<LoopCandidate>();
            var listener = api.World.Player.Entity.Pos.XYZ;
            int listenerDimension = api.World.Player.Entity.Pos.Dimension;
            var cabins = new Dictionary<string, EntityGondolaCabin>(StringComparer.Ordinal);
            // Cells are queried 48 blocks out so stations, the widest range, are covered; exact
            // distances are checked per node below.
            foreach (var indexed in QueryNearbyNodes(listener, listenerDimension, 48))
            {
                if (!routes.Routes.TryGetValue(indexed.RouteId, out var route)
                    || route.Cabin.MotionPaused || route.Cabin.Speed <= 0.03) continue;
                var node = indexed.Node;
                // Nodes from the index are deep clones taken at the last rebuild, so their anchors
                // reflect that route revision.
                double squared = listener.SquareDistanceTo(node.AnchorPosition);
                float load = (float)Math.Clamp(route.Cabin.Speed / 5, 0, 1);
                // Stations get only the run loop within 48 blocks; they never get a load loop.
                if (node.Kind == GondolaNodeKind.Station)
                {
                    if (squared <= 48 * 48)
                        candidates.Add(new($"station:{node.NodeId}",
                            Sound("station-run-loop"), node.AnchorPosition,
                            false,
                            StationRange,
                            5,
                            0.1f + load * 0.18f,
                            0.82f + load * 0.24f,
                            1,
                            80,
                            squared));
                    continue;
                }
                // Non-station nodes are audible only within 36 blocks.
                if (squared > 36 * 36) continue;
                // Station guides roll at 68% of a tower's volume, for both roller and load loops.
                float scale = node.Kind == GondolaNodeKind.StationGuide ? 0.68f : 1.0f;
                int rollVariant = StableVariant(node.NodeId, 2);
                candidates.Add(new(
                    $"tower-roll:{node.NodeId}",
                    Sound($"tower-roll-loop_{rollVariant}"),
                    node.AnchorPosition,
                    false,
                    TowerRange,
                    3,
                    scale * (0.045f + load * 0.08f),
                    0.8f + load * 0.25f,
                    1,
                    45,
                    squared));
                // Cabins are looked up once per route per call and cached, including a null
                // result.
                if (!cabins.TryGetValue(route.RouteId, out var cabin))
                {
                    cabin = FindCabin(route);
                    cabins[route.RouteId] = cabin;
                }
                if (cabin is null) continue;
                // Uses distance along the route when the node is on the ordered path, else the
                // straight-line distance from cabin to anchor; both feed the same 30-block
                // smoothstep.
                float approach = SmoothApproachLoad(double.IsFinite(indexed.DistanceAlongRoute)
                    ? Math.Abs(route.Cabin.DistanceAlongRoute - indexed.DistanceAlongRoute)
                    : Math.Sqrt(cabin.Pos.XYZ.SquareDistanceTo(node.AnchorPosition)));
                if (approach <= 0.005f) continue;
                int loadVariant = StableVariant(node.NodeId + ":load", 2);
                // Rises above 1 when the node lies ahead of the cabin in its travel direction, and
                // falls below 1 otherwise.
                float pitch = DopplerPitch(route, indexed.DistanceAlongRoute);
                candidates.Add(new(
                    $"tower-load:{node.NodeId}",
                    Sound($"tower-load-loop_{loadVariant}"),
                    node.AnchorPosition,
                    false,
                    TowerRange,
                    3,
                    scale * approach * (0.1f + load * 0.14f),
                    pitch,
                    1,
                    65,
                    squared));
            }
            return candidates;
        }

        /// <summary>
        /// Chooses which candidates play and reconciles activeLoops with them: dropped keys fade
        /// out, new or changed keys load a fresh looping sound, and kept keys get updated
        /// parameters.
        /// </summary>
        private void ApplyContinuousSourceBudget(List<LoopCandidate> candidates)
        {
            // Higher priority wins; among equals the nearer wins. With 14 candidates, the two
            // lowest-priority or farthest are left out.
            var selected = candidates.OrderByDescending(candidate => candidate.Priority)
                .ThenBy(candidate => candidate.DistanceSquared)
                .Take(MaximumContinuousSources)
                .ToList();
            var desiredKeys = selected.Select(candidate => candidate.Key)
                .ToHashSet(StringComparer.Ordinal);
            // Keys are copied to an array first, because RetireLoop removes from activeLoops while
            // iterating.
            foreach (var key in activeLoops.Keys.Where(key => !desiredKeys.Contains(key)).ToArray())
                RetireLoop(key);
            foreach (var candidate in selected)
            {
                // A loop is reused only if it still exists with the same asset and relative flag;
                // a disposed sound or a changed asset or frame triggers a reload.
                if (!activeLoops.TryGetValue(candidate.Key, out var current)
                    || current.Sound.IsDisposed
                    || current.Relative != candidate.Relative
                    || !current.Asset.Equals(candidate.Asset))
                {
                    // The old sound fades out rather than stopping abruptly, overlapping briefly
                    // with its replacement.
                    if (current != null) RetireLoop(candidate.Key);
                    var sound = api.World.LoadSound(new SoundParams(candidate.Asset)
                    {
                        Position = candidate.Relative ? new() : candidate.Position.ToVec3f(),
                        RelativePosition = candidate.Relative,
                        ShouldLoop = true,
                        DisposeOnFinish = false,
                        Pitch = candidate.Pitch,
                        Volume = candidate.Volume,
                        LowPassFilter = candidate.LowPass,
                        ReferenceDistance = candidate.ReferenceDistance,
                        Range = (float)candidate.Range,
                        SoundType = EnumSoundType.Sound
                    });
                    // A failed load leaves the key absent, so the next tick tries to load it
                    // again.
                    if (sound is null || sound.IsDisposed) continue;
                    current = new LoopSource(
                        sound,
                        candidate.Asset,
                        candidate.Relative);
                    activeLoops[candidate.Key] = current;
                    current.Sound.Start();
                }
                // Only position, pitch and volume are pushed to a reused loop; low-pass, range and
                // reference distance stay as they were when it was loaded.
                current.Sound.SetPosition(candidate.Relative ? new() : candidate.Position.ToVec3f());
                current.Sound.SetPitch(candidate.Pitch);
                current.Sound.SetVolume(candidate.Volume);
            }
        }

        /// <summary>
        /// Schedules creak one-shots for moving route cabins near the listener. The first sighting
        /// only schedules; later ticks play when due and reschedule from the speed-based interval.
        /// </summary>
        private void UpdateCreaks()
        {
            long now = api.World.ElapsedMilliseconds;
            foreach (var route in routes.Routes.Values)
            {
                // Clearing the schedule makes a restarted cabin wait the initial delay again.
                if (!route.Cabin.Exists || route.Cabin.MotionPaused || route.Cabin.Speed <= 0.03)
                {
                    nextCreakMs.Remove(route.RouteId);
                    continue;
                }
                var cabin = FindCabin(route);
                if (cabin is null) continue;
                bool inside = IsListenerInside(cabin);
                // An out-of-range cabin keeps its schedule untouched, so returning after the due
                // time plays a creak on the next tick.
                if (!inside && ListenerDistanceSquared(cabin.Pos.XYZ, cabin.Pos.Dimension) > 32 * 32)
                    continue;
                if (!nextCreakMs.TryGetValue(route.RouteId, out long next))
                {
                    // The first creak waits 701 to 1600 ms, since StableVariant returns 1 to 900.
                    nextCreakMs[route.RouteId] = now + 700 + StableVariant(route.RouteId, 900);
                    continue;
                }
                if (now < next) continue;
                // The counter persists across pauses, so each creak picks a new variant from 1 to
                // 5.
                int counter = creakCounters.TryGetValue(route.RouteId, out var value) ? value + 1 : 1;
                creakCounters[route.RouteId] = counter;
                int variant = StableVariant(route.RouteId + ":creak:" + counter, 5);
                // The pitch step of 0.012 over variants 1 to 9 spans 0.932 to 1.028, and low-pass
                // 0.5 applies only inside a cabin with both doors closed.
                PlayEvent(Sound($"cabin-creak_{variant}"), cabin.Pos.XYZ,
                    cabin.Pos.Dimension, inside, 32,
                    0.22f + (float)Math.Clamp(route.Cabin.Speed / 5, 0, 1) * 0.15f,
                    0.92f + StableVariant(route.RouteId + counter, 9) * 0.012f,
                    20,
                    inside && cabin.WatchedAttributes.GetBool(BothDoorsClosedAttribute) ? 0.5f : 1f);
                // Maps variant 1 to 1000 onto a fraction near 0 to 1 for the interval jitter.
                double jitter = StableVariant(
                    route.RouteId + ":interval:" + counter, 1000) / 999.0;
                nextCreakMs[route.RouteId] = now
                    + GondolaCabinVisualEffects.CreakIntervalMilliseconds(
                        route.Cabin.Speed, jitter);
            }
        }

        /// <summary>
        /// Plays one-shots for server route audio messages, after discarding duplicate or stale
        /// sequences per route.
        /// </summary>
        private void OnAudioEvent(RouteAudioEventMessage message)
        {
            if (api.World.Player?.Entity is null) return;
            // Equal or lower sequences are ignored, so redelivered or reordered messages play at
            // most once.
            if (lastEventSequences.TryGetValue(message.RouteId, out var lastSequence)
                && message.Sequence <= lastSequence) return;
            // The sequence is recorded before the route lookup, so a message for an unknown route
            // still consumes it.
            lastEventSequences[message.RouteId] = message.Sequence;
            if (!routes.Routes.TryGetValue(message.RouteId, out var route)) return;
            var cabin = FindCabin(route);
            // A blank NodeId leaves node null; only TowerPass requires it, and LeverDetent falls
            // back to the cabin.
            var node = string.IsNullOrWhiteSpace(message.NodeId) ? null
                : route.FindNode(message.NodeId);
            switch (message.EventType)
            {
                case RouteAudioEventType.Start:
                    // Variant maps the server seed to 1 to 3, so every client picks the same start
                    // sample.
                    if (cabin is not null) PlayCabinEvent(cabin,
                        $"cabin-start_{Variant(message.VariantSeed, 3)}", 0.54f, 70);
                    PlayAtNearbyStations(route, "station-startup", 0.48f, 72);
                    break;
                case RouteAudioEventType.BrakeBegin:
                    PlayAtNearbyStations(route,
                        "station-slowdown", message.Abrupt ? 0.62f : 0.5f, 85);
                    break;
                case RouteAudioEventType.StationEntry:
                    if (cabin is not null) PlayCabinEvent(cabin,
                        $"cabin-station-entry_{Variant(message.VariantSeed, 3)}", 0.62f, 90);
                    break;
                case RouteAudioEventType.TowerPass:
                    // TowerPass plays even without a loaded cabin; PlayTowerPass then plays only
                    // the exterior sound.
                    if (node is not null)
                        PlayTowerPass(cabin, node, message.VariantSeed);
                    break;
                case RouteAudioEventType.Stop:
                    if (cabin is not null) PlayCabinEvent(cabin,
                        $"cabin-stop_{Variant(message.VariantSeed, 3)}",
                        message.Abrupt ? 0.75f : 0.51f, 100, message.Abrupt ? 0.94f : 1f);
                    break;
                case RouteAudioEventType.LeverDetent:
                    // Falls back from the node to the cabin for position and dimension; when both
                    // are missing pos is null and nothing plays.
                    var pos = node?.AnchorPosition ?? cabin?.Pos.XYZ;
                    int dimension = node?.Dimension ?? cabin?.Pos.Dimension ?? int.MinValue;
                    if (pos is not null)
                        PlayEvent(Sound($"lever-detent_{Variant(message.VariantSeed, 2)}"),
                            pos, dimension, false, 14, 0.34f, 1, 55);
                    break;
            }
        }

        /// <summary>
        /// Plays the sound once at each station of the route within 48 blocks of the listener, so
        /// two nearby stations give two sounds.
        /// </summary>
        private void PlayAtNearbyStations(RouteRecord route, string sound, float volume, int priority)
        {
            foreach (var station in route.Nodes.Where(node => node.Kind == GondolaNodeKind.Station))
            {
                if (ListenerDistanceSquared(station.AnchorPosition, station.Dimension) <= 48 * 48)
                    PlayEvent(Sound(sound), station.AnchorPosition,
                        station.Dimension, false, StationRange, volume, 1, priority);
            }
        }

        private void PlayCabinEvent(EntityGondolaCabin cabin, string sound,
            float volume, int priority, float pitch = 1)
        {
            // Inside the cabin the event plays relative to the listener, and a closed cabin
            // muffles it to low-pass 0.52.
            bool inside = IsListenerInside(cabin);
            PlayEvent(Sound(sound), cabin.Pos.XYZ, cabin.Pos.Dimension, inside,
                CabinRange, volume, pitch, priority,
                inside && cabin.WatchedAttributes.GetBool(BothDoorsClosedAttribute) ? 0.52f : 1f);
        }

        /// <summary>
        /// Plays the exterior sound at the tower, plus an interior variant when the listener is
        /// inside the cabin. Both share one variant so they match.
        /// </summary>
        private void PlayTowerPass(EntityGondolaCabin cabin, RouteNodeRecord node, int seed)
        {
            int variant = Variant(seed, 4);
            bool inside = cabin is not null && IsListenerInside(cabin);
            bool closed = inside && cabin.WatchedAttributes.GetBool(BothDoorsClosedAttribute);
            // Inside a closed cabin the exterior sound drops to 0.2 volume and low-pass 0.58.
            float exterior = closed ? 0.2f : 0.61f;
            PlayEvent(Sound($"tower-pass-exterior_{variant}"), node.AnchorPosition,
                node.Dimension, false, TowerRange, exterior, 1, 92,
                closed ? 0.58f : 1f);
            if (inside && cabin is not null)
            {
                string vowel = closed ? "interior-closed" : "interior-open";
                PlayEvent(Sound($"tower-pass-{vowel}_{variant}"), cabin.Pos.XYZ,
                    cabin.Pos.Dimension, true, CabinRange, closed ? 0.44f : 0.57f, 1, 96,
                    closed ? 0.62f : 1f);
            }
        }

        /// <summary>
        /// Starts one non-looping sound that disposes itself on finish, subject to a range check
        /// and the eight-slot pool.
        /// </summary>
        private void PlayEvent(AssetLocation asset, Vec3d position, int dimension,
            bool relative, double range, float volume,
            float pitch, int priority,
            float lowPass = 1)
        {
            CleanupFinishedSounds();
            // Relative sounds skip the range check; a different dimension yields double.MaxValue
            // and always fails it.
            if (!relative && ListenerDistanceSquared(position, dimension) > range * range)
                return;
            if (eventSources.Count >= MaximumEventSources)
            {
                // Ties go against the newcomer, since the lowest existing priority must be
                // strictly below the new one.
                var replaceable = eventSources.OrderBy(source => source.Priority).FirstOrDefault();
                if (replaceable is null || replaceable.Priority >= priority) return;
                DisposeSound(replaceable.Sound);
                eventSources.Remove(replaceable);
            }
            // Relative sounds use reference distance 1 and world sounds 3.
            var sound = api.World.LoadSound(new SoundParams(asset)
            {
                Position = relative ? new() : position.ToVec3f(),
                RelativePosition = relative,
                ShouldLoop = false,
                DisposeOnFinish = true,
                Pitch = pitch,
                Volume = volume,
                LowPassFilter = lowPass,
                ReferenceDistance = relative ? 1 : 3,
                Range = (float)range,
                SoundType = EnumSoundType.Sound
            });
            if (sound is null || sound.IsDisposed) return;
            eventSources.Add(new(sound, priority));
            sound.Start();
        }

        /// <summary>
        /// Rebuilds the node cells, ordered paths and support distances from scratch when dirty;
        /// otherwise it does nothing.
        /// </summary>
        private void RefreshSpatialIndex()
        {
            if (!spatialIndexDirty) return;
            nodeCells.Clear();
            indexedRevisions.Clear();
            indexedPaths.Clear();
            supportDistancesByRoute.Clear();
            foreach (var (routeId, route) in routes.Routes)
            {
                // Every route's revision is recorded even when its ordered path fails, so
                // OnRoutesChanged does not keep flagging it.
                indexedRevisions[routeId] = route.Revision;
                // Routes without a buildable path keep their nodes in the cells but get no support
                // distances and NaN node distances.
                if (RouteTopology.TryBuildOrderedPath(route, config, out var path, out _, out _) && path is not null)
                {
                    indexedPaths[routeId] = path;
                    // Pairs each ordered node with its index so the matching cumulative distance
                    // can be picked after stations are filtered out;
                    // NearestSupportSignedDistance's binary search needs the result ascending.
                    supportDistancesByRoute[routeId] = path.OrderedNodes
                        .Select((node, index) => (node, index))
                        .Where(pair => pair.node.Kind != GondolaNodeKind.Station)
                        .Select(pair => path.CumulativeNodeDistances[pair.index])
                        .ToArray();
                }
                // NodeIds must be unique within an ordered path, as ToDictionary throws on
                // duplicate keys.
                var distances = indexedPaths.TryGetValue(routeId, out var indexedPath)
                    ? indexedPath.OrderedNodes.Select((node, index) =>
                        (node.NodeId, indexedPath.CumulativeNodeDistances[index]))
                        .ToDictionary(pair => pair.NodeId, pair => pair.Item2, StringComparer.Ordinal)
                    : new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (var node in route.Nodes)
                {
                    var cell = CellFor(node.AnchorPosition, node.Dimension);
                    if (!nodeCells.TryGetValue(cell, out var nodes))
                    {
                        nodes = [];
                        nodeCells[cell] = nodes;
                    }
                    // NaN marks nodes missing from the ordered path; callers test double.IsFinite.
                    double distance = distances.TryGetValue(node.NodeId, out var value)
                        ? value : double.NaN;
                    // Deep clones keep the index's nodes as a snapshot of this revision.
                    nodes.Add(new AudioNode(routeId, node.DeepClone(), distance));
                }
            }
            spatialIndexDirty = false;
        }

        /// <summary>
        /// Lazily yields every indexed node in the square of cells around the position in one
        /// dimension; callers still filter by exact distance.
        /// </summary>
        private IEnumerable<AudioNode> QueryNearbyNodes(
            Vec3d position, int dimension, double range)
        {
            // A 48-block range gives ceil(48 / 32) = 2, so a 5 by 5 block of cells is scanned.
            int cellRange = (int)Math.Ceiling(range / CabinRange);
            var center = CellFor(position, dimension);
            for (int x = center.X - cellRange; x <= center.X + cellRange; x++)
                for (int z = center.Z - cellRange; z <= center.Z + cellRange; z++)
                    if (nodeCells.TryGetValue(new(dimension, x, z), out var nodes))
                        foreach (var node in nodes) yield return node;
        }

        /// <summary>
        /// Floor keeps negative coordinates in negative cells: X = -1 maps to cell -1 and X = 31.9
        /// to cell 0.
        /// </summary>
        private static SpatialCell CellFor(Vec3d position, int dimension)
            => new(
                dimension,
                (int)Math.Floor(position.X / CabinRange),
                (int)Math.Floor(position.Z / CabinRange));

        /// <summary>
        /// EntityId 0 means the route has no cabin entity; a missing entity or one of another type
        /// also yields null.
        /// </summary>
        private EntityGondolaCabin FindCabin(RouteRecord route)
            => route.Cabin.EntityId == 0 ? null
                : api.World.GetEntityById(route.Cabin.EntityId) as EntityGondolaCabin;

        /// <summary>
        /// Returns false when no support distances are indexed for the route, leaving
        /// signedDistance at 0.
        /// </summary>
        private bool TryNearestSupportSignedDistance(RouteRecord route, out double signedDistance)
        {
            signedDistance = 0;
            if (!supportDistancesByRoute.TryGetValue(route.RouteId, out var supports)
                || supports.Length == 0) return false;
            signedDistance = NearestSupportSignedDistance(supports, route.Cabin.DistanceAlongRoute);
            return true;
        }

        /// <summary>
        /// Supports must be sorted ascending. With supports [10, 40, 90] and a cabin at 50, the
        /// insertion point is 2, 40 is nearer than 90, and the result is -10; an exact match
        /// returns 0.
        /// </summary>
        internal static double NearestSupportSignedDistance(
            double[] supports, double cabinDistance)
        {
            if (supports.Length == 0)
                throw new ArgumentException("At least one support distance is required.", nameof(supports));
            int index = Array.BinarySearch(supports, cabinDistance);
            if (index >= 0) return 0;
            int insertion = ~index;
            // Beyond either end the outermost support is used; on a tie the lower support wins,
            // because the comparison is strict.
            double nearest = insertion <= 0 ? supports[0]
                : insertion >= supports.Length ? supports[^1]
                : Math.Abs(supports[insertion] - cabinDistance)
                    < Math.Abs(supports[insertion - 1] - cabinDistance)
                    ? supports[insertion] : supports[insertion - 1];
            return nearest - cabinDistance;
        }

        /// <summary>
        /// True when the listener is in the same dimension and either mounted on this cabin or
        /// inside its footprint, tested in the cabin's local frame.
        /// </summary>
        internal bool IsListenerInside(EntityGondolaCabin cabin)
        {
            if (api.World.Player.Entity.Pos.Dimension != cabin.Pos.Dimension)
                return false;
            // A mounted player counts as inside even if their position would fall outside the
            // footprint.
            if (api.World.Player.Entity.MountedOn?.MountSupplier?.OnEntity?.EntityId
                == cabin.EntityId) return true;
            return AudioInside(cabin.Pos.XYZ, cabin.Pos.Yaw,
                api.World.Player.Entity.Pos.XYZ, cabin.CabinVariant);
        }

        internal static bool AudioInside(Vec3d origin, float yaw, Vec3d listener, string variant)
        {
            return GondolaMovingFrame.Inside(
                GondolaCabinPlatformPhysics.ToLocalPoint(origin, yaw, listener), variant);
        }

        /// <summary>
        /// A different dimension returns double.MaxValue, so every range comparison fails.
        /// </summary>
        private double ListenerDistanceSquared(Vec3d position, int dimension)
        {
            if (api.World.Player.Entity.Pos.Dimension != dimension) return double.MaxValue;
            return api.World.Player.Entity.Pos.XYZ.SquareDistanceTo(position);
        }

        /// <summary>
        /// Returns 1 for nodes with no route distance. At full load the pitch is 1.035 for a node
        /// ahead in travel direction and 0.965 otherwise, including a node exactly at the cabin.
        /// </summary>
        private static float DopplerPitch(RouteRecord route, double nodeDistance)
        {
            if (!double.IsFinite(nodeDistance)) return 1;
            var delta = nodeDistance - route.Cabin.DistanceAlongRoute;
            int travelSign = route.Cabin.Direction == GondolaGearDirection.Reverse ? -1 : 1;
            double direction = Math.Sign(delta) == travelSign ? 1 : -1;
            return (float)(1 + direction * Math.Clamp(route.Cabin.Speed / 5, 0, 1) * 0.035);
        }

        /// <summary>
        /// Smoothstep of closeness: distance 7.5 gives t = 0.75 and load 0.5625 × 1.5 = 0.84375; 30
        /// or more gives 0.
        /// </summary>
        internal static float SmoothApproachLoad(double distance)
        {
            double t = 1 - Math.Clamp(distance / TowerApproachRange, 0, 1);
            return (float)(t * t * (3 - 2 * t));
        }

        /// <summary>
        /// A missing key is ignored; an already disposed sound is dropped without entering the
        /// retiring list.
        /// </summary>
        private void RetireLoop(string key)
        {
            if (!activeLoops.Remove(key, out var current)) return;
            if (!current.Sound.IsDisposed)
            {
                // A 0.16 s fade keeps retired loops from clicking off.
                current.Sound.FadeOutAndStop(0.16f);
                retiringLoops.Add(current.Sound);
            }
        }

        /// <summary>
        /// Walks both lists backwards so RemoveAt does not skip entries. A sound is released once
        /// it is disposed or has stopped.
        /// </summary>
        private void CleanupFinishedSounds()
        {
            for (int index = eventSources.Count - 1; index >= 0; index--)
            {
                var sound = eventSources[index].Sound;
                if (!sound.IsDisposed && !sound.HasStopped) continue;
                if (!sound.IsDisposed) sound.Dispose();
                eventSources.RemoveAt(index);
            }
            for (int index = retiringLoops.Count - 1; index >= 0; index--)
            {
                var sound = retiringLoops[index];
                if (!sound.IsDisposed && !sound.HasStopped) continue;
                if (!sound.IsDisposed) sound.Dispose();
                retiringLoops.RemoveAt(index);
            }
        }

        /// <summary>
        /// Stops before disposing; an already disposed sound is left alone.
        /// </summary>
        private static void DisposeSound(ILoadedSound sound)
        {
            if (!sound.IsDisposed)
            {
                sound.Stop();
                sound.Dispose();
            }
        }

        /// <summary>
        /// Resolves names such as "cabin-creak_3" to assets under the mod's gondola sound folder.
        /// </summary>
        private static AssetLocation Sound(string name)
            => new("gondolacablecar", "sounds/gondola/" + name);

        /// <summary>
        /// Maps any seed to 1..count: seed 7 with count 3 gives 7 % 3 + 1 = 2. Masking the sign bit
        /// keeps negative seeds in range, and a count of 1 or less always gives 1.
        /// </summary>
        internal static int Variant(int seed, int count)
            => count <= 1 ? 1 : (seed & int.MaxValue) % count + 1;

        /// <summary>
        /// Derives the seed only from the key, with the other seed inputs fixed, so the same key
        /// gives the same variant.
        /// </summary>
        private static int StableVariant(string key, int count)
            => Variant(GondolaRouteAudioState.StableVariantSeed(
                key, "", RouteAudioEventType.Start, 0), count);
        /// <summary>
        /// Plan generation last indexed; -1 forces the first build.
        /// </summary>
        private long largeAudioGeneration = -1;
        /// <summary>
        /// Large-route tower nodes by cell, storing converted world positions.
        /// </summary>
        private readonly Dictionary<SpatialCell, List<(string RouteId, string NodeId, Vec3d Position, int Dimension)>>
            largeAudioCells = new();
        private readonly Dictionary<string, (OrderedRoutePath path, LargeSingleAudioSupports supports)>
            largeAudioSupports = new(StringComparer.Ordinal);
        /// <summary>
        /// Last path and distance per large cabin entity, used to detect supports crossed between
        /// ticks.
        /// </summary>
        private readonly Dictionary<long, (OrderedRoutePath path, double distance)> largeAudioPositions = new();
        /// <summary>
        /// Last moving state per large cabin key; a change plays a start or stop one-shot.
        /// </summary>
        private readonly Dictionary<string, bool> largeAudioMoving = new(StringComparer.Ordinal);
        private long mediumAudioGeneration = -1;
        private readonly Dictionary<SpatialCell, List<MediumAudioNode>> mediumAudioCells = new();
        private readonly Dictionary<string, bool> mediumAudioMoving = new();
        private readonly Dictionary<long, (SmallCircuitPath path, double position)> mediumAudioPositions = new();
        private bool smallIndexDirty = true;
        private readonly Dictionary<SpatialCell, List<SmallAudioNode>> smallAudioCells = new();

        /// <summary>
        /// Caches supports per route and rebuilds them when the cache hands out a different path
        /// object.
        /// </summary>
        private LargeSingleAudioSupports Supports(string route, OrderedRoutePath path)
        {
            if (!largeAudioSupports.TryGetValue(route, out var value) || value.path != path)
                largeAudioSupports[route] = value = (path, new(path));
            return value.supports;
        }

        /// <summary>
        /// Travel, tower-approach and one-shot audio for loaded large cabins, driven by the large
        /// motion cache rather than the route records.
        /// </summary>
        private IEnumerable<LoopCandidate> BuildLargeCabinCandidates()
        {
            var cache = GondolaCableCarModSystem.For(api)?.ClientLargeMotion;
            if (cache is null) yield break;
            var audible = new HashSet<string>(StringComparer.Ordinal);
            foreach (var cabin in GondolaCabinVisualRuntime.LoadedLargeCabins)
            {
                var motion = cache.FindCabin(cabin.CabinIdentity, cabin.EntityId);
                // The cached motion must match this entity's cabin identity and id; a stale or
                // mismatched entry is skipped.
                if (!cabin.Alive || motion is null || !motion.Exists || motion.CabinId != cabin.CabinIdentity
                    || motion.EntityId != cabin.EntityId) continue;
                string route = motion.RouteId;
                double squared = ListenerDistanceSquared(cabin.Pos.XYZ, cabin.Pos.Dimension);
                if (squared > CabinRange * CabinRange) continue;
                string key = "large-cabin:" + cabin.EntityId;
                audible.Add(key);
                double signed = cache.AudioSignedSpeed(route);
                // The first time a key is seen, its state is only recorded; a start or stop plays
                // on later changes.
                bool moving = SmallAudioMix.Moving(signed);
                bool inside = LargeCabinMovingFrame.Inside(LargeHousePicking.ToLocal(
                    api.World.Player.Entity.Pos.XYZ, cabin.Pos.XYZ,
                    cabin.Pos.Yaw, false));
                if (largeAudioMoving.TryGetValue(key, out bool was) && was != moving)
                    PlayEvent(Sound((moving ? "cabin-start_" : "cabin-stop_") + StableVariant(key, 3)),
                        cabin.Pos.XYZ, cabin.Pos.Dimension, inside,
                        CabinRange, 0.4f, 1, 80);
                largeAudioMoving[key] = moving;
                // A stopped large cabin drops its creak schedule but keeps its counter and
                // produces no loops.
                if (!moving)
                {
                    nextCreakMs.Remove(key);
                    continue;
                }
                // Large cabins reach full load at speed 3, against 5 for route cabins.
                float load = (float)Math.Clamp(Math.Abs(signed) / 3.0, 0, 1);
                // Closed only when both house doors are shut.
                bool closed = !cabin.HouseDoors.Left && !cabin.HouseDoors.Right;
                long now = api.World.ElapsedMilliseconds;
                // Same schedule as UpdateCreaks: a first delay of 701 to 1600 ms, then intervals
                // from CreakIntervalMilliseconds with counter-based jitter.
                if (!nextCreakMs.TryGetValue(key, out long next))
                    nextCreakMs[key] = now + 700 + StableVariant(key, 900);
                else if (now >= next)
                {
                    int counter = creakCounters.GetValueOrDefault(key) + 1;
                    creakCounters[key] = counter;
                    PlayEvent(Sound("cabin-creak_" + StableVariant(key + ":creak:" + counter, 5)),
                        cabin.Pos.XYZ, cabin.Pos.Dimension, inside, CabinRange,
                        0.22f + load * 0.15f, 1, 20, inside && closed ? 0.5f : 1f);
                    nextCreakMs[key] = now + GondolaCabinVisualEffects.CreakIntervalMilliseconds(
                        Math.Abs(signed), StableVariant(key + counter, 1000) / 999.0);
                }
                var path = cache.Path(route);
                if (path is not null)
                {
                    double distance = cache.Distance(route);
                    var supports = Supports(route, path);
                    // A tower pass plays only when the previous sample was on the same path object
                    // and Crossed returns a result for the move; a new path skips one tick of
                    // detection.
                    if (largeAudioPositions.TryGetValue(cabin.EntityId, out var previous)
                        && previous.path == path && supports.Crossed(
                            previous.distance, distance) is { } crossed)
                        PlayEvent(Sound(inside
                            ? "tower-pass-interior-" + (closed ? "closed" : "open")
                                + "_" + StableVariant(key + crossed.Distance, 4)
                            : "tower-pass-exterior_" + StableVariant(key + crossed.Distance, 4)),
                            inside ? cabin.Pos.XYZ : crossed.Position,
                            cabin.Pos.Dimension, inside, TowerRange, 0.42f,
                            1, 90, inside && closed ? 0.48f : 1f);
                    largeAudioPositions[cabin.EntityId] = (path, distance);
                    if (supports.Nearest(distance) is { } approach)
                    {
                        float expected = SmoothApproachLoad(Math.Abs(approach.Distance));
                        // Pitch compares the sign of the approach distance with the sign of the
                        // signed speed; unlike route cabins, there is no 0.01 dead zone.
                        float pitch = 1 + (Math.Sign(approach.Distance) == Math.Sign(signed) ? 1 : -1) * load * 0.025f;
                        if (expected > 0.005f)
                            yield return new($"{key}:approach", Sound("tower-approach-interior-loop_" + StableVariant(key, 2)),
                                cabin.Pos.XYZ, false, CabinRange, 4, expected * (0.11f + 0.15f * load), pitch,
                                closed ? 0.48f : 1f, 96, squared);
                    }
                }
                // The travel loop is yielded for every moving cabin in range, whether or not a
                // path exists.
                yield return new(key, Sound("cabin-travel-loop_" + StableVariant(key, 2)), cabin.Pos.XYZ,
                    false, CabinRange, 4, 0.13f + 0.19f * load, 0.78f + 0.28f * load, 1, 100, squared);
            }
            // Runs only once the enumeration finishes; cabins out of range or gone lose their
            // moving state, creak schedule and counter.
            foreach (var stale in largeAudioMoving.Keys.Where(k => !audible.Contains(k)).ToArray())
            {
                largeAudioMoving.Remove(stale);
                nextCreakMs.Remove(stale);
                creakCounters.Remove(stale);
            }
            foreach (var id in largeAudioPositions.Keys.Where(id => !audible.Contains("large-cabin:" + id)).ToArray())
                largeAudioPositions.Remove(id);
        }

        /// <summary>
        /// Tower roller and load loops near the listener for moving large routes, using a cell
        /// index rebuilt whenever the plan generation changes.
        /// </summary>
        private IEnumerable<LoopCandidate> BuildLargeStaticCandidates()
        {
            var service = GondolaCableCarModSystem.For(api);
            var plans = service?.ClientLargePlans;
            var cache = service?.ClientLargeMotion;
            if (plans is null) yield break;
            if (cache is null) yield break;
            // Clearing largeAudioSupports here forces Supports to rebuild from the new plans'
            // paths.
            if (largeAudioGeneration != plans.Generation)
            {
                largeAudioCells.Clear();
                largeAudioSupports.Clear();
                largeAudioGeneration = plans.Generation;
                foreach (var route in plans.Routes.Values)
                {
                    // Only nodes referenced by a cable are indexed, and roofed stations are left
                    // out.
                    var used = route.Cables.SelectMany(c => new[] { c.NodeAId, c.NodeBId })
                        .ToHashSet(StringComparer.Ordinal);
                    foreach (var node in route.Nodes.Where(n => n.Kind != LargeSingleStructureKind.RoofedStation
                        && used.Contains(n.Id)))
                    {
                        var position = LargeWorldCoordinates.Internal(node.Anchor, node.Dimension);
                        var cell = CellFor(position, node.Dimension);
                        if (!largeAudioCells.TryGetValue(cell, out var bucket))
                            largeAudioCells[cell] = bucket = [];
                        bucket.Add((route.Id, node.Id, position, node.Dimension));
                    }
                }
            }
            var listener = api.World.Player.Entity.Pos;
            var center = CellFor(listener.XYZ, listener.Dimension);
            // ceil(36 / 32) = 2, so a 5 by 5 block of cells is scanned.
            int radius = (int)Math.Ceiling(TowerRange / CabinRange);
            for (int x = center.X - radius; x <= center.X + radius; x++)
                for (int z = center.Z - radius; z <= center.Z + radius; z++)
                    if (largeAudioCells.TryGetValue(
                        new(listener.Dimension, x, z), out var nodes))
                        foreach (var node in nodes)
                        {
                            // Nodes on stopped routes are skipped before any distance work.
                            double signed = cache.AudioSignedSpeed(node.RouteId);
                            if (!SmallAudioMix.Moving(signed)) continue;
                            double squared = listener.XYZ.SquareDistanceTo(node.Position);
                            if (squared > TowerRange * TowerRange) continue;
                            float load = (float)Math.Clamp(Math.Abs(signed) / 3.0, 0, 1);
                            string key = "large-static:" + node.NodeId;
                            // Keyed by node id, so the budget keeps one roller loop per node.
                            yield return new(key, Sound("tower-roll-loop_" + StableVariant(key, 2)),
                                node.Position, false, TowerRange, 3, 0.035f + 0.06f * load,
                                0.82f + 0.24f * load, 1, 45, squared);
                            var path = cache.Path(node.RouteId);
                            if (path is not null)
                            {
                                // The load loop fades with the straight-line distance from the
                                // cabin's pose on the path to the tower, not with distance along
                                // the path.
                                var pose = RouteTopology.PoseAtDistance(path, cache.Distance(node.RouteId));
                                float expected = SmoothApproachLoad(Math.Sqrt(LargeWorldCoordinates.Internal(
                                    pose.Position, node.Dimension).SquareDistanceTo(node.Position)));
                                if (expected > 0.005f)
                                    yield return new(key + ":load", Sound("tower-load-loop_" + StableVariant(key, 2)),
                                        node.Position, false, TowerRange, 3, expected * (0.1f + 0.14f * load),
                                        1, 1, 65, squared);
                            }
                        }
        }
        /// <summary>
        /// Resetting the generation to -1 makes any later build reindex.
        /// </summary>
        private void DisposeLargeAudio()
        {
            largeAudioCells.Clear();
            largeAudioSupports.Clear();
            largeAudioPositions.Clear();
            largeAudioMoving.Clear();
            largeAudioGeneration = -1;
        }
        /// <summary>
        /// At most one fire, one forge, one bloomery and one quern loop per large cabin, each
        /// placed at the nearest active workplace of its kind.
        /// </summary>
        private IEnumerable<LoopCandidate> BuildLargeWorkplaceCandidates()
        {
            foreach (var cabin in GondolaCabinVisualRuntime.LoadedLargeCabins)
            {
                if (!cabin.Alive || cabin.Pos.Dimension != api.World.Player.Entity.Pos.Dimension) continue;
                // Lit firepits and burning ovens share one fire loop; only the single nearest is
                // considered, and it is skipped when farther than 16 blocks.
                foreach (var position in cabin.DisplayedFirepits.Where(f => f.Block.Code.Path == "firepit-lit")
                    .Select(f => cabin.WorkplacePosition(f.Placement.Cell, false))
                    .Concat(cabin.DisplayedUtilities.Where(u => u.Item1.Kind == LargeHouseModuleKind.Oven && u.Item2.GetBool("burning"))
                        .Select(u => cabin.WorkplacePosition(u.Item1.Cell, false)))
                    .OrderBy(p => ListenerDistanceSquared(p, cabin.Pos.Dimension)).Take(1))
                {
                    double squared = ListenerDistanceSquared(position, cabin.Pos.Dimension);
                    if (squared > 16 * 16) continue;
                    yield return new("large-fire:" + cabin.EntityId,
                        new AssetLocation("game:sounds/environment/fireplace.ogg"), position,
                        false, 16, 3, 0.66f, 1, 1, 85, squared);
                }
                // Forges need both a burning state and fuel above zero.
                foreach (var forge in cabin.DisplayedForges.Where(f => f.Burning && f.Fuel > 0)
                    .OrderBy(f => ListenerDistanceSquared(cabin.WorkplacePosition(f.Placement.Cell, false), cabin.Pos.Dimension))
                    .Take(1))
                {
                    var position = cabin.WorkplacePosition(forge.Placement.Cell, false);
                    double squared = ListenerDistanceSquared(position, cabin.Pos.Dimension);
                    if (squared > 16 * 16) continue;
                    yield return new("large-forge:" + cabin.EntityId,
                        new AssetLocation("game:sounds/effect/embers.ogg"), position,
                        false, 16, 3, 1, 1, 1, 85, squared);
                }
                foreach (var bloomery in cabin.DisplayedBloomeries.Where(b => b.Burning)
                    .OrderBy(b => ListenerDistanceSquared(cabin.WorkplacePosition(b.Placement.Cell, false), cabin.Pos.Dimension))
                    .Take(1))
                {
                    var position = cabin.WorkplacePosition(bloomery.Placement.Cell, false);
                    // The bloomery sound sits a quarter block lower and is audible only within 8
                    // blocks.
                    position.Y -= .25;
                    double squared = ListenerDistanceSquared(position, cabin.Pos.Dimension);
                    if (squared > 8 * 8) continue;
                    yield return new("large-bloomery:" + cabin.EntityId,
                        new AssetLocation("game:sounds/environment/fire.ogg"), position,
                        false, 8, 3, .3f, 1, 1, 85, squared);
                }
                // Only querns whose state reports grinding produce sound.
                foreach (var (placement, state) in cabin.DisplayedUtilities
                    .Where(u => u.Item1.Kind == LargeHouseModuleKind.Quern && u.Item2.GetBool("grinding"))
                    .OrderBy(u => ListenerDistanceSquared(cabin.WorkplacePosition(u.Item1.Cell, false), cabin.Pos.Dimension))
                    .Take(1))
                {
                    var position = cabin.WorkplacePosition(placement.Cell, false);
                    double squared = ListenerDistanceSquared(position, cabin.Pos.Dimension);
                    if (squared > 16 * 16) continue;
                    yield return new("large-quern:" + cabin.EntityId,
                        new AssetLocation("game:sounds/block/quern.ogg"), position,
                        false, 16, 3, .5f, 1, 1, 85, squared);
                }
            }
        }

        /// <summary>
        /// Travel, approach and one-shot audio for medium-circuit cabins, found through the circuit
        /// id stored on each loaded cabin.
        /// </summary>
        private IEnumerable<LoopCandidate> BuildMediumCabinCandidates()
        {
            var cache = GondolaCableCarModSystem.For(api)?.ClientMediumCircuits;
            if (cache is null) yield break;
            var audible = new HashSet<string>(StringComparer.Ordinal);
            foreach (var cabin in GondolaCabinVisualRuntime.LoadedCabins)
            {
                // Cabins without the attribute get an empty id, which misses the circuit lookup.
                var id = cabin.WatchedAttributes.GetString("mediumCircuitId", "");
                // Paused circuits are skipped before the key is marked audible, so the stale pass
                // below clears their state.
                if (!cabin.Alive || !cache.Circuits.TryGetValue(id, out var circuit)
                    || circuit.MotionPaused) continue;
                double squared = ListenerDistanceSquared(cabin.Pos.XYZ, cabin.Pos.Dimension);
                if (squared > 32 * 32) continue;
                bool inside = IsListenerInside(cabin);
                bool moving = SmallAudioMix.Moving(circuit.Speed);
                string key = "medium-cabin:" + cabin.EntityId;
                audible.Add(key);
                if (mediumAudioMoving.TryGetValue(key, out bool was) && was != moving)
                    PlayEvent(Sound((moving ? "cabin-start_" : "cabin-stop_") + StableVariant(key, 3)),
                        cabin.Pos.XYZ, cabin.Pos.Dimension, inside, CabinRange, 0.4f, 1, 80);
                mediumAudioMoving[key] = moving;
                if (!moving)
                {
                    nextCreakMs.Remove(key);
                    continue;
                }
                // Full load at speed 5; the sign of speed is ignored.
                float load = (float)Math.Clamp(Math.Abs(circuit.Speed) / 5, 0, 1);
                long now = api.World.ElapsedMilliseconds;
                if (!nextCreakMs.TryGetValue(key, out long next))
                    nextCreakMs[key] = now + 700 + StableVariant(key, 900);
                else if (now >= next)
                {
                    int counter = creakCounters.TryGetValue(key, out var value) ? value + 1 : 1;
                    creakCounters[key] = counter;
                    PlayEvent(Sound("cabin-creak_" + StableVariant(key + ":creak:" + counter, 5)),
                        cabin.Pos.XYZ, cabin.Pos.Dimension, inside, CabinRange,
                        0.22f + load * 0.15f, .92f + StableVariant(key + counter, 9) * .012f, 20,
                        inside && cabin.WatchedAttributes.GetBool(BothDoorsClosedAttribute) ? .5f : 1);
                    nextCreakMs[key] = now + GondolaCabinVisualEffects.CreakIntervalMilliseconds(
                        Math.Abs(circuit.Speed), StableVariant(key + ":interval:" + counter, 1000) / 999.0);
                }
                var path = cache.VisualPath(circuit);
                if (path is not null)
                {
                    // Without a binding the cabin's position on the path is unknown, so crossing
                    // and approach audio are skipped.
                    var binding = MediumCabinBinding.Resolve(
                        cabin.WatchedAttributes, cabin.EntityId, circuit);
                    if (binding is not null)
                    {
                        // The cabin's place on the loop is circuit progress plus its offset,
                        // wrapped into the path length.
                        double position = SmallCircuitRules.Wrap(
                            circuit.Progress + binding.Offset, path.Length);
                        var supports = MediumAudioSupports.For(path, circuit);
                        if (mediumAudioPositions.TryGetValue(cabin.EntityId, out var previous)
                            && previous.path == path
                            && supports.Crossed(previous.position, position,
                                circuit.Direction < 0 ? -1 : 1) is { } crossed)
                        {
                            bool closed = cabin.WatchedAttributes.GetBool(BothDoorsClosedAttribute);
                            PlayEvent(Sound(inside
                                ? "tower-pass-interior-" + (closed ? "closed" : "open") + "_" + StableVariant(key + crossed.Distance, 4)
                                : "tower-pass-exterior_" + StableVariant(key + crossed.Distance, 4)),
                                inside ? cabin.Pos.XYZ : crossed.Position,
                                cabin.Pos.Dimension, inside, TowerRange, 0.42f,
                                1, 90, inside && closed ? 0.48f : 1f);
                        }
                        mediumAudioPositions[cabin.EntityId] = (path, position);
                        // The approach pitch uses the same rule as route cabins: 1 within 0.01,
                        // otherwise ±0.025 at full load.
                        if (supports.Nearest(position) is { } approach)
                        {
                            float expected = SmoothApproachLoad(Math.Abs(approach.Signed));
                            bool ahead = Math.Sign(approach.Signed) == (circuit.Direction < 0 ? -1 : 1);
                            float pitch = Math.Abs(approach.Signed) < .01 ? 1
                                : 1 + (ahead ? 1 : -1) * load * .025f;
                            if (expected > 0.005f)
                                yield return new(key + ":approach",
                                    Sound("tower-approach-interior-loop_" + StableVariant(key, 2)),
                                    cabin.Pos.XYZ, false, CabinRange, 4,
                                    expected * (.11f + .15f * load), pitch,
                                    cabin.WatchedAttributes.GetBool(BothDoorsClosedAttribute) ? .48f : 1,
                                    96, squared);
                        }
                    }
                }
                // The travel loop is yielded for every moving medium cabin in range, even when the
                // path or binding is missing.
                yield return new(key, Sound("cabin-travel-loop_" + StableVariant(key, 2)),
                    cabin.Pos.XYZ, false, CabinRange, 4,
                    .13f + .19f * load, .78f + .28f * load, 1f, 100, squared);
            }
            foreach (var stale in mediumAudioMoving.Keys.Where(k => !audible.Contains(k)).ToArray())
            {
                mediumAudioMoving.Remove(stale);
                nextCreakMs.Remove(stale);
                creakCounters.Remove(stale);
            }
            foreach (var id in mediumAudioPositions.Keys.Where(id => !audible.Contains("medium-cabin:" + id)).ToArray())
                mediumAudioPositions.Remove(id);
        }

        /// <summary>
        /// Tower and turnaround loops near the listener for moving medium circuits, indexed by port
        /// position and rebuilt when the cache generation changes.
        /// </summary>
        private IEnumerable<LoopCandidate> BuildMediumStaticCandidates()
        {
            var cache = GondolaCableCarModSystem.For(api)?.ClientMediumCircuits;
            if (cache is null) yield break;
            if (mediumAudioGeneration != cache.Generation)
            {
                mediumAudioCells.Clear();
                // Moving states are cleared along with the cells, so cabins see no start or stop
                // one-shot on the first tick after a regeneration.
                mediumAudioMoving.Clear();
                mediumAudioGeneration = cache.Generation;
                foreach (var circuit in cache.Circuits.Values)
                {
                    // Collects every structure and port pair referenced by a cable end.
                    var used = new HashSet<SmallPortId>(circuit.Cables.SelectMany(c => new[]
                    {
                        new SmallPortId(c.StructureA, c.PortA),
                        new SmallPortId(c.StructureB, c.PortB)
                    }));
                    foreach (var structure in circuit.Structures)
                    {
                        // Stations and entries get no static loops here.
                        if (MediumLoopGeometry.IsStation(structure.Kind)
                            || structure.Kind == MediumLoopStructureKind.Entry) continue;
                        bool spaced = MediumLoopGeometry.IsTurnaround(structure.Kind);
                        // Only the first used port of each structure is indexed, so each structure
                        // gives one node.
                        foreach (var port in MediumLoopGeometry.Ports(structure.Kind)
                            .Where(p => used.Contains(new(structure.Id, p))).Take(1))
                        {
                            var position = MediumLoopGeometry.Port(structure, port);
                            if (spaced)
                            {
                                // Turnarounds sit midway between that port and the kind's last
                                // port, and are flagged to use the station loop.
                                var mate = MediumLoopGeometry.Ports(structure.Kind).Last();
                                position = position.AddCopy(MediumLoopGeometry.Port(structure, mate)).Mul(.5);
                            }
                            var cell = CellFor(position, structure.Dimension);
                            if (!mediumAudioCells.TryGetValue(cell, out var nodes))
                                mediumAudioCells[cell] = nodes = [];
                            nodes.Add(new(circuit.CircuitId, structure.Id, port, position,
                                structure.Dimension, spaced));
                        }
                    }
                }
            }
            var listener = api.World.Player.Entity.Pos;
            var center = CellFor(listener.XYZ, listener.Dimension);
            // ceil(48 / 32) = 2 cells covers the wider turnaround range.
            int radius = (int)Math.Ceiling(StationRange / CabinRange);
            // Cabin positions per circuit, computed once per call and shared by all of that
            // circuit's nodes.
            var visualPaths = new Dictionary<string, Vec3d[]>(StringComparer.Ordinal);
            for (int x = center.X - radius; x <= center.X + radius; x++)
                for (int z = center.Z - radius; z <= center.Z + radius; z++)
                    if (mediumAudioCells.TryGetValue(new(listener.Dimension, x, z), out var nodes))
                        foreach (var node in nodes)
                        {
                            if (!cache.Circuits.TryGetValue(node.Circuit, out var circuit)
                                || circuit.MotionPaused || !SmallAudioMix.Moving(circuit.Speed)) continue;
                            double maxRange = node.Station ? StationRange : TowerRange;
                            double squared = listener.XYZ.SquareDistanceTo(node.Position);
                            if (squared > maxRange * maxRange) continue;
                            // Load is speed over the configured maximum travel speed, which is
                            // floored at 1 to avoid dividing by zero.
                            float load = (float)Math.Clamp(Math.Abs(circuit.Speed)
                                / Math.Max(1, config.MaxTravelSpeed), 0, 1);
                            string key = "medium-static:" + node.Id + ":" + node.Port;
                            // Turnarounds use the station run loop with reference distance 12 and
                            // priority 80; towers use the roller loop.
                            yield return new(key,
                                Sound(node.Station ? "station-run-loop"
                                    : "tower-roll-loop_" + StableVariant(key, 2)),
                                node.Position, false, maxRange, node.Station ? 12 : 3,
                                node.Station ? 0.12f + 0.22f * load : .035f + .06f * load,
                                0.82f + .24f * load, 1, node.Station ? 80 : 45, squared);
                            if (node.Station) continue;
                            if (!visualPaths.TryGetValue(node.Circuit, out var path))
                            {
                                var visualPath = cache.VisualPath(circuit);
                                // A circuit without a visual path yields an empty array, which
                                // gives zero load below.
                                path = visualPath is null ? [] : circuit.Cabins.Select(c =>
                                    visualPath.Position(circuit.Progress + c.Offset)).ToArray();
                                visualPaths[node.Circuit] = path;
                            }
                            // The load loop follows the nearest cabin of the circuit in
                            // straight-line distance.
                            float expected = path.Length == 0 ? 0 : SmoothApproachLoad(
                                Math.Sqrt(path.Min(p => p.SquareDistanceTo(node.Position))));
                            if (expected <= .005f) continue;
                            string loadKey = key + ":load";
                            yield return new(loadKey, Sound("tower-load-loop_" + StableVariant(key, 2)),
                                node.Position, false, TowerRange, 3,
                                expected * (.1f + .14f * load), 1, 1, 65, squared);
                        }
        }
        /// <summary>
        /// The small-circuit cache may be absent; the network handler is attached either way.
        /// </summary>
        private void AttachSmallAudio()
        {
            smallAudioRoutes = GondolaCableCarModSystem.For(api)?.ClientSmallCircuits;
            if (smallAudioRoutes is not null) smallAudioRoutes.Changed += SmallAudioChanged;
            network.SmallAudioReceived += OnSmallAudio;
        }

        /// <summary>
        /// Any change to small circuits forces BuildSmallStaticCandidates to rebuild its cells.
        /// </summary>
        private void SmallAudioChanged()
        {
            smallIndexDirty = true;
        }

        private void DisposeSmallAudio()
        {
            if (smallAudioRoutes is not null) smallAudioRoutes.Changed -= SmallAudioChanged;
            network.SmallAudioReceived -= OnSmallAudio;
            // Nulling the cache makes later small builders and events do nothing.
            smallAudioRoutes = null;
            smallAudioCells.Clear();
        }

        /// <summary>
        /// Plays one-shots for a batch of small-circuit events on the loaded small cabins and their
        /// structures.
        /// </summary>
        private void OnSmallAudio(SmallAudioEventBatch batch)
        {
            if (api.World.Player?.Entity is null || smallAudioRoutes is null
                || batch.Events is null) return;
            foreach (var audioEvent in batch.Events)
            {
                // Null, stale or undefined events are skipped without advancing the sequence.
                if (audioEvent is null || audioEvent.Sequence <= lastSmallAudioSequence
                    || !Enum.IsDefined(audioEvent.Kind)) continue;
                // The sequence advances before the revision check, so an event for an outdated
                // revision still consumes it.
                lastSmallAudioSequence = audioEvent.Sequence;
                if (!smallAudioRoutes.Circuits.TryGetValue(audioEvent.CircuitId, out var circuit)
                    || circuit.Revision != audioEvent.Revision) continue;
                // Start, brake and stop concern the whole circuit, so they reach every cabin on
                // it; other events reach only the addressed cabin.
                bool tuningAudio = audioEvent.Kind is RouteAudioEventType.Start
                    or RouteAudioEventType.BrakeBegin or RouteAudioEventType.Stop;
                foreach (var host in SmallCabinMovingFrame.LoadedCabins)
                {
                    if (!host.Alive || host.CircuitId != audioEvent.CircuitId) continue;
                    if (!tuningAudio && host.CabinId != audioEvent.CabinId) continue;
                    var player = api.World.Player.Entity.Pos;
                    bool inside = player.Dimension == host.Pos.Dimension
                        && SmallAudioMix.Inside(
                            GondolaCabinPlatformPhysics.ToLocalPoint(host.Pos.XYZ, host.Pos.Yaw, player.XYZ));
                    bool closed = inside && host.WatchedAttributes.GetBool(BothDoorsClosedAttribute);
                    // BrakeBegin maps to no cabin sound, and TowerPass gives a cabin sound only to
                    // a listener inside that cabin.
                    string sound = audioEvent.Kind switch
                    {
                        RouteAudioEventType.Start => "cabin-start_" + Variant(audioEvent.Seed, 3),
                        RouteAudioEventType.Stop => "cabin-stop_" + Variant(audioEvent.Seed, 3),
                        RouteAudioEventType.StationEntry => "cabin-station-entry_" + Variant(audioEvent.Seed, 3),
                        RouteAudioEventType.CabinCreak => "cabin-creak_" + Variant(audioEvent.Seed, 5),
                        RouteAudioEventType.TowerPass when inside => "tower-pass-interior-" +
                            (closed ? "closed" : "open") + "_" + Variant(audioEvent.Seed, 4),
                        _ => null,
                    };
                    // Creaks play at 0.18 volume and priority 20, stops at priority 100, and other
                    // events at 90; a closed cabin uses low-pass 0.48.
                    if (sound is not null) PlayEvent(Sound(sound), host.Pos.XYZ, host.Pos.Dimension,
                        inside, CabinRange, audioEvent.Kind == RouteAudioEventType.CabinCreak ? .18f : .42f,
                        1, audioEvent.Kind == RouteAudioEventType.CabinCreak ? 20
                            : audioEvent.Kind == RouteAudioEventType.Stop ? 100 : 90, closed ? .48f : 1);
                }
                if (audioEvent.Kind == RouteAudioEventType.TowerPass)
                {
                    var structure = circuit.Structures.FirstOrDefault(s => s.Id == audioEvent.StructureId);
                    // The exterior pass plays only when the structure exists and the port belongs
                    // to its kind.
                    if (structure is not null && SmallStructureGeometry.Ports(structure.Kind).Contains(
                        audioEvent.Port, StringComparer.Ordinal))
                        PlayEvent(Sound("tower-pass-exterior_" + Variant(audioEvent.Seed, 4)),
                            SmallStructureGeometry.Port(structure, audioEvent.Port),
                            structure.Dimension, false, TowerRange, .4f, 1, 85);
                }
                // Startup and slowdown play two blocks above each station's local origin, at every
                // station on the circuit within range.
                if (audioEvent.Kind is RouteAudioEventType.Start or RouteAudioEventType.BrakeBegin)
                    foreach (var station in circuit.Structures.Where(s => s.Kind == SmallStructureKind.Station))
                        PlayEvent(Sound(audioEvent.Kind == RouteAudioEventType.Start
                            ? "station-startup" : "station-slowdown"),
                            SmallStructureGeometry.LocalToWorld(station, 0, 2, 0),
                            station.Dimension, false, StationRange, .35f, 1, 80);
            }
        }

        /// <summary>
        /// One travel loop per moving small cabin within 32 blocks, with a higher priority when the
        /// listener is inside it.
        /// </summary>
        private IEnumerable<LoopCandidate> BuildSmallCabinCandidates()
        {
            if (smallAudioRoutes is null) yield break;
            var player = api.World.Player.Entity;
            foreach (var host in SmallCabinMovingFrame.LoadedCabins)
            {
                if (!host.Alive || !smallAudioRoutes.Circuits.TryGetValue(host.CircuitId, out var circuit)
                    || !SmallAudioMix.Moving(circuit)) continue;
                double squared = ListenerDistanceSquared(host.Pos.XYZ, host.Pos.Dimension);
                if (squared > CabinRange * CabinRange) continue;
                bool inside = player.Pos.Dimension == host.Pos.Dimension && SmallAudioMix.Inside(
                    GondolaCabinPlatformPhysics.ToLocalPoint(host.Pos.XYZ, host.Pos.Yaw, player.Pos.XYZ));
                // SpeedFactor scales the loop's volume and pitch in the same way that load does
                // elsewhere.
                float speed = SmallAudioMix.SpeedFactor(circuit.Speed);
                yield return new($"small-cabin:{host.CabinId}", Sound(
                    "cabin-travel-loop_" + StableVariant(host.CabinId, 2)), host.Pos.XYZ, false,
                    CabinRange, 2, .085f + .12f * speed, .84f + .24f * speed, 1, inside ? 100 : 90, squared);
            }
        }

        /// <summary>
        /// Tower, entry and station loops for moving small circuits, plus load and
        /// interior-approach loops driven by the nearest small cabin.
        /// </summary>
        private IEnumerable<LoopCandidate> BuildSmallStaticCandidates()
        {
            if (smallAudioRoutes is null) yield break;
            if (smallIndexDirty)
            {
                smallAudioCells.Clear();
                foreach (var circuit in smallAudioRoutes.Circuits.Values)
                {
                    var used = new HashSet<SmallPortId>();
                    foreach (var cable in circuit.Cables)
                    {
                        used.Add(new(cable.StructureA, cable.PortA));
                        used.Add(new(cable.StructureB, cable.PortB));
                    }
                    foreach (var structure in circuit.Structures)
                    {
                        var ports = SmallStructureGeometry.Ports(structure.Kind)
                            .Where(port => used.Contains(new(structure.Id, port)));
                        // Stations are indexed by their first used port only; other structures by
                        // each used port.
                        if (structure.Kind == SmallStructureKind.Station) ports = ports.Take(1);
                        foreach (var port in ports)
                        {
                            var position = SmallStructureGeometry.Port(structure, port);
                            var cell = CellFor(position, structure.Dimension);
                            if (!smallAudioCells.TryGetValue(cell, out var nodes))
                                smallAudioCells[cell] = nodes = [];
                            nodes.Add(new(circuit.CircuitId, structure, port, position));
                        }
                    }
                }
                smallIndexDirty = false;
            }
            var listener = api.World.Player.Entity.Pos;
            var center = CellFor(listener.XYZ, listener.Dimension);
            // ceil(48 / 32) = 2 cells covers the station range.
            int radius = (int)Math.Ceiling(StationRange / CabinRange);
            for (int x = center.X - radius; x <= center.X + radius; x++)
                for (int z = center.Z - radius; z <= center.Z + radius; z++)
                    if (!smallAudioCells.TryGetValue(
                        new(listener.Dimension, x, z), out var nodes)) continue;
                    else foreach (var node in nodes)
                    {
                        if (!smallAudioRoutes.Circuits.TryGetValue(node.Circuit, out var circuit)
                            || !SmallAudioMix.Moving(circuit)) continue;
                        bool station = node.Structure.Kind == SmallStructureKind.Station;
                        double max = station ? StationRange : TowerRange;
                        double squared = listener.XYZ.SquareDistanceTo(node.Position);
                        if (squared > max * max) continue;
                        float speed = SmallAudioMix.SpeedFactor(circuit.Speed);
                        // Entry structures play at 65% volume for their roller, load and interior
                        // loops.
                        float scale = node.Structure.Kind == SmallStructureKind.Entry ? .65f : 1;
                        string key = "small-static:" + node.Structure.Id + ":" + node.Port;
                        int variant = StableVariant(key, 2);
                        yield return new(key, Sound(station ? "station-run-loop" : "tower-roll-loop_" + variant),
                            node.Position, false, max, station ? 5 : 3, scale *
                            (station ? .08f + .14f * speed : .035f + .06f * speed),
                            .82f + .24f * speed, 1, station ? 80 : 45, squared);
                        if (station) continue;
                        // Stays infinite when no cabin of the circuit shares the listener's
                        // dimension, which gives zero approach.
                        double best = double.PositiveInfinity;
                        EntitySmallGondolaCabin listenerCabin = null;
                        foreach (var host in SmallCabinMovingFrame.LoadedCabins)
                        {
                            if (!host.Alive || host.CircuitId != node.Circuit
                                || host.Pos.Dimension != listener.Dimension) continue;
                            // Distance is measured from a point 3.625 blocks above each cabin's
                            // origin.
                            best = Math.Min(best, host.Pos.XYZ.AddCopy(0, 3.625, 0)
                                .SquareDistanceTo(node.Position));
                            // If several cabins contain the listener, the last one checked wins.
                            if (SmallAudioMix.Inside(GondolaCabinPlatformPhysics.ToLocalPoint(
                                host.Pos.XYZ, host.Pos.Yaw, listener.XYZ))) listenerCabin = host;
                        }
                        float approach = SmoothApproachLoad(Math.Sqrt(best));
                        if (approach > .005f)
                            yield return new(key + ":load", Sound("tower-load-loop_" + variant), node.Position,
                                false, TowerRange, 3, scale * approach * (.05f + .1f * speed),
                                .88f + .16f * speed, 1, 70, squared);
                        if (listenerCabin is not null)
                        {
                            // The interior loop plays relative to the listener, and its squared
                            // distance ranks it in the budget.
                            double distance = listenerCabin.Pos.XYZ.AddCopy(0, 3.625, 0)
                                .DistanceTo(node.Position);
                            float interiorApproach = SmoothApproachLoad(distance);
                            if (interiorApproach > .005f)
                                yield return new(key + ":interior", Sound("tower-approach-interior-loop_" + variant),
                                    listenerCabin.Pos.XYZ, true, CabinRange, 1,
                                    scale * interiorApproach * (.11f + .15f * speed), 1,
                                    listenerCabin.WatchedAttributes.GetBool(BothDoorsClosedAttribute) ? .48f : 1,
                                    96, distance * distance);
                        }
                    }
        }
    }
}
