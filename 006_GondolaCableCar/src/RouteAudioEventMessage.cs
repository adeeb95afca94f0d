/*
 * A protobuf-net message for a route audio event. The enum is carried on the wire as an int, and
 * EventType wraps it as the enum type.
 */
using ProtoBuf;

namespace GondolaCableCar
{
    [ProtoContract]
    internal sealed class RouteAudioEventMessage
    {
        [ProtoMember(1)] public string RouteId { get; set; } = "";
        [ProtoMember(2)] public long Sequence { get; set; }
        [ProtoMember(3)] public int EventTypeValue { get; set; }
        [ProtoMember(4)] public string NodeId { get; set; } = "";
        [ProtoMember(5)] public int VariantSeed { get; set; }
        [ProtoMember(6)] public double SpeedBefore { get; set; }
        [ProtoMember(7)] public bool Abrupt { get; set; }

        [ProtoIgnore]
        internal RouteAudioEventType EventType
        {
            // An unchecked cast: an int with no matching enum member passes through unchanged.
            get => (RouteAudioEventType)EventTypeValue;
            set => EventTypeValue = (int)value;
        }
    }
}
