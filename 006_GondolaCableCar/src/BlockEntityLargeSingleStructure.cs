/*
 * Represents one cell of a finished large multi-block structure. Configure stamps every part with
 * serialized owner bytes, but only the controller cell picked by site geometry also keeps a deep
 * clone of the site state, whose roller receipts carry wheel wear that SetWear and RefreshWear
 * keep in step with the server's route node. Collision, selection and ladder queries turn the
 * block position into an offset from the owner's site origin and look it up in shared site
 * geometry, shaped by the gate mask and closed ends. Saving and loading round-trip owner bytes,
 * construction payload, gate mask and closed ends, and skip full re-resolution when the bytes are
 * unchanged.
 */
using System;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace GondolaCableCar;

#nullable enable

public class BlockEntityLargeSingleStructure : BlockEntity
{
    /// <summary>
    /// Tree keys for save and sync; the gate and end keys are written only when their values differ
    /// from the defaults 0 and 3.
    /// </summary>
    private const string OwnerKey = "largeSingleOwner";
    private const string GateKey = "largeStationGates";
    private const string EndsKey = "largeStationClosedEnds";
    // Chunks may arrive before route data. Serialized owner bytes make the
    // controller self-contained before its authority exists.
    private byte[]? ownerBytes;
    /// <summary>
    /// Set by FromTreeAttributes and passed to ConstructionConversionIntent.Loaded in Initialize,
    /// so that call can tell a loaded part from one set up through Configure.
    /// </summary>
    private bool loadedFromTree;
    /// <summary>
    /// Limits the display-failure error in RefreshVisuals to one log line per entity instance.
    /// </summary>
    private bool warned;
    /// <summary>
    /// Client-side renderer that only the controller ever creates; RefreshVisuals rebuilds it and
    /// unload or removal disposes it.
    /// </summary>
    private LargeSingleSiteVisuals? visuals;
    /// <summary>
    /// Holds the serialized Construction bytes; its ReadError is checked on load before any payload
    /// is trusted.
    /// </summary>
    private readonly ConstructionTreeBlob constructionPayload =
        new ConstructionTreeBlob("gondolaConstruction");
    // Owner is the immutable bundle. Construction is a deep clone of the
    // controller's exact finished bytes with output and carriers represented;
    // non-controller part entities have no second save of that bundle.
    internal LargeSingleBlockOwner? Owner { get; private set; }
    internal ConstructionSiteState? Construction { get; private set; }
    internal int GateMask { get; private set; }
    internal int ClosedEnds { get; private set; } = 3;
    /// <summary>
    /// Stays true after a failed load, because ownerBytes is assigned before deserialization and is
    /// kept by the catch block.
    /// </summary>
    internal bool HasSavedOwner => ownerBytes is not null;
    internal bool IsController =>
        // Geometry selects exactly one deterministic controller. Only that
        // block carries the wear.
        Owner is not null && ConstructionSiteGeometry.Controller(Owner.SiteView())
            .Equals(Pos);

    /// <summary>
    /// Every check runs before any field is written, so an invalid site or wear state throws and
    /// leaves the entity unchanged. The phase must be at least Prepared and no refund may be
    /// pending.
    /// </summary>
    internal void Configure(string route, ConstructionSiteState site, RollerWearState wear)
    {
        var owner = LargeSingleBlockOwner.From(route, site);
        if (!owner.Valid() || !CompletedConstructionData.Valid(site) ||
            !LargeSingleTopology.ValidWear(
                LargeSingleConstructionAssembly.Kinds[site.ProfileCode], wear) ||
            site.Phase < ConstructionCompletionPhase.Prepared ||
            site.Refund is not null)
            throw new ArgumentException("Invalid Large finished block ownership.");
        Owner = owner;
        ownerBytes = SerializerUtil.Serialize(owner);
        // Retain the exact finished bundle only on the deterministic controller.
        // Normal full-height parts own no second copy of the same immutable
        // materials, output marker, or Commission carrier state.
        Construction = IsController
            ? ProtoBuf.Serializer.DeepClone(site) : null;
        if (Construction is not null)
        {
            // Copies wear into each roller receipt from the wear part in the slot for its stage;
            // Single throws unless exactly one stage has the receipt's code, and a receipt with no
            // matching part keeps its current roller.
            foreach (var receipt in Construction.Built.Where(
                         receipt => receipt.Roller is not null))
                if (wear.Parts.TryGetValue(ConstructionWear.Slot(
                        ConstructionProfiles.For(Construction),
                        ConstructionProfiles.For(Construction).Stages.Single(
                            stage => stage.Code == receipt.StageCode)),
                        out var part)) receipt.Roller = part.DeepClone();
            Construction.NativeWearLastDecayDays = wear.LastDecayUpdate;
        }
        // Non-controller parts clear the payload, so only the controller saves the bundle.
        if (Construction is not null)
            constructionPayload.Set(SerializerUtil.Serialize(Construction));
        else constructionPayload.Clear();
        // Gates come first because visuals are built with GateMask and ClosedEnds; wear refresh
        // runs last since it may call SetWear, which compares broken masks taken from WheelWear.
        RefreshGateOwner();
        RefreshVisuals();
        MarkDirty(true);
        RefreshWear();
    }


