/*
 * Mod entry point that loads the config, registers the block, item, entity and behavior classes on
 * both sides, and installs Harmony patches. Depending on the side, it then builds server
 * subsystems (construction sites, large single lines, medium and small circuits, the route
 * manager) or client caches, the client system and audio. Server startup finishes in two
 * SaveGameLoaded handlers. PrepareVirtualSession creates the virtual transport session, and
 * ConnectVirtualSession hands it to each subsystem. Blocks, items and entities reach the instance
 * through the static For helpers. Dispose releases and nulls each subsystem, unhooks the save-load
 * handlers and removes this mod's Harmony patches.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar
{
    public sealed class GondolaCableCarModSystem : ModSystem
    {
        internal const string Domain = "gondolacablecar";
        /// <summary>
        /// Created with the instance, so one object serves both sides: StartServerSide registers
        /// its server handlers and StartClientSide its client handlers and caches.
        /// </summary>
        private readonly GondolaNetwork network = new GondolaNetwork();
        /// <summary>
        /// Built eagerly but attached to the network only in StartClientSide, so on a server it
        /// stays unattached.
        /// </summary>
        private readonly ClientRouteCache clientRoutes = new ClientRouteCache();
        private readonly ClientSmallCircuitCache clientSmallCircuits =
            new ClientSmallCircuitCache();
        /// <summary>
        /// The fields in this group are assigned only in StartServerSide, so on a client they stay
        /// null.
        /// </summary>
        private GondolaRouteManager routeManager;
        private SmallCircuitStore smallCircuits;
        private MediumCircuitWorld mediumCircuits;
        private MediumCircuitRuntime mediumRuntime;
        private ClientMediumCircuitCache clientMediumCircuits;
        private SmallCableConstruction smallConstruction;
        private SmallCircuitRuntime smallRuntime;
        private SmallCabinPlacement smallPlacement;
        /// <summary>
        /// Created with the instance like the main network, so it exists before either side
        /// registers on it.
        /// </summary>
        internal MediumCircuitNetwork MediumNetwork => this.mediumNetwork;
        internal MediumCabinPlacement MediumPlacement { get; private set; }
        internal MediumFleetMaintenance MediumMaintenance { get; private set; }
        internal MediumStructureDismantling MediumDismantling { get; private set; }
        internal MediumCableConstruction MediumConstruction { get; private set; }
        /// <summary>
        /// Null until StartServerSide builds the medium world, so client callers get null here.
        /// </summary>
        internal MediumCircuitStore MediumCircuits => this.mediumCircuits?.Store;
        internal MediumCircuitWorld MediumWorld => this.mediumCircuits;
        internal ClientMediumCircuitCache ClientMediumCircuits
            => this.clientMediumCircuits;
        internal ConstructionSiteWorld ConstructionSites { get; private set; }
        internal LargeSingleWorld LargeWorld { get; private set; }
        internal LargeSingleCabinPlacement LargePlacement { get; private set; }
        internal LargeSinglePlanningNetwork LargePlanningNetwork
            => this.largePlanningNetwork;
        internal LargeSingleCableConstruction LargeConstruction { get; private set; }
        internal ClientLargeSinglePlanningCache ClientLargePlans { get; private set; }
        internal ClientLargeSingleMotionCache ClientLargeMotion { get; private set; }
        /// <summary>
        /// The client system exists only after StartClientSide; on a server the call does nothing.
        /// </summary>
        internal void ClickStructureDraft(
            ItemSlot slot, BlockSelection hit)
        {
            this.clientSystem?.ClickStructureDraft(slot, hit);
        }
        internal bool ClickPlannerConstruction(
            ItemSlot slot, BlockSelection hit)
        {
            // Comparing with true turns a missing client system into false rather than null.
            return this.clientSystem?.ClickPlannerConstruction(
                slot, hit) == true;
        }
        internal void ClearPlannerConstruction()
        {
            this.clientSystem?.ClearPlannerConstruction();
        }
        internal GondolaRollerWear RollerWear { get; private set; }
        private readonly MediumCircuitNetwork mediumNetwork =
            new MediumCircuitNetwork();
        private readonly LargeSinglePlanningNetwork largePlanningNetwork =
            new LargeSinglePlanningNetwork();
        /// <summary>
        /// Placeholder until Start replaces it with the loaded and normalized config.
        /// </summary>
        private GondolaCableCarConfig config = new GondolaCableCarConfig();
        private GondolaClientSystem clientSystem;
        private GondolaAudioSystem audioSystem;
        private Harmony harmony;
        /// <summary>
        /// Created on each save-game load in PrepareVirtualSession, not at startup.
        /// </summary>
        private VirtualTransportServerSession virtualSession;
        /// <summary>
        /// Kept so the save-load handlers can build server objects and so Dispose can unsubscribe
        /// them.
        /// </summary>
        private ICoreServerAPI serverApi;

        internal GondolaCableCarConfig Config => this.config;

        internal GondolaRouteManager RouteManager => this.routeManager;

        internal SmallCircuitStore SmallCircuits
            => this.smallCircuits;

        internal SmallCableConstruction SmallConstruction
            => this.smallConstruction;

        internal SmallCircuitRuntime SmallRuntime
            => this.smallRuntime;

        internal SmallCabinPlacement SmallPlacement
            => this.smallPlacement;

        internal GondolaNetwork Network => this.network;

        internal ClientRouteCache ClientRoutes => this.clientRoutes;

        internal ClientSmallCircuitCache ClientSmallCircuits => this.clientSmallCircuits;

        internal void NotifyCableEndpointSubmitted(string firstNodeId, string secondNodeId)
        {
            this.clientSystem?.OnCableEndpointSubmitted(firstNodeId, secondNodeId);
        }

        internal void ClearCableSelectionPreview()
        {
            this.clientSystem?.ClearCableSelectionPreview();
        }

        /// <summary>
        /// Resolves the single registered instance through the mod loader; the world overload goes
        /// through the world's Api.
        /// </summary>
        internal static GondolaCableCarModSystem For(ICoreAPI api)
        {
            return api.ModLoader.GetModSystem<GondolaCableCarModSystem>();
        }

        internal static GondolaCableCarModSystem For(IWorldAccessor world)
        {
            return For(world.Api);
        }

        public override void Start(ICoreAPI api)
        {
            // Start runs before StartServerSide and StartClientSide, so every subsystem built
            // there gets the normalized config.
            this.config = LoadConfig(api);

            api.RegisterBlockClass("BlockCableExtruder", typeof(BlockCableExtruder));
            api.RegisterBlockClass("BlockCableExtruderTop", typeof(BlockCableExtruderTop));
            api.RegisterBlockEntityClass("BlockEntityCableExtruder", typeof(BlockEntityCableExtruder));
            api.RegisterBlockEntityClass("BlockEntityCableExtruderTop", typeof(BlockEntityCableExtruderTop));
            api.RegisterBlockEntityBehaviorClass("BEBehaviorCableExtruderConsumer", typeof(BEBehaviorCableExtruderConsumer));
            api.RegisterBlockClass("BlockCableNode", typeof(BlockCableNode));
            api.RegisterCollectibleBehaviorClass("GondolaSeatFurniture", typeof(GondolaSeatFurniture));
            api.RegisterBlockClass("BlockCeilingStationControl", typeof(BlockCeilingStationControl));
            api.RegisterBlockEntityClass("BlockEntityCeilingStationControl", typeof(BlockEntityCeilingStationControl));
            api.RegisterItemClass("ItemCeilingStationControlKit", typeof(ItemCeilingStationControlKit));
            api.RegisterBlockClass("BlockStationPowerPort", typeof(BlockStationPowerPort));
            api.RegisterBlockClass("BlockTowerNode", typeof(BlockTowerNode));
            api.RegisterBlockClass("BlockStationControlLever", typeof(BlockStationControlLever));
            api.RegisterBlockClass("BlockStructurePart", typeof(BlockStructurePart));
            api.RegisterBlockClass(
                "BlockStationBoardingPlatform",
                typeof(BlockStationBoardingPlatform));
            api.RegisterBlockEntityClass("BlockEntityCableNode", typeof(BlockEntityCableNode));
            api.RegisterBlockEntityClass("BlockEntityConstructionSite", typeof(BlockEntityConstructionSite));
            api.RegisterBlockClass("BlockConstructionSite", typeof(BlockConstructionSite));
            api.RegisterBlockEntityBehaviorClass("BEBehaviorConstructionUtility", typeof(BEBehaviorConstructionUtility));
            api.RegisterBlockEntityClass("BlockEntityStationPowerPort", typeof(BlockEntityStationPowerPort));
            api.RegisterBlockEntityClass("BlockEntityStructurePart", typeof(BlockEntityStructurePart));
            api.RegisterBlockEntityClass(
                "BlockEntityStationBoardingPlatform",
                typeof(BlockEntityStationBoardingPlatform));
            api.RegisterBlockEntityClass(
                "BlockEntityStationBoardingPlatformPart",
                typeof(BlockEntityStationBoardingPlatformPart));
            api.RegisterBlockEntityBehaviorClass(
                "BEBehaviorStationPowerConsumer",
                typeof(BEBehaviorStationPowerConsumer));
            api.RegisterItemClass("ItemRoutePlanner", typeof(ItemRoutePlanner));
            api.RegisterItemClass("ItemStructureKit", typeof(ItemStructureKit));
            api.RegisterItemClass(
                "ItemStationBoardingPlatformKit",
                typeof(ItemStationBoardingPlatformKit));
            api.RegisterItemClass("ItemCableSpool", typeof(ItemCableSpool));
            api.RegisterItemClass("ItemGondolaWheel", typeof(ItemGondolaWheel));
            api.RegisterItemClass("ItemCabinKit", typeof(ItemCabinKit));
            api.RegisterItemClass("ItemGondolaLiftingTool", typeof(ItemGondolaLiftingTool));
            api.RegisterItemClass("ItemSmallStructureKit", typeof(ItemSmallStructureKit));
            api.RegisterItemClass("ItemMediumLoopKit", typeof(ItemMediumLoopKit));
            api.RegisterItemClass("ItemSmallCabinKit", typeof(ItemSmallCabinKit));
            api.RegisterBlockClass("BlockSmallStructure", typeof(BlockSmallStructure));
            api.RegisterBlockEntityClass("BlockEntitySmallStructure", typeof(BlockEntitySmallStructure));
            api.RegisterBlockEntityClass(
                "BlockEntityMediumLoopStructure",
                typeof(BlockEntityMediumLoopStructure));
            api.RegisterBlockClass("BlockMediumLoopStructure", typeof(BlockMediumLoopStructure));
            api.RegisterBlockClass("BlockMediumLoopPower", typeof(BlockMediumLoopPower));
            api.RegisterBlockEntityClass("BlockEntityMediumLoopPower", typeof(BlockEntityMediumLoopPower));
            api.RegisterBlockEntityBehaviorClass(
                "BEBehaviorMediumLoopConsumer",
                typeof(BEBehaviorMediumLoopConsumer));
            api.RegisterBlockClass(
                "BlockMediumCeilingControl",
                typeof(BlockMediumCeilingControl));
            api.RegisterBlockEntityClass(
                "BlockEntityMediumCeilingControl",
                typeof(BlockEntityMediumCeilingControl));
            api.RegisterBlockClass("BlockSmallStationControl", typeof(BlockSmallStationControl));
            api.RegisterBlockClass("BlockSmallCeilingStationControl",
                typeof(BlockSmallCeilingStationControl));
            api.RegisterBlockClass("BlockSmallStationPower", typeof(BlockSmallStationPower));
            api.RegisterBlockEntityClass("BlockEntitySmallStationControl", typeof(BlockEntitySmallStationControl));
            api.RegisterBlockEntityBehaviorClass("BEBehaviorSmallStationConsumer", typeof(BEBehaviorSmallStationConsumer));
            api.RegisterEntity("EntityGondolaCabin", typeof(EntityGondolaCabin));
            api.RegisterEntity("EntitySmallGondolaCabin", typeof(EntitySmallGondolaCabin));
            LargeSingleRegistration.Register(api);
            api.RegisterEntityBehaviorClass(
                "smallcabinselection",
                typeof(EntityBehaviorSmallCabinSelection));
            api.RegisterEntityBehaviorClass(
                "smallcabinaccessories",
                typeof(EntityBehaviorSmallCabinAccessories));
            api.RegisterEntityBehaviorClass(
                "smallcabinseatsync",
                typeof(EntityBehaviorSmallCabinSeatSync));
            api.RegisterEntityBehaviorClass(
                "gondolaselectionboxes",
                typeof(EntityBehaviorGondolaSelectionBoxes));
            api.RegisterEntityBehaviorClass(
                "gondolaaccessories",
                typeof(EntityBehaviorGondolaAccessories));
            api.RegisterEntityBehaviorClass(
                "gondolaseatsyncguard",
                typeof(EntityBehaviorGondolaSeatSyncGuard));
            api.RegisterEntityBehaviorClass(
                "gondolafrontplaquewriting",
                typeof(EntityBehaviorGondolaFrontPlaqueWriting));
            api.RegisterEntityBehaviorClass(
                "gondolarearplaquewriting",
                typeof(EntityBehaviorGondolaRearPlaqueWriting));

            // The same ID is passed to UnpatchAll in Dispose, so only this mod's patches are
            // removed.
            this.harmony = new Harmony("gondolacablecar");
            // Roller wear is created with the Harmony instance, so it needs the harmony assigned
            // just above.
            this.RollerWear = GondolaRollerWear.Create(api, this.harmony);
            GondolaToolRackInteraction.Install(this.harmony);
            // The result only decides the log wording below; startup goes on either way.
            bool standingPlatformPatch =
                GondolaStandingPlatformRuntime.EnsurePlayerPhysicsPatch(
                    this.harmony);
            api.Logger.Notification(
                "[GondolaCableCar] Standalone standing-platform physics {0}.",
                standingPlatformPatch
                    ? "active (player physics, no duplicate server carry)"
                    : "unavailable");
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            LargeStructureCollision.Initialize(api);
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            // Stored before the handlers are subscribed, because PrepareVirtualSession returns
            // early without it.
            this.serverApi = api;
            this.ConstructionSites = new ConstructionSiteWorld(api);
            this.largePlanningNetwork.RegisterServer(api);
            // The large world and large construction share one planning network, which must
            // register its server handlers before they are built.
            this.LargeWorld = new LargeSingleWorld(
                api, this.config, this.largePlanningNetwork);
            this.LargeConstruction = new LargeSingleCableConstruction(
                api,
                this.LargeWorld,
                this.config,
                this.largePlanningNetwork);
            // Subscribed before ConnectVirtualSession below. Multicast event handlers run in
            // subscription order, so the session exists when ConnectVirtualSession checks for it.
            api.Event.SaveGameLoaded += this.PrepareVirtualSession;
            this.smallCircuits = new SmallCircuitStore(api, this.network);
            this.mediumNetwork.RegisterServer(api);
            // The medium world creates the store that each medium subsystem below takes, so it
            // must be built first.
            this.mediumCircuits = new MediumCircuitWorld(
                api, this.mediumNetwork);
            this.mediumRuntime = new MediumCircuitRuntime(
                api, this.mediumCircuits.Store,
                this.mediumNetwork, this.config);
            this.MediumPlacement = new MediumCabinPlacement(
                api, this.mediumCircuits.Store, this.config);
            this.MediumMaintenance = new MediumFleetMaintenance(
                api, this.mediumCircuits.Store, this.config);
            this.MediumDismantling = new MediumStructureDismantling(
                api,
                this.mediumCircuits.Store,
                this.ConstructionSites,
                this.config);
            this.MediumConstruction = new MediumCableConstruction(
                api, this.mediumCircuits.Store, this.config);
            this.routeManager = new GondolaRouteManager(api, this.config, this.network);
            // Marked pending before any session exists; the session is handed over later by
            // UseVirtualTravel in ConnectVirtualSession.
            this.routeManager.VirtualStartupPending = true;
            api.Event.SaveGameLoaded += this.ConnectVirtualSession;
            // Takes the route manager, so it must come after the route manager is constructed.
            this.network.RegisterServer(api, this.routeManager);
            // Small construction, runtime and placement all share the route manager's
            // SharedChunkLeases, so the route manager must exist first.
            this.smallConstruction = new SmallCableConstruction(
                api,
                this.smallCircuits,
                this.routeManager.SharedChunkLeases,
                this.config);
            this.smallRuntime = new SmallCircuitRuntime(
                api, this.smallCircuits,
                this.routeManager.SharedChunkLeases, this.config,
                this.network);
            // Marked pending like the route manager until ConnectVirtualSession hands it the
            // session.
            this.smallRuntime.VirtualStartupPending = true;
            this.smallPlacement = new SmallCabinPlacement(
                api, this.smallCircuits,
                this.routeManager.SharedChunkLeases, this.config);
        }

        /// <summary>
        /// Runs on each save-game load, before ConnectVirtualSession. It marks the route manager
        /// and small runtime pending again and recovers medium insertions recorded by construction
        /// payment persistence. It then builds a new session from the server API and config.
        /// </summary>
        private void PrepareVirtualSession()
        {
            // Without a server API (on a client) nothing is prepared, and virtualSession stays
            // null.
            if (this.serverApi == null)
                return;
            if (this.routeManager != null)
                this.routeManager.VirtualStartupPending = true;
            if (this.smallRuntime != null)
                this.smallRuntime.VirtualStartupPending = true;
            new ConstructionPaymentPersistence(
                this.serverApi).RecoverMediumInsertions();
            this.virtualSession = new VirtualTransportServerSession(
                this.serverApi, this.config);
        }

        /// <summary>
        /// Runs after PrepareVirtualSession on save load and hands the one session to every
        /// subsystem that uses virtual travel.
        /// </summary>
        private void ConnectVirtualSession()
        {
            // The route manager, small store, small runtime, small placement and the session are
            // required. Medium and large pieces are optional and skipped when null below.
            if (this.virtualSession == null || this.routeManager == null
                || this.smallCircuits == null || this.smallRuntime == null
                || this.smallPlacement == null)
            {
                // Throwing here stops before any subsystem receives the session, so none is left
                // half connected; the message says route motion stays blocked.
                throw new InvalidOperationException(
                    "Virtual transport startup prerequisites are missing; route motion remains blocked.");
            }
            // Both owner saves are captured before return recovery is configured with the route
            // manager and small store. The large store may be null when no large world exists.
            this.routeManager.CaptureTransportOwnerSave();
            this.smallCircuits.CaptureTransportOwnerSave();
            this.virtualSession.ConfigureReturnRecovery(
                this.routeManager,
                this.smallCircuits,
                this.MediumCircuits, this.LargeWorld?.Store);
            // Large placement is created only for a writable large world; otherwise LargePlacement
            // stays null and the large world gets no session.
            if (this.LargeWorld?.Writable == true)
            {
                this.LargeWorld.UseVirtualTravel(this.virtualSession);
                this.LargePlacement = new LargeSingleCabinPlacement(
                    this.serverApi,
                    this.LargeWorld,
                    this.config,
                    this.virtualSession);
            }
            // Every subsystem below gets the same session object; those that may be missing use
            // null-conditional calls.
            this.ConstructionSites?.BindReturns(this.virtualSession);
            this.MediumDismantling?.UseVirtualTravel(this.virtualSession);
            this.smallPlacement.UseVirtualTravel(this.virtualSession);
            this.routeManager.UseVirtualTravel(this.virtualSession);
            this.smallRuntime.UseVirtualTravel(this.virtualSession);
            this.mediumRuntime?.UseVirtualTravel(this.virtualSession);
            this.MediumPlacement?.UseVirtualTravel(this.virtualSession);
            this.MediumMaintenance?.UseVirtualTravel(this.virtualSession);
            // Logged only after every hand-off above has finished without throwing.
            this.serverApi.Logger.Notification(
                "[GondolaCableCar] Virtual transport active; operational cabin chunk windows disabled.");
        }

        /// <summary>
        /// The large planning caches are built before the planning network registers its client
        /// handlers, and the motion cache reads the plans cache, so the plans cache comes first.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            this.ClientLargePlans = new ClientLargeSinglePlanningCache(
                this.largePlanningNetwork);
            this.ClientLargeMotion = new ClientLargeSingleMotionCache(
                this.largePlanningNetwork,
                this.ClientLargePlans,
                this.config,
                api);
            this.largePlanningNetwork.RegisterClient(api);
            // Harmony is assigned in Start, which runs first, so the plaque layout patch is
            // normally installed; without it the patch is skipped.
            if (this.harmony != null)
                GondolaPlaqueTextLayout.Install(this.harmony);
            this.network.RegisterClient(api);
            // The medium cache is built before the medium network registers on the client.
            this.clientMediumCircuits = new ClientMediumCircuitCache(
                this.mediumNetwork, this.config);
            this.mediumNetwork.RegisterClient(api);
            // The route and small circuit caches attach after RegisterClient on the same network;
            // the client and audio systems are then built on the attached route cache.
            this.clientRoutes.Attach(this.network);
            this.clientSmallCircuits.Attach(this.network);
            this.clientSystem = new GondolaClientSystem(
                api,
                this.config,
                this.clientRoutes,
                this.network);
            this.audioSystem = new GondolaAudioSystem(
                api,
                this.config,
                this.clientRoutes,
                this.network);
        }

        /// <summary>
        /// Returns the network's own result for whether the message was sent.
        /// </summary>
        internal bool SendConstructionError(IServerPlayer player, string text)
        {
            return this.network.SendConstructionError(player, text);
        }

        /// <summary>
        /// Runs on both sides, so each side-specific member is released through a null-conditional
        /// call and set to null. The virtual session is disposed after every subsystem it was
        /// handed to, and the Harmony patches are removed near the end.
        /// </summary>
        public override void Dispose()
        {
            this.network.DisposeClientFeedback();
            this.ConstructionSites?.Dispose(); this.ConstructionSites = null;
            this.LargePlacement?.Dispose();
            this.LargePlacement = null;
            this.LargeConstruction?.Dispose();
            this.LargeConstruction = null;
            this.LargeWorld?.Dispose();
            this.LargeWorld = null;
            this.ClientLargeMotion?.Dispose();
            this.ClientLargeMotion = null;
            this.ClientLargePlans?.Dispose();
            this.ClientLargePlans = null;
            // The save-load handlers were subscribed only on the server, where serverApi was set.
            if (this.serverApi != null)
            {
                this.serverApi.Event.SaveGameLoaded -= this.PrepareVirtualSession;
                this.serverApi.Event.SaveGameLoaded -= this.ConnectVirtualSession;
            }
            this.smallPlacement?.Dispose();
            this.smallPlacement = null;
            this.smallRuntime?.Dispose();
            this.smallRuntime = null;
            this.smallConstruction?.Dispose();
            this.smallConstruction = null;
            this.smallCircuits?.Dispose();
            this.smallCircuits = null;
            this.MediumConstruction?.Dispose();
            this.MediumConstruction = null;
            this.mediumRuntime?.Dispose();
            this.mediumRuntime = null;
            this.MediumPlacement?.Dispose();
            this.MediumPlacement = null;
            this.MediumMaintenance?.Dispose();
            this.MediumMaintenance = null;
            this.MediumDismantling?.Dispose();
            this.MediumDismantling = null;
            this.mediumCircuits?.Dispose();
            this.mediumCircuits = null;
            this.clientMediumCircuits?.Dispose();
            this.clientMediumCircuits = null;
            // Created with the instance and never replaced, so it needs no null check.
            this.clientSmallCircuits.Dispose();
            SmallStructureAssets.Clear();
            MediumLoopStructureAssets.Clear();
            this.audioSystem?.Dispose();
            this.audioSystem = null;
            this.clientSystem?.Dispose();
            this.clientSystem = null;
            this.routeManager?.Dispose();
            this.routeManager = null;
            this.virtualSession?.Dispose();
            this.virtualSession = null;
            this.serverApi = null;
            // Uses the same ID as the Harmony instance created in Start.
            this.harmony?.UnpatchAll("gondolacablecar");
            this.harmony = null;
            this.RollerWear = null;
            GondolaCabinVisualRuntime.Clear();
            GondolaStandingPlatformRuntime.Clear();
        }

        /// <summary>
        /// Tries the current file name, then a legacy file name, then defaults. It applies the
        /// version migrations, normalizes the result and, on the server only, writes it back under
        /// the current name. A config found only under the legacy name is therefore saved under
        /// GondolaCableCarConfig.json.
        /// </summary>
        private static GondolaCableCarConfig LoadConfig(ICoreAPI api)
        {
            GondolaCableCarConfig loaded;
            bool loadFailed = false;
            try
            {
                loaded = api.LoadModConfig<GondolaCableCarConfig>("GondolaCableCarConfig.json")
                    ?? api.LoadModConfig<GondolaCableCarConfig>("GondolaLiftConfig.json")
                    ?? new GondolaCableCarConfig();
            }
            catch (Exception exception)
            {
                api.Logger.Warning("[GondolaCableCar] Could not load config, using defaults: {0}", exception.Message);
                loaded = new GondolaCableCarConfig();
                // Marks the failure so the write-back below is skipped and the file on disk is
                // left as it is.
                loadFailed = true;
            }

            // Overwrites these values with the defaults no matter what the file held; for example,
            // version 1 with TowerHeight 20 becomes 14. Version 1 then also passes the check below
            // and ends at version 3.
            if (loaded.ConfigVersion < 2)
            {
                loaded.MaxCurveDegrees = 15.0;
                loaded.TowerHeight = 14;
                loaded.TowerHalfLength = 2;
                loaded.CableDiameterBlocks = 0.06;
                loaded.ConfigVersion = 2;
            }

            // Resets the drive contribution and active station resistance to the defaults that
            // came with version 3.
            if (loaded.ConfigVersion < 3)
            {
                loaded.DriveContributionForFullSpeed = 27.0 / 80.0;
                loaded.ActiveStationResistance = 2.25f;
                loaded.ConfigVersion = 3;
            }

            // Runs after the migrations, so migrated values are clamped as well.
            loaded.Normalize();
            // Clients keep the loaded values without writing them; a store failure is only logged,
            // and the normalized config is still returned.
            if (api.Side == EnumAppSide.Server && !loadFailed)
            {
                try
                {
                    api.StoreModConfig(loaded, "GondolaCableCarConfig.json");
                }
                catch (Exception exception)
                {
                    api.Logger.Warning("[GondolaCableCar] Could not store normalized config: {0}", exception.Message);
                }
            }
            return loaded;
        }
    }
}
