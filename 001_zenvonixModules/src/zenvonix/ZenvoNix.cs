/*
 * Acts as the mod's central system, wiring its modules into the game on each side. Before blocks
 * load, it registers every custom block, block entity and item class under the string names that
 * assets refer to. Start reloads the shared static Config, logs the discovered IModule types,
 * loads the modules through ModuleLoader and applies the attribute patches once per process. The
 * client side adds link handling, rich presence and bounty networking. The server side hooks block
 * access, registers quest actions and publishes services through ModServices. Dispose reverses the
 * hook and the Harmony patches.
 */
using CyterexServerMods.Core;
using zenvonix.Core;
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using zenvonix.Modules.Bounty;
using Vintagestory.API.Server;

namespace zenvonix
{
    public class ZenvoNix : ModSystem
    {
        /// <summary>
        /// Created in Start with the id "zenvonix", which Dispose passes to UnpatchAll to remove
        /// this mod's patches.
        /// </summary>
        private Harmony harmony;
        private ModuleLoader moduleLoader;
        /// <summary>
        /// Kept only so Dispose can unsubscribe the block access handler from the same event bus.
        /// </summary>
        private ICoreServerAPI sapi;

        /// <summary>
        /// Static and replaced on every Start, so any code reading it sees the config most recently
        /// loaded by either side.
        /// </summary>
        public static PatchesConfig Config { get; private set; }

        /// <summary>
        /// Start runs once per side in the same process, so the attribute patches are applied by
        /// the first and stay applied until UnpatchAll in Dispose removes them.
        /// </summary>
        private static bool attributePatchesApplied;

        /// <summary>
        /// A lower execute order runs earlier, so 0.0 puts this system ahead of mod systems with
        /// the default or a higher order.
        /// </summary>
        public override double ExecuteOrder() => 0.0;

        // StartPre runs before blocks are loaded, so block/blockentity class registration happens here.
        public override void StartPre(ICoreAPI api)
        {
            base.StartPre(api);
            api.Logger.Notification("[ZenvoNix] StartPre called — registering block classes...");
            try
            {
                // The catch logs a failed registration instead of aborting startup. Any classes
                // registered before the throw stay registered, and blocks whose class name was not
                // reached will fail to resolve.
                this.RegisterBlockClasses(api);
            }
            catch (Exception ex)
            {
                api.Logger.Error("[ZenvoNix] CRITICAL: Exception in RegisterBlockClasses: {0}", ex);
            }
        }

        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            // Reload main config to get latest feature flags
            Config = PatchesConfig.Load(api);

            // Log every patch module discovered
            try
            {
                // GetTypes can throw when a type fails to load. The catch keeps that from skipping
                // the Harmony and module setup that follows.
                Assembly asm = typeof(ZenvoNix).Assembly;
                api.Logger.Notification("zenvonix loaded: {0} ({1})", asm.GetName().Version, asm.Location);

                // Discover and log every patch class in the assembly
                var moduleTypes = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(asm.GetTypes(), t =>
                        typeof(IModule).IsAssignableFrom(t) &&
                        !t.IsInterface && !t.IsAbstract)
                );
                // Counts concrete classes only, since interfaces and abstract types are excluded
                // by the filter above.
                api.Logger.Notification($"[ZenvoNix] Found {moduleTypes.Count} IModule type(s):");
                foreach (var t in moduleTypes)
                {
                    api.Logger.Notification($"  - {t.FullName}");
                }
            }
            catch (Exception ex)
            {
                api.Logger.Error("[ZenvoNix] Error during startup: " + ex.Message);
                api.Logger.Error("[ZenvoNix] Stack: " + ex.StackTrace);
            }

            // A new Harmony instance is made on each Start. In a single process running both
            // sides, the second Start replaces the field with another instance under the same id.
            harmony = new Harmony("zenvonix");
            moduleLoader = new ModuleLoader();
            // Module loading runs on every Start, unlike the attribute patching below, which the
            // static flag limits.
            moduleLoader.LoadAll(harmony, api);