    /// <summary>
    /// Null on every non-controller part, since only the controller holds Construction.
    /// </summary>
    internal RollerWearState? WheelWear => Construction is null ? null
        : ConstructionWear.Read(Construction);

    /// <summary>
    /// Calls on non-controllers are ignored without error. Each stage that has a roller code must
    /// have a wear part in its slot, or the call throws.
    /// </summary>
    internal void SetWear(RollerWearState wear)
    {
        if (!IsController || Construction is null) return;
        if (!LargeSingleTopology.ValidWear(
                LargeSingleConstructionAssembly.Kinds[Construction.ProfileCode],
                wear))
            throw new ArgumentException("Invalid Large Heavy Wheel state.");
        // Visuals are rebuilt only when the set of broken rollers changes, not on every wear
        // update.
        var before = GondolaRollerWear.BrokenMask(WheelWear);
        var profile = ConstructionProfiles.For(Construction);
        foreach (var stage in profile.Stages.Where(
                     stage => stage.RollerCode is not null))
        {
            if (!wear.Parts.TryGetValue(ConstructionWear.Slot(profile, stage),
                    out var part))
                throw new ArgumentException("Incomplete Large Heavy Wheel state.");
            Construction.Built.Single(receipt =>
                receipt.StageCode == stage.Code).Roller = part.DeepClone();
        }
        Construction.NativeWearLastDecayDays = wear.LastDecayUpdate;
        constructionPayload.Set(SerializerUtil.Serialize(Construction));
        if (before != GondolaRollerWear.BrokenMask(WheelWear)) RefreshVisuals();
    }

    /// <summary>
    /// Runs only on a controller whose site is Complete. The server first pulls the node's wear
    /// from the route store, and only when LargeSingleWorld confirms the node's site matches this
    /// Construction; both sides then hand the entity to the roller-wear system.
    /// </summary>
    private void RefreshWear()
    {
        if (Api is null || !IsController ||
            Construction?.Phase != ConstructionCompletionPhase.Complete) return;
        var owner = GondolaCableCarModSystem.For(Api);
        if (Api.Side == EnumAppSide.Server)
        {
            // SingleOrDefault throws if the route lists the site id twice, and yields null when it
            // is absent.
            var node = owner?.LargeWorld?.Store?.FindNode(Owner!.SiteId)?.Nodes
                .SingleOrDefault(n => n.Id == Owner.SiteId);
            if (node?.Construction is { } site && node.RollerWear is { } wear &&
                LargeSingleWorld.BlockEntityLargeSingleStructureOwns(site, Construction))
                SetWear(wear);
        }
        owner?.RollerWear?.RefreshLarge(this);
    }

    /// <summary>
    /// The cell is the offset from the site origin: a block at (105,64,200) in a site at
    /// (100,60,200) looks up cell (5,4,0). A cell with no entry gets an empty array, so it has no
    /// collision.
    /// </summary>
    internal Cuboidf[] Boxes()
    {
        if (Api is null || Owner is null) return [];
        var site = Owner.SiteView();
        return LargeSingleSiteAssets.Geometry(Api, site)
            .FinishedCollision(GateMask, ClosedEnds)
            .GetValueOrDefault(new CollisionCell(Pos.X - site.X,
                Pos.Y - site.Y, Pos.Z - site.Z)) ?? [];
    }

    internal Cuboidf[] SelectionBoxes()
    {
        if (Api is null || Owner is null) return [];
        var site = Owner.SiteView();
        return LargeSingleSiteAssets.Geometry(Api, site).FinishedSelection(
            new CollisionCell(Pos.X - site.X, Pos.Y - site.Y, Pos.Z - site.Z),
            GateMask, ClosedEnds);
    }

