/*
 * Places and recognises construction sites for a Medium loop station's utilities. Supports gates
 * everything: only surface or ceiling stations with an even heading qualify. PlatformBase gives
 * the anchor, lowered for ceiling stations, and ControlPositions derives candidate control spots
 * from it. Create picks either that anchor or the control spot nearest a target, and stamps the
 * station's identity and coordinates on a new site. Owns re-derives the same positions to match a
 * stored site back to its station.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class MediumCeilingUtilities
{
    /// <summary>
    /// Offsets in blocks from the platform base; a ceiling platform base sits PlatformHalfWidth -
    /// PlatformHalfLength = 6 blocks below its station.
    /// </summary>
    internal const int PlatformHalfWidth = 8;
    internal const int PlatformHalfLength = 2;
    internal const int PlatformSlabs = 68;

    /// <summary>
    /// Headings count eighths of a turn, as Alignment multiplies them by π/4, so the even values
    /// are the four cardinal directions and Heading / 2 gives 0 to 3.
    /// </summary>
    internal static bool Supports(
        MediumLoopStructureRecord station) => (station.Kind == MediumLoopStructureKind.SurfaceStation ||
            station.Kind == MediumLoopStructureKind.CeilingStation) &&
        station.Heading is 0 or 2 or 4 or 6;

    internal static BlockPos PlatformBase(
        MediumLoopStructureRecord station)
    {
        // Callers that must not throw check Supports first, as Create and Owns do.
        if (!Supports(station))
            throw new ArgumentException(
                "A cardinal Medium ceiling station is required.");
        // Example: a ceiling station at Y = 100 gives a base at Y = 94, while a surface station's
        // base stays at Y = 100.
        return new(
            station.X,
            station.Y -
                (station.Kind == MediumLoopStructureKind.CeilingStation
                    ? PlatformHalfWidth - PlatformHalfLength
                    : 0),
            station.Z,
            station.Dimension);
    }

    internal static IEnumerable<BlockPos> ControlPositions(
        MediumLoopStructureRecord station)
    {
        // Because this is an iterator, an exception from PlatformBase appears only when
        // enumeration starts, not at the call.
        BlockPos origin = PlatformBase(station);
        if (station.Kind == MediumLoopStructureKind.SurfaceStation)
        {
            // A surface station yields 11 spots, all one block up: one over the base, then five on
            // each side 7 blocks out at forward offsets -6, -3, 0, 3 and 6.
            yield return origin.AddCopy(0, 1, 0);
            foreach (int side in new[] { -1, 1 })
                foreach (int forward in new[] { -6, -3, 0, 3, 6 })
                    yield return GondolaUtil.AddOffset(origin,
                        GondolaUtil.RotateOffset(
                            new(side * 7, 1, forward),
                            station.Heading / 2, 0));
            yield break;
        }

        // A ceiling station yields four spots one block up: two at ±2 along the forward axis and
        // two at ±7 sideways.
        foreach (int forward in new[] { -1, 1 })
            yield return GondolaUtil.AddOffset(origin,
                GondolaUtil.RotateOffset(
                    new(0, 1, forward * PlatformHalfLength),
                    station.Heading / 2, 0));
        foreach (int side in new[] { -1, 1 })
            yield return GondolaUtil.AddOffset(origin,
                GondolaUtil.RotateOffset(
                    new(side * (PlatformHalfWidth - 1), 1, 0),
                    station.Heading / 2, 0));
    }

    internal static ConstructionSiteState Create(
        MediumLoopStructureRecord station,
        string code,
        string id,
        BlockPos target)
    {
        // A surface station accepts only "stationcontrol"; a ceiling station accepts any code
        // IsUtility allows.
        if (!Supports(station) ||
            !ConstructionUtilities.IsUtility(code) ||
            (station.Kind == MediumLoopStructureKind.SurfaceStation &&
                code != "stationcontrol"))
            throw new ArgumentException(
                "Invalid Medium utility owner or type.");
        ConstructionSiteState site =
            ConstructionSiteState.Create(
                ConstructionUtilities.MediumLoopProfiles[code],
                id);
        // Squared distance is computed in double so large coordinates cannot overflow int. OrderBy
        // is stable, so on a tie the spot listed first by ControlPositions wins.
        BlockPos origin = code == "stationplatform"
            ? PlatformBase(station)
            : ControlPositions(station)
                .OrderBy(p => (double)(p.X - target.X) * (p.X - target.X) +
                    (double)(p.Y - target.Y) * (p.Y - target.Y) +
                    (double)(p.Z - target.Z) * (p.Z - target.Z))
                .First();
        // The station id, heading and coordinates recorded here are exactly what Owns compares
        // later.
        site.UtilityMediumLoop = true;
        site.StationId = station.Id;
        site.Heading = station.Heading;
        site.UtilityStationX = station.X;
        site.UtilityStationY = station.Y;
        site.UtilityStationZ = station.Z;
        site.X = origin.X;
        site.Y = origin.Y;
        site.Z = origin.Z;
        site.Dimension = station.Dimension;
        return site;
    }

    /// <summary>
    /// Supports is checked first, so PlatformBase cannot throw here. A control site matches only if
    /// its origin is still one of the current control spots, and a platform site is recognised only
    /// for ceiling stations, at PlatformBase.
    /// </summary>
    internal static bool Owns(
        MediumLoopStructureRecord station,
        ConstructionSiteState site) =>
        Supports(station) && site.UtilityMediumLoop &&
        !site.UtilitySmallStation && site.StationId == station.Id &&
        site.UtilityStationX == station.X &&
        site.UtilityStationY == station.Y &&
        site.UtilityStationZ == station.Z &&
        site.Dimension == station.Dimension &&
        site.Heading == station.Heading && (
            site.ProfileCode == "stationcontrol" &&
                ControlPositions(station).Contains(
                    ConstructionSiteGeometry.Origin(site)) ||
            station.Kind == MediumLoopStructureKind.CeilingStation &&
                site.ProfileCode == "stationplatform" &&
                PlatformBase(station).Equals(
                    ConstructionSiteGeometry.Origin(site)));
}
