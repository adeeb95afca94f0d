/*
 * Tracks one member block of a multi-block construction site and derives its collision, selection,
 * ladder and assembly-point answers from a single state record. Only the controller member, whose
 * position equals Controller, keeps a deep-cloned ConstructionSiteState snapshot; every other
 * member resolves that controller through the world block accessor and looks itself up by its cell
 * offset from the state origin. Geometry maps are built lazily by EnsureGeometry and dropped by
 * InvalidateGeometry whenever the snapshot's visual key changes. Client-side visuals are rebuilt
 * under the same key. The snapshot is saved as bytes in a tree blob and is validated against the
 * site id when loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace GondolaCableCar
{
    public sealed class BlockEntityConstructionSite : BlockEntity
    {
        /// <summary>
        /// Written on every save, but only the controller refreshes its bytes first, so any other
        /// member writes back whatever bytes it last read.
        /// </summary>
        readonly ConstructionTreeBlob snapshotPayload = new("constructionState");
        /// <summary>
        /// Assigned only while this entity is the controller; members resolve state through Master
        /// instead.
        /// </summary>
        ConstructionSiteState snapshot;
        /// <summary>
        /// Lazy geometry caches keyed by cell offset from the state origin; null means not yet
        /// built, and empty maps mean a build failed.
        /// </summary>
        Dictionary<CollisionCell, Cuboidf[]> built;
        Dictionary<CollisionCell, Cuboidf[]> montage;
        /// <summary>
        /// Built boxes merged with montage (next-assembly) boxes per cell.
        /// </summary>
        Dictionary<CollisionCell, Cuboidf[]> selectionBoxes;
        IReadOnlySet<CollisionCell> largeLadders;
        /// <summary>
        /// warned limits error logging to one message until InvalidateGeometry clears it.
        /// loadedFromTree records whether FromTreeAttributes ran before Initialize.
        /// </summary>
        bool warned, loadedFromTree;
        ConstructionSiteVisuals visuals;
        /// <summary>
        /// The visual key the current visuals were built for, so RefreshVisuals can skip rebuilding
        /// when the key is unchanged.
        /// </summary>
        string visualVersion;
        internal RollerWearState WheelWear;
        internal string SiteId { get; private set; } = string.Empty;
        internal BlockPos Controller { get; private set; }
        internal bool IsController => Controller?.Equals(Pos) ?? false;
        /// <summary>
        /// Null when no controller is recorded, Api is missing, or the controller's block entity is
        /// not loaded or has another type.
        /// </summary>
        internal BlockEntityConstructionSite Master => IsController ? this
            : Controller is null ? null : Api?.World.BlockAccessor.GetBlockEntity(Controller) as BlockEntityConstructionSite;
        internal ConstructionSiteState State => Master?.snapshot;
        internal bool ExcavationPending
        {
            get
            {
                BlockEntityConstructionSite master = Master;
                // True only on the client. A missing visuals object counts as pending, so
                // selection stays on the plain built boxes until visuals report otherwise.
                return master?.snapshot is { } state && master.Api is ICoreClientAPI
                    && LargeSinglePlacementSpace.NeedsExcavation(state) && (master.visuals?.ExcavationPending ?? true);
            }
        }

        // Reconstruct an idempotent geometry registration from durable fields. Server and client
        // complete their BEs independently, so collision and montage service selection must derive
        // from synchronized state instead of a one-side command transaction.
        internal void Configure(ConstructionSiteState state)
        {
            SiteId = state.SiteId;
            // Controller must be set before the IsController checks below, and snapshot must be
            // set before geometry and visuals are refreshed, because both read it.
            Controller = ConstructionSiteGeometry.Controller(state);
            // Protobuf DeepClone gives the controller its own copy, so later changes to the
            // caller's state do not reach the cached snapshot.
            if (IsController) snapshot = Serializer.DeepClone(state);
            if (IsController) WheelWear = ConstructionWear.Read(state);
            InvalidateGeometry();
            RefreshVisuals();
            MarkDirty(true);
            RefreshNativeWear();
        }

        // A pack or profile revision may change assets while geometry remains compatible.
        internal void RefreshCommittedState(ConstructionSiteState state)
        {
            // Ignores non-controllers and states for a different site.
            if (!IsController || state.SiteId != SiteId) return;
            // Example: a revision that changes assets but keeps the same visual key only replaces
            // the snapshot and wear; the cached geometry survives and no redraw is requested.
            bool geometryChanged = snapshot is null || ConstructionWear.VisualKey(snapshot) != ConstructionWear.VisualKey(state);
            snapshot = Serializer.DeepClone(state);
            WheelWear = ConstructionWear.Read(state);
            if (geometryChanged) InvalidateGeometry();
            RefreshVisuals();
            MarkDirty(geometryChanged);
            RefreshNativeWear();
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // Passes whether this entity was restored from saved attributes rather than freshly
            // placed.
            ConstructionPlacementInstaller.Loaded(this, loadedFromTree);
            // On the server the controller replaces its saved snapshot with the manager's
            // committed record when one exists.
            if (IsController && api.Side == EnumAppSide.Server
                && GondolaCableCarModSystem.For(api)?.ConstructionSites?.Find(SiteId) is { } committed) RefreshCommittedState(committed);
            if (api.Side == EnumAppSide.Server)
            {
                // Every member of the site makes these two calls with its SiteId, not only the
                // controller.
                var manager = GondolaCableCarModSystem.For(api)?.ConstructionSites;
                manager?.ResumeReturn(SiteId);
                manager?.ResumeCompletion(SiteId);
            }
            RefreshVisuals();
            RefreshNativeWear();
        }

        void RefreshNativeWear()
        {
            // When WheelWear is null the comparison with 0 is false, so no refresh is made.
            if (IsController && Api is not null && snapshot?.Refund is null && WheelWear?.Parts.Count > 0)
                GondolaCableCarModSystem.For(Api)?.RollerWear?.RefreshConstruction(this);
        }

        void RefreshVisuals()
        {
            // Non-controllers and members without a snapshot drop any visuals they hold.
            if (snapshot is null || !IsController)
            {
                DisposeVisuals();
                return;
            }
            if (!IsController || snapshot is null || Api is not ICoreClientAPI client
                || visualVersion == ConstructionWear.VisualKey(snapshot)) return;
            visuals?.Dispose();
            visuals = null;
            // The key is stored before construction, so a constructor that throws is not retried
            // until the visual key changes.
            visualVersion = ConstructionWear.VisualKey(snapshot);
            try
            {
                visuals = new ConstructionSiteVisuals(client, snapshot, GondolaCableCarModSystem.For(Api).Config);
            }
            catch (Exception exception)
            {
                // Preserve the functional device when Vintagestory's shape/cairo cache transiently
                // fails; its visible placement surface remains and the warning is rate-limited by state.
                if (!warned) Api.Logger.Error("[GondolaCableCar] Construction display unavailable at {0}: {1}",
                    Pos, exception);
                warned = true;
            }
        }

        /// <summary>
        /// A missing shape throws, and EnsureGeometry's catch turns that into empty geometry.
        /// </summary>
        Shape LoadShape(string name) => Shape.TryGet(Api, new AssetLocation("gondolacablecar", "shapes/block/" + name + ".json"))
            ?? throw new InvalidOperationException("Missing construction geometry: " + name);

        void EnsureGeometry()
        {
            // A non-null built map marks the caches as already populated.
            if (built is not null || snapshot is null || Api is null || !IsController) return;
            try
            {
                var config = GondolaCableCarModSystem.For(Api)?.Config ?? new GondolaCableCarConfig();
                if (CabinAssemblyAssets.IsCabin(snapshot))
                {
                    built = CabinAssemblyAssets.Map(Api, snapshot, false);
                    montage = CabinAssemblyAssets.Map(Api, snapshot, true);
                    largeLadders = CabinAssemblyAssets.Ladders(Api, snapshot);
                    selectionBoxes = new(built);
                    // Example: a cell with built [a] and montage [b] selects [a, b]; a
                    // montage-only cell selects [b].
                    foreach (var service in montage) selectionBoxes[service.Key] = built.TryGetValue(service.Key, out var existing)
                        ? existing.Concat(service.Value).ToArray() : service.Value;
                    return;
                }
                // Large Single deliberately has a separate, versioned spatial profile.  Its service
                // bounds are derived from that profile and the immutable record here, not from the
                // bounded payload or this mutable BE's possibly replaced migration snapshot.
                if (LargeSingleConstructionAssembly.TryKind(snapshot.ProfileCode, out var largeKind))
                {
                    // Takes the geometry for the stage reached after the number of entries already
                    // in Built.
                    var pieces = LargeSingleSiteAssets.Geometry(Api, snapshot).At(snapshot.Built.Count);
                    built = pieces.Built.ToDictionary(p => p.Key, p => p.Value);
                    montage = pieces.Montage.ToDictionary(p => p.Key, p => p.Value);
                    selectionBoxes = pieces.Selection.ToDictionary(p => p.Key, p => p.Value);
                    largeLadders = pieces.Ladders;
                    return;
                }
                built = ConstructionSiteGeometry.BuiltCollision(snapshot, LoadShape, config);
                montage = ConstructionSiteGeometry.NextAssembly(snapshot, LoadShape, config);
                // Selection is the ordinary collision plus an exact service piece, so the client and
                // server interpolate precisely one checkpoint instead of repeatedly scanning sets.
                selectionBoxes = new(built);
                foreach (var service in montage) selectionBoxes[service.Key] = built.TryGetValue(service.Key, out var existing)
                    ? existing.Concat(service.Value).ToArray() : service.Value;
            }
            catch (Exception exception)
            {
                // Empty maps rather than null stop EnsureGeometry from retrying until the next
                // invalidation.
                built = new(); montage = new(); selectionBoxes = new();
                // Corrupt persisted geometry must not revert a structure or allow a zero-box bypass.
                if (!warned) Api.Logger.Error("[GondolaCableCar] Construction geometry unavailable at {0}: {1}",
                    Pos, exception);
                warned = true;
            }
        }

        void InvalidateGeometry()
        {
            built = montage = selectionBoxes = null;
            largeLadders = null;
            // Resetting warned lets the next failure log again.
            warned = false;
        }

        // Selection/reach on this member are project locations. Dictionary lookup is O(1)
        // and no multipart coordinate is persisted. An excavation variant owns its synced box; do
        // not silently replace it with the final structure's material bounds merely because the
        // voxel receipts (or a pre-byte-contract BE snapshot) are incomplete.
        internal Cuboidf[] Boxes(bool selection = false)
        {
            // Callable on any member; the geometry lives on the master.
            var master = Master;
            if (master?.snapshot is null) return Array.Empty<Cuboidf>();
            master.EnsureGeometry();
            var state = master.snapshot;
            // Example: Pos (105, 64, 203) with state origin (100, 60, 200) gives cell (5, 4, 3).
            var cell = new CollisionCell(Pos.X - state.X, Pos.Y - state.Y, Pos.Z - state.Z);
            // While excavation is pending, selection uses only the built boxes, without montage
            // pieces.
            var source = selection && !master.ExcavationPending ? master.selectionBoxes : master.built;
            // Cells outside the maps yield an empty array.
            return source?.GetValueOrDefault(cell) ?? Array.Empty<Cuboidf>();
        }
        internal bool IsAssemblyPoint(Vec3d localHit)
        {
            var master = Master;
            // No assembly point can be hit while excavation is pending.
            if (master?.snapshot is null || master.ExcavationPending) return false;
            master.EnsureGeometry();
            var state = master.snapshot;
            Cuboidf[] boxes = null;
            // The cell must have montage boxes, and localHit must fall inside one of them.
            return master.montage?.TryGetValue(new CollisionCell(Pos.X - state.X, Pos.Y - state.Y, Pos.Z - state.Z), out boxes) == true
                && ConstructionInteractionGeometry.Contains(boxes, localHit);
        }
        internal bool IsBuiltLadder()
        {
            var state = State;
            // Cabin sites take ladder cells from the cached ladder set, with no check of built
            // stage codes.
            if (state != null && CabinAssemblyAssets.IsCabin(state))
            {
                var master = Master; master?.EnsureGeometry(); return master is not null && (master.largeLadders?.Contains(new CollisionCell(Pos.X - state.X, Pos.Y - state.Y, Pos.Z - state.Z)) ?? false);
            }
            // Other profiles have no ladder until some built stage code is "ladder" or starts with
            // "ladder-".
            if (state?.Built.Any(b => b.StageCode == "ladder" || b.StageCode.StartsWith("ladder-", StringComparison.Ordinal)) != true) return false;
            if (LargeSingleConstructionAssembly.TryKind(state.ProfileCode, out _))
            {
                var master = Master; master?.EnsureGeometry(); return master is not null && (master.largeLadders?.Contains(new CollisionCell(Pos.X - state.X, Pos.Y - state.Y, Pos.Z - state.Z)) ?? false);
            }
            // Profiles are checked in order: medium loop, small, and finally tower, which alone
            // uses the heading halved and the medium style.
            if (MediumLoopConstructionProfiles.ByCode.ContainsKey(state.ProfileCode)) return MediumLoopStructureAssets.LadderCell(Api, state, Pos);
            if (ConstructionProfiles.All[state.ProfileCode].Small) return SmallStructureAssets.LadderCell(ConstructionSiteGeometry.SmallRecord(state), Pos);
            return state.ProfileCode == "tower" && TowerFeatures.IsLadderCell(new BlockPos(Pos.X - state.X, Pos.Y - state.Y, Pos.Z - state.Z), state.Heading / 2, (GondolaStructureStyle)state.MediumStyleValue);
        }
        internal BlockPos[] AssemblyPositions() {
            var master = Master;
            if (master?.snapshot is not { } state) return Array.Empty<BlockPos>();
            master.EnsureGeometry();
            // Converts montage cell offsets back to world positions in the state's dimension.
            return master.montage.Keys.Select(c => new BlockPos(state.X+c.X,state.Y+c.Y,state.Z+c.Z,state.Dimension)).ToArray();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("constructionSiteId", SiteId);
            if (Controller is not null) tree.SetBlockPos("constructionController", Controller);
            // Only a controller with a snapshot replaces the blob bytes.
            if (IsController && snapshot is not null) snapshotPayload.Set(SerializerUtil.Serialize(snapshot));
            snapshotPayload.Write(tree);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            loadedFromTree = true;
            // Captures the previous visual key so geometry is invalidated only when loading
            // changes it.
            string oldVisual = snapshot is null ? null : ConstructionWear.VisualKey(snapshot);
            base.FromTreeAttributes(tree, worldAccessForResolve);
            SiteId = tree.GetString("constructionSiteId", string.Empty);
            Controller = tree.GetBlockPos("constructionController", null);
            snapshotPayload.Read(tree);
            byte[] payload = snapshotPayload.Bytes;
            // Cleared before decoding, so a failed decode or a non-controller member ends with no
            // snapshot.
            snapshot = null;
            WheelWear = null;
            if (IsController && snapshotPayload.HasData)
            {
                try
                {
                    // A blob read error is rethrown so it takes the same logging path as a decode
                    // failure.
                    if (snapshotPayload.ReadError != null) throw new InvalidOperationException(snapshotPayload.ReadError);
                    var decoded = SerializerUtil.Deserialize<ConstructionSiteState>(payload);
                    // Rejects data the registry deems invalid and data recorded for a different
                    // site id.
                    if (!ConstructionSiteRegistry.ValidSite(decoded) || decoded.SiteId != SiteId)
                        throw new InvalidOperationException("Invalid construction block-entity snapshot.");
                    snapshot = decoded;
                    WheelWear = ConstructionWear.Read(decoded);
                }
                catch (Exception exception)
                {
                    // The undecodable bytes stay in snapshotPayload and, because ToTreeAttributes
                    // overwrites them only when a snapshot exists, are saved back unchanged.
                    if (!warned) worldAccessForResolve.Logger.Error("[GondolaCableCar] Construction snapshot preserved at {0}: {1}", Pos, exception);
                    warned = true;
                }
            }
            // A change to or from no snapshot also counts as a key change.
            if (oldVisual != (snapshot is null ? null : ConstructionWear.VisualKey(snapshot))) InvalidateGeometry();
            RefreshVisuals();
            RefreshNativeWear();
        }
        /// <summary>
        /// Returning true skips the block's default mesh; the controller's ConstructionSiteVisuals
        /// draw the site instead.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => true;

        void DisposeVisuals() {
            visuals?.Dispose(); visuals = null; visualVersion = null;
        }
        public override void OnBlockUnloaded() {
            // Visuals and geometry are released before the roller wear system detaches this
            // entity.
            DisposeVisuals(); InvalidateGeometry(); base.OnBlockUnloaded(); GondolaCableCarModSystem.For(Api)?.RollerWear?.Detach(this);
        }
        public override void OnBlockRemoved() {
            DisposeVisuals(); InvalidateGeometry(); base.OnBlockRemoved(); GondolaCableCarModSystem.For(Api)?.RollerWear?.Detach(this);
        }
    }
}
