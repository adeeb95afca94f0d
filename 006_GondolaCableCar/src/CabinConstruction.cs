/*
 * Places cabin assembly sites. Heading turns the player's yaw into a site heading. Assess ranks
 * placement problems for a preview, and IssueKey maps them to language keys. Handle checks a
 * placement request, creates a site with a fresh id and owner, and asks the site world to place it
 * using the player's active hotbar slot.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using ProtoBuf;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class CabinConstructionAvailability
{
    internal static bool Planner=>true;
}

internal static class CabinConstructionPlacement
{
    internal static int Heading(string profile,float yaw)
    {var cardinal=GondolaUtil.CardinalQuarterTurns(yaw);
        // Quarter turns are doubled into the heading. The huge profile mirrors the turn first:
        // cardinal 0 gives Mod(1,4)=1, so the heading is 2; cardinal 3 gives Mod(-2,4)=2, so the
        // heading is 4.
        return (profile=="cabin-build-huge"?GameMath.Mod(1-cardinal,4):cardinal)*2;
    }

    internal static Vec3d PlacementEye(IPlayer player,int dimension)
    {var eye=player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos);eye.Y-=dimension*32768d;return eye;}

    internal static CabinPlacementIssue Assess(BlockFacing face,LargePlacementPreviewScan scan,bool supported,
        bool groundAvailable,bool withinReach)
    {
        // Checks run in fixed priority and the first failure wins, so obstacles, for example, hide
        // a missing-support problem.
        if(face!=BlockFacing.UP)return CabinPlacementIssue.GroundFace;
        if(!scan.Complete)return CabinPlacementIssue.Checking;
        if(scan.HasObstacles)return CabinPlacementIssue.Obstacles;
        if(scan.HasUnavailable||!groundAvailable)return CabinPlacementIssue.Unavailable;
        if(!supported)return CabinPlacementIssue.GroundSupport;
        return withinReach?CabinPlacementIssue.None:CabinPlacementIssue.OutOfReach;
    }

    /// <summary>
    /// Checking, Obstacles and None map to null, meaning no message key.
    /// </summary>
    internal static string IssueKey(CabinPlacementIssue issue)=>issue switch
    {
        CabinPlacementIssue.GroundFace=>"gondolacablecar:cabin-assembly-ground-face",
        CabinPlacementIssue.GroundSupport=>"gondolacablecar:cabin-assembly-missing-support",
        CabinPlacementIssue.Unavailable=>"gondolacablecar:cabin-assembly-unavailable-area",
        CabinPlacementIssue.OutOfReach=>"gondolacablecar:cabin-assembly-placement-range",
        _=>null};

    internal static StructurePlacementResultMessage Handle(IServerPlayer player,StructurePlacementRequestMessage request,
        ConstructionProfile profile,BlockSelection confirmation,ConstructionSiteWorld sites,GondolaCableCarConfig config)
    {
        StructurePlacementResultMessage Fail(string key)=>new(){Message=Lang.GetL(player.LanguageCode,key)};
        // A NaN or infinite yaw is rejected here, before it can reach Heading.
        if(!CabinConstructionAvailability.Planner || !float.IsFinite(request.PlacementYaw)||
            profile.Output!=ConstructionOutput.Cabin || confirmation.Face!=BlockFacing.UP)return Fail("gondolacablecar:cabin-assembly-ground");
        var site=ConstructionSiteState.Create(profile,Guid.NewGuid().ToString("N"));
        site.X=request.X;site.Y=request.Y;site.Z=request.Z;site.Dimension=request.Dimension;
        site.OwnerUid=player.PlayerUID;site.Heading=Heading(profile.Code,request.PlacementYaw);
        // The request must match the resolved target and the site world must accept the placement.
        // Either failure returns the same message.
        if(!request.MatchesResolvedTarget(site.X,site.Y,site.Z)||!sites.TryPlaceResolved(player,
            player.InventoryManager.ActiveHotbarSlot,site,confirmation,config))
            return Fail("gondolacablecar:cabin-assembly-placement-unavailable");
        return new(){Success=true};
    }
}
