/*
 * Protobuf-net message contracts for route lists, single-route changes, cabin states, route
 * control commands and construction error text. Collection and string properties start non-null,
 * so a field missing from the wire reads back as an empty list or an empty string.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace GondolaCableCar
{
    [ProtoContract]
    internal sealed class RouteSnapshotMessage
    {
        [ProtoMember(1)] public List<RouteRecord> Routes { get; set; } = new();
    }

    [ProtoContract]
    internal sealed class RouteDeltaMessage
    {
        [ProtoMember(1)] public RouteRecord? Route { get; set; }
        /// <summary>
        /// Empty string unless a route id is set here.
        /// </summary>
        [ProtoMember(2)] public string RemovedRouteId { get; set; } = "";
    }

    [ProtoContract]
    internal sealed class CabinStateBatchMessage
    {
        [ProtoMember(1)] public List<CabinStateMessage> States { get; set; } = new();
    }

    [ProtoContract]
    internal sealed class CabinStateMessage
    {
        [ProtoMember(1)] public string RouteId { get; set; } = "";
        [ProtoMember(2)] public CabinRouteState Cabin { get; set; } = new();
    }

    [ProtoContract]
    internal sealed class RouteControlMessage
    {
        [ProtoMember(1)] public string RouteId { get; set; } = "";
        [ProtoMember(2)] public string NodeId { get; set; } = "";
        /// <summary>
        /// Sent as a plain int; this contract does not restrict its value.
        /// </summary>
        [ProtoMember(3)] public int Command { get; set; }
    }

    [ProtoContract]
    internal sealed class ConstructionMaterialErrorMessage
    {
        [ProtoMember(1)] public string Text { get; set; } = "";
    }
}
