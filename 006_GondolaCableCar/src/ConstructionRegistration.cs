/*
 * Decides whether a completed medium construction site fits a route node's kind, style, origin and
 * heading, and copies that site into the node. Owns requires the node's id and stored completion
 * operation id to equal the site's, then runs Matches.
 */
using ProtoBuf;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class ConstructionRegistration
{
    /// <summary>
    /// Yaw is rounded to quarter turns (about 1.5708 radians) and wrapped into 0..3. For example,
    /// yaw 3.2 gives round(2.04) = 2, which matches a Heading of 4 or 5 because integer division
    /// halves it.
    /// </summary>
    internal static bool Matches(ConstructionSiteState site,GondolaNodeKind kind,
        GondolaStructureStyle style,BlockPos origin,float yaw) =>
        !ConstructionUtilities.IsUtility(site.ProfileCode)&&
        !MediumLoopConstructionProfiles.ByCode.ContainsKey(site.ProfileCode)&&
        CompletedConstructionData.Valid(site)&&
        !ConstructionProfiles.All[site.ProfileCode].Small&&site.Phase>=ConstructionCompletionPhase.CarrierBlocksCreated&&
        !string.IsNullOrEmpty(site.CompletionOperationId)&&
        ConstructionSiteGeometry.MediumKind(site)==kind&&site.MediumStyleValue==(int)style&&
        ConstructionSiteGeometry.Origin(site).Equals(origin)&&float.IsFinite(yaw) &&
        GameMath.Mod((int)System.Math.Round(yaw/1.5707964f),4)==
            site.Heading/2;
    internal static void Apply(RouteNodeRecord node,ConstructionSiteState site,
        RollerWearState? wear)
    {
        node.NodeId=site.SiteId;
        // A deep clone is stored so that later edits to the site do not change the node's copy.
        node.Construction=Serializer.DeepClone(site);
        // A null wear leaves the node with no roller wear.
        node.RollerWear=wear?.DeepClone();
    }
    internal static bool Owns(RouteNodeRecord? node,ConstructionSiteState site) =>
        node?.NodeId==site.SiteId&&
        node.Construction?.CompletionOperationId==site.CompletionOperationId&&
        !string.IsNullOrEmpty(site.CompletionOperationId)&&
        Matches(site,node.Kind,node.StructureStyle,node.BlockPosition,node.YawRadians);
}