    /// <summary>
    /// A non-zero mask is allowed only on the roofed station profile. The visuals update their
    /// gates in place instead of being rebuilt, and an unchanged mask returns before MarkDirty.
    /// </summary>
    internal void SetGateMask(int mask)
    {
        if (Owner is null || !LargeStationGates.ValidMask(mask) ||
            (Owner.Profile != LargeSingleStructureDesign.For(
                LargeSingleStructureKind.RoofedStation).Code && mask != 0))
            throw new ArgumentException("Invalid Large station gate state.");
        if (GateMask == mask) return;
        GateMask = mask;
        visuals?.SetGateMask(mask);
        MarkDirty();
    }

    /// <summary>
    /// Runs only on the server. Gate and end state is copied only when Owner owns the node's
    /// construction record; Single throws if the route holds no node with this site id.
    /// </summary>
    internal void RefreshGateOwner()
    {
        if (Api?.Side != EnumAppSide.Server || Owner is null) return;
        var route = GondolaCableCarModSystem.For(Api)?.LargeWorld?
            .Store?.RuntimeNodeOwner(Owner.SiteId);
        var node = route?.Nodes.Single(n => n.Id == Owner.SiteId);
        if (node?.Construction is { } record && Owner.Owns(record))
        {
            SetGateMask(node.GateMask);
            if (node.Kind == LargeSingleStructureKind.RoofedStation)
                SetClosedEnds(LargeStationEnds.ClosedMask(route!, node));
        }
    }

    /// <summary>
    /// Unlike gate changes, a new end mask rebuilds the visuals and forces a client resend with
    /// MarkDirty(true).
    /// </summary>
    internal void SetClosedEnds(int mask)
    {
        if (!LargeStationGates.ValidMask(mask)) throw new ArgumentOutOfRangeException(nameof(mask));
        if (ClosedEnds == mask) return;
        ClosedEnds = mask;
        RefreshVisuals();
        MarkDirty(true);
    }

    /// <summary>
    /// Geometry is taken at the stage count, the fully built state, so ladder cells match the
    /// finished structure.
    /// </summary>
    internal bool IsLadder()
    {
        if (Api is null || Owner is null) return false;
        var site = Owner.SiteView();
        var cell = new CollisionCell(Pos.X - site.X, Pos.Y - site.Y, Pos.Z - site.Z);
        return LargeSingleSiteAssets.Geometry(Api, site)
            .At(LargeSingleConstructionAssembly.For(site).Stages.Count)
            .Ladders.Contains(cell);
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        ConstructionConversionIntent.Loaded(this, loadedFromTree);
        RefreshGateOwner();
        RefreshVisuals();
        RefreshWear();
        // On the server, resumes any pending material return for the site and, if the site has a
        // refund, asks the world to remove the structure at this position.
        if (api.Side == EnumAppSide.Server && Owner is not null)
        {
            var system = GondolaCableCarModSystem.For(api);
            system?.ConstructionSites?.ResumeReturn(Owner.SiteId);
            if (system?.ConstructionSites?.Find(Owner.SiteId)?.Refund is not null)
                system.LargeWorld?.TryRemoveEmptyStructure(Pos);
        }
    }

