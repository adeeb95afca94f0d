/*
 * Validates a medium circuit and, when it is valid, assembles its closed path. Structures, station
 * attachments, the two turnarounds and each cable are checked in order, and the first failure
 * returns false with a reason. Valid cables, used station lanes and both turnarounds become
 * segments joined at shared ports. Each port must touch exactly two segments, and a walk from the
 * ordinal-first port must visit every segment in one loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;
internal static class MediumCircuitTopology {
    internal static bool TryBuild(MediumCircuitRecord circuit,out SmallCircuitPath path,out string reason,GondolaCableCarConfig? config=null) {
        // A null config falls back to defaults. The cable limit of four per structure slot is
        // computed as a long, so the product cannot overflow.
        path=null!;config??=new();if(circuit.Structures.Count==0||circuit.Structures.Count>config.MaxNodesPerRoute||circuit.Cables.Count>config.MaxNodesPerRoute*4L){reason="Invalid medium loop structure count.";return false;}
        var byId=new Dictionary<string,MediumLoopStructureRecord>(StringComparer.Ordinal);
        foreach(var structure in circuit.Structures)if(string.IsNullOrWhiteSpace(structure.Id)||!byId.TryAdd(structure.Id,structure)||!Enum.IsDefined(structure.Kind)||!MediumLoopGeometry.ValidHeading(structure)){reason="Invalid medium loop structure or orientation.";return false;}
        if(byId.Values.Select(s=>s.Dimension).Distinct().Count()!=1){reason="Different dimensions.";return false;}
        var attachments=new HashSet<(string,int)>();
        // A structure with a StationId attaches to that host, and each host side takes only one
        // attachment. An Entry must always be attached.
        foreach(var station in byId.Values){if(string.IsNullOrEmpty(station.StationId)){if(station.Kind==MediumLoopStructureKind.Entry){reason="Entry has no station.";return false;}continue;}if(!byId.TryGetValue(station.StationId,out var host)||!MediumLoopAttachments.Matches(host,station)||!attachments.Add((host.Id,station.StationSide))){reason="Invalid or occupied medium station attachment.";return false;}}
        var turns=byId.Values.Where(s=>MediumLoopGeometry.IsTurnaround(s.Kind)).ToArray();if(turns.Length!=2||turns.Select(t=>t.StationId).Distinct().Count()!=2){reason="A medium loop requires two terminal stations and two turnarounds.";return false;}
        foreach(var turn in turns){if(!byId.TryGetValue(turn.StationId,out var station)||!MediumLoopGeometry.IsStation(station.Kind)||turn.StationSide is not (-1 or 1)||station.Heading!=turn.Heading||MediumLoopGeometry.IsCeiling(station.Kind)!=MediumLoopGeometry.IsCeiling(turn.Kind)){reason="Turnaround has no matching terminal station.";return false;}
            // The station-local point (0,0,±13) on the turn's side must land at the centre of the
            // turn's block column, at the same Y as the station.
            var join=MediumLoopGeometry.LocalToWorld(station,0,0,turn.StationSide*13);if(Math.Abs(join.X-turn.X-.5)>.001||Math.Abs(join.Z-turn.Z-.5)>.001||turn.Y!=station.Y){reason="Turnaround is not at the station snap point.";return false;}
            // Each lane needs a free built-in cable from the station's front lane port (side 1) or
            // rear lane port (side -1) to the matching turn lane, in either cable orientation.
            foreach(var lane in new[]{"left","right"}){string port=lane+(turn.StationSide>0?"-front":"-rear");if(!circuit.Cables.Any(c=>c.BuiltIn&&c.PaidSpools==0&&(c.StructureA==station.Id&&c.PortA==port&&c.StructureB==turn.Id&&c.PortB==lane||c.StructureB==station.Id&&c.PortB==port&&c.StructureA==turn.Id&&c.PortA==lane))){reason="Turnaround is missing a built-in station connection.";return false;}}
        }
        var sections=new List<SmallPathSegment>();var used=new HashSet<SmallPortId>();var cables=new HashSet<string>(StringComparer.Ordinal);
        foreach(var cable in circuit.Cables){if(string.IsNullOrWhiteSpace(cable.Id)||!cables.Add(cable.Id)||!byId.TryGetValue(cable.StructureA,out var a)||!byId.TryGetValue(cable.StructureB,out var b)||a.Id==b.Id||!MediumLoopGeometry.Ports(a.Kind).Contains(cable.PortA)||!MediumLoopGeometry.Ports(b.Kind).Contains(cable.PortB)||!double.IsFinite(cable.Sag)||cable.Sag<0||cable.Sag>config.MaxSagBlocks||cable.GeometryRevision is < 0 or>1||cable.PaidSpools<0||(cable.BuiltIn&&cable.PaidSpools!=0)){reason="Invalid medium cable endpoint or cost.";return false;}
            // The stored BuiltIn flag must match what the endpoints imply, and built-in cables
            // must have zero sag.
            if(!cable.ClearanceValid){reason="A medium cable span is not cleared.";return false;}var builtIn=MediumLoopAttachments.IsBuiltInConnection(a,cable.PortA,b,cable.PortB);if(cable.BuiltIn!=builtIn||(builtIn&&cable.Sag!=0)){reason="Invalid built-in medium station cable.";return false;}
            var startForDistance=MediumLoopGeometry.Port(a,cable.PortA);var endForDistance=MediumLoopGeometry.Port(b,cable.PortB);double distance=Math.Sqrt(Math.Pow(endForDistance.X-startForDistance.X,2)+Math.Pow(endForDistance.Z-startForDistance.Z,2));if(!builtIn&&(distance<config.MinSpanBlocks||distance>config.MaxSpanBlocks)){reason="Medium span violates distance limits.";return false;}
            // Revision 1 cables that are not built in are checked between their free ends rather
            // than between their ports.
            if(cable.GeometryRevision==1&&!builtIn){var ends=MediumCableGeometry.FreeEnds(a,cable.PortA,b,cable.PortB);startForDistance=ends.A;endForDistance=ends.B;}
            // Grade counts four times the sag as extra rise. For example, a rise of 2 with sag 0.5
            // over a horizontal distance of 20 gives (2+2)/20=0.2.
            double horizontal=Math.Sqrt(Math.Pow(endForDistance.X-startForDistance.X,2)+Math.Pow(endForDistance.Z-startForDistance.Z,2));if(!builtIn&&(horizontal<(cable.GeometryRevision==1?.2:config.MinSpanBlocks)||(Math.Abs(endForDistance.Y-startForDistance.Y)+4*cable.Sag)/horizontal>config.MaxGrade+.0001)){reason="Medium span violates distance or slope limits.";return false;}
            // These checks also apply to built-in cables: the ends may not coincide, and the
            // horizontal span may not exceed MaxSpanBlocks.
            if(startForDistance.DistanceTo(endForDistance)<.001||Math.Sqrt(Math.Pow(endForDistance.X-startForDistance.X,2)+Math.Pow(endForDistance.Z-startForDistance.Z,2))>config.MaxSpanBlocks){reason="Invalid medium cable span length.";return false;}
            if(!builtIn&&!MediumCircuitConnections.Alignment(circuit,cable,config,out reason))return false;
            var aPort=new SmallPortId(a.Id,cable.PortA);var bPort=new SmallPortId(b.Id,cable.PortB);
						sections.Add(MediumCircuitSectionGeometry.Cable(cable,a,b));used.Add(aPort);used.Add(bPort);
        }
        foreach(var station in byId.Values.Where(s=>MediumLoopGeometry.IsStation(s.Kind)))
            foreach(var lane in new[]{"left","right"}){var front=new SmallPortId(station.Id,lane+"-front");var rear=new SmallPortId(station.Id,lane+"-rear");if(used.Contains(front)||used.Contains(rear))sections.Add(MediumCircuitSectionGeometry.Station(station,lane));}
        foreach(var turn in turns)sections.Add(MediumCircuitSectionGeometry.Turn(turn));
        var graph=new Dictionary<SmallPortId,List<SmallPathSegment>>();foreach(var section in sections)foreach(var port in new[]{section.A,section.B}){if(!graph.TryGetValue(port,out var edges))graph[port]=edges=new();edges.Add(section);}
        // Requiring exactly two segments at every port allows only closed cycles, though it still
        // permits more than one of them.
        if(graph.Values.Any(edges=>edges.Count!=2)){reason="Used medium ports must form an unbranched closed loop.";return false;}
        // Starting at the ordinal-smallest port, with ties broken by segment id, makes the order
        // of the walk independent of list order.
        var start=graph.Keys.OrderBy(p=>p.StructureId,StringComparer.Ordinal).ThenBy(p=>p.Code,StringComparer.Ordinal).First();var current=start;SmallPathSegment? previous=null;var visited=new HashSet<string>(StringComparer.Ordinal);var ordered=new List<(SmallPathSegment Segment,bool Forward)>();
        // The stored flag is true when the walk enters a segment at its B port. At the start port,
        // the smaller segment id decides the walking direction.
        do{var next=graph[current].Where(s=>s!=previous).OrderBy(s=>s.Id,StringComparer.Ordinal).First();if(!visited.Add(next.Id)){reason="Repeated medium cable segment.";return false;}ordered.Add((next,next.B==current));current=next.Other(current);previous=next;}while(current!=start);
        // Visiting fewer segments than exist means the ports form more than one cycle.
        if(visited.Count!=sections.Count){reason="Disconnected medium subloops are not allowed.";return false;}path=new(ordered,5);reason=string.Empty;return true;
    }
}
