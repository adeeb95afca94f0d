/*
 * Decides whether a workplace's native block entity ignites after the given seconds of ignition,
 * with a different rule per type. Bloomeries and ovens need 3 seconds and their own TryIgnite to
 * succeed. Forges need 1.5 seconds and CanIgnite. Firepits rely on GetIgnitableState and on
 * setting private fields directly.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Common;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;
using HarmonyLib;

namespace GondolaCableCar;
internal static class LargeWorkshopIgnition{
    /// <summary>
    /// Reflection accessors to private firepit fields, resolved once and reused for every call.
    /// </summary>
    private static readonly AccessTools.FieldRef<BlockEntityFirepit,bool>CanIgnite=
        AccessTools.FieldRefAccess<BlockEntityFirepit,bool>("canIgniteFuel");
    private static readonly AccessTools.FieldRef<BlockEntityFirepit,double>ExtinguishedHours=
        AccessTools.FieldRefAccess<BlockEntityFirepit,double>("extinguishedTotalHours");
    internal static bool TryIgnite(LargeNativeWorkplace owner,float serverElapsedSeconds){
        if(!float.IsFinite(serverElapsedSeconds)||serverElapsedSeconds<0)return false;
        if(owner.Native is BlockEntityBloomery bloomery)return serverElapsedSeconds>=3&&bloomery.TryIgnite();
        if(owner.Native is BlockEntityOven oven)return serverElapsedSeconds>=3&&oven.TryIgnite();
        if(owner.Native is BlockEntityForge forge){
            if(serverElapsedSeconds<1.5F||!forge.CanIgnite)return false;
            forge.TryIgnite();
            return true;
        }
        // A firepit that can already ignite returns false, so repeated calls do not reset its
        // extinguish time.
        if(owner.Native is not BlockEntityFirepit pit||CanIgnite(pit)||pit.GetIgnitableState(serverElapsedSeconds)!=EnumIgniteState.IgniteNow)return false;
        CanIgnite(pit)=true;
        // Stamps the current calendar hours and then marks the boundary changed, so the ignition
        // counts as a state change.
        ExtinguishedHours(pit)=owner.Boundary.World.Calendar.TotalHours;
        owner.Boundary.MarkChanged();
        return true;
    }
}
