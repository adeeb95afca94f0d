/*
 * Converts a circuit's cables, station lanes and turnarounds into path segments. Each segment id
 * is prefixed by its kind, so ids of different kinds cannot collide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class MediumCircuitSectionGeometry {
    internal static SmallPathSegment Cable(MediumLoopCableRecord cable,MediumLoopStructureRecord a,MediumLoopStructureRecord b)=>new("cable:"+cable.Id,new(a.Id,cable.PortA),new(b.Id,cable.PortB),MediumCableGeometry.Samples(cable,a,b,0.25),false,false);
    /// <summary>
    /// A station lane is a segment with two sample points, running from its front port to its rear
    /// port.
    /// </summary>
    internal static SmallPathSegment Station(MediumLoopStructureRecord station,string lane)=>new("station:"+station.Id+":"+lane,new(station.Id,lane+"-front"),new(station.Id,lane+"-rear"),new[]{MediumLoopGeometry.Port(station,lane+"-front"),MediumLoopGeometry.Port(station,lane+"-rear")},true,true);
		internal static SmallPathSegment Turn(MediumLoopStructureRecord turn)=>new("turn:"+turn.Id,new(turn.Id,"left"),new(turn.Id,"right"),MediumLoopGeometry.TurnSamples(turn),true,false);
    /// <summary>
    /// Unlike the topology check, this adds both lanes of every station whether or not their ports
    /// are used. A missing or duplicate structure id, or a duplicate section id, throws instead of
    /// returning a failure.
    /// </summary>
    internal static Dictionary<string,SmallPathSegment> Sections(MediumCircuitRecord circuit){
        var byId=circuit.Structures.ToDictionary(s=>s.Id,StringComparer.Ordinal);var sections=new Dictionary<string,SmallPathSegment>(StringComparer.Ordinal);
        foreach(var cable in circuit.Cables){var segment=Cable(cable,byId[cable.StructureA],byId[cable.StructureB]);sections.Add(segment.Id,segment);}
        foreach(var structure in circuit.Structures){if(MediumLoopGeometry.IsStation(structure.Kind))foreach(var lane in new[]{"left","right"}){var segment=Station(structure,lane);sections.Add(segment.Id,segment);}if(MediumLoopGeometry.IsTurnaround(structure.Kind)){var segment=Turn(structure);sections.Add(segment.Id,segment);}}
        return sections;
    }
}
