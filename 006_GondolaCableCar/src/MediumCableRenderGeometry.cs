/*
 * Turns a circuit record into polylines to draw: one sampled line per usable cable, then a
 * front-to-rear line on each side of every station, and a sampled curve for each turnaround that
 * has a station side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

static class MediumCableRenderGeometry
{
    internal static IEnumerable<Vec3d[]> Segments(MediumCircuitRecord record, GondolaCableCarConfig config)
    {
        // Structures are looked up by id with ordinal comparison. A duplicate id makes
        // ToDictionary throw.
        var structures = record.Structures.ToDictionary(s => s.Id, StringComparer.Ordinal);
        foreach(MediumLoopCableRecord cable in record.Cables)
        {
            // Cables whose structures are missing, lie in different dimensions, or use a port
            // their kind lacks are skipped rather than failing the whole enumeration.
            if(!structures.TryGetValue(cable.StructureA,out var a)|| !structures.TryGetValue(cable.StructureB,out var b)
                || a.Dimension!=b.Dimension || !MediumLoopGeometry.Ports(a.Kind).Contains(cable.PortA) || !MediumLoopGeometry.Ports(b.Kind).Contains(cable.PortB))continue;
            if(!double.IsFinite(cable.Sag) || cable.Sag<0 || cable.Sag>config.MaxSagBlocks)continue;
            Vec3d origin=MediumLoopGeometry.Port(a,cable.PortA),end=MediumLoopGeometry.Port(b,cable.PortB);
            // Only the horizontal span counts. For example, ports 3 apart in X and 4 apart in Z
            // give 5. Near-zero or over-limit spans are skipped.
            double span=Math.Sqrt(Math.Pow(origin.X-end.X,2)+Math.Pow(origin.Z-end.Z,2));if(span<.00000001||span>config.MaxSpanBlocks)continue;
            // Samples are at least 0.45 blocks apart, whatever the configured spacing.
            var samples=MediumCableGeometry.Samples(cable,a,b,Math.Max(.45,config.CableSampleSpacing));
            // Cables with geometry revision 0 are dressed through the tower guides, and other
            // revisions use the samples unchanged.
            yield return cable.GeometryRevision == 0 ? MediumTowerGuides.DressSpan(samples,a,cable.PortA,b,cable.PortB) : samples;
        }
        foreach(MediumLoopStructureRecord structure in record.Structures)
        {
            if(MediumLoopGeometry.IsStation(structure.Kind))foreach(string side in new[]{"left","right"})yield return new[]{MediumLoopGeometry.Port(structure,side+"-front"),MediumLoopGeometry.Port(structure,side+"-rear")};
            if(MediumLoopGeometry.IsTurnaround(structure.Kind) && structure.StationSide is -1 or 1)yield return MediumLoopGeometry.TurnSamples(structure);
        }
    }
}
