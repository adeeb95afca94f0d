/*
 * Keeps the cabin's workplace light and client-side effects in step with the displayed firepits
 * and lantern light, and holds per-cabin state for doors, beds, forges, seats, workshops and
 * inventory sessions. AdvanceClientWorkplaceEffects runs only on the client: it reads
 * PublicHouseLayout, refreshes LightHsv, then advances the lamp, workplace, metal-work and oven
 * effect objects, creating each one on first use. ClearWorkplaceEffects releases those objects and
 * resets the cached light inputs.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using BlockPos = Vintagestory.API.MathTools.BlockPos;

public sealed partial class EntityLargeGondolaCabin : Entity
{
    void UpdateWorkplaceLight()
    {
        var firepits = DisplayedFirepits;
        // Skips the work when the firepit collection is the same instance as last time (a
        // reference check, not a content check) and the lantern light is unchanged.
        if (ReferenceEquals (lightFirepits, firepits) && lightLanterns == lanternLight) return;
        lightFirepits = firepits;
        lightLanterns = lanternLight;
        // The client passes null for the lantern light, so its light comes from the firepits
        // alone.
        var light = LargeWorkplaceEffects.Light (Api is ICoreClientAPI ? null : lanternLight, firepits);
        // Assigns only when the result differs: both null counts as equal, and two arrays count as
        // equal when their elements match in order.
        if (!(light is null ? LightHsv is null : LightHsv is not null && light.AsSpan().SequenceEqual (LightHsv))) LightHsv = light;
    }
    void AdvanceClientWorkplaceEffects()
    {
        if (Api is not ICoreClientAPI client) return;
        // The value is discarded; only the getter's evaluation matters here.
        _ = PublicHouseLayout;
        // The light is refreshed before any effect object advances.
        UpdateWorkplaceLight();
        (houseLampLights ??= new (client)).Advance (this);
        (workplaceEffects ??= new ()).Advance (client, this, DisplayedFirepits);
        (metalWorkplaceEffects ??= new ()).Advance (client, this);
        (ovenEffects ??= new ()).Advance (client, this);
    }
    void ClearWorkplaceEffects()
    {
        // Only the lamp lights are disposed and the workplace effects cleared; the other effect
        // objects are just dropped.
        houseLampLights?.Dispose();
        houseLampLights = null;
        workplaceEffects?.Clear();
        workplaceEffects = null;
        metalWorkplaceEffects = null;
        ovenEffects = null;
        // Clearing the cached inputs makes the next UpdateWorkplaceLight recompute, unless both
        // new inputs are also null.
        lightFirepits = null;
        lightLanterns = null;
        lanternLight = null;
    }
    /// <summary>
    /// Eleven door and hatch key names.
    /// </summary>
    static readonly string[] DoorKeys = ["largeLeftDoorOpen", "largeRightDoorOpen", "largeCaptainDoorOpen", "largeHatchOpen", "largeBalconyDoorOpen", "largeForeBalconyDoorOpen", "largeForeHatchOpen", "largeAtticLeftForeOpen", "largeAtticLeftRearOpen", "largeAtticRightForeOpen", "largeAtticRightRearOpen"];
    /// <summary>
    /// -1 marks that no revision has been read yet; the other revision fields below follow the same
    /// rule.
    /// </summary>
    long visualAnvilRevision =-1L;
    internal LargeHouseUseState HouseUse { get; } = new ();
    readonly Dictionary<Guid,LargeBedSeat> bedSeats = new ();
    readonly Dictionary<Guid,BedRest> sleeping = new ();
    /// <summary>
    /// Ties a sleeping player to the bed seat and the rest session.
    /// </summary>
    sealed record BedRest (IServerPlayer Player, LargeBedSeat Seat, LargeBedRestSession Session);
    readonly Dictionary<Guid,byte[]> publishedFirepitBlocks = new ();
    long readFirepitRevision =-1L;
    IReadOnlyDictionary<Guid,Block> displayedFirepits = new Dictionary<Guid,Block>();
    readonly Dictionary<Guid,byte[]> publishedForgeBodies = new ();
    long bloomeryTooltipRevision =-1L;
    IReadOnlyList<ItemStack>? bloomeryTooltipItems =Array.Empty<ItemStack>();
    readonly Dictionary<string,ForgeSession> forgeSessions = new ();
    Vec3d forgeHit =new (.5,.5,.5);
    /// <summary>
    /// Each instance gets a fresh Session id, and Sequence and PourStarted start at -1.
    /// </summary>
    sealed class ForgeSession
    {
        internal readonly IServerPlayer Player;
        internal readonly Guid Request;
        internal readonly Guid Module;
        internal readonly Guid Session;
        internal readonly LargeLiveWorkplace Owner;
        internal long Sequence;
        internal long PourStarted;
        internal long LastPour;
        public ForgeSession (IServerPlayer player,Guid request,Guid module,LargeLiveWorkplace owner)
        { Player=player; Request=request; Module=module; Session=Guid.NewGuid(); Owner=owner; Sequence=-1; PourStarted=-1; }
    }
    readonly Dictionary<string,LargeIgnitionGesture> ignitionGestures =new ();
    long publishedLayoutRevision=-1L,publishedVisualRevision=-1L,readLayoutRevision =-1L,readVisualRevision=-1L;
    IReadOnlyList<LargeHouseModulePlacement> clientLayout =Array.Empty<LargeHouseModulePlacement>();
    readonly Dictionary<string,(IServerPlayer Player,Guid Module,long Deadline)> quernHands=new ();
    IReadOnlyList<LargeHouseModulePlacement> radioPlacements =Array.Empty<LargeHouseModulePlacement>();
    readonly Dictionary<Guid,LargeFurnitureSeat> houseSeats =new ();
    readonly HashSet<Guid> mountingHouseSeats =new ();
    readonly List<LargeFurnitureSeat> seatPrune =new ();
    long renderSwingAt =-1L;
    readonly CabinAngleFollower swingX =new (),swingZ =new ();
    /// <summary>
    /// Keyed by player and module, so a player has at most one viewer per module.
    /// </summary>
    readonly Dictionary<(string Player,Guid Module),WorkshopViewer> workshopViewers = new ();
    sealed class WorkshopViewer
    {
        internal readonly IServerPlayer Player;
        internal readonly Guid Request,Module,Session;
        internal long Items,Progress;
        /// <summary>
        /// Items and Progress start at -1.
        /// </summary>
        public WorkshopViewer (IServerPlayer player,Guid request,Guid module,Guid session)
        { Player=player;Request=request;Module=module;Session=session;Items=-1;Progress=-1; }
    }
    readonly Dictionary<Guid,ILargeInventoryClientSession> clientWorkplaces =new ();
    readonly Dictionary<Guid,Guid> pendingWorkplaceRequests =new ();
}
