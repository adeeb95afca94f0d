/*
 * Protobuf record naming the site a large-structure part belongs to: route, site, completion
 * operation, profile, origin, dimension, heading and plan revision. From copies these fields from
 * a site state, SiteView rebuilds a Prepared site state for geometry lookups, Valid bounds every
 * field, and Owns matches a site state field by field.
 */
using System;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace GondolaCableCar;

[ProtoContract]
internal sealed class LargeSingleBlockOwner
{
    [ProtoMember(1)] public string RouteId { get; set; } = string.Empty;
    [ProtoMember(2)] public string SiteId { get; set; } = string.Empty;
    [ProtoMember(3)] public string OperationId { get; set; } = string.Empty;
    [ProtoMember(4)] public string Profile { get; set; } = string.Empty;
    [ProtoMember(5)] public int X { get; set; }
    [ProtoMember(6)] public int Y { get; set; }
    [ProtoMember(7)] public int Z { get; set; }
    [ProtoMember(8)] public int Dimension { get; set; }
    [ProtoMember(9)] public int Heading { get; set; }
    [ProtoMember(10)] public int PlanRevision { get; set; }

    /// <summary>
    /// Phase is fixed at Prepared and FullMaterialCost is set, so geometry is computed from
    /// identity fields alone.
    /// </summary>
    internal ConstructionSiteState SiteView() => new()
    {
        SiteId = SiteId,
        ProfileCode = Profile,
        X = X,
        Y = Y,
        Z = Z,
        Dimension = Dimension,
        Heading = Heading,
        PlanRevision = PlanRevision,
        FullMaterialCost = true,
        CompletionOperationId = OperationId,
        Phase = ConstructionCompletionPhase.Prepared
    };

    internal static LargeSingleBlockOwner From(string route, ConstructionSiteState site) => new()
    {
        RouteId = route,
        SiteId = site.SiteId,
        OperationId = site.CompletionOperationId,
        Profile = site.ProfileCode,
        X = site.X,
        Y = site.Y,
        Z = site.Z,
        Dimension = site.Dimension,
        Heading = site.Heading,
        PlanRevision = site.PlanRevision
    };

    /// <summary>
    /// Plan revision may not exceed the profile's current revision. Odd headings are allowed only
    /// on profiles with 8 headings: heading 3 fails on a 4-heading profile, heading 4 passes. The
    /// long casts keep Math.Abs from overflowing on int.MinValue.
    /// </summary>
    internal bool Valid() =>
        !string.IsNullOrWhiteSpace(RouteId) &&
        RouteId.Length <= 128 &&
        !string.IsNullOrWhiteSpace(SiteId) &&
        SiteId.Length <= 128 &&
        !string.IsNullOrWhiteSpace(OperationId) &&
        OperationId.Length <= 256 &&
        LargeSingleConstructionAssembly.TryKind(Profile, out var kind) &&
        Heading is >= 0 and <= 7 &&
        PlanRevision >= 0 && PlanRevision <=
            LargeSingleConstructionAssembly.Profiles[kind].PlanRevision &&
        (LargeSingleStructureDesign.For(kind).HeadingCount == 8 ||
         Heading % 2 == 0) &&
        Math.Abs((long)X) < 30_000_000 &&
        Math.Abs((long)Z) < 30_000_000 && Math.Abs((long)Y) < 100_000;

    /// <summary>
    /// RouteId is not compared, so a site record matches no matter which route id the owner stores.
    /// </summary>
    internal bool Owns(ConstructionSiteState site) =>
        Valid() && SiteId == site.SiteId &&
        OperationId == site.CompletionOperationId &&
        Profile == site.ProfileCode && X == site.X && Y == site.Y && Z == site.Z &&
        Dimension == site.Dimension && Heading == site.Heading &&
        PlanRevision == site.PlanRevision;
}