            // Also apply any attribute-based patches directly with this mod's Harmony instance.
            if (!attributePatchesApplied)
            {
                harmony.PatchAll(typeof(ZenvoNix).Assembly);
                attributePatchesApplied = true;
            }
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            base.StartClientSide(capi);

            // Register link protocols so [URL] markup works in GUI text
            if (!capi.LinkProtocols.ContainsKey("http"))
            {
                // The existence check keeps a handler registered earlier for the same scheme. The
                // new handler opens the link target through the client GUI.
                capi.RegisterLinkProtocol("http", comp => capi.Gui.OpenLink(comp.Href));
            }
            if (!capi.LinkProtocols.ContainsKey("https"))
            {
                capi.RegisterLinkProtocol("https", comp => capi.Gui.OpenLink(comp.Href));
            }

            // Discord Rich Presence
            new zenvonix.Modules.DiscordImages.DiscordImagesClient(capi).Register();

            // Bounty board client network handler
            BountyClientNetwork.Init(capi);
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            base.StartServerSide(sapi);
            // Stored before anything else so Dispose can detach the handler even if a later
            // registration throws.
            this.sapi = sapi;

            // ── Bounty Board: let "use" interactions on claimed land reach the board block ──
            sapi.Event.OnTestBlockAccess += OnTestBlockAccess;

            // Register actions for duels
            zenvonix.Systems.Actions.Duel.DuelActionRegistrar.RegisterDuelActions(sapi);

            // Register actions for karma
            zenvonix.Systems.Actions.Karma.KarmaActionRegistrar.RegisterKarmaActions(sapi);

            // Register the trade arena's action
            zenvonix.Modules.TradeArena.TradeArenaQuestAction.Register(sapi);

            // Initialize and register OldKarmaCache
            var oldKarmaCache = new zenvonix.Systems.Actions.Karma.OldKarmaCache();
            // The cache is loaded before it is registered, so any consumer fetching it from
            // ModServices gets a populated instance.
            oldKarmaCache.Load(sapi);
            ModServices.Register<zenvonix.Systems.Actions.Karma.OldKarmaCache>(oldKarmaCache);

            // Boss Leaderboard service
            var bossLeaderboard = new zenvonix.Modules.BossLeaderboard.Services.BossLeaderboardService(sapi);
            ModServices.Register<zenvonix.Modules.BossLeaderboard.Services.BossLeaderboardService>(bossLeaderboard);

