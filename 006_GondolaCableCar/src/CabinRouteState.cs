using ProtoBuf;

namespace GondolaCableCar;

/// <summary>
/// The cabin of one route as the server simulates and saves it: whether one is placed, its entity,
/// where it is on the ordered path, its gear, and the stop requests and dwell of the stations.
/// </summary>
[ProtoContract]
public sealed class CabinRouteState
{
    [ProtoMember(1)] public bool Exists { get; set; }
    [ProtoMember(2)] public long EntityId { get; set; }
    [ProtoMember(3)] public double DistanceAlongRoute { get; set; }
    [ProtoMember(4)] public double Speed { get; set; }
    /// <summary>Gear stored as its sign: -1 reverse, 0 neutral, 1 forward.</summary>
    [ProtoMember(5)] public int DirectionValue { get; set; }
    [ProtoMember(6)] public int LastNonNeutralDirectionValue { get; set; }
    [ProtoMember(7)] public bool ParkingLatch { get; set; }
    [ProtoMember(8)] public double DwellSecondsRemaining { get; set; }
    [ProtoMember(9)] public List<string> RequestedStopNodeIds { get; set; } = new();
    [ProtoMember(10)] public string LastDockedNodeId { get; set; } = string.Empty;
    [ProtoMember(11)] public string Variant { get; set; } = "passenger";
    [ProtoMember(12)] public bool SpawnSuspended { get; set; }
    [ProtoMember(13)] public string SpawnError { get; set; } = string.Empty;
    [ProtoMember(14)] public bool MotionPaused { get; set; }
    [ProtoMember(15)] public CabinStoppedLocation? StoppedLocation { get; set; }
    /// <summary>Saved cabin construction record (CabinBuildCodec bytes); null when none.</summary>
    [ProtoMember(16)] public byte[]? ConstructionMaterials { get; set; }
    [ProtoMember(17)] public double LastVisualStationStopTotalHours { get; set; }
    [ProtoMember(18)] public int LastVisualStationStopDirectionValue { get; set; }
    [ProtoMember(19)] public double LastVisualStopStrength { get; set; }

    [ProtoIgnore] internal GondolaGearDirection Direction
    {
        get => (GondolaGearDirection)Math.Sign(DirectionValue);
        set
        {
            DirectionValue = (int)value;
            // Neutral keeps the last driven direction, which the lever and coasting read.
            if (value != GondolaGearDirection.Neutral) LastNonNeutralDirectionValue = (int)value;
        }
    }

    /// <summary>
    /// A cabin never driven reads as last driven in reverse, as the lever's own record does when it
    /// is missing, so its lever's first gear is forward.
    /// </summary>
    [ProtoIgnore] internal GondolaGearDirection LastNonNeutralDirection
    {
        get => LastNonNeutralDirectionValue <= 0 ? GondolaGearDirection.Reverse : GondolaGearDirection.Forward;
        set => LastNonNeutralDirectionValue = value == GondolaGearDirection.Reverse ? -1 : 1;
    }

    /// <summary>
    /// Without materials the copy carries no construction record: clients are sent routes that way.
    /// </summary>
    internal CabinRouteState DeepClone(bool includeCabinMaterials = true)
    {
        var copy = (CabinRouteState)MemberwiseClone();
        copy.RequestedStopNodeIds = new List<string>(RequestedStopNodeIds);
        copy.StoppedLocation = StoppedLocation?.Copy();
        copy.ConstructionMaterials = includeCabinMaterials ? (byte[]?)ConstructionMaterials?.Clone() : null;
        return copy;
    }
}
