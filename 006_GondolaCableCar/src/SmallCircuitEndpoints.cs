/*
 * Checks whether a new cable may join two rollers in a small circuit and builds it if so, rejects
 * a click that hits no roller, and carries the result of a cable removal. TryPrepare runs cheap
 * checks first: existence, valid ports, duplicates, roller capacity and station pairing. It then
 * builds the geometry and checks alignment and turn angles. Last, it checks loops: ContainsCycle
 * finds a loop with union-find over ports, and only then is the connected loop passed to
 * SmallCircuitTopology.TryBuild. PickRoller maps a hit point to the nearest roller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class SmallCircuitConnections
{
    /// <summary>
    /// Direction does not matter: a cable stored as A-B matches a request for (a,b) or for (b,a).
    /// </summary>
    internal static bool Matches(SmallCableRecord cable,SmallPortId a,SmallPortId b)=>cable.StructureA==a.StructureId&&cable.PortA==a.Code&&cable.StructureB==b.StructureId&&cable.PortB==b.Code
        ||cable.StructureB==a.StructureId&&cable.PortB==a.Code&&cable.StructureA==b.StructureId&&cable.PortA==b.Code;
    internal static bool Touches(SmallCableRecord cable,SmallPortId port)=>cable.StructureA==port.StructureId&&cable.PortA==port.Code||cable.StructureB==port.StructureId&&cable.PortB==port.Code;
    /// <summary>
    /// Returns the A end for any port that is not the A end, so callers pass a port that Touches
    /// the cable.
    /// </summary>
    internal static SmallPortId Other(SmallCableRecord cable,SmallPortId port)=>cable.StructureA==port.StructureId&&cable.PortA==port.Code?new SmallPortId(cable.StructureB,cable.PortB):new SmallPortId(cable.StructureA,cable.PortA);
    /// <summary>
    /// On failure, candidate is null and reason explains why. On success, reason is empty and
    /// candidate holds the new cable, which is not yet added to the circuit.
    /// </summary>
    internal static bool TryPrepare(SmallCircuitRecord circuit,SmallPortId a,SmallPortId b,GondolaCableCarConfig config,out SmallCableRecord? candidate,out string? reason)
    {
        candidate=null;
        var from=circuit.Structures.FirstOrDefault(s=>s.Id==a.StructureId);var to=circuit.Structures.FirstOrDefault(s=>s.Id==b.StructureId);
        if(from==null||to==null||a.StructureId==b.StructureId){reason="Choose different existing small structures.";return false;}
        if(!SmallStructureGeometry.Ports(from.Kind).Contains(a.Code)||!SmallStructureGeometry.Ports(to.Kind).Contains(b.Code)){reason="Choose a valid roller.";return false;}
        if(circuit.Cables.Any(c=>Matches(c,a,b))){reason="This cable already exists.";return false;}
        foreach(var pair in new[]{(from,a),(to,b)})
        {
            // Station and turnaround rollers take one cable each and other kinds take two, so an
            // entry roller that already has two cables rejects a third.
            int capacity=pair.Item1.Kind is SmallStructureKind.Station or SmallStructureKind.Turnaround?1:2;
            if(circuit.Cables.Count(c=>Touches(c,pair.Item2))>=capacity){reason="This roller already has all of its connections.";return false;}
        }
        // Checked from both ends because the rules are not symmetric. For example, a station's
        // "left-front" port needs an entry or turnaround with the same StationId, StationSide 1,
        // on its "left" port.
        if(!Compatible(from,a.Code,to,b.Code)||!Compatible(to,b.Code,from,a.Code))
        {
            reason="Connect the matching station lane and its own entry or turnaround support.";
            return false;
        }
        if(!SmallCableGeometry.TryCreate(from,a.Code,to,b.Code,config,out candidate,out reason))return false;
        foreach(var pair in new[]{(from,a,to,b),(to,b,from,a)})
        {
            // other is the vector from this roller to the far roller of the new cable.
            Vec3d port=SmallStructureGeometry.Port(pair.Item1,pair.Item2.Code),other=SmallStructureGeometry.Port(pair.Item3,pair.Item4.Code)-port;
            if(pair.Item1.Kind is not SmallStructureKind.Turnaround)
            {
                // Heading counts eighths of a turn, so heading 2 gives 90 degrees and a forward
                // vector of (-1,0,0).
                double radians=pair.Item1.Heading*Math.PI/4.0;
                var forward=new Vec3d(-Math.Sin(radians),0,Math.Cos(radians));
                // The smaller of the forward and backward turns is used, so the cable may leave
                // along either direction of the axis. The 1e-6 margin absorbs floating-point
                // error.
                if(Math.Min(CableGeometry.HorizontalTurnDegrees(forward,other),CableGeometry.HorizontalTurnDegrees(forward*-1,other))>config.MaxCurveDegrees+.000001)
                {candidate=null;reason="The cable does not align with this roller's travel direction.";return false;}
            }
            foreach(var adjacent in circuit.Cables.Where(c=>Touches(c,pair.Item2)))
            {
                var previousPort=Other(adjacent,pair.Item2);
                var previous=circuit.Structures.FirstOrDefault(s=>s.Id==previousPort.StructureId);
                if(previous==null){candidate=null;reason="An existing cable has a missing endpoint.";return false;}
                // Compares the incoming direction from the previous roller with the outgoing
                // direction of the new cable.
                if(CableGeometry.HorizontalTurnDegrees(port-SmallStructureGeometry.Port(previous,previousPort.Code),other)>config.MaxCurveDegrees+.000001)
                {candidate=null;reason="The turn at this roller is too sharp.";return false;}
            }
        }
        // A trial circuit with the candidate appended, so the real circuit's cable list is not
        // changed.
        var test=new SmallCircuitRecord{Structures=circuit.Structures,Cables=circuit.Cables.Append(candidate!).ToList()};
        // Only the component reached from structure a is checked for loops.
        test=SmallCircuitComponents.ConnectedView(test,a.StructureId);
        if(ContainsCycle(test))
        {
            // Copies each cable with ClearanceValid set to true, leaving the stored records
            // unchanged.
            test.Cables=test.Cables.Select(c=>new SmallCableRecord{Id=c.Id,StructureA=c.StructureA,PortA=c.PortA,StructureB=c.StructureB,PortB=c.PortB,Sag=c.Sag,ClearanceValid=true}).ToList();
            if(!SmallCircuitTopology.TryBuild(test,out _,out reason,config)){candidate=null;return false;}
        }
        reason=string.Empty;return true;
    }
    private static bool Compatible(SmallStructureRecord source,string port,SmallStructureRecord other,string otherPort)
    {
        if(source.Kind==SmallStructureKind.Station)
        {
            // Ports ending in "-front" are side 1 and all others are side -1. The lane comes from
            // the "left" prefix.
            int side=port.EndsWith("-front",StringComparison.Ordinal)?1:-1;
            string lane=port.StartsWith("left",StringComparison.Ordinal)?"left":"right";
            return other.Kind is SmallStructureKind.Entry or SmallStructureKind.Turnaround&&other.StationId==source.Id&&other.StationSide==side&&otherPort==lane;
        }
        // Kinds other than station and turnaround accept any partner here. A turnaround may only
        // join its own station.
        return source.Kind!=SmallStructureKind.Turnaround||other.Kind==SmallStructureKind.Station&&source.StationId==other.Id;
    }
    private static bool ContainsCycle(SmallCircuitRecord circuit)
    {
        // Each port becomes its own root the first time Find sees it.
        var parent=new Dictionary<SmallPortId,SmallPortId>();
        SmallPortId Find(SmallPortId p)
        {
            if(!parent.ContainsKey(p))parent[p]=p;
            var root=p;
            while(parent[root]!=root)root=parent[root];
            // Path compression: every port on the walked path is pointed straight at the root.
            while(parent[p]!=p){var next=parent[p];parent[p]=root;p=next;}
            return root;
        }
        // Returns true when both ports already share a root, meaning this link closes a loop.
        bool Union(SmallPortId a,SmallPortId b){var ra=Find(a);var rb=Find(b);if(ra==rb)return true;parent[ra]=rb;return false;}
        foreach(var structure in circuit.Structures)
        {
            if(structure.Kind==SmallStructureKind.Station)
                foreach(string lane in new[]{"left","right"})Union(new SmallPortId(structure.Id,lane+"-front"),new SmallPortId(structure.Id,lane+"-rear"));
            if(structure.Kind==SmallStructureKind.Turnaround)Union(new SmallPortId(structure.Id,"left"),new SmallPortId(structure.Id,"right"));
        }
        // Stops at the first cable that closes a loop.
        return circuit.Cables.Any(c=>Union(new SmallPortId(c.StructureA,c.PortA),new SmallPortId(c.StructureB,c.PortB)));
    }
    internal static string? PickRoller(SmallStructureRecord structure,Vec3d hit)
    {
        // Squared distances are compared, so only rollers within 0.8 of the hit count. Null is
        // returned when none is that close.
        string? best=null;double bestDistance=.8*.8;
        foreach(string port in SmallStructureGeometry.Ports(structure.Kind))
        {
            var position=SmallStructureGeometry.Port(structure,port);
            if(structure.Kind==SmallStructureKind.Station)
            {
                double side=port.EndsWith("-front",StringComparison.Ordinal)?1:-1;double radians=structure.Heading*Math.PI/4;
                // Shifts front ports one unit against the heading's forward vector and rear ports
                // one unit along it.
                position.X+=side*Math.Sin(radians);position.Z-=side*Math.Cos(radians);
            }
            position.Y-=.25;
            double distance=position.SquareDistanceTo(hit);
            if(distance<bestDistance){bestDistance=distance;best=port;}
        }
        return best;
    }
}
/// <summary>
/// Results of a cable removal: the cables to remove, the cabins to recover, and the stored
/// positions and yaws of surviving cabins, tagged with a revision number.
/// </summary>
internal sealed class SmallCircuitRemovalPlan
{
    internal long Revision{get;}
    internal IReadOnlySet<string>RemovedCableIds{get;}
    internal IReadOnlySet<string>CabinIdsToRecover{get;}
    internal IReadOnlyDictionary<string,(string Structure,double Distance)>SurvivingPositions{get;}
    internal IReadOnlyDictionary<string,float>SurvivingYaws{get;}
    /// <summary>
    /// The given sets and dictionaries are exposed through read-only interfaces. A missing yaws map
    /// becomes an empty ordinal dictionary.
    /// </summary>
    internal SmallCircuitRemovalPlan(long revision,HashSet<string> cables,HashSet<string> cabins,Dictionary<string,(string Structure,double Distance)> survivors,Dictionary<string,float>?yaws=null)
    {Revision=revision;RemovedCableIds=cables;CabinIdsToRecover=cabins;SurvivingPositions=survivors;SurvivingYaws=yaws??new(StringComparer.Ordinal);}
}
