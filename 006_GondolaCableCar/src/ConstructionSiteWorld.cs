/*
 * Keeps the construction-site registry in the world save and runs every player or environment
 * action that changes it: undo, placement, stage assembly, completion, dismantling, cabin pickup
 * and finished-structure returns. The registry is rebuilt on each SaveGameLoaded; until that
 * succeeds, and after Dispose, the registry is null, so reads come back empty and mutations are
 * refused. Each mutating action does cheap checks first, then re-reads the site from the registry
 * inside a per-site exclusive section and checks reach, claims and loaded chunks. Next it prepares
 * a payment or return tickets and commits through CommitState, which checks the expected revision.
 * Once a commit is accepted, CommitState refreshes planner selections and the controller block
 * entity. Exceptions are caught, logged once and reported as failure, and the saved state is left
 * as it was.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

/// <summary>
/// Single save owner for the native construction-site registry and in-memory
/// journal. The coordinator is the only writer; loading is the only constructor.
/// </summary>
internal sealed class ConstructionSiteWorld : IDisposable
{
    /// <summary>
    /// Mod-data key for the registry bytes: Load reads it, and the registry's writer callback
    /// stores back under the same key.
    /// </summary>
    internal const string SaveKey = "gondolacablecar:construction-sites-v1";
    private readonly ICoreServerAPI api;
    /// <summary>
    /// Null until Load finishes without an exception, and again after Dispose. Writable, Find,
    /// Snapshot and CommitState all depend on it, so a failed load refuses every mutation instead
    /// of starting from an empty registry.
    /// </summary>
    private ConstructionSiteRegistry? registry;
    private bool disposed;
    /// <summary>
    /// Latch that limits logging to the first failure in the post-commit synchronization step.
    /// </summary>
    private bool warnedSync;
    /// <summary>
    /// Serializes work per site id. Each mutating path re-reads and commits inside TryExclusive or
    /// TryBuild, keyed on that id.
    /// </summary>
    private readonly ConstructionBuildCoordinator building = new();
    /// <summary>
    /// One-shot log latch shared by every caught exception in the undo, build, break, return and
    /// completion paths. After the first logged error, later failures only reach the player or
    /// return false.
    /// </summary>
    private bool warnedBuild;
    /// <summary>
    /// Created by BindReturns. Every method that starts or resumes a return refuses while it is
    /// null, except ResumeReturn, which queues instead.
    /// </summary>
    private ConstructionRefundRuntime? refunds;
    /// <summary>
    /// Site ids whose returns were asked for before a refund runtime existed. BindReturns resumes
    /// and clears them, and the set collapses duplicate requests.
    /// </summary>
    private readonly HashSet<string> pendingReturnLoads = new(StringComparer.Ordinal);
    /// <summary>
    /// Recreated on each Load and given every accepted commit through Update.
    /// </summary>
    private ConstructionCompletionRecovery? completionRecovery;
    /// <summary>
    /// Created lazily with ??= on first use, so every payment and return path shares one instance.
    /// </summary>
    private ConstructionPaymentPersistence? payments;
    /// <summary>
    /// Set by BlockPaymentMutations and cleared only by the next Load. It gates every mutation
    /// entry point and CommitState itself.
    /// </summary>
    private bool paymentMutationsBlocked;

    /// <summary>
    /// Load waits for the save to be available, so nothing is writable between construction and the
    /// first SaveGameLoaded. Dispose unsubscribes this handler.
    /// </summary>
    internal ConstructionSiteWorld(ICoreServerAPI api)
    {
        this.api = api;
        api.Event.SaveGameLoaded += Load;
    }

    /// <summary>
    /// True only while the registry loaded successfully and Dispose has not run.
    /// </summary>
    internal bool Writable => !disposed && registry is not null;

    /// <summary>
    /// Undo needs sneak, an empty active hotbar slot, a hit inside one of the site block's boxes
    /// and a shown state that can still be undone. These early checks use the block entity's state,
    /// so they cost little but may be stale.
    /// </summary>
    internal bool TryUndo(IPlayer player, BlockSelection? selection)
    {
        if (!Writable || paymentMutationsBlocked || !player.Entity.Controls.Sneak ||
            player.InventoryManager.ActiveHotbarSlot?.Empty != true || selection?.HitPosition is null ||
            api.World.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityConstructionSite part ||
            part.State is not { } shown || !ConstructionUndo.Available(shown) ||
            !ConstructionInteractionGeometry.Contains(part.Boxes(true), selection.HitPosition)) return false;
        try
        {
            // Wear is settled on the controller before the exclusive section, so the registry copy
            // read inside already includes it.
            GondolaCableCarModSystem? mod = GondolaCableCarModSystem.For(api);
            BlockEntityConstructionSite? controller = part.Master;
            if (controller is not null) mod!.RollerWear?.SettleConstruction(controller);
            return building.TryExclusive(shown.SiteId, player.PlayerUID, () =>
            {
                ConstructionSiteState? before = Find(shown.SiteId);
                // These checks repeat under the lock. The registry revision must equal the block
                // entity's, so a player can't undo a stage that has changed since it was
                // displayed. Grouped large sites are excluded, and the player must still be in the
                // site's dimension with sneak held and an empty hand.
                if (before is null || before.Revision != part.State?.Revision || !ConstructionUndo.Available(before) ||
                    mod!.LargeWorld?.GroupsSite(before) == true || player.Entity.Pos.Dimension != before.Dimension ||
                    !player.Entity.Controls.Sneak || player.InventoryManager.ActiveHotbarSlot?.Empty != true) return false;
                // HitPosition is relative to the selected block, so adding the block coordinates
                // gives the world point. For example, block (10,64,5) with hit (0.5,1,0.25) gives
                // (10.5,65,5.25).
                Vec3d target = new(selection.Position.X + selection.HitPosition.X, selection.Position.Y + selection.HitPosition.Y,
                    selection.Position.Z + selection.HitPosition.Z);
                // Reach is compared as squared distance from the eye to that point. A picking
                // range of 5 allows up to (5.25)^2 = 27.5625. The controller position must also
                // grant BuildOrBreak access.
                if (player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos).SquareDistanceTo(target) >
                    Math.Pow(player.WorldData.PickingRange + .25, 2) ||
                    !api.World.Claims.TryAccess(player, ConstructionSiteGeometry.Controller(before), EnumBlockAccessFlags.BuildOrBreak))
                    return false;
                // The undo runs on a deep clone, so before keeps the committed values for the
                // payment step and the revision check. TryLast removes the last stage from the
                // clone and refuses if it can't.
                ConstructionSiteState after = Serializer.DeepClone(before);
                if (!ConstructionUndo.TryLast(after, before.Revision)) return false;
                // These are the cells the removed stage occupied: the cabin map, the large-single
                // montage at the clone's built count, or the next assembly computed from shape
                // assets. A missing shape throws and lands in the catch below.
                IEnumerable<CollisionCell> cells;
                if (CabinAssemblyAssets.IsCabin(after)) cells = CabinAssemblyAssets.Map(api, after, true).Keys;
                else if (LargeSingleConstructionAssembly.TryKind(after.ProfileCode, out _))
                    cells = LargeSingleSiteAssets.Geometry(api, after).At(after.Built.Count).Montage.Keys;
                else
                    cells = ConstructionSiteGeometry.NextAssembly(after, name =>
                        Shape.TryGet(api, new AssetLocation("gondolacablecar", "shapes/block/" + name + ".json")) ??
                        throw new InvalidOperationException("Missing undo montage."), mod.Config).Keys;
                // Cell offsets are relative to the site origin in its dimension. Any cell without
                // BuildOrBreak access, or with an unloaded chunk, refuses the whole undo.
                if (cells.Any(c =>
                    {
                        var cell = new BlockPos(before.X + c.X, before.Y + c.Y, before.Z + c.Z, before.Dimension);
                        return !api.World.Claims.TryAccess(player, cell, EnumBlockAccessFlags.BuildOrBreak) ||
                            api.World.BlockAccessor.GetChunkAtBlockPos(cell) is null;
                    })) return false;
                // The credit is worked out from the pre-undo state and the player's creative mode.
                // The resolver picks a block or an item lookup by item class.
                ItemStack[] credit = ConstructionUndo.Materials(before, player.WorldData.CurrentGameMode == EnumGameMode.Creative,
                    (code, kind) => kind == EnumItemClass.Block ? api.World.GetBlock(code) : (CollectibleObject)api.World.GetItem(code));
                // The credit must fit into the player's slots before anything is persisted. If it
                // doesn't, the player sees the "full" error and the registry is unchanged.
                if (!ConstructionPayment.TryReserveCredit(api.World, SmallSpoolPayment.PlayerSlots(player), credit,
                        out ConstructionPayment payment))
                {
                    if (player is IServerPlayer full) full.SendIngameError("construction-undo",
                        Lang.GetL(full.LanguageCode, "gondolacablecar:construction-undo-full"));
                    return false;
                }
                // The reserved payment is disposed when this block exits, whether the undo
                // succeeds or is refused.
                using (payment)
                {
                    ConstructionPaymentPersistence persistence = payments ??= new(api);
                    // With nothing to credit, the undo is persisted without touching inventory and
                    // the empty payment is committed here. Otherwise PayStage persists the undone
                    // state together with the credit.
                    if (credit.Length == 0)
                    {
                        if (!persistence.UndoWithoutInventory(before, after, this)) return false;
                        payment.Commit();
                    }
                    else if (!persistence.PayStage(player, before, after, payment, this, false, true)) return false;
                    ConstructionSounds.Build(api.World, selection.Position);
                    return true;
                }
            });
        }
        catch (Exception exception)
        {
            // Any exception is logged at most once across these paths, and the player is told undo
            // is unavailable. Nothing already saved is rolled back here.
            if (!warnedBuild) api.Logger.Error("[GondolaCableCar] Construction undo preserved for recovery: {0}", exception);
            warnedBuild = true;
            if (player is IServerPlayer server) server.SendIngameError("construction-undo",
                Lang.GetL(server.LanguageCode, "gondolacablecar:construction-undo-unavailable"));
            return false;
        }
    }

    /// <summary>
    /// True only if the registry holds a refund in the Complete phase and the bound refund runtime
    /// also confirms it. It is false before BindReturns.
    /// </summary>
    internal bool ReturnDurablyComplete(string id) =>
        Find(id) is { } site && site.Refund?.Phase == ConstructionRefundPhase.Complete && refunds?.Confirms(site) == true;

    /// <summary>
    /// Only the next Load clears this flag.
    /// </summary>
    internal void BlockPaymentMutations() => paymentMutationsBlocked = true;

    /// <summary>
    /// A missing large world counts as not grouping the site, since the check is != true. The
    /// registry gets the final say on conflicts.
    /// </summary>
    internal bool CanPlace(ConstructionSiteState site) =>
        Writable && !paymentMutationsBlocked && GondolaCableCarModSystem.For(api)?.LargeWorld?.GroupsSite(site) != true &&
        registry!.CanPlace(site);

    /// <summary>
    /// Survival placements are paid through PayStage, with the site as both its before and after
    /// state. Creative placements are recorded with PlaceCreative, and the payment is committed
    /// here without PayStage.
    /// </summary>
    internal bool PayPlacement(IPlayer player, ConstructionSiteState site, ConstructionPayment payment)
    {
        if (!CanPlace(site)) return false;
        if (player.WorldData.CurrentGameMode != EnumGameMode.Creative)
            return (payments ??= new(api)).PayStage(player, site, site, payment, this, true, false);
        if (!(payments ??= new(api)).PlaceCreative(site, this)) return false;
        payment.Commit();
        return true;
    }

    /// <summary>
    /// Installs the world footprint of a site whose placement is already paid. The diagnostic, if
    /// given, gets every rejection reason. An exception is logged once and returned as false, so
    /// the paid record stays for a later TryResumePlacement.
    /// </summary>
    internal bool InstallPaidPlacement(IPlayer player, ConstructionSiteState site, FoundationBuildDiagnostic? diagnostic = null)
    {
        if (!Writable || paymentMutationsBlocked)
        {
            diagnostic?.Reject($"placement: writable={Writable} paymentBlocked={paymentMutationsBlocked}");
            return false;
        }
        try
        {
            return ConstructionPlacementInstaller.TryInstall(api, player, site, diagnostic is null ? null : diagnostic.Reject);
        }
        catch (Exception exception)
        {
            diagnostic?.Reject($"placement: exception {exception}");
            if (!warnedBuild) api.Logger.Error("[GondolaCableCar] Paid construction footprint preserved for retry: {0}", exception);
            warnedBuild = true;
            return false;
        }
    }

    /// <summary>
    /// Runs the installation under the site lock. A lock that can't be taken, a missing site and a
    /// failed install all give false with the same diagnostic message.
    /// </summary>
    internal bool TryResumePlacement(IPlayer player, string id, FoundationBuildDiagnostic? diagnostic = null)
    {
        bool resumed = building.TryExclusive(id, player.PlayerUID, () =>
            Find(id) is { } site && InstallPaidPlacement(player, site, diagnostic));
        if (!resumed) diagnostic?.Reject("placement: exclusive operation unavailable or site missing");
        return resumed;
    }

    /// <summary>
    /// Starts or resumes the material return for a completed structure. On the first call the site
    /// has no refund, so materials are prepared, converted to return tickets, stored on the site
    /// and committed. On later calls that step is skipped, and the stored refund is only checked
    /// against this request. Both paths then confirm the return and call Resume to drive delivery.
    /// </summary>
    internal bool PrepareFinishedReturn(ConstructionSiteState source, RollerWearState wear, IPlayer? player, BlockPos drop,
        ItemStack[]? additionalStacks = null, bool? creativeOverride = null, string mediumCircuitId = "", string fixedOperation = "")
    {
        if (!Writable || paymentMutationsBlocked || refunds is null) return false;
        try
        {
            // Returns triggered without a player take the lock under the owner name "environment".
            return building.TryExclusive(source.SiteId, player?.PlayerUID ?? "environment", () =>
            {
                ConstructionSiteState? site = Find(source.SiteId);
                // The request must point at the same completed build: complete phase, same
                // completion operation id and same profile. A stale source object therefore can't
                // return another build's materials.
                if (site is null || site.Phase != ConstructionCompletionPhase.Complete ||
                    site.CompletionOperationId != source.CompletionOperationId || site.ProfileCode != source.ProfileCode) return false;
                if (!GroupReturnMatches(site, fixedOperation)) return false;
                // A requested medium circuit id is accepted if either the circuit currently owning
                // the structure or the id already stored on the refund matches it.
                if (mediumCircuitId.Length != 0 &&
                    GondolaCableCarModSystem.For(api)?.MediumCircuits?.FindStructure(site.SiteId)?.CircuitId != mediumCircuitId &&
                    site.Refund?.MediumCircuitId != mediumCircuitId) return false;
                // The override wins. Otherwise the return is creative only when a player is
                // present and in creative mode, so a return with no player counts as survival.
                bool creative = creativeOverride ?? (player?.WorldData.CurrentGameMode == EnumGameMode.Creative);
                if (site.Refund is null)
                {
                    // Every reserved cell must be in a loaded chunk. Claims are checked only when
                    // a player is involved.
                    if (ConstructionSiteGeometry.ReservedPositions(api, site, GondolaCableCarModSystem.For(api)!.Config).Any(pos =>
                            api.World.BlockAccessor.GetChunkAtBlockPos(pos) is null ||
                            player is not null && !api.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak)))
                        return false;
                    ItemStack[] returned = ConstructionRefundMaterials.PrepareFinished(site, wear, creative,
                        (code, kind) => kind == EnumItemClass.Block ? api.World.GetBlock(code) : (CollectibleObject)api.World.GetItem(code));
                    // Extra stacks are added only in survival, and cloned so the caller's stacks
                    // stay separate from the return batch.
                    if (!creative && additionalStacks is not null)
                        returned = returned.Concat(additionalStacks.Select(s => s.Clone())).ToArray();
                    // A fixed operation id, used by grouped removals, is kept as given. Otherwise
                    // each return gets a fresh id.
                    string operation = fixedOperation.Length == 0 ? Guid.NewGuid().ToString("N") : fixedOperation;
                    var save = (SaveGame)api.WorldManager.SaveGame;
                    // Each prepared return entity takes the next id from the save's LastEntityId.
                    // Checked arithmetic makes an overflow throw into the catch instead of
                    // wrapping.
                    VirtualTransportReturnBatch tickets = NativeTransportReturnPreparation.PrepareItems(returned,
                        new VirtualTransportToken(operation, 1), ReturnDestination(site, drop), api.World,
                        () => save.LastEntityId = checked(save.LastEntityId + 1));
                    // The revision is captured before BeginRefund, so TryCommit refuses if another
                    // commit landed in between.
                    long revision = site.Revision;
                    if (!site.BeginRefund(revision, operation, tickets, creative, mediumCircuitId, false) ||
                        !TryCommit(site, revision)) return false;
                }
                // A resumed refund must agree with this request on creative mode, circuit id and,
                // when one is fixed, operation id. A mismatch refuses instead of changing the
                // stored refund.
                if (site.Refund!.Creative != creative || site.Refund.MediumCircuitId != mediumCircuitId ||
                    fixedOperation.Length != 0 && site.Refund.OperationId != fixedOperation) return false;
                // An ungrouped large-single control must first remove its owner record through
                // ConfirmFinishedRemoval. Every other return is confirmed directly.
                if (site.ProfileCode == "large-single-control" && fixedOperation.Length == 0)
                {
                    if (!ConfirmFinishedRemoval(site)) return false;
                }
                else ConfirmReturn(site);
                refunds.Resume(site.SiteId);
                return true;
            });
        }
        catch (Exception exception)
        {
            if (!warnedBuild) api.Logger.Error("[GondolaCableCar] Finished structure retained while material returns await confirmation: {0}", exception);
            warnedBuild = true;
            return false;
        }
    }

    /// <summary>
    /// Handles a completed medium-loop structure that has no registry entry yet. If an entry
    /// already exists, it must be the legacy refund for the same circuit, completion and creative
    /// mode, and then it is only confirmed and resumed.
    /// </summary>
    internal bool PrepareLegacyLoopReturn(ConstructionSiteState source, string circuitId, ItemStack[] extras, BlockPos drop, bool creative)
    {
        if (!Writable || paymentMutationsBlocked || refunds is null) return false;
        ConstructionSiteState? existing = Find(source.SiteId);
        if (existing is not null)
        {
            if (existing.Refund?.LegacyCompleteStructure != true || existing.Refund.MediumCircuitId != circuitId ||
                existing.CompletionOperationId != source.CompletionOperationId || existing.Refund.Creative != creative) return false;
            ConfirmReturn(existing);
            refunds.Resume(existing.SiteId);
            return true;
        }
        MediumCircuitRecord? circuit = GondolaCableCarModSystem.For(api)?.MediumCircuits?.FindStructure(source.SiteId);
        MediumLoopStructureRecord? structure = circuit?.Structures.SingleOrDefault(s => s.Id == source.SiteId);
        // Otherwise the structure must still sit in the named circuit, and its record must match
        // the source.
        if (circuit?.CircuitId != circuitId || structure is null || !MediumLegacyReturn.Matches(structure, source)) return false;
        // A clone of the source gets the refund, using the completion operation id as its
        // operation id. It is persisted, inserted into the registry as a confirmed return
        // checkpoint, then accepted and resumed.
        ConstructionSiteState site = Serializer.DeepClone(source);
        ItemStack[] returned = ConstructionRefundMaterials.Prepare(site, creative,
            (code, kind) => kind == EnumItemClass.Block ? api.World.GetBlock(code) : (CollectibleObject)api.World.GetItem(code));
        // Extras are cloned and added only in survival.
        if (!creative) returned = returned.Concat(extras.Select(s => s.Clone())).ToArray();
        var save = (SaveGame)api.WorldManager.SaveGame;
        VirtualTransportReturnBatch tickets = NativeTransportReturnPreparation.PrepareItems(returned,
            new VirtualTransportToken(site.CompletionOperationId, 1),
            new NativeTransportDestination(drop.ToVec3d().Add(.5, .5, .5), 0f, drop.dimension, null), api.World,
            () => save.LastEntityId = checked(save.LastEntityId + 1));
        if (!site.BeginRefund(site.Revision, site.CompletionOperationId, tickets, creative, circuitId, false)) return false;
        site.Refund!.LegacyCompleteStructure = true;
        (payments ??= new(api)).PersistReturn(site, null);
        registry!.RecoverConfirmedReturns([new ConstructionReturnCheckpoint { WorldId = save.SavegameIdentifier, Site = site }]);
        refunds.AcceptConfirmed(site);
        refunds.Resume(site.SiteId);
        return true;
    }

    /// <summary>
    /// Tells whether the record that owned a finished structure is gone, which allows its return to
    /// be published. Utilities are checked only for an existing refund. For the other kinds, a
    /// store that is missing or not writable gives false.
    /// </summary>
    internal bool FinishedOwnerGone(ConstructionSiteState site)
    {
        if (ConstructionUtilities.IsUtility(site.ProfileCode)) return site.Refund is not null;
        GondolaCableCarModSystem mod = GondolaCableCarModSystem.For(api)!;
        if (LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out _))
            return mod.LargeWorld?.Writable == true && mod.LargeWorld.Store.FindNode(site.SiteId) is null;
        if (UsesMediumReturnOwner(site))
            return mod.MediumCircuits?.Writable == true && mod.MediumCircuits.FindStructure(site.SiteId) is null;
        // A site that is not treated as medium but is still found in a medium circuit is counted
        // as still owned.
        if (mod.MediumCircuits?.FindStructure(site.SiteId) is not null) return false;
        // Non-small profiles are owned by routes, small ones by small circuits.
        if (!ConstructionProfiles.All[site.ProfileCode].Small)
            return mod.RouteManager is not null && mod.RouteManager.GetRouteForNode("", site.SiteId) is null;
        return mod.SmallCircuits?.Writable == true && mod.SmallCircuits.FindStructure(site.SiteId) is null;
    }

    /// <summary>
    /// Confirms a finished return once the group allows publication and the owner is gone. It
    /// attaches the owning store's captured save, so the return and the owner's new state are
    /// persisted together.
    /// </summary>
    internal bool ConfirmFinishedRemoval(ConstructionSiteState site)
    {
        if (!GroupReturnMayPublish(site) || !FinishedOwnerGone(site)) return false;
        if (ConstructionUtilities.IsUtility(site.ProfileCode))
        {
            // A large-single control removes its control record from the large store before
            // capturing that store's save. If the removal fails, nothing is confirmed.
            if (site.ProfileCode == "large-single-control")
            {
                LargeSingleRouteStore? store = GondolaCableCarModSystem.For(api)?.LargeWorld?.Store;
                if (store is null || !LargeSingleControlStore.Remove(store, site)) return false;
                ConfirmReturn(site, store.CaptureOwnerSave());
            }
            else if (site.UtilityMediumLoop)
            {
                // For medium-loop utilities the circuit store must be writable. A station control
                // also removes its control power before the capture.
                MediumCircuitStore? circuits = GondolaCableCarModSystem.For(api)?.MediumCircuits;
                if (circuits?.Writable != true) return false;
                if (site.ProfileCode == "stationcontrol")
                    circuits.RemoveControlPower(site.StationId, ConstructionSiteGeometry.Origin(site));
                ConfirmReturn(site, circuits.CaptureTransportOwnerSave());
            }
            else ConfirmReturn(site);
            return true;
        }
        GondolaCableCarModSystem mod = GondolaCableCarModSystem.For(api)!;
        if (LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out _))
        {
            ConfirmReturn(site, mod.LargeWorld!.Store.CaptureOwnerSave());
            return true;
        }
        // The owner save is chosen in the same order FinishedOwnerGone checks owners: medium, then
        // small profile, then route manager.
        NativeTransportOwnerSave owner = UsesMediumReturnOwner(site) ? mod.MediumCircuits!.CaptureTransportOwnerSave()
            : ConstructionProfiles.All[site.ProfileCode].Small ? mod.SmallCircuits!.CaptureTransportOwnerSave()
            : mod.RouteManager!.CaptureTransportOwnerSave();
        ConfirmReturn(site, owner);
        return true;
    }

    /// <summary>
    /// Medium ownership applies to medium-loop profile codes, or to any site whose refund already
    /// names a circuit. A small-profile site whose refund names a circuit still uses the medium
    /// store.
    /// </summary>
    internal static bool UsesMediumReturnOwner(ConstructionSiteState site) =>
        MediumLoopConstructionProfiles.ByCode.ContainsKey(site.ProfileCode) || !string.IsNullOrEmpty(site.Refund?.MediumCircuitId);

    /// <summary>
    /// Without an owner save, a return that the runtime already confirms is not persisted again.
    /// With an owner save it is always persisted, so the owner state gets written. After
    /// persisting, the runtime accepts the site.
    /// </summary>
    private void ConfirmReturn(ConstructionSiteState site, NativeTransportOwnerSave? owner = null)
    {
        if (owner is null && refunds!.Confirms(site)) return;
        (payments ??= new(api)).PersistReturn(site, owner);
        refunds!.AcceptConfirmed(site);
    }

    /// <summary>
    /// Resets per-save state first, so a reload never keeps the previous save's registry or payment
    /// block.
    /// </summary>
    private void Load()
    {
        completionRecovery?.Dispose();
        completionRecovery = null;
        registry = null;
        paymentMutationsBlocked = false;
        try
        {
            ISaveGame saveGame = api.WorldManager.SaveGame;
            SaveGame? save = saveGame as SaveGame;
            if (save is null) throw new InvalidOperationException("Construction recovery requires a native world save.");
            // A new save may have no mod data. An empty dictionary lets the prefix scans below
            // run.
            save.ModData ??= new ConcurrentDictionary<string, byte[]>();
            // Each return checkpoint stored under the return prefix is decoded together with this
            // save's identifier.
            var checks = save.ModData.Where(pair => pair.Key.StartsWith("gondolacablecar:construction-return-", StringComparison.Ordinal))
                .Select(pair => ConstructionReturnCheckpoint.Decode(pair.Key, pair.Value, save.SavegameIdentifier))
                .ToArray();
            // The registry's writer stores straight back into the save under SaveKey.
            var source = new ConstructionSiteRegistry(save.GetData(SaveKey),
                bytes => api.WorldManager.SaveGame.StoreData(SaveKey, bytes));
            // Confirmed returns are applied before payment recovery, so that recovery sees the
            // returns already in place.
            source.RecoverConfirmedReturns(checks);
            if (save.ModData.Keys.Any(key => key.StartsWith("gondolacablecar:construction-payment-", StringComparison.Ordinal)))
                (payments ??= new(api)).Recover(source);
            // Raises LastEntityId above every entity id already reserved by a stored refund, so
            // new return entities can't reuse them. With 100 saved and refund entities 95 and 120,
            // the result is 120. With no refunds the default is 0 and 100 stays.
            save.LastEntityId = Math.Max(save.LastEntityId, source.Snapshot()
                .Where(s => s.Refund is not null).SelectMany(s => s.Refund!.Batch.Entities)
                .Select(entity => entity.EntityId).DefaultIfEmpty(0).Max());
            // The registry is assigned only after every recovery step succeeds. An exception
            // leaves it null and the save data untouched.
            registry = source;
            completionRecovery = new(api, this);
        }
        catch (Exception exception)
        {
            api.Logger.Error("[GondolaCableCar] Construction data could not be loaded; original save preserved: {0}", exception);
        }
    }

    /// <summary>
    /// When not writable these return null, an empty array and false.
    /// </summary>
    internal ConstructionSiteState? Find(string id) => Writable ? registry!.Find(id) : null;
    internal ConstructionSiteState[] Snapshot() => Writable ? registry!.Snapshot() : Array.Empty<ConstructionSiteState>();
    internal bool HasReturn(string id) => Writable && registry!.HasReturn(id);

    /// <summary>
    /// Without a large world, only ungrouped requests match, that is, those with an empty operation
    /// id. Otherwise the large world decides.
    /// </summary>
    private bool GroupReturnMatches(ConstructionSiteState site, string operation)
    {
        LargeSingleWorld? large = GondolaCableCarModSystem.For(api)?.LargeWorld;
        return large is null ? operation.Length == 0 : large.GroupReturnMatches(site, operation);
    }

    /// <summary>
    /// Publication is refused only when a large world exists and says no.
    /// </summary>
    internal bool GroupReturnMayPublish(ConstructionSiteState site) =>
        GondolaCableCarModSystem.For(api)?.LargeWorld?.GroupReturnMayPublish(site) != false;

    internal bool ReturnOwnerAllowsPublication(ConstructionSiteState site) => GroupReturnMayPublish(site);

    /// <summary>
    /// Both branches aim at the centre of the drop block in its dimension. Drop (10,64,-3) gives
    /// (10.5,64.5,-2.5).
    /// </summary>
    internal static NativeTransportDestination ReturnDestination(ConstructionSiteState site, BlockPos drop) =>
        site.ProfileCode == "large-single-control" || LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out _) ||
            CabinAssemblyAssets.IsCabin(site)
            ? new(new Vec3d(drop.X + .5, drop.Y + .5, drop.Z + .5), 0f, drop.dimension)
            : new(drop.ToVec3d().Add(.5, .5, .5), 0f, drop.dimension);

    /// <summary>
    /// Does nothing if completion recovery hasn't been created by a successful Load.
    /// </summary>
    internal void ResumeCompletion(string id) => completionRecovery?.Queue(id);
    /// <summary>
    /// Replaces the refund runtime for a new transport session, disposing the old one. It then
    /// resumes every return queued while no runtime existed.
    /// </summary>
    internal void BindReturns(VirtualTransportServerSession session)
    {
        refunds?.Dispose();
        refunds = new(api, this, session);
        foreach (string id in pendingReturnLoads) refunds.Resume(id);
        pendingReturnLoads.Clear();
    }
    internal void ResumeReturn(string siteId)
    {
        // Before BindReturns, only sites that actually hold a return are queued. Afterwards the
        // return resumes at once, and exceptions are logged once.
        if (refunds is null) { if (HasReturn(siteId)) pendingReturnLoads.Add(siteId); return; }
        try { refunds?.Resume(siteId); }
        catch (Exception exception)
        {
            if (!warnedBuild) api.Logger.Error("[GondolaCableCar] Construction return preserved while its loaded site is unavailable: {0}", exception);
            warnedBuild = true;
        }
    }
    /// <summary>
    /// Starts dismantling an in-progress site through the block at pos. Completed sites are refused
    /// here and go through PrepareFinishedReturn instead.
    /// </summary>
    internal bool TryBreak(BlockPos pos, IPlayer? player, bool stationUtilityRemoval = false, bool? creativeOverride = null,
        string fixedOperation = "")
    {
        if (!Writable || paymentMutationsBlocked || refunds is null || api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityConstructionSite part) return false;
        string id = part.SiteId;
        try
        {
            BlockEntityConstructionSite? controller = part.Master;
            if (controller is not null) GondolaCableCarModSystem.For(api)?.RollerWear?.SettleConstruction(controller);
            return building.TryExclusive(id, player?.PlayerUID ?? "environment", () =>
            {
                ConstructionSiteState? registered = Find(id);
                if (registered is null || registered.Phase != ConstructionCompletionPhase.InProgress) return false;
                if (!GroupReturnMatches(registered, fixedOperation)) return false;
                // A medium-loop utility can't be broken while its circuit's route is locked,
                // unless the call is a station utility removal.
                if (registered.UtilityMediumLoop && !stationUtilityRemoval &&
                    VirtualTransportInteractionLocks.IsRouteLocked(api.World, false,
                        GondolaCableCarModSystem.For(api)?.MediumCircuits?.OwningCircuitId(registered.StationId) ?? "")) return false;
                // A site that already has a refund just resumes delivery, so repeated breaks are
                // harmless.
                if (registered.Refund is not null) { refunds.Resume(id); return true; }
                BlockPos[] footprint = ConstructionSiteGeometry.ReservedPositions(api, registered,
                    GondolaCableCarModSystem.For(api)!.Config).ToArray();
                // Pos must belong to the site's footprint. The whole footprint must be loaded and,
                // for a player, accessible.
                if (!footprint.Contains(pos) || footprint.Any(cell => api.World.BlockAccessor
                        .GetChunkAtBlockPos(cell) is null ||
                        player is not null && !api.World.Claims.TryAccess(player, cell, EnumBlockAccessFlags.BuildOrBreak)))
                    return false;
                // Players get a wider reach here than elsewhere: (PickingRange + 1.75)^2, so a
                // range of 5 allows 45.5625, measured to the block centre. Station utility
                // removals and calls without a player skip this check.
                if (player is not null && !stationUtilityRemoval &&
                    (player.Entity.Pos.Dimension != registered.Dimension ||
                     player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos)
                         .SquareDistanceTo(pos.ToVec3d().Add(.5, .5, .5)) >
                     Math.Pow(player.WorldData.PickingRange + 1.75, 2))) return false;
                bool creative = creativeOverride ?? (player?.WorldData.CurrentGameMode == EnumGameMode.Creative);
                ItemStack[] returned = ConstructionRefundMaterials.Prepare(registered, creative,
                    (code, kind) => kind == EnumItemClass.Block ? api.World.GetBlock(code) : (CollectibleObject)api.World.GetItem(code));
                string operation = fixedOperation.Length == 0 ? Guid.NewGuid().ToString("N") : fixedOperation;
                var save = (SaveGame)api.WorldManager.SaveGame;
                VirtualTransportReturnBatch tickets = NativeTransportReturnPreparation.PrepareItems(returned,
                    new VirtualTransportToken(operation, 1), ReturnDestination(registered, pos), api.World,
                    () => save.LastEntityId = checked(save.LastEntityId + 1));
                long beforeRevision = registered.Revision;
                if (!registered.BeginRefund(beforeRevision, operation, tickets, creative) || !TryCommit(registered, beforeRevision)) return false;
                refunds.Resume(id);
                // Planner selections that still point at the dismantled site are cleared for every
                // online player.
                foreach (var online in api.World.AllOnlinePlayers)
                    if (GondolaUtil.ReadPlannerSelection(online.Entity).NodeId == id)
                        GondolaUtil.ClearPlannerSelection(online.Entity);
                return true;
            });
        }
        catch (Exception exception)
        {
            if (!warnedBuild) api.Logger.Error("[GondolaCableCar] Construction dismantling preserved for retry: {0}", exception);
            warnedBuild = true;
            return false;
        }
    }

    /// <summary>
    /// Picks up a finished cabin assembly as an item, using the lifting tool. ErrorCode starts as
    /// the general "unavailable" key and ends empty on success or holding the specific failure.
    /// </summary>
    internal bool TryPickUpCabin(IPlayer player, BlockSelection? selection, out string errorCode)
    {
        errorCode = "gondolacablecar:cabin-assembly-pickup-unavailable";
        if (!Writable || paymentMutationsBlocked || refunds is null || selection?.HitPosition is null ||
            player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is not ItemGondolaLiftingTool ||
            api.World.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityConstructionSite part) return false;
        try
        {
            // The lambda can't assign the out parameter, so it writes this local, which is copied
            // out after the lock.
            string failure = errorCode;
            bool picked = building.TryExclusive(part.SiteId, player.PlayerUID, () =>
            {
                ConstructionSiteState? site = Find(part.SiteId);
                if (site is null || !CabinAssemblyAssets.IsCabin(site) || site.Phase != ConstructionCompletionPhase.InProgress ||
                    player.Entity.Pos.Dimension != site.Dimension) return false;
                // An existing refund is resumed only if it is a cabin-product pickup. A
                // dismantling refund refuses.
                if (site.Refund is not null)
                {
                    if (!site.Refund.CabinProduct) return false;
                    refunds.Resume(site.SiteId);
                    return true;
                }
                // Only a fully built cabin, one with no next stage, can be picked up.
                if (site.NextStage() is not null) return false;
                var footprint = ConstructionSiteGeometry.ReservedPositions(api, site, GondolaCableCarModSystem.For(api)!.Config);
                if (!footprint.Contains(selection.Position) ||
                    footprint.Any(cell => api.World.BlockAccessor.GetChunkAtBlockPos(cell) is null ||
                        !api.World.Claims.TryAccess(player, cell, EnumBlockAccessFlags.BuildOrBreak))) return false;
                Vec3d target = selection.Position.ToVec3d().Add(selection.HitPosition);
                if (player.Entity.Pos.XYZ.AddCopy(player.Entity.LocalEyePos).SquareDistanceTo(target) >
                    Math.Pow(player.WorldData.PickingRange + .25, 2)) return false;
                // Refused while any online player stands inside the footprint, with its own error
                // key.
                if (api.World.AllOnlinePlayers.Any(p => CabinPickupDelivery.InsideConstructionArea(footprint, p.Entity.Pos, site.Dimension)))
                {
                    failure = "gondolacablecar:cabin-assembly-pickup-occupied";
                    return false;
                }
                if (!CabinPickupDelivery.TryPrepare(player, CabinConstructionProfiles.ByCode[site.ProfileCode].ItemCode,
                        out CabinPickupRequest? request, out string? reason))
                {
                    failure = reason!;
                    return false;
                }
                // The product goes to the player's position in the site's dimension, carrying the
                // prepared pickup request. It is always marked non-creative and as a cabin
                // product.
                ItemStack product = CabinAssemblyOutput.Prepare(site, code => api.World.GetItem(code));
                string operation = Guid.NewGuid().ToString("N");
                var save = (SaveGame)api.WorldManager.SaveGame;
                VirtualTransportReturnBatch ticket = NativeTransportReturnPreparation.PrepareItems([product],
                    new VirtualTransportToken(operation, 1), new NativeTransportDestination(
                        new Vec3d(player.Entity.Pos.X, player.Entity.Pos.Y + .5, player.Entity.Pos.Z),
                        0f, site.Dimension, request), api.World,
                    () => save.LastEntityId = checked(save.LastEntityId + 1));
                long revision = site.Revision;
                if (!site.BeginRefund(revision, operation, ticket, false, cabinProduct: true) ||
                    !TryCommit(site, revision)) return false;
                refunds.Resume(site.SiteId);
                return true;
            });
            errorCode = picked ? string.Empty : failure;
            return picked;
        }
        catch (Exception exception)
        {
            if (!warnedBuild) api.Logger.Error("[GondolaCableCar] Cabin assembly pickup retained for retry: {0}", exception);
            warnedBuild = true;
            return false;
        }
    }

    /// <summary>
    /// Completes a non-cabin site whose completion data is valid, when the player hits a reserved
    /// cell within reach. Completion effects are created for this player and the current wear.
    /// </summary>
    internal bool TryComplete(IPlayer player, string siteId, BlockSelection? selection, RollerWearState currentWear)
    {
        if (!Writable || paymentMutationsBlocked || selection?.HitPosition is null) return false;
        try
        {
            return building.TryExclusive(siteId, player.PlayerUID, () =>
            {
                ConstructionSiteState? mutable = Find(siteId);
                if (mutable is not null && CabinAssemblyAssets.IsCabin(mutable)) return false;
                if (!CompletedConstructionData.Valid(mutable) || player.Entity.Pos.Dimension != mutable!.Dimension ||
                    GondolaCableCarModSystem.For(api)?.LargeWorld?.GroupsSite(mutable) == true) return false;
                Vec3d target = selection.Position.ToVec3d().Add(selection.HitPosition);
                if (player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos).SquareDistanceTo(target) >
                    Math.Pow(player.WorldData.PickingRange + .25, 2)) return false;
                GondolaCableCarModSystem? m = GondolaCableCarModSystem.For(api);
                if (!ConstructionSiteGeometry.ReservedPositions(api, mutable, m!.Config).Contains(selection.Position))
                    return false;
                IConstructionCompletionEffects natives = ConstructionNativeCompletion.Create(api, player, mutable, currentWear);
                // Resume gets Find and TryCommit, so every step it commits passes the same
                // revision and block checks. On success, ready station supports are completed as
                // well.
                bool completed = ConstructionCompletion.Resume(siteId, Find, TryCommit, natives);
                if (completed) CompleteReadyStationSupports(player, siteId);
                return completed;
            });
        }
        catch (Exception exception)
        {
            if (!warnedBuild) api.Logger.Error("[GondolaCableCar] Construction completion remains saved for recovery: {0}", exception);
            warnedBuild = true;
            return false;
        }
    }

    /// <summary>
    /// Returns the supports of a station: sites with its station id other than the station itself,
    /// with no refund, not complete, and with valid completion data.
    /// </summary>
    internal static ConstructionSiteState[] ReadyStationSupports(string stationId, IEnumerable<ConstructionSiteState> sites) =>
        sites.Where(s => s.StationId == stationId && s.SiteId != stationId && s.Refund is null &&
            s.Phase != ConstructionCompletionPhase.Complete && CompletedConstructionData.Valid(s)).ToArray();

    /// <summary>
    /// Lets the owner finish a paid site later. Cabins resume their placement instead, and the
    /// controller chunk must be loaded.
    /// </summary>
    internal bool TryResumeCompletion(IPlayer player, string id)
    {
        if (!Writable || paymentMutationsBlocked) return false;
        try
        {
            ConstructionSiteState? site = Find(id);
            if (site is null || site.OwnerUid != player.PlayerUID || !ConstructionCompletionIndex.Eligible(site) ||
                site.Dimension != player.Entity.Pos.Dimension) return false;
            if (CabinAssemblyAssets.IsCabin(site)) return TryResumePlacement(player, id);
            BlockPos controller = ConstructionSiteGeometry.Controller(site);
            if (api.World.BlockAccessor.GetChunkAtBlockPos(controller) is null) return false;
            var gondola = GondolaCableCarModSystem.For(api);
            // Wear is settled only when the controller block entity belongs to this site id.
            if (api.World.BlockAccessor.GetBlockEntity(controller) is BlockEntityConstructionSite part &&
                part.SiteId == id) gondola!.RollerWear?.SettleConstruction(part);
            bool completed = building.TryExclusive(id, player.PlayerUID, () =>
            {
                ConstructionSiteState? registered = Find(id);
                if (registered is null || registered.OwnerUid != player.PlayerUID || !ConstructionCompletionIndex.Eligible(registered))
                    return false;
                // A creative complete kit with stages still open is first rebuilt and committed
                // against the registered revision. Completion then resumes from the rebuilt state.
                if (registered.CreativeCompleteKit && registered.NextStage() is not null)
                {
                    var rebuilt = MediumCreativeCompletion.Prepare(registered, code =>
                        api.World.GetItem(new AssetLocation("gondolacablecar", code)) is { } item ? new ItemStack(item, 1) : null,
                        api.World.Calendar.TotalHours);
                    if (!TryCommit(rebuilt, registered.Revision)) return false;
                    registered = rebuilt;
                }
                return ConstructionCompletion.Resume(id, Find, TryCommit, ConstructionNativeCompletion.Create(
                    api, player, registered, ConstructionWear.Read(registered)));
            });
            if (completed) CompleteReadyStationSupports(player, id);
            return completed;
        }
        catch (Exception exception)
        {
            if (!warnedBuild) api.Logger.Error("[GondolaCableCar] Paid construction preserved for a later completion attempt: {0}", exception);
            warnedBuild = true;
            return false;
        }
    }

    /// <summary>
    /// Each support is tried under its own lock, and its result is ignored, so one refusal doesn't
    /// stop the rest. Supports in another dimension or with an unloaded controller are skipped.
    /// </summary>
    private void CompleteReadyStationSupports(IPlayer player, string stationId)
    {
        foreach (var pending in ReadyStationSupports(stationId, Snapshot())
                     .Where(site => site.Dimension == player.Entity.Pos.Dimension))
        {
            BlockPos controller = ConstructionSiteGeometry.Controller(pending);
            if (api.World.BlockAccessor.GetChunkAtBlockPos(controller) is null) continue;
            var gondola = GondolaCableCarModSystem.For(api);
            if (api.World.BlockAccessor.GetBlockEntity(controller) is BlockEntityConstructionSite part)
                gondola!.RollerWear?.SettleConstruction(part);
            building.TryExclusive(pending.SiteId, player.PlayerUID, () =>
            {
                ConstructionSiteState? state = Find(pending.SiteId);
                if (state is null || state.StationId != stationId || state.Refund is not null || !CompletedConstructionData.Valid(state))
                    return false;
                IConstructionCompletionEffects natives = ConstructionNativeCompletion.Create(api, player, state,
                    ConstructionWear.Read(state));
                return ConstructionCompletion.Resume(state.SiteId, Find, TryCommit, natives);
            });
        }
    }

    /// <summary>
    /// Refuses only while payment mutations are blocked. Otherwise placement runs under the site
    /// lock and is passed this world for payments and commits.
    /// </summary>
    internal bool TryPlaceResolved(IPlayer player, ItemSlot slot, ConstructionSiteState site,
        BlockSelection? confirmation, GondolaCableCarConfig config)
    {
        if (paymentMutationsBlocked) return false;
        return building.TryExclusive(site.SiteId, player.PlayerUID, () =>
            ConstructionSitePlacement.TryPlaceResolved(api, player, slot, site, this, confirmation, config));
    }

    /// <summary>
    /// Builds the next stage of a site when the player hits its assembly point. A site with a
    /// pending placement first finishes installing.
    /// </summary>
    internal bool TryAssemble(IPlayer player, BlockSelection? selection, FoundationBuildDiagnostic? diagnostic = null)
    {
        if (!Writable || paymentMutationsBlocked)
        {
            diagnostic?.Reject($"build: writable={Writable} paymentBlocked={paymentMutationsBlocked}");
            return false;
        }
        if (selection?.HitPosition is null ||
            api.World.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityConstructionSite part ||
            part.State is not { } shownState || shownState.NextStage() is not { } stage ||
            !part.IsAssemblyPoint(selection.HitPosition)) { diagnostic?.Reject("build: native target, master, next stage or assembly hit unavailable"); return false; }
        if (GondolaCableCarModSystem.For(api)?.LargeWorld?.GroupsSite(shownState) == true) { diagnostic?.Reject("build: site belongs to a pending grouped removal"); return false; }
        if (shownState.Placement is not null && !TryResumePlacement(player, shownState.SiteId, diagnostic))
            return false;
        ItemStack? held = player.InventoryManager.ActiveHotbarSlot?.Itemstack;
        diagnostic?.Held(held);
        if (held is null) { diagnostic?.Reject("build: hand became empty"); return false; }
        try
        {
            GondolaCableCarModSystem? mod = GondolaCableCarModSystem.For(api);
            BlockEntityConstructionSite? controller = part.Master;
            if (controller is not null) mod!.RollerWear?.SettleConstruction(controller);
            ConstructionSiteState? candidate = Find(shownState.SiteId);
            // Checked before any payment: if the registry's next stage differs from the one shown,
            // the build is refused, so the player is never charged for a stage they didn't see.
            if (candidate?.NextStage()?.Code != stage.Code)
            {
                diagnostic?.Reject("build: registry stage changed; shown=" + stage.Code +
                    " registry=" + (candidate?.NextStage()?.Code ?? "none"));
                return false; // Refused before payment; the visible stage cue remains honest.
            }
            // TryBuild commits against this revision and stage code. The first callback authorizes
            // the registry row and runs before payment.
            bool built = building.TryBuild(shownState.SiteId, candidate.Revision, stage.Code, player.PlayerUID,
                Find, TryCommit,
                row =>
                {
                    // The excavation message depends on the plan revision: 1 or higher asks for
                    // foundations, lower asks for a pit.
                    if (!LargeSinglePlacementSpace.ExcavationClear(api, player, row,
                        diagnostic is null ? null : (pos, state) => diagnostic.Reject($"excavation: {state} at {pos}")))
                    { if (player is IServerPlayer clear) clear.SendIngameError("gondola-excavation",
                          Lang.GetL(clear.LanguageCode, row.PlanRevision >= 1 ? "gondolacablecar:construction-excavate-foundations" : "gondolacablecar:construction-excavate-pit"));
                      return false; }
                    if (row.UtilityMediumLoop || row.ProfileCode == "large-single-control")
                    {
                        if (!ConstructionUtilityPlacement.OwnerAvailable(api.World, row, player, out _))
                        {
                            diagnostic?.Reject("build: utility owner unavailable");
                            return false;
                        }
                    }
                    BlockPos controller = ConstructionSiteGeometry.Controller(row);
                    Vec3d target = selection.Position.ToVec3d().Add(selection.HitPosition);
                    if (player.Entity.Pos.Dimension != row.Dimension) { diagnostic?.Reject("build: player dimension mismatch"); return false; }
                    // Reach uses the same 0.25 margin as undo and completion, compared squared.
                    double distance = player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos).SquareDistanceTo(target), reach = Math.Pow(player.WorldData.PickingRange + 0.25, 2);
                    if (distance > reach) { diagnostic?.Reject($"build: out of reach; distanceSquared={distance} reachSquared={reach}"); return false; }
                    if (!api.World.Claims.TryAccess(player, controller, EnumBlockAccessFlags.BuildOrBreak))
                    { diagnostic?.Reject($"build: controller build permission denied at {controller}"); return false; }
                    // Reserved cells must already be marked for this site or be clear for deferred
                    // assembly. Other assembly cells only need a loaded chunk and build access.
                    var reserved = ConstructionSiteGeometry.ReservedPositions(api, row, mod!.Config)
                        .ToHashSet();
                    // The hit is checked again because the block entity may have changed between
                    // the first check and authorization.
                    if (!part.IsAssemblyPoint(selection.HitPosition))
                    { diagnostic?.Reject("build: assembly hit changed during authorization"); return false; }
                    return part.AssemblyPositions()
                        .All(pos => AssemblyCellAvailable(api, player, row, pos, reserved.Contains(pos),
                            diagnostic is null ? null : diagnostic.Reject));
                },
                () => SmallSpoolPayment.PlayerSlots(player),
                () => player.InventoryManager.ActiveHotbarSlot?.Itemstack, player.WorldData.CurrentGameMode == EnumGameMode.Creative, api.World.Calendar.TotalHours,
                api.World.Calendar.TotalDays,
                (before, after, payment) => (payments ?? (payments = new(api))).PayStage(
                    player, before, after, payment, this, false),
                () => { if (diagnostic is not null)
                        { List<(ConstructionIngredient Ingredient, int Shortage)> shortages = ConstructionMaterialFeedback.Shortages(SmallSpoolPayment.PlayerSlots(player), stage, held);
                            diagnostic.Reject("materials: missing " + string.Join(", ", shortages.Select(m => $"{m.Shortage}x {m.Ingredient.Material}"))); }
                        ConstructionMaterialFeedback.Send(player, stage, held); });
            if (!built) diagnostic?.Reject("build: coordinator/revision/payment commit rejected; no earlier spatial rejection");
            if (built) ConstructionSounds.Build(api.World, selection.Position);
            // After a paid build, a site that needs excavation installs its placement. The
            // diagnostic records whether that finished.
            if (built && LargeSinglePlacementSpace.NeedsExcavation(shownState) &&
                Find(shownState.SiteId) is { } paidSite)
            { bool installed = InstallPaidPlacement(player, paidSite, diagnostic); diagnostic?.Complete(installed ? "server-paid" : "server-paid-placement-pending"); }
            else if (built) diagnostic?.Complete("server-paid");
            // If the new state has valid completion data, completion is tried at once. Its result
            // doesn't change the returned build result.
            if (built && Find(shownState.SiteId) is { } result && CompletedConstructionData.Valid(result))
            {
                BlockEntityConstructionSite? installedController = part.Master;
                if (installedController is not null) mod!.RollerWear?.SettleConstruction(installedController);
                ConstructionSiteState finished = Find(shownState.SiteId)!;
                TryComplete(player, finished.SiteId, selection, ConstructionWear.Read(finished));
            }
            return built;
        }
        catch (Exception exception)
        {
            diagnostic?.Reject($"build: exception {exception}");
            if (!warnedBuild) api.Logger.Error("[GondolaCableCar] Construction interaction failed without discarding its saved state: {0}", exception);
            warnedBuild = true;
            return false;
        }
    }

    /// <summary>
    /// Checks one assembly cell. It must be in a loaded chunk and allow build access, and if
    /// reserved it must be marked for this site or clear for deferred assembly. Each refusal passes
    /// a reason string to the optional callback.
    /// </summary>
    internal static bool AssemblyCellAvailable(ICoreAPI api, IPlayer player, ConstructionSiteState site,
        BlockPos pos, bool reserved, Action<string>? rejected = null)
    {
        IBlockAccessor blocks = api.World.BlockAccessor;
        if (blocks.GetChunkAtBlockPos(pos) is null)
        {
            rejected?.Invoke($"assembly: unloaded chunk at {pos}");
            return false;
        }
        if (!api.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak))
        {
            rejected?.Invoke($"assembly: build permission denied at {pos}");
            return false;
        }
        if (!reserved) return true;
        BlockEntity? entity = blocks.GetBlockEntity(pos);
        if (entity is BlockEntityConstructionSite marked && marked.SiteId == site.SiteId ||
            LargeSinglePlacementSpace.DeferredAssemblyClear(api, player, site, pos)) return true;
        rejected?.Invoke($"assembly: reservation unavailable at {pos} block={blocks.GetBlock(pos).Code} entity={entity?.GetType().Name ?? "none"} owner={(entity as BlockEntityConstructionSite)?.SiteId ?? "none"}");
        return false;
    }

    internal bool TryCommit(ConstructionSiteState state, long expectedRevision)
        => CommitState(state, expectedRevision, undo: false);

    internal bool TryUndoCommit(ConstructionSiteState state, long expectedRevision)
        => CommitState(state, expectedRevision, undo: true);

    /// <summary>
    /// Commits through the registry with a revision check, then synchronizes side effects. The
    /// phase-change flag is computed from the previous entry before committing. It covers a phase
    /// change and a refund appearing or disappearing.
    /// </summary>
    private bool CommitState(ConstructionSiteState state, long expectedRevision, bool undo)
    {
        ConstructionSiteState? previous = registry?.Find(state.SiteId);
        bool phaseChanged = previous?.Phase != state.Phase || previous?.Refund is null != (state.Refund is null);
        // Grouped large sites are refused only when the new state has no refund, so refund commits
        // for a grouped removal still go through.
        if (!Writable || paymentMutationsBlocked || state.Refund is null &&
            GondolaCableCarModSystem.For(api)?.LargeWorld?.GroupsSite(state) == true ||
            !(undo ? registry!.TryUndoCommit(state, expectedRevision) : registry!.TryCommit(state, expectedRevision))) return false;
        BlockPos controller = ConstructionSiteGeometry.Controller(state);
        // Once the registry has accepted the commit, a failure while synchronizing is logged once
        // and the method still returns true, since the commit stands.
        try
        {
            completionRecovery?.Update(state);
            if (phaseChanged)
                foreach (var player in api.World.AllOnlinePlayers)
                {
                    var selection = GondolaUtil.ReadPlannerSelection(player.Entity);
                    if (!ConstructionPlanning.IsSite(selection)) continue;
                    // After a phase change, every online player's site selection is re-read. It is
                    // rewritten if the site is still available for planning and cleared otherwise.
                    var selected = registry!.Find(selection.NodeId);
                    if (ConstructionPlanning.Available(selected))
                        ConstructionPlanning.WriteSelection(player.Entity, selected!);
                    else GondolaUtil.ClearPlannerSelection(player.Entity);
                }
            // The controller block entity is refreshed from the committed entry only when its
            // chunk is loaded.
            if (api.World.BlockAccessor.GetChunkAtBlockPos(controller) is not null &&
                api.World.BlockAccessor.GetBlockEntity(controller) is BlockEntityConstructionSite part)
                part.RefreshCommittedState(registry!.Find(state.SiteId));
        }
        catch (Exception exception)
        {
            if (!warnedSync) api.Logger.Error("[GondolaCableCar] Committed construction update could not be synchronized: {0}", exception);
            warnedSync = true;
        }
        return true;
    }

    /// <summary>
    /// Stores a new wear value under the lock, with an owner name built from the site id. The
    /// revision is captured before Apply so the commit is checked against it.
    /// </summary>
    internal void UpdateWear(string id, RollerWearState wear)
    {
        if (!Writable) return;
        building.TryExclusive(id, "native-wear:" + id, () =>
        {
            ConstructionSiteState? state = Find(id);
            if (state is null) return false;
            long revision = state.Revision;
            return ConstructionWear.Apply(state, wear) && TryCommit(state, revision);
        });
    }

    /// <summary>
    /// Safe to call more than once. It drops the refund runtime, queued returns, completion
    /// recovery and the registry, and unsubscribes Load, so later calls refuse as not writable.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true; refunds?.Dispose(); refunds = null; pendingReturnLoads.Clear();
        completionRecovery?.Dispose(); completionRecovery = null;
        api.Event.SaveGameLoaded -= Load; registry = null;
    }
}
