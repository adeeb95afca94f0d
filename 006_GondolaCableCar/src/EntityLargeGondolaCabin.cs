/*
 * Runs the large gondola cabin entity on both sides. On the server it loads the saved furnishings
 * into a house runtime, gives the cabin a persistent identity, and advances that runtime from
 * batched tick time. It also gates every workplace interaction through range, visibility and claim
 * checks, and turns anvil request packets into runtime calls. Anvil results are published into
 * watched attributes as a revisioned tree. On the client it registers renderers and opens a
 * hammer-mode dialog against the latest anvil snapshot. The house field is the shared switch: it
 * is set only by a successful server start, and most server paths return early while it is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    /// <summary>
    /// The large gondola's host entity. It owns its only saved house model and
    /// drives workplace advancement from world time instead of player clocks.
    /// </summary>
    public sealed partial class EntityLargeGondolaCabin : Entity
    {
        /// <summary>
        /// Watched attribute holding the cabin Guid as 32 hex digits with no hyphens ("N" format);
        /// CabinIdentity parses it with that exact format.
        /// </summary>
        internal const string CabinIdentityKey = "largeCabinId";
        /// <summary>
        /// Key in the non-watched Attributes tree that stores the furnishings. StartHouseRuntime
        /// reads it, and CaptureHouseState and StopHouseRuntime write it.
        /// </summary>
        internal const string FurnishingStateKey = "largeHouseFurnishings";
        /// <summary>
        /// Null on the client, before StartHouseRuntime, after a refused load, and after
        /// StopHouseRuntime; methods that need the simulation test it first.
        /// </summary>
        private LargeHouseWorkshopRuntime house;
        /// <summary>
        /// Tick seconds not yet handed to the runtime; AdvanceHouseRuntime resets it to zero on
        /// each flush.
        /// </summary>
        private float processingSeconds;
        private LargeCabinWorkplaceRenderer workplaceRenderer;
        internal const string PublicAnvilsKey = "largeAnvilDisplay";
        private LargeAnvilDisplayView displayedAnvils;
        private LargeAnvilModeDialog anvilModeDialog;
        private LargePendingWorkplaceClick pendingHammerModes;
        private LargeAnvilClientView visualAnvilView;
        private LargeAnvilVisual visualAnvil;
        private IReadOnlyList<LargeHouseModulePlacement> visualAnvilLayout;
        private long nextAnvilInspect;
        internal const int BedSleepPacket = 7652;
        private IReadOnlyList<LargeHouseModulePlacement> bedSeatLayout;
        private long clientBellowsSequence;
        private GuiDialogTextInput chestLabelDialog;
        private bool editingChestLabel;
        private bool warnedChestLabel;
        private IReadOnlyList<LargeHouseModulePlacement> collisionLayout;
        private LargeHouseFurnitureGeometry houseGeometry;
        internal const string RouteDirectionKey = "largeRouteDirection";
        internal const string RouteControlRevisionKey = "largeRouteControlRevision";
        internal const string PublicFirepitsKey = "largeFirepitDisplay";
        private IReadOnlyList<LargeHouseModulePlacement> publishedFirepitLayout;
        private IReadOnlyList<LargeHouseModulePlacement> readFirepitLayout;
        private LargeFirepitDisplayView displayedFirepitContents;
        private ITreeAttribute readFirepitTree;
        internal const string PublicForgesKey = "largeForgeDisplay";
        private IReadOnlyList<LargeHouseModulePlacement> publishedForgeLayout;
        private LargeForgeDisplayView displayedForges;
        private LargeBloomeryDisplayView displayedBloomeries;
        private float forgeDisplaySeconds;
        private ITreeAttribute bloomeryTooltipTree;
        private Guid bloomeryTooltipId;
        private long nextForgePrune;
        private Guid forgeRequest;
        private LargeWorkshopOpenSnapshot clientForge;
        private long forgeSequence;
        private LargePendingWorkplaceClick pendingForgeClick;
        private LargeForgeAction pendingForgeAction;
        private int pendingForgeModifiers;
        private Guid pouringModule;
        private long nextPourRequest;
        private long nextMoldDisplay;
        internal const int IgnitionBegin = 7640;
        internal const int IgnitionFinish = 7641;
        internal const int IgnitionCancel = 7642;
        private LargeWorkshopClientAddress? clientIgnition;
        private long nextIgnitionPrune;
        private LargePendingWorkplaceClick clientIgnitionTool;
        private long clientIgnitionStarted;
        private float clientIgnitionSeconds;
        private bool ignitionHeldUntilRelease;
        internal const string PublicLayoutKey = "largeHouseLayout";
        private ITreeAttribute readLayoutTree;
        internal const int TorchHolderPacket = 7662;
        private bool torchTransfer;
        private bool warnedTorchTransfer;
        private IReadOnlyList<LargeHouseModulePlacement> pickingLayout;
        private LargeHousePicking picking;
        private Vec3d placementAim;
        private Guid clientQuern;
        private long clientQuernAt;
        private long nextQuernRequest;
        private float quernSeconds;
        internal const string PublicRadiosKey = "largeRadioReceivers";
        private IReadOnlyList<LargeHouseModulePlacement> radioLayout;

        private LargeSeatCushionTransfer seatCushions;
        internal const int HouseSeatPacket = 7654;
        private IReadOnlyList<LargeHouseModulePlacement> houseSeatLayout;
        private bool pruningSeats;
        private LargeCabinSway.Angle renderSwing;
        private LargeAnvilClientView clientAnvil;
        private LargeHouseCell clientAnvilCell;
        private LargeAnvilRecipeDialog anvilRecipeDialog;
        private long nextWorkshopSync;
        private LargePendingWorkplaceClick pendingAnvilClick;
        private LargeAnvilAction pendingAnvilAction;
        private bool awaitingAnvilTakeReturn;
        private byte[] lanternLight;
        private IReadOnlyList<LargeFirepitVisual> lightFirepits;
        private byte[] lightLanterns;
        private LargeWorkplaceEffects workplaceEffects;
        private LargeMetalWorkplaceEffects metalWorkplaceEffects;
        private LargeOvenEffects ovenEffects;
        private LargeCabinLampLights houseLampLights;
        internal LargeHouseWorkshopRuntime House => house;
        /// <summary>
        /// Yields Guid.Empty when the attribute is missing or not in exact "N" form, so a
        /// hyphenated Guid string also reads as Empty.
        /// </summary>
        internal Guid CabinIdentity =>
            Guid.TryParseExact(WatchedAttributes.GetString(CabinIdentityKey), "N", out Guid identity)
                ? identity
                : Guid.Empty;
        public override bool ApplyGravity => false;

        public override bool IsInteractable => true;

        /// <summary>
        /// A 15-block radius encloses the whole selection box: its far top corner lies about 13.5
        /// blocks from the origin (7.5, 7.5, 8.34).
        /// </summary>
        public override double FrustumSphereRadius => 15.0;

        public override void Initialize(EntityProperties properties, ICoreAPI api, long inChunkIndex3d)
        {
            base.Initialize(properties, api, inChunkIndex3d);
            // A 15 by 15 block footprint centred on the entity, reaching from just below the
            // origin to 8.3375 blocks up.
            SelectionBox = new Cuboidf(-7.5f, -0.1875f, -7.5f, 7.5f, 8.3375f, 7.5f);
            // Cloned so the two boxes are separate instances and a later change to one does not
            // alter the other.
            OriginSelectionBox = SelectionBox.Clone();
            if (api is ICoreServerAPI server)
            {
                // A cabin saved with a pending insertion candidate survives loading only if the
                // placement system still keeps that candidate, or the route store has a matching
                // cabin record; otherwise it despawns as Removed and initialisation stops.
                string pending = WatchedAttributes.GetString("largeInsertionCandidate", "");
                if (pending.Length > 0)
                {
                    GondolaCableCarModSystem mod = GondolaCableCarModSystem.For(api);
                    if (mod?.LargePlacement?.KeepsCandidate(pending) != true)
                    {
                        LargeSingleRouteRecord active = mod?.LargeWorld?.Store?.FindCabin(CabinIdentity);
                        if (active == null || !LargeSingleTransportIdentity.Matches(this, active))
                        {
                            Die(EnumDespawnReason.Removed);
                            return;
                        }
                    }
                }
                // A refused load leaves the entity inert: no route control is published, and the
                // return also skips the radio tracking at the end.
                if (!TryStartHouseRuntime(server))
                    return;
                // Route controls are published only when the route store already knows this
                // cabin's identity.
                LargeSingleRouteRecord activeRoute =
                    GondolaCableCarModSystem.For(api)?.LargeWorld?.Store?.FindCabin(CabinIdentity);
                if (activeRoute != null)
                    PublishRouteControl(activeRoute);
            }
            else if (api is ICoreClientAPI client)
            {
                // Client-only registrations; OnEntityDespawn disposes the renderer and unregisters
                // both.
                workplaceRenderer = new LargeCabinWorkplaceRenderer(client, this);
                LargeCabinMovingFrame.Register(this);
                GondolaCabinVisualRuntime.Register(this);
            }
            GondolaRadioCompatibility.Track(this);
        }
        /// <summary>
        /// Catches only InvalidDataException, and only while house is still null, so a refused load
        /// is logged and reported as false. Other exception types, and one raised after house has
        /// been assigned, propagate to the caller.
        /// </summary>
        internal bool TryStartHouseRuntime(ICoreServerAPI api)
        {
            try
            {
                StartHouseRuntime(api);
                return true;
            }
            catch (InvalidDataException exception) when (house == null)
            {
                api.Logger.Error(
                    "[GondolaCableCar] Huge cabin {0} kept inactive; saved furnishings were retained unchanged: {1}",
                    EntityId, exception);
                return false;
            }
        }
        /// <summary>
        /// Requires an inactive runtime and the server API. It loads or creates the furnishings,
        /// settles the identity, builds the runtime, attaches callbacks, then publishes the layout.
        /// </summary>
        internal void StartHouseRuntime(ICoreServerAPI api)
        {
            if (house != null) throw new InvalidOperationException("Large cabin runtime is already loaded.");
            if (api.Side != EnumAppSide.Server) throw new ArgumentException("Expected server API.");
            LargeHouseFurnishing furnishings;
            // A missing key means a brand-new empty cabin. A present but unloadable tree throws
            // instead, so saved contents are never replaced by an empty set.
            if (Attributes.HasAttribute(FurnishingStateKey))
            {
                if (Attributes.GetTreeAttribute(FurnishingStateKey) is not TreeAttribute state ||
                    !LargeHouseFurnishing.TryLoad(state, out furnishings))
                    throw new InvalidDataException("Invalid Large cabin furnishings; refusing to replace saved contents.");
            }
            else furnishings = new LargeHouseFurnishing();
            Guid cabinId = CabinIdentity;
            // A new Guid is minted only when no identity attribute exists and the furnishings are
            // empty. An unparsable identity, or furnishings without an identity, is treated as
            // invalid data.
            if (cabinId == Guid.Empty)
            {
                if (WatchedAttributes.HasAttribute(CabinIdentityKey) || furnishings.Count != 0)
                    throw new InvalidDataException("Missing or invalid saved Large cabin identity.");
                cabinId = Guid.NewGuid();
                WatchedAttributes.SetString(CabinIdentityKey, cabinId.ToString("N"));
            }
            house = new LargeHouseWorkshopRuntime(api, cabinId, furnishings, CanInteractWithWorkplace, HouseUse,
                IsHouseSeatOccupied);
            // Reads the climate of the block holding the workplace centre, flooring each
            // coordinate (10.7, 64.5, -3.2 becomes 10, 64, -4). Only the temperature is passed on,
            // in a fresh ClimateCondition, or null when no climate is available.
            house.Workplaces.OvenClimate = cell =>
            {
                Vec3d position = WorkplacePosition(cell);
                ClimateCondition climate = api.World.BlockAccessor.GetClimateAt(
                    new BlockPos((int)System.Math.Floor(position.X), (int)System.Math.Floor(position.Y), (int)System.Math.Floor(position.Z), Pos.Dimension),
                    EnumGetClimateMode.NowValues);
                return climate == null ? null : new ClimateCondition { Temperature = climate.Temperature };
            };
            house.Bellows.Sound = PlayBellowsSound;
            house.Bellows.Started = PublishBellowsStroke;
            house.Bellows.Broke = PlayBellowsBreak;
            processingSeconds = 0f;
            publishedLayoutRevision = publishedVisualRevision = -1L;
            PublishHouseLayout();
        }

        /// <summary>
        /// The house advances before the layout publish and view sync, so work published in the
        /// same tick sees this tick's advance.
        /// </summary>
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            AdvanceHouseRuntime(dt);
            AdvanceClientIgnition();
            AdvanceQuernInteraction(dt);
            AdvanceClientWorkplaceEffects();
            InspectSelectedAnvil();
            PublishHouseLayout();
            SyncWorkshopViews();
            PruneForgeSessions();
            PruneIgnitionGestures();
        }

        internal void AdvanceHouseRuntime(float seconds)
        {
            // Skips an inactive runtime and a NaN, infinite, zero or negative delta, so bad ticks
            // never reach the accumulator.
            if (house == null || !float.IsFinite(seconds) || seconds <= 0f)
                return;
            // Time keeps accumulating while the transport is locked and is delivered as one total
            // once the lock lifts.
            processingSeconds += seconds;
            if (VirtualTransportInteractionLocks.IsLocked(this))
                return;
            // Batches ticks until at least 0.1 s has built up.
            if (processingSeconds < 0.1f)
                return;
            float total = processingSeconds;
            // The step is capped at 0.5 s while total carries everything. After 2.3 s of lock the
            // runtime gets step 0.5 and total 2.3, but forge display and bed rest see only 0.5.
            // Two ticks of 0.05 and 0.07 give step = total = 0.12.
            float step = Math.Min(processingSeconds, 0.5f);
            processingSeconds = 0f;
            house.Advance(step, total);
            AdvanceForgeDisplay(step);
            AdvanceBedRest(step);
            PruneHouseSeats();
        }

        /// <summary>
        /// True only with an active, unlocked runtime and a living player in the same dimension.
        /// The module must be placed with a kind inside the ForgeFirepitIron..ErdofenBrickLarge
        /// enum range, so a kind declared outside that range is never a workplace.
        /// </summary>
        internal bool CanInteractWithWorkplace(IServerPlayer player, Guid module)
        {
            if (house == null || VirtualTransportInteractionLocks.IsLocked(this) || player?.Entity == null || !player.Entity.Alive ||
                player.Entity.Pos.Dimension != Pos.Dimension ||
                !house.Furnishings.TryGetPlacement(module, out LargeHouseModulePlacement placement) ||
                placement.Kind < LargeHouseModuleKind.ForgeFirepitIron ||
                placement.Kind > LargeHouseModuleKind.ErdofenBrickLarge) return false;
            Vec3d center = WorkplacePosition(placement.Cell, placement.Upper, placement.Level);
            // Reach is the player's picking range plus 0.25, compared squared: range 5 allows
            // 5.25² = 27.5625. A non-finite or non-positive range denies.
            double range = player.WorldData.PickingRange;
            if (!double.IsFinite(range) || range <= 0d) return false;
            Vec3d eye = player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos);
            double t = range + 0.25;
            if (eye.SquareDistanceTo(center) > t * t) return false;
            // The eye is moved into cabin-local space, and the module must be visible from there
            // given the current door state.
            if (!Picking.VisibleModule(
                LargeHousePicking.ToLocal(eye, Pos.XYZ, Pos.Yaw, false), module, HouseDoors)) return false;
            // Use access is required both at the workplace block and at the cabin's origin block.
            BlockPos claim = LargeWorldCoordinates.Block(center, Pos.Dimension);
            return Api.World.Claims.TryAccess(
                       player, claim, EnumBlockAccessFlags.Use) &&
                   Api.World.Claims.TryAccess(
                       player, Pos.AsBlockPos, EnumBlockAccessFlags.Use);
        }

        /// <summary>
        /// Maps a house cell to world space. Floor height and z come from wall fixtures, and x from
        /// the layout. The upper slot rises by 1 on a bloomery base, otherwise by the container
        /// support height at the given level, or at the next free level when level is negative.
        /// </summary>
        internal Vec3d WorkplacePosition(LargeHouseCell cell, bool upper = false, int level = -1)
        {
            double floor = LargeHouseWallFixtures.Floor(cell), z = LargeHouseWallFixtures.Z(cell);
            if (upper)
            {
                // The server reads its live runtime; the client, with house null, falls back to
                // the published layout.
                IReadOnlyList<LargeHouseModulePlacement> layout = house?.Furnishings.Placements ?? PublicHouseLayout;
                floor += LargeBloomeryFurniture.TryBase(layout, cell, out _) ? 1d :
                    LargeContainerFurniture.SupportHeight(layout, Api, cell,
                        level < 0 ? LargeContainerFurniture.NextLevel(layout, cell) : level);
            }
            double cos = Math.Cos(Pos.Yaw), sin = Math.Sin(Pos.Yaw), x = LargeHouseLayout.X(cell);
            // Rotates local (x, z) by the cabin yaw and adds 0.5 to centre vertically. Yaw 0 gives
            // (Pos.X + x, Pos.Z + z); yaw π/2 gives (Pos.X − z, Pos.Z + x).
            return new Vec3d(Pos.X + x * cos - z * sin, Pos.InternalY + floor + 0.5, Pos.Z + x * sin + z * cos);
        }

        /// <summary>
        /// With no active runtime, the last saved furnishing tree is left as it is.
        /// </summary>
        internal void CaptureHouseState()
        {
            if (house != null)
                Attributes[FurnishingStateKey] = house.Capture();
        }

        /// <summary>
        /// The state must be captured or published before base.ToBytes. A save stores current
        /// furnishings; a client-bound write refreshes the published layout in the watched
        /// attributes it sends.
        /// </summary>
        public override void ToBytes(System.IO.BinaryWriter writer, bool forClient)
        {
            if (!forClient)
                CaptureHouseState();
            else
                PublishHouseLayout();
            base.ToBytes(writer, forClient);
        }

        /// <summary>
        /// A second call returns at once. Sessions, seats and querns are wound down before Dispose,
        /// and furnishings are saved through Save after disposal, before house is cleared.
        /// </summary>
        internal void StopHouseRuntime()
        {
            if (house == null) return;
            StopBedRest();
            StopHouseSeats();
            CloseWorkshopViews(); forgeSessions.Clear();
            // Each held hand quern gets one final 0.1 s advance with the false flag before the
            // hand map is cleared.
            foreach (var hand in quernHands.Values)
                house.Workplaces.AdvanceHandQuern(hand.Item2, 0.1f, false);
            quernHands.Clear(); quernSeconds = 0f; ignitionGestures.Clear();
            house.Dispose();
            Attributes[FurnishingStateKey] = house.Furnishings.Save();
            house = null;
            ClearForgeDisplay(); seatCushions = null;
            publishedLayoutRevision = publishedVisualRevision = -1L;
            processingSeconds = 0f;
        }

        /// <summary>
        /// Tears down client state, then calls StopHouseRuntime. On the client that returns at
        /// once, because StartHouseRuntime throws without a server API and house stays null.
        /// </summary>
        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            GondolaRadioCompatibility.Untrack(this);
            LargeCabinMovingFrame.Unregister(this);
            GondolaCabinVisualRuntime.Unregister(this);
            ClearWorkplaceEffects(); collisionLayout = null; houseGeometry = null;
            workplaceRenderer?.Dispose(); workplaceRenderer = null; chestLabelDialog?.Dispose(); chestLabelDialog = null;
            foreach (ILargeInventoryClientSession session in clientWorkplaces.Values) session.Dispose();
            clientWorkplaces.Clear(); pendingWorkplaceRequests.Clear();
            clientForge = null; pendingForgeClick = null; pendingAnvilClick = null;
            clientIgnition = null; clientIgnitionTool = null;
            picking = null; pickingLayout = null; CurrentHousePick = null;
            // StopHouseSeats also runs inside StopHouseRuntime on the server, so seat teardown is
            // called twice there.
            forgeRequest = Guid.Empty; clientAnvil = null; bedSeats.Clear(); StopHouseSeats();
            visualAnvilView = null; visualAnvil = null; visualAnvilLayout = null;
            visualAnvilRevision = -1L; displayedAnvils = null; ClearForgeDisplay();
            anvilRecipeDialog?.Dispose(); anvilRecipeDialog = null;
            anvilModeDialog?.Dispose(); anvilModeDialog = null; pendingHammerModes = null;
            pendingWorkplaceRequests.Clear(); StopHouseRuntime(); base.OnEntityDespawn(despawn);
        }

        /// <summary>
        /// The view is created lazily and reads the watched anvil tree against the published
        /// layout, so it works on either side.
        /// </summary>
        internal IReadOnlyList<LargeAnvilVisual> DisplayedAnvils =>
            (displayedAnvils ??= new LargeAnvilDisplayView()).Read(
                Api, PublicHouseLayout, WatchedAttributes.GetTreeAttribute(PublicAnvilsKey));

        /// <summary>
        /// Full rebuild: the version, the next revision, and one projection per anvil placement
        /// whose module exists, keyed by the Guid in "N" form. The tree is replaced whole and
        /// marked dirty.
        /// </summary>
        private void PublishHouseAnvils()
        {
            if (house == null) return;
            ITreeAttribute previous = WatchedAttributes.GetTreeAttribute(PublicAnvilsKey);
            TreeAttribute published = new TreeAttribute();
            published.SetInt("version", 1);
            published.SetLong("revision", NextAnvilDisplayRevision(previous));
            TreeAttribute modules = new TreeAttribute();
            foreach (LargeHouseModulePlacement placement in house.Furnishings.Placements)
            {
                if (placement.Kind != LargeHouseModuleKind.Anvil ||
                    !house.Furnishings.TryGet(placement.Id, out LargeHouseModule module)) continue;
                modules[placement.Id.ToString("N")] = LargeAnvilDisplay.Project(Api, module);
            }
            published["modules"] = modules;
            WatchedAttributes[PublicAnvilsKey] = published;
            WatchedAttributes.MarkPathDirty(PublicAnvilsKey);
        }

        /// <summary>
        /// A missing tree or revision gives −1 + 1 = 0, and 5 gives 6. long.MaxValue restarts at 0
        /// instead of overflowing.
        /// </summary>
        private static long NextAnvilDisplayRevision(ITreeAttribute state)
            => state?.GetLong("revision", -1L) is long value && value != long.MaxValue ? value + 1L : 0L;

        /// <summary>
        /// Incremental publish. It falls back to a full rebuild when the tree or its modules node
        /// is missing, and skips when the stored entry's revision already equals the module's
        /// StateRevision. Only the changed module and the top revision are marked dirty.
        /// </summary>
        private void PublishChangedAnvil(Guid id)
        {
            if (house == null || !house.Furnishings.TryGet(id, out LargeHouseModule module) ||
                module.Kind != LargeHouseModuleKind.Anvil)
                return;
            if (WatchedAttributes.GetTreeAttribute(PublicAnvilsKey) is not ITreeAttribute state ||
                state.GetTreeAttribute("modules") is not ITreeAttribute modules)
            {
                PublishHouseAnvils();
                return;
            }
            string key = id.ToString("N");
            if (modules.GetTreeAttribute(key)?.GetLong("revision", -1L) == module.StateRevision) return;
            modules[key] = LargeAnvilDisplay.Project(Api, module);
            state.SetLong("revision", NextAnvilDisplayRevision(state));
            WatchedAttributes.MarkPathDirty(PublicAnvilsKey + "/modules/" + key);
            WatchedAttributes.MarkPathDirty(PublicAnvilsKey + "/revision");
        }

        /// <summary>
        /// Server-side entry for anvil packets. Invalid packets, a foreign cabin, a failed access
        /// check and non-anvil modules are dropped silently. Otherwise the sender gets the module's
        /// state, revision and acceptance flag back, even when the action was refused.
        /// </summary>
        private void HandleAnvilPacket(IServerPlayer player, byte[] data)
        {
            if (Api is not ICoreServerAPI server || house == null || !LargeAnvilWire.TryDecode(data, out LargeAnvilRequest request) ||
                request.Cabin != CabinIdentity || !CanInteractWithWorkplace(player, request.Module) ||
                !house.Furnishings.TryGetPlacement(request.Module, out LargeHouseModulePlacement placement) ||
                placement.Kind != LargeHouseModuleKind.Anvil)
                return;
            bool accepted = TryUseAnvil(player, request);
            if (accepted && request.Action == LargeAnvilAction.Strike)
            {
                Vec3d strike = WorkplacePosition(placement.Cell);
                // Strike sound at the anvil: pitch randomised, heard within 16 blocks, at volume
                // 0.35.
                Api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/anvilhit"), strike.X, strike.Y,
                    strike.Z, null, true, 16f, 0.35f);
            }
            if (house.Furnishings.TryGet(request.Module, out LargeHouseModule module))
                server.Network.SendEntityPacket(player, EntityId, LargeAnvilWire.State,
                    LargeAnvilWire.EncodeReply(new LargeAnvilReply(CabinIdentity, module.Id,
                        module.StateRevision, accepted, module.State)));
        }

        /// <summary>
        /// Repeats the packet checks because it is internal and may be called directly. It rejects
        /// negative revisions, long.MaxValue and undefined actions before touching the held slot.
        /// </summary>
        internal bool TryUseAnvil(IServerPlayer player, LargeAnvilRequest request)
        {
            if (!(Api is ICoreServerAPI) || house == null || request.Cabin != CabinIdentity ||
                request.Revision < 0L || request.Revision == long.MaxValue ||
                !Enum.IsDefined(typeof(LargeAnvilAction), request.Action) ||
                !CanInteractWithWorkplace(player, request.Module) ||
                !house.Furnishings.TryGetPlacement(request.Module, out LargeHouseModulePlacement placement) ||
                placement.Kind != LargeHouseModuleKind.Anvil)
                return false;
            // Observation never creates forging state and never mutates a vanilla hammer.
            if (request.Action == LargeAnvilAction.Inspect) return true;
            ItemSlot held = player.InventoryManager.ActiveHotbarSlot;
            if (held == null) return false;
            // Creative players use inexhaustible mode, passed to the place and strike calls.
            bool inexhaustible = player.WorldData.CurrentGameMode == EnumGameMode.Creative;
            LargeHouseWorkshops anvils = house.Anvils;
            // The finally block republishes after every path through the switch, including false
            // returns and exceptions. The revision check in PublishChangedAnvil avoids a resend
            // when nothing changed.
            try
            {
                switch (request.Action)
                {
                    case LargeAnvilAction.Rotate:
                        // Requires an unlocked inventory and a collectible whose type is exactly
                        // ItemHammer; subclasses fail the GetType comparison. Shift is passed to
                        // the rotation.
                        return held.Inventory?.TakeLocked != true && held.Itemstack?.Collectible.GetType()
                            == typeof(ItemHammer) && anvils.TryRotateAnvilWorkpiece(request.Module,
                                request.Revision, player.Entity.Controls.ShiftKey);
                    case LargeAnvilAction.ToolMode:
                        // Recipe doubles as the tool-mode index 0..5, and the request must match
                        // the anvil's current revision. Only the held hammer's mode changes; the
                        // anvil state does not.
                        if (request.Recipe < 0 || request.Recipe >= 6 ||
                            held.Inventory?.TakeLocked == true || held.Itemstack?.Collectible.GetType()
                            != typeof(ItemHammer) || !house.Furnishings.TryGet(request.Module,
                                out LargeHouseModule view) || view.StateRevision != request.Revision) return false;
                        ((ItemHammer)held.Itemstack.Collectible).SetToolMode(held, player, null, request.Recipe);
                        held.MarkDirty();
                        return true;
                    case LargeAnvilAction.Place:
                        bool placed = anvils.TryPlaceAnvilWorkpiece(request.Module, request.Revision,
                            held, inexhaustible);
                        if (placed) DeliverAnvilReturns(player, request.Module);
                        return placed;
                    case LargeAnvilAction.Strike:
                        // Combines the player's yaw, the cabin yaw and the placement's quarter
                        // turns; rotation 2 adds π.
                        float floorRotation = player.Entity.Pos.Yaw + Pos.Yaw + placement.Rotation * (float)(Math.PI / 2);
                        bool struck = anvils.TryStrikeAnvilWithTool(request.Module,
                            request.Revision, held, player, request.X, request.Y, request.Z,
                            floorRotation, inexhaustible);
                        if (struck) DeliverAnvilReturns(player, request.Module);
                        return struck;
                    case LargeAnvilAction.SelectRecipe:
                        bool selected = anvils.TrySelectAnvilRecipe(request.Module,
                            request.Revision, request.Recipe, player);
                        if (selected) DeliverAnvilReturns(player, request.Module);
                        return selected;
                    case LargeAnvilAction.Take:
                        // Taking requires an empty hand.
                        return held.Empty && anvils.TryTakeAnvilWorkpiece(request.Module, request.Revision);
                    case LargeAnvilAction.CollectReturn:
                        return anvils.TryCollectReturn(request.Module, request.Revision, held);
                }
            }
            finally
            {
                PublishChangedAnvil(request.Module);
            }
            // Reached by a defined action that has no case above.
            return false;
        }

        /// <summary>
        /// Fills the player's empty slots one collect call at a time. The module is re-read before
        /// each call, so the current revision is used. It stops once the return count reaches zero
        /// or the module is gone.
        /// </summary>
        private void DeliverAnvilReturns(IServerPlayer player, Guid module)
        {
            if (house == null) return;
            foreach (ItemSlot slot in SmallSpoolPayment.PlayerSlots(player))
            {
                if (!slot.Empty) continue;
                if (!house.Furnishings.TryGet(module, out LargeHouseModule current)) break;
                int? count = current.State.GetTreeAttribute("workplace")
                    ?.GetTreeAttribute("returns")?.GetInt("count", 0);
                if (count == null || count.Value <= 0) break;
                house.Anvils.TryCollectReturn(module, current.StateRevision, slot);
            }
        }

        /// <summary>Shows standard modes only for the current, independently complete anvil snapshot.</summary>
        internal bool OpenAnvilHammerModes()
        {
            // Client-only. The cabin must be the current selection, the held item must offer
            // hammer modes, and the selection box must map to a module.
            if (Api is not ICoreClientAPI client) return false;
            IClientPlayer player = client.World.Player;
            ItemSlot held = player.InventoryManager.ActiveHotbarSlot;
            EntitySelection selection = player.Entity.EntitySelection;
            if (selection?.Entity != this || LargeAnvilHammerModes.Read(held) == null ||
                !Picking.TryTarget(selection.SelectionBoxIndex, out Guid module, out LargeHouseCell cell,
                    out _, AnvilVisual))
                return false;
            LargeHouseModulePlacement? placement = null;
            // The targeted module must be an anvil in the published layout; otherwise the gesture
            // is not handled.
            foreach (LargeHouseModulePlacement layout in PublicHouseLayout)
                if (layout.Id == module && layout.Kind == LargeHouseModuleKind.Anvil)
                {
                    placement = layout;
                    break;
                }
            if (placement == null) return false;
            if (clientAnvil?.Module != module || clientAnvil.Revision < 0L)
            {
                // Request the matching authority first. After it lands, the same real
                // hammer is required and the modes are shown exactly once.
                RequestAnvil(module, cell);
                pendingHammerModes = new LargePendingWorkplaceClick(held, client.World.ElapsedMilliseconds);
            }
            else ShowAnvilHammerModes(client, held);
            // True means the gesture was handled, even when the dialog still waits for the anvil
            // snapshot.
            return true;
        }

        /// <summary>
        /// Closes both anvil dialogs first, so at most one is open. It records the held stack
        /// object and its serialised size, and SameHammer is checked before opening, inside the
        /// dialog, and before each mode change.
        /// </summary>
        private void ShowAnvilHammerModes(ICoreClientAPI client, ItemSlot held)
        {
            LargeAnvilClientView view = clientAnvil;
            if (view == null || view.Revision < 0L ||
                LargeAnvilHammerModes.Read(held) is not { } modes) return;
            anvilRecipeDialog?.Dispose(); anvilRecipeDialog = null;
            anvilModeDialog?.Dispose(); anvilModeDialog = null;
            ItemHammer hammer = (ItemHammer)held.Itemstack.Collectible;
            ItemStack original = held.Itemstack;
            byte[] originalBinding = original.ToBytes();
            // Holds while the slot, stack object and anvil view are unchanged, the stacks compare
            // equal ignoring the standard ignored attributes, and the serialised length matches
            // the captured size.
            bool SameHammer() => held.Inventory?.TakeLocked != true && ReferenceEquals(held.Itemstack, original) &&
                ReferenceEquals(client.World.Player.InventoryManager.ActiveHotbarSlot, held) &&
                ReferenceEquals(clientAnvil, view) &&
                LargeAnvilHammerModes.Read(held) != null && held.Itemstack.Equals(client.World, original, GlobalConstants.IgnoredStackAttributes) &&
                held.Itemstack.ToBytes().Length == originalBinding.Length;
            if (!SameHammer()) return;
            LargeAnvilModeDialog dialog = new LargeAnvilModeDialog(client, modes, hammer.GetToolMode(held, client.World.Player, null), SameHammer, mode =>
            {
                // The mode is applied locally, then sent as a ToolMode action carrying the mode in
                // the recipe field, which the server bounds to 0..5.
                if (SameHammer()) { hammer.SetToolMode(held, client.World.Player, null, mode); SendAnvilAction(LargeAnvilAction.ToolMode, recipe: mode); }
            });
            anvilModeDialog = dialog;
            try
            {
                // A dialog that fails to open, or throws while opening, is disposed and the field
                // cleared; the exception is rethrown.
                if (!dialog.TryOpen()) { dialog.Dispose(); anvilModeDialog = null; }
            }
            catch
            {
                dialog.Dispose(); anvilModeDialog = null;
                throw;
            }
        }
    }
}