            // Hologram text sources backed by the existing leaderboard services.
            zenvonix.Modules.BossLeaderboard.DiscordLeaderboardSources.Register(sapi);

        }

        /// <summary>
        /// The string keys must match the class names that block and item asset files use. Changing
        /// a key without updating the assets leaves those blocks without their class.
        /// </summary>
        private void RegisterBlockClasses(ICoreAPI api)
        {
            api.Logger.Notification("[ZenvoNix] === RegisterBlockClasses START ===");
            
            // Hologram display blocks (obelisks)
            api.RegisterBlockClass("zenvonix.Modules.Hologram.BlockHologram", typeof(zenvonix.Modules.Hologram.BlockHologram));
            api.RegisterBlockEntityClass("zenvonix.Modules.Hologram.BlockEntityHologram", typeof(zenvonix.Modules.Hologram.BlockEntityHologram));
            api.Logger.Notification("[ZenvoNix] Registered BlockHologram + BlockEntityHologram");
            
            // Political & Economic Power leaderboard obelisks
            api.RegisterBlockClass("zenvonix.Modules.Hologram.BlockPoliticalLeaderboard", typeof(zenvonix.Modules.Hologram.BlockPoliticalLeaderboard));
            api.RegisterBlockEntityClass("zenvonix.Modules.Hologram.BlockEntityPoliticalLeaderboard", typeof(zenvonix.Modules.Hologram.BlockEntityPoliticalLeaderboard));
            api.Logger.Notification("[ZenvoNix] Registered BlockPoliticalLeaderboard + BlockEntityPoliticalLeaderboard");
            api.RegisterBlockClass("zenvonix.Modules.Hologram.BlockPopulationLeaderboard", typeof(zenvonix.Modules.Hologram.BlockPopulationLeaderboard));
            api.RegisterBlockEntityClass("zenvonix.Modules.Hologram.BlockEntityPopulationLeaderboard", typeof(zenvonix.Modules.Hologram.BlockEntityPopulationLeaderboard));
            api.Logger.Notification("[ZenvoNix] Registered BlockPopulationLeaderboard + BlockEntityPopulationLeaderboard");

            // Duel, Boss and Encounter leaderboard obelisks
            api.RegisterBlockClass("zenvonix.Modules.Hologram.BlockDuelLeaderboard", typeof(zenvonix.Modules.Hologram.BlockDuelLeaderboard));
            api.RegisterBlockEntityClass("zenvonix.Modules.Hologram.BlockEntityDuelLeaderboard", typeof(zenvonix.Modules.Hologram.BlockEntityDuelLeaderboard));
            api.Logger.Notification("[ZenvoNix] Registered BlockDuelLeaderboard + BlockEntityDuelLeaderboard");
            api.RegisterBlockClass("zenvonix.Modules.Hologram.BlockBossLeaderboard", typeof(zenvonix.Modules.Hologram.BlockBossLeaderboard));
            api.RegisterBlockEntityClass("zenvonix.Modules.Hologram.BlockEntityBossLeaderboard", typeof(zenvonix.Modules.Hologram.BlockEntityBossLeaderboard));
            api.Logger.Notification("[ZenvoNix] Registered BlockBossLeaderboard + BlockEntityBossLeaderboard");
            api.RegisterBlockClass("zenvonix.Modules.Hologram.BlockEncounterLeaderboard", typeof(zenvonix.Modules.Hologram.BlockEncounterLeaderboard));
            api.RegisterBlockEntityClass("zenvonix.Modules.Hologram.BlockEntityEncounterLeaderboard", typeof(zenvonix.Modules.Hologram.BlockEntityEncounterLeaderboard));
            api.Logger.Notification("[ZenvoNix] Registered BlockEncounterLeaderboard + BlockEntityEncounterLeaderboard");
            
            // POI Hologram
            api.Logger.Notification("[ZenvoNix] About to register BlockEntityPoiHologram (type={0})", typeof(zenvonix.Modules.Hologram.BlockEntityPoiHologram).FullName);
            // Only a block entity is registered for the POI hologram; no block class is paired
            // with it here.
            api.RegisterBlockEntityClass("zenvonix.Modules.Hologram.BlockEntityPoiHologram", typeof(zenvonix.Modules.Hologram.BlockEntityPoiHologram));
            api.Logger.Notification("[ZenvoNix] BlockEntityPoiHologram registered successfully");
            
            // Dungeon gate
            api.RegisterBlockClass("zenvonix.Modules.DungeonGate.BlockDungeonGate", typeof(zenvonix.Modules.DungeonGate.BlockDungeonGate));
            api.RegisterBlockEntityClass("zenvonix.Modules.DungeonGate.BlockEntityDungeonGate", typeof(zenvonix.Modules.DungeonGate.BlockEntityDungeonGate));
            api.RegisterBlockClass("zenvonix.Modules.DungeonGate.BlockDungeonDecor", typeof(zenvonix.Modules.DungeonGate.BlockDungeonDecor));
            // Decor blocks and the ape statue entity are registered independently, so their names
            // are not paired one to one.
            api.RegisterBlockEntityClass("zenvonix.Modules.DungeonGate.BlockEntityApeStatue", typeof(zenvonix.Modules.DungeonGate.BlockEntityApeStatue));

            // Clock block
            api.RegisterBlockClass("zenvonix.Modules.Clock.BlockClock", typeof(zenvonix.Modules.Clock.BlockClock));
            api.RegisterBlockEntityClass("zenvonix.Modules.Clock.BlockEntityClock", typeof(zenvonix.Modules.Clock.BlockEntityClock));

            // PvP Region anchors
            api.RegisterBlockClass("zenvonix.Modules.PvPRegion.BlockPvPRegionAnchor", typeof(zenvonix.Modules.PvPRegion.BlockPvPRegionAnchor));
            api.RegisterBlockEntityClass("zenvonix.Modules.PvPRegion.BlockEntityPvPRegionAnchor", typeof(zenvonix.Modules.PvPRegion.BlockEntityPvPRegionAnchor));

            // Trade Arena
            api.RegisterBlockClass("zenvonix.Modules.TradeArena.BlockTradeArena", typeof(zenvonix.Modules.TradeArena.BlockTradeArena));
            api.RegisterBlockEntityClass("zenvonix.Modules.TradeArena.BlockEntityTradeArena", typeof(zenvonix.Modules.TradeArena.BlockEntityTradeArena));

            // Ashen world teleporter
            api.RegisterBlockClass("zenvonix.Modules.Teleporter.BlockAshenTeleporter", typeof(zenvonix.Modules.Teleporter.BlockAshenTeleporter));
            api.RegisterBlockEntityClass("zenvonix.Modules.Teleporter.BlockEntityAshenTeleporter", typeof(zenvonix.Modules.Teleporter.BlockEntityAshenTeleporter));

            // Bounty Board
            api.RegisterBlockClass("zenvonix.Modules.Bounty.BlockBountyBoard", typeof(zenvonix.Modules.Bounty.BlockBountyBoard));
            api.RegisterBlockEntityClass("zenvonix.Modules.Bounty.BlockEntityBountyBoard", typeof(zenvonix.Modules.Bounty.BlockEntityBountyBoard));
            api.Logger.Notification("[ZenvoNix] Registered BlockBountyBoard + BlockEntityBountyBoard");

            // Terrain Stitcher
            api.RegisterItemClass("ItemTerrainStitcher", typeof(zenvonix.Modules.TerrainStitch.ItemTerrainStitcher));

            api.Logger.Notification("[ZenvoNix] === RegisterBlockClasses END ===");
        }

        /// <summary>
        /// Changes only one outcome: a land-claim denial of a Use interaction on a bounty board
        /// block becomes Granted. Every other combination passes through unchanged. For example, a
        /// Use on a claimed door stays LandClaimed, and a BuildOrBreak on a claimed bounty board
        /// stays LandClaimed.
        /// </summary>
        private EnumWorldAccessResponse OnTestBlockAccess(IPlayer player, BlockSelection blockSel, EnumBlockAccessFlags accessType, ref string claimant, EnumWorldAccessResponse response)
        {
            // Only override denials for our Bounty Board block
            if (response != EnumWorldAccessResponse.LandClaimed) return response;
            if (accessType != EnumBlockAccessFlags.Use) return response;
            if (blockSel?.Block is not zenvonix.Modules.Bounty.BlockBountyBoard) return response;

            // Allow the interaction to reach block logic so players can open the board UI.
            return EnumWorldAccessResponse.Granted;
        }

        public override void Dispose()
        {
            if (sapi != null)
            {
                // The removal is wrapped in a catch so a failing unsubscribe cannot stop the
                // unpatching below.
                try { sapi.Event.OnTestBlockAccess -= OnTestBlockAccess; } catch { }
            }
            // Modules unload with the Harmony instance first, and UnpatchAll then removes any
            // remaining patches under the "zenvonix" id.
            moduleLoader?.UnloadAll(harmony);
            harmony?.UnpatchAll("zenvonix");
            // The flag is reset only when this instance had created Harmony, so a later Start in
            // the same process reapplies the attribute patches.
            if (harmony != null) attributePatchesApplied = false;
            harmony = null;
            base.Dispose();
        }
    }
}
