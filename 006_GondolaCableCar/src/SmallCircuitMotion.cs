/*
 * Protobuf wire types for per-circuit motion, sent in batches; the client cache applies an entry
 * only when its Revision matches the stored record and its Sequence is above the last one applied.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace GondolaCableCar;

[ProtoContract]
public sealed class SmallCircuitMotion
{
    [ProtoMember(1)] public string CircuitId { get; set; } = "";
    [ProtoMember(2)] public long Revision { get; set; }
    [ProtoMember(3)] public long Sequence { get; set; }
    [ProtoMember(4)] public double Progress { get; set; }
    [ProtoMember(5)] public double Speed { get; set; }
    /// <summary>
    /// The client cache rejects a batch if any entry's Direction lies outside -1..1.
    /// </summary>
    [ProtoMember(6)] public int Direction { get; set; }
    [ProtoMember(7)] public bool MotionPaused { get; set; }
    [ProtoMember(8)] public double SwayAngle { get; set; }
    [ProtoMember(9)] public double SwayVelocity { get; set; }
    [ProtoMember(10)] public double SwayAtHours { get; set; }
}

[ProtoContract]
public sealed class SmallCircuitMotionBatch
{
    [ProtoMember(1)] public List<SmallCircuitMotion> States { get; set; } = new();
}