    /// <summary>
    /// Existing visuals are always disposed first, so a part that has lost controller status or
    /// Construction ends up with none.
    /// </summary>
    private void RefreshVisuals()
    {
        visuals?.Dispose();
        visuals = null;
        if (!IsController || Construction is not { } projection ||
            Api is not ICoreClientAPI clientApi) return;
        try
        {
            // Renders a clone forced to Complete, so a Prepared controller shows the finished
            // structure without changing its stored phase.
            var display = ProtoBuf.Serializer.DeepClone(projection);
            display.Phase = ConstructionCompletionPhase.Complete;
            visuals = new LargeSingleSiteVisuals(clientApi, display, GateMask,
                ClosedEnds);
        }
        catch (Exception error)
        {
            // Display failure must never delete a completed block. The final
            // collision remains authoritative.
            if (!warned)
                Api.Logger.Error("[GondolaCableCar] Huge structure display " +
                    "unavailable at {0}: {1}", Pos, error);
            warned = true;
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // Writes a copy so the tree does not share the entity's array.
        if (ownerBytes is not null) tree.SetBytes(OwnerKey, (byte[])ownerBytes.Clone());
        constructionPayload.Write(tree);
        if (GateMask != 0) tree.SetInt(GateKey, GateMask);
        else tree.RemoveAttribute(GateKey);
        if (ClosedEnds != 3) tree.SetInt(EndsKey, ClosedEnds);
        else tree.RemoveAttribute(EndsKey);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        loadedFromTree = true;
        // Captured before Read replaces the payload, so the unchanged-data check can compare old
        // bytes with new.
        var oldPayload = constructionPayload.Bytes;
        constructionPayload.Read(tree);
        var nextOwnerBytes = tree.GetBytes(OwnerKey);
        var nextPayload = constructionPayload.Bytes;
        var mask = tree.GetInt(GateKey, 0);
        var ends = tree.GetInt(EndsKey, 3);
        // Fast path, taken when the owner and payload bytes match what is already resolved and
        // both masks are valid. For example, a sync that only opens a gate changes GateMask and
        // leaves Owner and Construction as they are.
        if (constructionPayload.ReadError is null && Owner is not null &&
            Same(ownerBytes, nextOwnerBytes) && Same(oldPayload, nextPayload) &&
            LargeStationGates.ValidMask(mask) && LargeStationGates.ValidMask(ends) &&
            (Owner.Profile == LargeSingleStructureDesign.For(
                LargeSingleStructureKind.RoofedStation).Code || mask == 0))
        {
            GateMask = mask;
            visuals?.SetGateMask(mask);
            if (ClosedEnds != ends) { ClosedEnds = ends; RefreshVisuals(); }
            return;
        }
        // Full path: reset to the defaults, then rebuild everything from the new bytes.
        GateMask = 0;
        ClosedEnds = 3;
        ownerBytes = nextOwnerBytes is null ? null : [..nextOwnerBytes];
        Owner = null;
        // Clear derived state before resolving owner/material. Malformed,
        // orphaned, or conflicting rider evidence must never become a usable
        // wheel while base authority is unavailable.
        Construction = null;
        try
        {
            if (ownerBytes is not null)
            {
                var owner = SerializerUtil.Deserialize<LargeSingleBlockOwner>(ownerBytes);
                // The owner must be in the same dimension as this block's position.
                if (!owner.Valid() || owner.Dimension != Pos.dimension)
                    throw new ArgumentException("Invalid Large part address.");
                Owner = owner;
                if (!LargeStationGates.ValidMask(mask) ||
                    (owner.Profile != LargeSingleStructureDesign.For(
                        LargeSingleStructureKind.RoofedStation).Code && mask != 0))
                    throw new ArgumentException("Invalid saved Large gate state.");
                if (!LargeStationGates.ValidMask(ends))
                    throw new ArgumentException("Invalid Large station end state.");
                // Apply only after every fallible key/identity check; collision
                // and visuals below are reconstructed from authoritative Owner.
                GateMask = mask;
                ClosedEnds = ends;
            }
            if (constructionPayload.ReadError is not null)
                throw new ArgumentException(constructionPayload.ReadError);
            if (nextPayload is not null)
            {
                var loadedSite = SerializerUtil.Deserialize<ConstructionSiteState>(
                    nextPayload);
                // IsController reads the Owner set above, so a payload is accepted only on the
                // controller of an owner that deserialized and that owns the loaded site.
                if (!IsController || Owner?.Owns(loadedSite) != true ||
                    !CompletedConstructionData.Valid(loadedSite) ||
                    loadedSite.Phase < ConstructionCompletionPhase.Prepared)
                    throw new ArgumentException("Invalid Large material receipt.");
                Construction = loadedSite;
            }
        }
        catch (Exception error)
        {
            // A failed load leaves Construction null but keeps ownerBytes, and Owner if it had
            // already resolved.
            Construction = null;
            // Preserve malformed key bytes for diagnostics/removal; another
            // Large site must not delete it merely because identity is corrupt.
            Api?.Logger.Error("[GondolaCableCar] Huge block receipt retained at {0}: {1}",
                Pos, error.Message);
        }
        // Runs on both paths' fallback branch, re-deriving gates, visuals and wear from whatever
        // resolved.
        RefreshGateOwner();
        RefreshVisuals();
        RefreshWear();
    }

    /// <summary>
    /// Two nulls are equal; otherwise both arrays must exist and hold the same bytes.
    /// </summary>
    private static bool Same(byte[]? left, byte[]? right) =>
        left is null ? right is null : right is not null &&
            left.AsSpan().SequenceEqual(right);

    /// <summary>
    /// Returning true skips the default block mesh; the controller's visuals draw the structure.
    /// </summary>
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => true;

    public override void OnBlockUnloaded()
    {
        visuals?.Dispose();
        visuals = null;
        base.OnBlockUnloaded();
        // Detaches this entity from roller-wear tracking after its visuals are freed.
        GondolaCableCarModSystem.For(Api)?.RollerWear?.Detach(this);
    }

    public override void OnBlockRemoved()
    {
        visuals?.Dispose();
        visuals = null;
        base.OnBlockRemoved();
        // Same cleanup as unload, so a removed block leaves neither a renderer nor a wear
        // registration behind.
        GondolaCableCarModSystem.For(Api)?.RollerWear?.Detach(this);
    }
}
