using ProtoBuf;

namespace GondolaCableCar;

/// <summary>
/// One sound cue of a small circuit: the circuit and revision it was built against, the cabin it
/// belongs to (empty for circuit-wide cues), and for a tower pass the structure and port passed.
/// </summary>
[ProtoContract]
internal sealed class SmallAudioEvent
{
    [ProtoMember(1)] public long Sequence { get; set; }
    [ProtoMember(2)] public RouteAudioEventType Kind { get; set; }
    [ProtoMember(3)] public string CircuitId { get; set; } = string.Empty;
    [ProtoMember(4)] public long Revision { get; set; }
    [ProtoMember(5)] public string CabinId { get; set; } = string.Empty;
    [ProtoMember(6)] public int Seed { get; set; }
    [ProtoMember(7)] public string StructureId { get; set; } = string.Empty;
    [ProtoMember(8)] public string Port { get; set; } = string.Empty;
}

[ProtoContract]
internal sealed class SmallAudioEventBatch
{
    [ProtoMember(1)] public List<SmallAudioEvent> Events { get; set; } = new();
}

/// <summary>
/// Turns one simulation step of a small circuit into sound cues, as GondolaRouteAudioState does for
/// routes: start, brake and stop from the circuit's speed, and for each cabin the station entries
/// and tower passes it crossed (the port at the start of each outside segment).
/// </summary>
internal sealed class SmallAudioEvents
{
    private sealed class RuntimeState
    {
        internal bool WasMoving;
        internal bool Braking;
    }

    private readonly Dictionary<string, RuntimeState> states = new(StringComparer.Ordinal);
    private long sequence;

    internal List<SmallAudioEvent> Process(SmallCircuitRecord circuit, SmallCircuitPath path, double oldProgress,
        double previousSpeed, long elapsedMilliseconds)
    {
        var events = new List<SmallAudioEvent>();
        if (!states.TryGetValue(circuit.CircuitId, out RuntimeState? state))
            states[circuit.CircuitId] = state = new RuntimeState { WasMoving = Math.Abs(previousSpeed) > GondolaRouteAudioState.MovingThreshold };
        double oldSpeed = Math.Abs(previousSpeed), newSpeed = Math.Abs(circuit.Speed);
        bool moving = newSpeed > GondolaRouteAudioState.MovingThreshold;
        if (!state.WasMoving && moving) Add(RouteAudioEventType.Start, string.Empty);
        bool braking = oldSpeed > GondolaRouteAudioState.MovingThreshold && newSpeed < oldSpeed - 0.0001;
        if (braking && !state.Braking) Add(RouteAudioEventType.BrakeBegin, string.Empty);
        state.Braking = braking;
        double travelled = circuit.Speed == 0 ? 0 : Wrapped(circuit.Progress - oldProgress, path.Length);
        if (travelled != 0)
            foreach (SmallCabinRecord cabin in circuit.Cabins)
            {
                double from = oldProgress + cabin.Offset, to = from + travelled;
                foreach (SmallOrderedSegment segment in path.Segments)
                {
                    if (segment.Segment.Internal || !Crossed(from, to, segment.Start, path.Length)) continue;
                    SmallPortId port = segment.Reversed ? segment.Segment.B : segment.Segment.A;
                    SmallStructureRecord? structure = circuit.Structures.FirstOrDefault(s => s.Id == port.StructureId);
                    if (structure == null) continue;
                    var cue = Add(structure.Kind == SmallStructureKind.Station ? RouteAudioEventType.StationEntry : RouteAudioEventType.TowerPass, cabin.CabinId);
                    cue.StructureId = structure.Id;
                    cue.Port = port.Code;
                }
            }
        if (state.WasMoving && !moving)
        {
            Add(RouteAudioEventType.Stop, string.Empty);
            state.Braking = false;
        }
        state.WasMoving = moving;
        return events;

        SmallAudioEvent Add(RouteAudioEventType kind, string cabinId)
        {
            var cue = new SmallAudioEvent
            {
                Sequence = ++sequence, Kind = kind, CircuitId = circuit.CircuitId, Revision = circuit.Revision, CabinId = cabinId,
                Seed = HashCode.Combine(circuit.CircuitId, cabinId, elapsedMilliseconds, sequence) & int.MaxValue
            };
            events.Add(cue);
            return cue;
        }
    }

    /// <summary>The signed shortest travel on a loop of the given length.</summary>
    private static double Wrapped(double delta, double length)
    {
        if (length <= 0) return 0;
        delta %= length;
        if (delta > length / 2) delta -= length;
        if (delta < -length / 2) delta += length;
        return delta;
    }

    /// <summary>Whether travel from -> to (unwrapped) passed the loop point, its end included.</summary>
    private static bool Crossed(double from, double to, double point, double length)
    {
        if (length <= 0) return false;
        double low = Math.Min(from, to);
        double first = point + Math.Ceiling((low - point) / length) * length;
        return to > from ? first > from && first <= to : first >= to && first < from;
    }

    internal void Remove(string circuitId) => states.Remove(circuitId);

    internal void Clear()
    {
        states.Clear();
        sequence = 0;
    }
}
