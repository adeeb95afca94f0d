/*
 * Runs server-side chaos arenas. Anchor positions are registered as arena instances, players join
 * by UID, and a countdown starts a match once enough players are in. A running match chains
 * deferred callbacks that fire a random hazard every few seconds, while per-arena tick listeners
 * deal zone damage and score King of the Hill. Deaths feed kill stats, respawns or removal, and
 * ending a match ranks players, updates a leaderboard kept in the save game, hands out item
 * rewards and resets per-match state. Every two seconds a HUD packet goes out over a channel that
 * the client also registers; the client creates its HUD dialog when the first packet arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using ArcanumLib.Common;
using ArcanumLib.Geometry;
using ArcanumLib.Particles;
using ArcanumLib.Randomization;
using ArcanumLib.Assets;
using ArcanumLib.PlayerTransfer;
using VsQuest.Services;
using VsQuest.ChaosArena;
using VsQuest.Systems.ArenaBots;

namespace VsQuest
{
    /// <summary>
    /// One instance serves both sides. On the client only the HUD channel and clientHud are used,
    /// while the arena maps, configs and leaderboard are filled only once StartServerSide has run
    /// with the module enabled.
    /// </summary>
    public class ChaosArenaSystem : ModSystem
    {
        // --- Registered arenas by position ---
        private readonly Dictionary<BlockPos, ChaosArenaInstance> registeredArenas
            = new Dictionary<BlockPos, ChaosArenaInstance>();

        // --- Player -> arena mapping ---
        private readonly Dictionary<string, BlockPos> playerArenaMap
            = new Dictionary<string, BlockPos>(StringComparer.Ordinal);

        // --- Quest-pack configs ---
        private readonly Dictionary<string, ChaosArenaQuestPackConfig> questPackConfigs
            = new Dictionary<string, ChaosArenaQuestPackConfig>(StringComparer.OrdinalIgnoreCase);

        // --- Server references ---
        private ICoreServerAPI sapi;
        /// <summary>
        /// Resolved once in LoadConfig and never left null there, because both the null chain and
        /// the exception path fall back to a default instance.
        /// </summary>
        private ChaosArenaCoreConfig coreConfig;
        /// <summary>
        /// Copied from the shared quest core config; it only gates the extra log lines written at
        /// match start and match end.
        /// </summary>
        private bool debug;

        // --- HUD ---
        private long hudTickListenerId;
        /// <summary>
        /// Period of OnHudTick, so the HUD refreshes at this fixed rate rather than on every stat
        /// change; only the hide packet sent at match end goes out at once.
        /// </summary>
        private const int HudUpdateIntervalMs = 2000;
        /// <summary>
        /// Both sides register a channel under this name with the same packet type, and the server
        /// looks the channel up again by this name for every send.
        /// </summary>
        private const string ChannelName = "brinevan:chaosarena";
        /// <summary>
        /// Client only; created lazily when the first HUD packet arrives and reused for all later
        /// packets.
        /// </summary>
        private ChaosArenaHud clientHud;

        // --- Persistent leaderboard ---
        private const string LeaderboardSaveKey = "brinevan:chaosarena:leaderboard";
        /// <summary>
        /// Keyed by player UID and not readonly, because LoadLeaderboard replaces the whole
        /// dictionary with the deserialized one; the player data transfer hook moves entries
        /// between keys.
        /// </summary>
        private Dictionary<string, ChaosArenaLeaderboardEntry> leaderboard
            = new Dictionary<string, ChaosArenaLeaderboardEntry>(StringComparer.Ordinal);

        // --- KotH tick ---
        private readonly Dictionary<BlockPos, long> kothTickIds = new Dictionary<BlockPos, long>();

        // --- Arenas with a running countdown ---
        private readonly HashSet<ChaosArenaInstance> countdownArenas = new HashSet<ChaosArenaInstance>();

        // --- Start system ---

        public override double ExecuteOrder() => 0.65;

        /// <summary>
        /// Loads on both sides — needed for the hud channel. Does no side-specific work here.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide) => true;

        /// <summary>
        /// Block and block entity classes are registered on both sides, before any side-specific
        /// start method runs, so the anchor block resolves its classes on client and server alike.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("BlockChaosArenaAnchor", typeof(BlockChaosArenaAnchor));
            api.RegisterBlockEntityClass("BlockEntityChaosArenaAnchor", typeof(BlockEntityChaosArenaAnchor));
        }

        /// <summary>
        /// Configs load first because the Enabled check and everything after it read coreConfig. A
        /// disabled module returns before any event, command, channel or tick listener is
        /// registered, so nothing else in this system then runs on the server; Dispose still
        /// unhooks the events, which does nothing when they were never added.
        /// </summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            LoadConfig();
            LoadQuestPackConfigs();

            if (!coreConfig.Enabled)
            {
                QuestLog.Important(
                    "encounter/combat",
                    "[ChaosArena] Module disabled by config.");
                return;
            }

            LoadLeaderboard();

            // On a player data move, the leaderboard entry under the old UID is moved to the new
            // one. When MoveEntry reports nothing moved, nothing is saved; otherwise the entry's
            // own UID and name fields are rewritten to match its new key and the board is saved at
            // once rather than at the next world save.
            PlayerDataTransfer.Register("chaosarena", ctx =>
            {
                if (!PlayerDataMerge.MoveEntry(leaderboard, ctx.FromUid, ctx.ToUid)) return;
                if (leaderboard.TryGetValue(ctx.ToUid, out ChaosArenaLeaderboardEntry e) && e != null)
                {
                    e.PlayerUID = ctx.ToUid;
                    e.PlayerName = ctx.ToName;
                }
                SaveLeaderboard();
                ctx.Note("chaosarena", "leaderboard merged");
            });

            // Deaths drive kills and respawns, disconnects take players out of their arena, and
            // each world save persists the leaderboard.
            sapi.Event.PlayerDeath += OnPlayerDeath;
            sapi.Event.PlayerDisconnect += OnPlayerDisconnect;
            sapi.Event.GameWorldSave += OnGameWorldSave;

            ChaosArenaCommand.Register(sapi);

            // The server registers the packet type but sets no handler, since HUD packets only
            // travel from server to client.
            IServerNetworkChannel hudChannel = sapi.Network.RegisterChannel(ChannelName);
            hudChannel.RegisterMessageType(typeof(ChaosArenaHudPacket));
            // The returned id is kept so Dispose can unregister the listener; 0 marks that none is
            // registered.
            hudTickListenerId = sapi.Event.RegisterGameTickListener(OnHudTick, HudUpdateIntervalMs, 0);

            QuestLog.Important(
                "encounter/combat",
                "[ChaosArena] [EXPERIMENTAL] Module started. Mode: {0}, Mutators: {1}, Leaderboard: {2}",
                coreConfig.DefaultMode,
                coreConfig.MutatorsEnabled ? "ON" : "OFF",
                coreConfig.LeaderboardEnabled ? "ON" : "OFF");
        }

        /// <summary>
        /// Registers the same channel name and packet type as the server. The handler passes every
        /// packet to the HUD, including the IsActive=false packet sent when a match ends.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI capi)
        {
            IClientNetworkChannel hudChannel = capi.Network.RegisterChannel(ChannelName);
            hudChannel.RegisterMessageType(typeof(ChaosArenaHudPacket));

            hudChannel.SetMessageHandler<ChaosArenaHudPacket>(msg =>
            {
                if (clientHud == null)
                {
                    clientHud = new ChaosArenaHud(capi);
                    capi.Gui.RegisterDialog(clientHud);
                }
                clientHud.UpdateFromPacket(msg);
            });
        }

        public override void Dispose()
        {
            // Client-side systems share one Dispose with the server side — only touch the server
            // reference and the server-side registrations when sapi was actually set.
            if (sapi != null)
            {
                sapi.Event.PlayerDeath -= OnPlayerDeath;
                sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
                sapi.Event.GameWorldSave -= OnGameWorldSave;

                if (hudTickListenerId != 0)
                {
                    sapi.Event.UnregisterGameTickListener(hudTickListenerId);
                    hudTickListenerId = 0;
                }
            }

            // Each arena's own Cleanup runs before both maps are cleared, with sapi passed as it
            // stands, which is null on the client side.
            foreach (var arena in registeredArenas.Values)
            {
                arena?.Cleanup(sapi);
            }
            registeredArenas.Clear();
            playerArenaMap.Clear();
            base.Dispose();
        }

        // --- Config ---

        private void LoadConfig()
        {
            // Any exception while reading the shared quest config falls back to default settings;
            // debug then keeps its field default of false.
            try
            {
                QuestSystem qs = QuestSystemCache.Get(sapi);
                coreConfig = qs?.CoreConfig?.ChaosArena ?? new ChaosArenaCoreConfig();
                debug = qs?.CoreConfig?.Debug ?? false;
            }
            catch
            {
                coreConfig = new ChaosArenaCoreConfig();
            }
        }

        /// <summary>
        /// Rebuilds the pack configs from every config/chaosarena asset. Entries are keyed by
        /// arenaKey without regard to case, so a later asset with the same key replaces an earlier
        /// one; null assets are skipped silently and those failing IsValid with a warning.
        /// </summary>
        private void LoadQuestPackConfigs()
        {
            if (sapi == null) return;

            questPackConfigs.Clear();
            foreach (ModAsset<ChaosArenaQuestPackConfig> asset in ModAssetLoader.LoadAll<ChaosArenaQuestPackConfig>(sapi, "config/chaosarena"))
            {
                if (asset.Value == null) continue;

                if (!asset.Value.IsValid())
                {
                    QuestLog.Warning(
                        "encounter/combat",
                        "[ChaosArena] Invalid quest-pack config in mod {0}: arenaKey='{1}'",
                        asset.SourceModId, asset.Value.arenaKey);
                    continue;
                }

                questPackConfigs[asset.Value.arenaKey] = asset.Value;
                QuestLog.Important(
                    "encounter/combat",
                    "[ChaosArena] Loaded quest-pack config '{0}' from mod {1}",
                    asset.Value.arenaKey, asset.SourceModId);
            }

            QuestLog.Important(
                "encounter/combat",
                "[ChaosArena] Loaded {0} quest-pack arena configs.", questPackConfigs.Count);
        }

        // --- Arena registration ---

        public void RegisterArena(BlockPos pos, float radius, string arenaKey = null, ArenaBotConfig botConfig = null, ChaosArenaMatchMode? blockMode = null)
        {
            // Does nothing for a null position or a disabled module. The optional arena key
            // selects a quest-pack config; an unknown key leaves packConfig null so the core
            // defaults apply.
            if (pos == null || !coreConfig.Enabled) return;

            // Defensive copy — a mutable BlockPos used as a dictionary key would silently break
            // lookups if its coordinates ever changed afterward.
            BlockPos key = new BlockPos(pos.X, pos.Y, pos.Z, pos.dimension);

            questPackConfigs.TryGetValue(arenaKey ?? string.Empty, out ChaosArenaQuestPackConfig packConfig);

            // Precedence: explicit block attribute > quest-pack config > core-config default.
            float effectiveRadius = radius > 0 ? radius
                : (packConfig != null && packConfig.radius > 0 ? packConfig.radius : coreConfig.ArenaDefaultRadius);

            // Example: a block radius of 0 with a pack radius of 12 gives 12, radius 0 without a
            // pack gives ArenaDefaultRadius, and any positive block radius wins outright. The mode
            // follows the same order: a blockMode value, then the pack's mode, then DefaultMode.
            ChaosArenaMatchMode effectiveMode = blockMode
                ?? (packConfig != null ? packConfig.mode : coreConfig.DefaultMode);

            if (!registeredArenas.ContainsKey(key))
            {
                // A new arena takes rounds, respawn delay, respawn cap, hazard pool and rewards
                // from the pack where set, else core defaults. A pack value of 0 rounds counts as
                // unset, while 0 for respawn delay or max respawns is kept, since any value of 0
                // or above is accepted. For bots the order is reversed compared with radius: the
                // pack's botConfig beats the one passed in. Rewards are an empty list rather than
                // null when the pack has none.
                registeredArenas[key] = new ChaosArenaInstance
                {
                    Center = pos.ToVec3d().Add(0.5, 0, 0.5),
                    Radius = effectiveRadius,
                    Dimension = pos.dimension,
                    BlockPos = key,
                    BotConfig = packConfig?.botConfig ?? botConfig,
                    Mode = effectiveMode,
                    TotalRounds = packConfig != null && packConfig.totalRounds > 0 ? packConfig.totalRounds : coreConfig.DefaultRounds,
                    RespawnDelayMs = packConfig != null && packConfig.respawnDelayMs >= 0 ? packConfig.respawnDelayMs : coreConfig.RespawnDelayMs,
                    MaxRespawns = packConfig != null && packConfig.maxRespawns >= 0 ? packConfig.maxRespawns : coreConfig.MaxRespawns,
                    HazardPool = packConfig?.hazardPool,
                    Rewards = packConfig != null && packConfig.rewards?.Count > 0 ? packConfig.rewards : new List<ChaosArenaReward>()
                };
            }
            else
            {
                // Don't wipe an instance that's mid-match over a later (re)registration.
                ChaosArenaInstance existing = registeredArenas[key];
                // Only radius, mode and bot config are refreshed; rounds, respawn settings, hazard
                // pool, rewards and any running match stay untouched, and when neither source has
                // a bot config the current one is kept.
                existing.Radius = effectiveRadius;
                existing.Mode = effectiveMode;
                if (packConfig?.botConfig != null) existing.BotConfig = packConfig.botConfig;
                else if (botConfig != null) existing.BotConfig = botConfig;
            }
        }

        /// <summary>
        /// Drops the arena at this position together with every player mapping that points to it.
        /// Those players get no message, and the arena's Cleanup runs before it leaves
        /// registeredArenas.
        /// </summary>
        public void UnregisterArena(BlockPos pos)
        {
            if (pos == null) return;
            BlockPos key = new BlockPos(pos.X, pos.Y, pos.Z, pos.dimension);

            if (registeredArenas.TryGetValue(key, out ChaosArenaInstance arena))
            {
                // Remove all players from this arena
                var toRemove = new List<string>();
                // Matching UIDs are collected first and removed in a second loop, because removing
                // from playerArenaMap while enumerating it would throw.
                foreach (var kvp in playerArenaMap)
                {
                    if (kvp.Value.Equals(key))
                        toRemove.Add(kvp.Key);
                }
                foreach (var uid in toRemove)
                    playerArenaMap.Remove(uid);

                arena.Cleanup(sapi);
                registeredArenas.Remove(key);
            }
        }

        /// <summary>
        /// The position is copied into a fresh key, as at registration, so any BlockPos with equal
        /// coordinates and dimension finds the arena; a null or unknown position yields null.
        /// </summary>
        public ChaosArenaInstance GetArenaAt(BlockPos pos)
        {
            if (pos == null) return null;
            BlockPos key = new BlockPos(pos.X, pos.Y, pos.Z, pos.dimension);
            registeredArenas.TryGetValue(key, out var arena);
            return arena;
        }

        // --- Player join/leave ---

        public bool TryJoinArena(IServerPlayer player, BlockPos arenaPos)
        {
            // Returns false without a message for a null player or position, a disabled module, a
            // blank UID or no arena at that position; only an existing membership, in any arena,
            // gets a chat reply.
            if (player == null || arenaPos == null || !coreConfig.Enabled) return false;
            string uid = player.PlayerUID;
            if (string.IsNullOrWhiteSpace(uid)) return false;

            BlockPos key = new BlockPos(arenaPos.X, arenaPos.Y, arenaPos.Z, arenaPos.dimension);
            if (!registeredArenas.TryGetValue(key, out ChaosArenaInstance arena))
                return false;

            if (playerArenaMap.ContainsKey(uid))
            {
                player.SendMessage(GlobalConstants.GeneralChatGroup, "<font color=\"#FF6347\">[Chaos Arena] You are already in an arena. Leave first.</font>", EnumChatType.Notification);
                return false;
            }

            // Joining also works during a running match: the player is mapped, added to PlayerUids
            // and given fresh stats, which in Team Deathmatch also assigns a team from the current
            // counts.
            playerArenaMap[uid] = key;
            arena.PlayerUids.Add(uid);
            InitPlayerStats(arena, player);

            string teamInfo = "";
            if (arena.Mode == ChaosArenaMatchMode.TeamDeathmatch && arena.PlayerStats.TryGetValue(uid, out var joinStats))
            {
                teamInfo = $" (Team {joinStats.Team})";
            }

            player.SendMessage(GlobalConstants.GeneralChatGroup,
                $"<font color=\"#FFD700\">[Chaos Arena] You joined the arena{teamInfo}. Mode: {arena.Mode}</font>", EnumChatType.Notification);

            BroadcastToArena(arena,
                $"<font color=\"#FFA500\">[Chaos Arena] {player.PlayerName} joined! ({arena.PlayerUids.Count} players)</font>");

            // Check if we can start early
            if (arena.PlayerUids.Count >= coreConfig.MinPlayersToStart && !arena.IsActive)
            {
                // StartMatchWithCountdown ignores repeat calls while a countdown runs, so each
                // later join during the countdown does not start a second one.
                StartMatchWithCountdown(arena);
            }

            return true;
        }

        public void LeaveArena(string playerUid, string reason = null)
        {
            if (string.IsNullOrWhiteSpace(playerUid)) return;
            if (!playerArenaMap.TryGetValue(playerUid, out BlockPos arenaKey)) return;

            // The mapping is removed before the arena lookup, so a player mapped to an arena that
            // no longer exists is still released.
            playerArenaMap.Remove(playerUid);
            if (!registeredArenas.TryGetValue(arenaKey, out ChaosArenaInstance arena)) return;

            arena.PlayerUids.Remove(playerUid);
            // The player object is null when the leaver is not online; the stat reset, the message
            // and the leaver's name all allow for that, the name falling back to "A player".
            IServerPlayer player = QuestOnlinePlayers.GetByUid(playerUid);
            ResetMutatorStats(player?.Entity);
            player?.SendMessage(GlobalConstants.GeneralChatGroup,
                "<font color=\"#90EE90\">[Chaos Arena] You left the arena.</font>", EnumChatType.Notification);

            // The leaver was already removed from PlayerUids, so the remaining count in each
            // message excludes them and they receive only their own notice.
            foreach (string uid in arena.PlayerUids)
            {
                IServerPlayer p = QuestOnlinePlayers.GetByUid(uid);
                string leaverName = player?.PlayerName ?? "A player";
                p?.SendMessage(GlobalConstants.GeneralChatGroup,
                    $"<font color=\"#FFA500\">[Chaos Arena] {leaverName} left. ({arena.PlayerUids.Count} remaining)</font>", EnumChatType.Notification);
            }

            // Check if match should end
            if (arena.IsActive && arena.PlayerUids.Count < 2)
            {
                // An active match needs at least two members. Ending it here still ranks the
                // leaver, because LeaveArena does not remove their PlayerStats entry.
                EndMatch(arena);
            }
        }

        // --- Private helpers ---

        private void TryStartMatch(ChaosArenaInstance arena)
        {
            // Applies the same two guards that StartMatchWithCountdown checks itself before
            // starting a countdown.
            if (arena.IsActive) return;
            if (arena.PlayerUids.Count < coreConfig.MinPlayersToStart) return;

            StartMatchWithCountdown(arena);
        }

        /// <summary>
        /// Order matters here. Mutator effects are lifted while PlayerUids is intact, FinalizeMatch
        /// ranks and rewards from PlayerStats before those are cleared, and the HUD hide and end
        /// message go out before stats are reset. PlayerUids and playerArenaMap are left unchanged,
        /// so players remain in the arena after the match ends.
        /// </summary>
        private void EndMatch(ChaosArenaInstance arena)
        {
            // Clean up active mutator effects
            RemoveMutatorEffects(arena);

            // Record match winner in leaderboard (before clearing stats)
            FinalizeMatch(arena);

            // Clearing IsActive first makes every pending callback and tick that checks it stop on
            // its next run, even ones not cancelled below.
            arena.IsActive = false;
            arena.ActiveHazards.Clear();
            if (arena.HazardTickId != 0)
            {
                sapi.Event.UnregisterGameTickListener(arena.HazardTickId);
                arena.HazardTickId = 0;
            }

            // Cancel the pending next-hazard schedule and any one-shot hazard callbacks still in
            // flight, so nothing fires at players who are no longer in the match.
            if (!string.IsNullOrEmpty(arena.NextHazardCallbackKey))
            {
                QuestDeferred.Cancel(arena.NextHazardCallbackKey);
                arena.NextHazardCallbackKey = null;
            }
            foreach (string deferredKey in arena.ActiveHazardCallbackKeys)
            {
                if (!string.IsNullOrEmpty(deferredKey)) QuestDeferred.Cancel(deferredKey);
            }
            arena.ActiveHazardCallbackKeys.Clear();

            // Stop bots
            ArenaBotSystem arenaBotSys = sapi.ModLoader.GetModSystem<ArenaBotSystem>();
            // The group id is derived from the arena position, so it matches the group that
            // BeginMatch registered and started.
            arenaBotSys?.StopGroup(GetBotGroupId(arena));

            // Clear player stats and HUD
            BroadcastHudHide(arena);
            BroadcastToArena(arena, "<font color=\"#90EE90\"><strong>[Chaos Arena]</strong> Match ended.</font>");

            // Per-match state returns to its idle values; mode, total rounds, respawn settings and
            // rewards belong to the arena and stay.
            arena.PlayerStats.Clear();
            arena.KillFeed.Clear();
            arena.KothPoints.Clear();
            arena.KothHolderUid = null;
            arena.CurrentRound = 0;
            arena.ActiveMutator = ChaosArenaMutator.None;

            if (debug) QuestLog.Important("encounter/combat", "[ChaosArena] Match ended.");
        }

        /// <summary>
        /// Handles deaths only for players mapped to a registered arena. A kill is credited only
        /// when the damage source is another online player; deaths to hazards, creatures or oneself
        /// leave the stats untouched, including IsAlive.
        /// </summary>
        private void OnPlayerDeath(IServerPlayer player, DamageSource damageSource)
        {
            if (player == null) return;
            string playerUid = player.PlayerUID;

            if (!playerArenaMap.TryGetValue(playerUid, out BlockPos arenaKey)) return;
            if (!registeredArenas.TryGetValue(arenaKey, out ChaosArenaInstance arena)) return;

            // Determine killer
            string killerUid = null;
            if (damageSource?.SourceEntity is EntityPlayer killerEntity)
            {
                IServerPlayer killer = QuestOnlinePlayers.GetByUid(killerEntity.PlayerUID);
                if (killer != null && killer.PlayerUID != playerUid)
                {
                    killerUid = killer.PlayerUID;
                    RecordKill(arena, killerUid, playerUid);
                }
            }

            // Try respawn if enabled
            if (arena.RespawnDelayMs > 0 && TryRespawn(arena, playerUid))
            {
                // Respawning — don't remove from arena yet
                return;
            }

            // No respawn — remove from arena
            LeaveArena(playerUid, "death");

            // Check if match should end
            if (arena.IsActive)
            {
                // LeaveArena may already have ended the match when fewer than two members
                // remained, in which case IsActive is false and this block is skipped. Otherwise a
                // single survivor in Rounds mode wins the round, and in any other case one or zero
                // survivors end the match.
                List<IServerPlayer> alivePlayers = GetAlivePlayers(arena);
                if (alivePlayers.Count <= 1)
                {
                    // Round-based: declare round winner
                    if (arena.Mode == ChaosArenaMatchMode.Rounds && alivePlayers.Count == 1)
                    {
                        EndRound(arena, alivePlayers[0].PlayerUID);
                    }
                    else if (alivePlayers.Count < 2)
                    {
                        EndMatch(arena);
                    }
                }
            }
        }

        /// <summary>
        /// Mutator stats are reset through the entity passed with the event, before LeaveArena,
        /// whose own reset goes through the online-player lookup instead.
        /// </summary>
        private void OnPlayerDisconnect(IServerPlayer player)
        {
            if (player == null) return;
            if (playerArenaMap.ContainsKey(player.PlayerUID)) ResetMutatorStats(player.Entity);
            LeaveArena(player.PlayerUID, "disconnect");
        }

        /// <summary>
        /// Zeroing the modifiers named "chaosarena-mutator" undoes both Haste and Fragile; the
        /// freeze and speed boost modifiers use other names and are left alone.
        /// </summary>
        private static void ResetMutatorStats(EntityPlayer entity)
        {
            if (entity == null) return;
            entity.Stats.Set("walkspeed", "chaosarena-mutator", 0f, true);
            entity.Stats.Set("maxhealthExtraPoints", "chaosarena-mutator", 0f, true);
        }

        /// <summary>
        /// Persists the board on every world save, in addition to the saves after matches, resets
        /// and player data transfers.
        /// </summary>
        private void OnGameWorldSave()
        {
            SaveLeaderboard();
        }

        // --- Hazard sequencing & tick ---

        private void ScheduleNextHazard(ChaosArenaInstance arena)
        {
            // Keeps at most one next-hazard callback pending per arena: the key combines the arena
            // position with the match start time, and any pending callback is cancelled before
            // scheduling. When it fires it ends the match if fewer than two members or living
            // players remain; otherwise it fires one hazard and schedules the next, so hazards
            // chain until the match ends.
            if (sapi == null || !arena.IsActive) return;

            int intervalMs = GetAdjustedHazardInterval(arena);

            if (!string.IsNullOrEmpty(arena.NextHazardCallbackKey)) QuestDeferred.Cancel(arena.NextHazardCallbackKey);

            arena.NextHazardCallbackKey = $"chaos-next-hazard-{arena.BlockPos}-{arena.MatchStartMs}";
            QuestDeferred.Schedule(arena.NextHazardCallbackKey, () =>
            {
                if (!arena.IsActive) return;
                if (arena.PlayerUids.Count < 2) { EndMatch(arena); return; }

                List<IServerPlayer> alivePlayers = GetAlivePlayers(arena);
                if (alivePlayers.Count < 2) { EndMatch(arena); return; }

                ActivateRandomHazard(arena, alivePlayers);
                ScheduleNextHazard(arena);
            }, intervalMs);
        }

        /// <summary>
        /// Zone hazards share one 500 ms listener per arena. It is registered when the first zone
        /// hazard is added and removes itself once the match is inactive or the list is empty, so
        /// the next zone hazard registers a fresh one.
        /// </summary>
        private void EnsureHazardTick(ChaosArenaInstance arena)
        {
            if (arena.HazardTickId != 0) return;
            if (arena.ActiveHazards.Count == 0) return;

            arena.HazardTickId = sapi.Event.RegisterGameTickListener(dt =>
            {
                if (!arena.IsActive || arena.ActiveHazards.Count == 0)
                {
                    sapi.Event.UnregisterGameTickListener(arena.HazardTickId);
                    arena.HazardTickId = 0;
                    return;
                }
                List<IServerPlayer> alivePlayers = GetAlivePlayers(arena);
                TickHazards(arena, alivePlayers, dt);
            }, 500);
        }

        /// <summary>
        /// Counts only online members with a living entity. The list is rebuilt on each call, so
        /// delayed callbacks see who is alive when they run, not when they were scheduled.
        /// </summary>
        private List<IServerPlayer> GetAlivePlayers(ChaosArenaInstance arena)
        {
            var alivePlayers = new List<IServerPlayer>(arena.PlayerUids.Count);
            foreach (string uid in arena.PlayerUids)
            {
                IServerPlayer p = QuestOnlinePlayers.GetByUid(uid);
                if (p?.Entity != null && p.Entity.Alive) alivePlayers.Add(p);
            }
            return alivePlayers;
        }

        /// <summary>
        /// Distance is measured horizontally from each arena centre, ignoring height and arena
        /// radius, so the closest arena in the player's dimension is returned even when the player
        /// is far outside it; null when no arena shares the dimension.
        /// </summary>
        public BlockPos FindNearestArena(IServerPlayer player)
        {
            if (player?.Entity == null) return null;
            BlockPos nearest = null;
            double nearestDistSq = double.MaxValue;

            foreach (var kvp in registeredArenas)
            {
                ChaosArenaInstance arena = kvp.Value;
                if (arena.Dimension != player.Entity.Pos.Dimension) continue;

                double dx = arena.Center.X - player.Entity.Pos.X;
                double dz = arena.Center.Z - player.Entity.Pos.Z;
                double distSq = dx * dx + dz * dz;
                if (distSq < nearestDistSq)
                {
                    nearestDistSq = distSq;
                    nearest = kvp.Key;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Besides the mode, rounds, respawn delay and respawn cap are reset to the core defaults,
        /// dropping any values a quest pack supplied. arenaPos must be non-null; an unknown
        /// position is ignored.
        /// </summary>
        public void SetArenaMode(BlockPos arenaPos, ChaosArenaMatchMode mode)
        {
            BlockPos key = new BlockPos(arenaPos.X, arenaPos.Y, arenaPos.Z, arenaPos.dimension);
            if (registeredArenas.TryGetValue(key, out ChaosArenaInstance arena))
            {
                arena.Mode = mode;
                arena.TotalRounds = coreConfig.DefaultRounds;
                arena.RespawnDelayMs = coreConfig.RespawnDelayMs;
                arena.MaxRespawns = coreConfig.MaxRespawns;
            }
        }

        // --- Arena bots ---

        public void RegisterArenaBots(ChaosArenaInstance arena)
        {
            // The bot config falls back from the arena's own to the core default. No bots are
            // registered without a positive count and an entity code, or without the bot system;
            // registration only defines the group within the arena bounds, and BeginMatch starts
            // it afterwards.
            if (sapi == null || arena == null) return;
            ArenaBotConfig botConfig = arena.BotConfig ?? coreConfig?.BotConfig;
            if (botConfig == null) return;
            if (botConfig.Count <= 0 || string.IsNullOrWhiteSpace(botConfig.EntityCode)) return;

            ArenaBotSystem botSys = sapi.ModLoader.GetModSystem<ArenaBotSystem>();
            if (botSys == null) return;

            string groupId = GetBotGroupId(arena);
            botSys.RegisterGroup(groupId, arena.Center, arena.Dimension, arena.Radius, botConfig);
        }

        /// <summary>
        /// Built from the arena position and dimension, so registration, start and stop all address
        /// the same group without storing the id.
        /// </summary>
        private static string GetBotGroupId(ChaosArenaInstance arena)
        {
            return $"chaosarena:{arena.BlockPos.X}:{arena.BlockPos.Y}:{arena.BlockPos.Z}:{arena.BlockPos.dimension}";
        }

        // --- Leaderboard ---

        public void ResetLeaderboard()
        {
            // Clears the board in memory and writes the empty board straight away; with the
            // leaderboard disabled the save is skipped.
            leaderboard.Clear();
            SaveLeaderboard();
        }

        /// <summary>
        /// For each active arena with members, one packet is built and sent to every member whose
        /// client is in the Playing state; members who are offline or still connecting miss this
        /// packet.
        /// </summary>
        private void OnHudTick(float dt)
        {
            if (sapi == null) return;

            foreach (ChaosArenaInstance arena in registeredArenas.Values)
            {
                if (!arena.IsActive) continue;
                if (arena.PlayerUids.Count == 0) continue;

                ChaosArenaHudPacket packet = BuildHudPacket(arena);
                foreach (string uid in arena.PlayerUids)
                {
                    IServerPlayer p = QuestOnlinePlayers.GetByUid(uid);
                    if (p?.ConnectionState == EnumClientState.Playing)
                    {
                        sapi.Network.GetChannel(ChannelName).SendPacket(packet, p);
                    }
                }
            }
        }

        /// <summary>
        /// Only members with a stats entry are counted, and the alive count comes from the IsAlive
        /// flag rather than the entity. Standings sort by score, then kills, and at most three go
        /// out, so with two players both arrays have length 2. Example: a match started at 10000 ms
        /// and built at 25500 ms reports 15.5 seconds.
        /// </summary>
        private ChaosArenaHudPacket BuildHudPacket(ChaosArenaInstance arena)
        {
            float elapsedSec = (sapi.World.ElapsedMilliseconds - arena.MatchStartMs) / 1000f;

            int alive = 0;
            var sorted = new List<ChaosArenaPlayerStats>();
            foreach (string uid in arena.PlayerUids)
            {
                if (arena.PlayerStats.TryGetValue(uid, out var stats))
                {
                    sorted.Add(stats);
                    if (stats.IsAlive) alive++;
                }
            }
            sorted = sorted.OrderByDescending(s => s.Score).ThenByDescending(s => s.Kills).ToList();

            int topCount = Math.Min(3, sorted.Count);
            var topNames = new string[topCount];
            var topScores = new int[topCount];
            for (int i = 0; i < topCount; i++)
            {
                topNames[i] = sorted[i].PlayerName ?? "???";
                topScores[i] = sorted[i].Score;
            }

            string hazard = null;
            if (arena.ActiveHazards.Count > 0)
            {
                // Only the first hazard in the list is named, even when several are active.
                hazard = arena.ActiveHazards[0].Type.ToString();
            }

                // The holder is reported only in King of the Hill, and only while KothHolderUid is
                // set and has stats; a contested hill clears the holder, so no name and 0 points
                // are sent.
                string kothHolder = null;
            int kothPts = 0;
            if (arena.Mode == ChaosArenaMatchMode.KingOfTheHill)
            {
                if (!string.IsNullOrWhiteSpace(arena.KothHolderUid) && arena.PlayerStats.TryGetValue(arena.KothHolderUid, out var kothStats))
                {
                    kothHolder = kothStats.PlayerName;
                    kothPts = arena.KothPoints.TryGetValue(arena.KothHolderUid, out int p) ? p : 0;
                }
            }

            var packet = new ChaosArenaHudPacket
            {
                IsActive = true,
                ElapsedSeconds = elapsedSec,
                AliveCount = alive,
                TotalPlayers = arena.PlayerUids.Count,
                TopPlayerNames = topNames,
                TopPlayerScores = topScores,
                ActiveMutator = arena.ActiveMutator != ChaosArenaMutator.None ? arena.ActiveMutator.ToString() : null,
                ActiveHazard = hazard,
                MatchMode = arena.Mode.ToString(),
                CurrentRound = arena.CurrentRound,
                TotalRounds = arena.TotalRounds,
                KothHolderName = kothHolder,
                KothPoints = kothPts
            };

            return packet;
        }

        /// <summary>
        /// Runs before EndMatch clears stats; the client passes this IsActive=false packet to
        /// UpdateFromPacket like any other.
        /// </summary>
        private void BroadcastHudHide(ChaosArenaInstance arena)
        {
            if (sapi == null) return;
            var packet = new ChaosArenaHudPacket { IsActive = false };
            foreach (string uid in arena.PlayerUids)
            {
                IServerPlayer p = QuestOnlinePlayers.GetByUid(uid);
                if (p?.ConnectionState == EnumClientState.Playing)
                {
                    sapi.Network.GetChannel(ChannelName).SendPacket(packet, p);
                }
            }
        }

        /// <summary>
        /// The key list grows for the whole match and is only emptied by EndMatch. Countdown steps,
        /// round breaks and respawns also go through here, so they are cancelled together with the
        /// hazard effects; the action always receives 0.
        /// </summary>
        private void RegisterHazardCallback(ChaosArenaInstance arena, Action<float> action, int ms)
        {
            if (sapi == null) return;

            // Track the key here so EndMatch can cancel any still-pending dispatch — otherwise
            // players could get knockback/respawn/teleport/payload delivered after the match
            // they were removed from already ended.
            string deferredKey = $"chaos-hazard-{arena.BlockPos}-{Guid.NewGuid():N}";
            arena.ActiveHazardCallbackKeys.Add(deferredKey);
            QuestDeferred.Schedule(deferredKey, () => action(0f), ms);
        }

        /// <summary>
        /// Effects act on the living players passed in, and the announcement goes to all members
        /// after the effect has run; an empty list fires nothing.
        /// </summary>
        private void ActivateRandomHazard(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            if (players.Count == 0) return;

            ChaosArenaHazardType hazard = SelectHazard(arena);

            switch (hazard)
            {
                case ChaosArenaHazardType.Shockwave:
                    ActivateShockwave(arena, players);
                    break;
                case ChaosArenaHazardType.LightningStrike:
                    ActivateLightningStrike(arena, players);
                    break;
                case ChaosArenaHazardType.PoisonZone:
                    ActivatePoisonZone(arena, players);
                    break;
                case ChaosArenaHazardType.GravityPull:
                    ActivateGravityPull(arena, players);
                    break;
                case ChaosArenaHazardType.ArenaShift:
                    ActivateArenaShift(arena, players);
                    break;
                case ChaosArenaHazardType.SpeedBoost:
                    ActivateSpeedBoost(arena, players);
                    break;
                case ChaosArenaHazardType.MeteorBarrage:
                    ActivateMeteorBarrage(arena, players);
                    break;
                case ChaosArenaHazardType.FloorIsLava:
                    ActivateFloorIsLava(arena, players);
                    break;
                case ChaosArenaHazardType.Blackout:
                    ActivateBlackout(arena, players);
                    break;
                case ChaosArenaHazardType.MobWave:
                    ActivateMobWave(arena, players);
                    break;
                case ChaosArenaHazardType.ItemDrop:
                    ActivateItemDrop(arena, players);
                    break;
                case ChaosArenaHazardType.Freeze:
                    ActivateFreeze(arena, players);
                    break;
                case ChaosArenaHazardType.Teleport:
                    ActivateTeleport(arena, players);
                    break;
                case ChaosArenaHazardType.MirrorDamage:
                    ActivateMirrorDamage(arena, players);
                    break;
            }

            string hazardName = FormatHazardName(hazard);
            BroadcastToArena(arena, "<font color=\"#FF4500\">⚡ " + hazardName + "!</font>");
        }

        /// <summary>
        /// Example for SingleHazard with a five-entry pool: round 1 gives index 7 % 5 = 2 and round
        /// 2 gives 14 % 5 = 4, so the hazard changes between rounds but stays the same for every
        /// hazard within one round.
        /// </summary>
        private ChaosArenaHazardType SelectHazard(ChaosArenaInstance arena)
        {
            // SingleHazard mutator forces one hazard, picked deterministically from the current
            // round number.
            if (arena.ActiveMutator == ChaosArenaMutator.SingleHazard)
            {
                ChaosArenaHazardType[] pool = GetEnabledHazards(arena);
                return pool[(arena.CurrentRound * 7) % pool.Length];
            }

            ChaosArenaHazardType[] enabledHazards = GetEnabledHazards(arena);
            if (enabledHazards.Length == 0) return ChaosArenaHazardType.Shockwave;

            // Use weighted pool if configured
            if (arena.HazardPool?.Weights != null && arena.HazardPool.Weights.Count > 0)
            {
                // Hazards without an entry in Weights count with weight 1, so a map naming only
                // one hazard at weight 3 makes it three times as likely as each other enabled
                // hazard.
                return WeightedRandom.Pick(
                    enabledHazards,
                    h => arena.HazardPool.Weights.TryGetValue(h, out float w) ? w : 1f,
                    sapi.World.Rand);
            }

            return enabledHazards[sapi.World.Rand.Next(enabledHazards.Length)];
        }

        /// <summary>
        /// A configured non-empty list wins; otherwise every value of the hazard enum is eligible,
        /// in declaration order.
        /// </summary>
        private ChaosArenaHazardType[] GetEnabledHazards(ChaosArenaInstance arena)
        {
            if (arena.HazardPool?.EnabledHazards != null && arena.HazardPool.EnabledHazards.Length > 0)
                return arena.HazardPool.EnabledHazards;

            // Default: all hazard types
            return (ChaosArenaHazardType[])Enum.GetValues(typeof(ChaosArenaHazardType));
        }

        // --- Hazard implementations ---

        private void ActivateMeteorBarrage(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            // Fires 5 to 10 meteors, each 400 ms after the previous plus up to 299 ms of jitter;
            // meteor 3, for example, lands between 1200 and 1499 ms. Each impact point is picked
            // when it lands, within 80% of the radius, and hits living players within 2.5 blocks
            // horizontally; the damage multiplier is read once at activation.
            int count = 5 + sapi.World.Rand.Next(6);
            float dmgMult = GetDamageMultiplier(arena);
            for (int i = 0; i < count; i++)
            {
                int delay = i * 400 + sapi.World.Rand.Next(300);
                RegisterHazardCallback(arena, _ =>
                {
                    if (!arena.IsActive) return;
                    Vec3d target = PositionUtils.GetRandomHorizontalOffset(arena.Center, 0, arena.Radius * 0.8, sapi.World.Rand);
                    ParticleUtils.SpawnPillar(sapi, target.AddCopy(0, 8, 0), 8f, 0.3f, ParticleUtils.Colors.Fire, 15);
                    ParticleUtils.SpawnShockwave(sapi, target, 2.5f, ParticleUtils.Colors.Fire, 12, 0.3f);
                    BossEffectPlayer.PlaySoundAt(sapi, target, "sounds/effect/crushite", 32f, 1f);

                    foreach (var player in GetAlivePlayers(arena))
                    {
                        double dx = player.Entity.Pos.X - target.X;
                        double dz = player.Entity.Pos.Z - target.Z;
                        if (dx * dx + dz * dz < 2.5 * 2.5)
                        {
                            player.Entity.ReceiveDamage(DamageHelper.CreateInternal(EnumDamageType.BluntAttack), 5f * dmgMult);
                        }
                    }
                }, delay);
            }
        }

        /// <summary>
        /// Adds a 6 s zone covering the whole arena at 4 damage per second times the multiplier;
        /// TickHazards deals the damage, while this method only adds the zone and shows the ring.
        /// </summary>
        private void ActivateFloorIsLava(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            arena.ActiveHazards.Add(new ChaosArenaHazard
            {
                Type = ChaosArenaHazardType.FloorIsLava,
                Center = arena.Center,
                Radius = arena.Radius,
                RemainingMs = 6000,
                DamagePerSecond = 4f * GetDamageMultiplier(arena)
            });

            ParticleUtils.SpawnAuraRing(sapi, arena.Center, arena.Radius * 0.8f, ParticleUtils.Colors.Fire, 40, 0.3f);
            EnsureHazardTick(arena);
        }

        /// <summary>
        /// Raises intoxication by 0.6, capped at 1, for the given living players, and 5 s later
        /// lowers it by 0.6, floored at 0, for every member still online; a player at 0.5 goes to
        /// 1.0 and then 0.4. The undo key is not added to ActiveHazardCallbackKeys, so the undo
        /// also runs after the match ends.
        /// </summary>
        private void ActivateBlackout(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            foreach (var player in players)
            {
                player.Entity?.WatchedAttributes.SetFloat("intoxication", Math.Min(1f, player.Entity.WatchedAttributes.GetFloat("intoxication", 0f) + 0.6f));
            }

            QuestDeferred.Schedule($"chaos-undo-{arena.BlockPos}-{Guid.NewGuid():N}", () =>
            {
                foreach (string uid in arena.PlayerUids)
                {
                    IServerPlayer p = QuestOnlinePlayers.GetByUid(uid);
                    if (p?.Entity != null)
                    {
                        float cur = p.Entity.WatchedAttributes.GetFloat("intoxication", 0f);
                        p.Entity.WatchedAttributes.SetFloat("intoxication", Math.Max(0f, cur - 0.6f));
                    }
                }
            }, 5000);
        }

        /// <summary>
        /// Spawns 2 to 4 creatures of one randomly chosen type in a ring between 60% and 90% of the
        /// radius, 1 block above the chosen point. Nothing spawns when the type is not loaded; a
        /// failed spawn is logged and the loop continues, and the arena does not keep track of
        /// spawned creatures.
        /// </summary>
        private void ActivateMobWave(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            string[] pool = new[] { "game:wolf-male", "game:hyena-male", "game:locust-bronze" };
            string code = pool[sapi.World.Rand.Next(pool.Length)];
            int count = 2 + sapi.World.Rand.Next(3);
            EntityProperties mobType = sapi.World.GetEntityType(new AssetLocation(code));
            if (mobType == null) return;

            for (int i = 0; i < count; i++)
            {
                Vec3d pos = PositionUtils.GetRandomHorizontalOffset(arena.Center, arena.Radius * 0.6, arena.Radius * 0.9, sapi.World.Rand);
                try
                {
                    Entity spawned = sapi.World.ClassRegistry.CreateEntity(mobType);
                    spawned.Pos.SetPos(new Vec3d(pos.X, pos.Y + 1, pos.Z));
                    spawned.Pos.Dimension = arena.Dimension;
                    sapi.World.SpawnEntity(spawned);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning(
                        "encounter/challenges",
                        "[ChaosArena] Failed to spawn hazard entity {0}: {1}",
                        mobType, ex);
                }
            }
        }

        /// <summary>
        /// Drops one item from a small pool 2 blocks above a random point within half the radius;
        /// an item code that does not resolve drops nothing.
        /// </summary>
        private void ActivateItemDrop(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            string[] pool = new[] { "game:bread-spelt", "game:poultice-linen-horsetail" };
            string code = pool[sapi.World.Rand.Next(pool.Length)];
            Item item = sapi.World.GetItem(new AssetLocation(code));
            if (item == null) return;

            Vec3d target = PositionUtils.GetRandomHorizontalOffset(arena.Center, 0, arena.Radius * 0.5, sapi.World.Rand);
            target.Y += 2;
            var stack = new ItemStack(item, 1);
            sapi.World.SpawnItemEntity(stack, target);
            ParticleUtils.SpawnEntityAura(sapi, null, ParticleUtils.Colors.Lightning, 8, 0.5f, 0.5f);
        }

        /// <summary>
        /// Picks one living player and adds a -1 walkspeed modifier for 3 s. The undo looks the
        /// player up again by UID, so it reaches them whenever they are online at that time,
        /// whether or not they are still in the arena.
        /// </summary>
        private void ActivateFreeze(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            IServerPlayer target = players[sapi.World.Rand.Next(players.Count)];
            string targetUid = target.PlayerUID;

            target.Entity.Stats.Set("walkspeed", "chaosarena-freeze", -1f, false);
            ParticleUtils.SpawnEntityAura(sapi, target.Entity, ParticleUtils.Colors.LightningBlue, 20, 0.8f, 1f);
            target.SendMessage(GlobalConstants.GeneralChatGroup, "<font color=\"#00BFFF\">❄️ You are FROZEN!</font>", EnumChatType.Notification);

            QuestDeferred.Schedule($"chaos-undo-{arena.BlockPos}-{Guid.NewGuid():N}", () =>
            {
                IServerPlayer p = QuestOnlinePlayers.GetByUid(targetUid);
                if (p?.Entity != null) p.Entity.Stats.Set("walkspeed", "chaosarena-freeze", 0f, true);
            }, 3000);
        }

        /// <summary>
        /// Each living player moves to an independent random point within 70% of the radius, 1
        /// block above it, and the burst plays at the new position.
        /// </summary>
        private void ActivateTeleport(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            foreach (var player in players)
            {
                Vec3d newPos = PositionUtils.GetRandomHorizontalOffset(arena.Center, 0, arena.Radius * 0.7, sapi.World.Rand);
                player.Entity.TeleportTo(new Vec3d(newPos.X, newPos.Y + 1, newPos.Z));
                ParticleUtils.SpawnShockwave(sapi, player.Entity.Pos.XYZ, 2f, ParticleUtils.Colors.Arcane, 10, 0.3f);
            }
        }

        /// <summary>
        /// Adds a zero-damage 5 s hazard whose presence is what IsMirrorDamageActive reports;
        /// TickHazards only counts its time down.
        /// </summary>
        private void ActivateMirrorDamage(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            arena.ActiveHazards.Add(new ChaosArenaHazard
            {
                Type = ChaosArenaHazardType.MirrorDamage,
                Center = arena.Center,
                Radius = arena.Radius,
                RemainingMs = 5000,
                DamagePerSecond = 0f
            });
            BroadcastToArena(arena, "<font color=\"#FF69B4\">🔮 Mirror Damage active! Damage is reflected!</font>");
            EnsureHazardTick(arena);
        }

        /// <summary>
        /// Centres on a random living player, who is unaffected, and pushes the others within 6
        /// blocks outward with force falling off linearly. At distance 3 the factor is (1 - 3/6) *
        /// 1.5 = 0.75: 0.75 of horizontal motion away from the centre, 0.225 upward, plus 4 damage
        /// times the multiplier. Players within 0.1 blocks are skipped because the direction
        /// divides by the distance.
        /// </summary>
        private void ActivateShockwave(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            IServerPlayer target = players[sapi.World.Rand.Next(players.Count)];
            Vec3d center = target.Entity.Pos.XYZ;
            float dmgMult = GetDamageMultiplier(arena);

            ParticleUtils.SpawnShockwave(sapi, center, 6f, ParticleUtils.Colors.Fire, 30, 0.6f);

            foreach (var player in players)
            {
                if (player == target) continue;
                EntityPlayer ep = player.Entity;
                double dx = ep.Pos.X - center.X;
                double dz = ep.Pos.Z - center.Z;
                double dist = Math.Sqrt(dx * dx + dz * dz);
                if (dist < 6 && dist > 0.1)
                {
                    float knockback = (float)(1.0 - (dist / 6.0)) * 1.5f;
                    ep.Pos.Motion.Add(dx / dist * knockback, 0.3f * knockback, dz / dist * knockback);
                    ep.ReceiveDamage(DamageHelper.CreateInternal(EnumDamageType.PiercingAttack), 4f * dmgMult);
                }
            }
        }

        /// <summary>
        /// The strike point is the target's position at activation, not at impact. After the 2 s
        /// telegraph, any living player within 3 blocks horizontally of that spot takes 8 damage
        /// times the multiplier, so moving away in time avoids the hit.
        /// </summary>
        private void ActivateLightningStrike(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            IServerPlayer target = players[sapi.World.Rand.Next(players.Count)];
            Vec3d pos = target.Entity.Pos.XYZ;
            float dmgMult = GetDamageMultiplier(arena);

            // Telegraph
            ParticleUtils.SpawnAuraRing(sapi, pos, 3f, ParticleUtils.Colors.Lightning, 20, 0.5f);

            RegisterHazardCallback(arena, _ =>
            {
                if (!arena.IsActive) return;
                BossEffectPlayer.PlaySoundAt(sapi, pos, "sounds/weather/lightning-verynear", 48f, 1f);
                ParticleUtils.SpawnPillar(sapi, pos, 8f, 0.5f, ParticleUtils.Colors.Lightning, 40);
                ParticleUtils.SpawnShockwave(sapi, pos, 3f, ParticleUtils.Colors.LightningBlue, 20, 0.5f);

                foreach (var player in GetAlivePlayers(arena))
                {
                    double dx = player.Entity.Pos.X - pos.X;
                    double dz = player.Entity.Pos.Z - pos.Z;
                    if (dx * dx + dz * dz < 3 * 3)
                        player.Entity.ReceiveDamage(DamageHelper.CreateInternal(EnumDamageType.Electricity), 8f * dmgMult);
                }
            }, 2000);
        }

        /// <summary>
        /// Places a 4-block, 8 s zone at a random point within 70% of the radius, dealing 3 per
        /// second times the multiplier as Poison damage through TickHazards.
        /// </summary>
        private void ActivatePoisonZone(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            Vec3d zoneCenter = PositionUtils.GetRandomHorizontalOffset(arena.Center, 0, arena.Radius * 0.7, sapi.World.Rand);

            arena.ActiveHazards.Add(new ChaosArenaHazard
            {
                Type = ChaosArenaHazardType.PoisonZone,
                Center = zoneCenter,
                Radius = 4f,
                RemainingMs = 8000,
                DamagePerSecond = 3f * GetDamageMultiplier(arena)
            });

            QuestParticleUtils.SpawnToxicMiasma(sapi, zoneCenter, 4f, 1);
            EnsureHazardTick(arena);
        }

        /// <summary>
        /// Adds a fixed pull of 0.4 toward the centre plus 0.2 upward to each living player more
        /// than one block away; closer players are left alone, since the direction divides by their
        /// distance.
        /// </summary>
        private void ActivateGravityPull(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            foreach (var player in players)
            {
                EntityPlayer ep = player.Entity;
                double dx = arena.Center.X - ep.Pos.X;
                double dz = arena.Center.Z - ep.Pos.Z;
                double dist = Math.Sqrt(dx * dx + dz * dz);
                if (dist > 1) ep.Pos.Motion.Add(dx / dist * 0.4, 0.2, dz / dist * 0.4);
            }
            ParticleUtils.SpawnSpiral(sapi, arena.Center, arena.Radius * 0.5f, 3f,
                ParticleUtils.Colors.Arcane, 30, 0.4f);
        }

        /// <summary>
        /// Adds a 6 s hazard at half the arena radius; TickHazards damages everyone standing
        /// outside that circle at 5 per second times the multiplier, forcing players toward the
        /// middle.
        /// </summary>
        private void ActivateArenaShift(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            arena.ActiveHazards.Add(new ChaosArenaHazard
            {
                Type = ChaosArenaHazardType.ArenaShift,
                Center = arena.Center,
                Radius = arena.Radius * 0.5f,
                RemainingMs = 6000,
                DamagePerSecond = 5f * GetDamageMultiplier(arena)
            });

            ParticleUtils.SpawnAuraRing(sapi, arena.Center, arena.Radius * 0.5f, ParticleUtils.Colors.Fire, 30, 0.6f);
            EnsureHazardTick(arena);
        }

        private void ActivateSpeedBoost(ChaosArenaInstance arena, List<IServerPlayer> players)
        {
            // Give speed boost to a random player — faster but also a bigger target.
            IServerPlayer lucky = players[sapi.World.Rand.Next(players.Count)];
            lucky.Entity.Stats.Set("walkspeed", "chaosarena-boost", 0.4f, false);
            ParticleUtils.SpawnEntityAura(sapi, lucky.Entity, ParticleUtils.Colors.Lightning, 12, 0.5f, 0.8f);

            // The undo acts on the captured player object rather than a fresh lookup and is not
            // cancelled by EndMatch, so the boost is removed after 5 s whether or not the match is
            // still running.
            QuestDeferred.Schedule($"chaos-undo-{arena.BlockPos}-{Guid.NewGuid():N}", () => lucky?.Entity?.Stats.Set("walkspeed", "chaosarena-boost", 0f, true), 5000);
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip the next hazard. RemainingMs falls by the
        /// real tick delta: with 500 ms ticks a 6000 ms hazard lasts 12 ticks, and a 4 per second
        /// hazard deals 4 × 0.5 = 2 per tick. A hazard that expires on a tick deals no damage on
        /// that tick.
        /// </summary>
        private void TickHazards(ChaosArenaInstance arena, List<IServerPlayer> players, float dtSeconds)
        {
            for (int i = arena.ActiveHazards.Count - 1; i >= 0; i--)
            {
                ChaosArenaHazard h = arena.ActiveHazards[i];
                h.RemainingMs -= (int)(dtSeconds * 1000);

                if (h.RemainingMs <= 0)
                {
                    arena.ActiveHazards.RemoveAt(i);
                    continue;
                }

                // MirrorDamage only marks itself active. Every other hazard with a centre and a
                // per-second damage value damages the players caught in its zone on each tick.
                if (h.Type != ChaosArenaHazardType.MirrorDamage && h.DamagePerSecond > 0 && h.Center != null)
                {
                    float dmg = h.DamagePerSecond * dtSeconds;
                    double radiusSq = h.Radius * h.Radius;

                    for (int j = 0; j < players.Count; j++)
                    {
                        EntityPlayer ep = players[j].Entity;
                        double dx = ep.Pos.X - h.Center.X;
                        double dz = ep.Pos.Z - h.Center.Z;
                        bool insideZone = dx * dx + dz * dz <= radiusSq;

                        bool applies;
                        switch (h.Type)
                        {
                            case ChaosArenaHazardType.ArenaShift:
                                // The shrinking ring deals damage outside where the player can
                                // stand, not inside it — flipping insideZone.
                                applies = !insideZone;
                                break;
                            case ChaosArenaHazardType.FloorIsLava:
                                // Radius spans the whole arena, so the meaningful check is
                                // vertical proximity to the floor, not horizontal distance.
                                applies = ep.Pos.Y <= h.Center.Y + 1.5;
                                break;
                            default:
                                applies = insideZone;
                                break;
                        }

                        if (applies)
                        {
                            // Poison zones deal Poison damage; every other damaging type, lava
                            // included, deals BluntAttack.
                            EnumDamageType damageType = h.Type == ChaosArenaHazardType.PoisonZone ? EnumDamageType.Poison
                                : h.Type == ChaosArenaHazardType.FloorIsLava ? EnumDamageType.BluntAttack
                                : EnumDamageType.BluntAttack;

                            ep.ReceiveDamage(DamageHelper.CreateInternal(damageType), dmg);
                        }
                    }

                    // Poison zones show falling particles on roughly half of their ticks.
                    if (h.Type == ChaosArenaHazardType.PoisonZone && sapi.World.Rand.NextDouble() > 0.5)
                        ParticleUtils.SpawnFalling(sapi, h.Center, h.Radius, 2f, ParticleUtils.Colors.ToxicGreen, 4, 0.3f);
                }
            }
        }

        // --- Utility ---

        private string FormatHazardName(ChaosArenaHazardType type)
        {
            // Display names for the chat announcement; any value without a case falls back to the
            // enum name.
            switch (type)
            {
                case ChaosArenaHazardType.Shockwave: return "Shockwave";
                case ChaosArenaHazardType.LightningStrike: return "Lightning Strike";
                case ChaosArenaHazardType.PoisonZone: return "Poison Zone";
                case ChaosArenaHazardType.GravityPull: return "Gravity Pull";
                case ChaosArenaHazardType.ArenaShift: return "Arena Shrink";
                case ChaosArenaHazardType.SpeedBoost: return "Speed Boost";
                case ChaosArenaHazardType.MeteorBarrage: return "Meteor Barrage";
                case ChaosArenaHazardType.FloorIsLava: return "FLOOR IS LAVA";
                case ChaosArenaHazardType.Blackout: return "Blackout";
                case ChaosArenaHazardType.MobWave: return "Mob Wave";
                case ChaosArenaHazardType.ItemDrop: return "Supply Drop";
                case ChaosArenaHazardType.Freeze: return "Freeze Ray";
                case ChaosArenaHazardType.Teleport: return "Teleport Shuffle";
                case ChaosArenaHazardType.MirrorDamage: return "Mirror Damage";
                default: return type.ToString();
            }
        }

        /// <summary>
        /// True while any listed mirror hazard still has time left; a round break or EndMatch
        /// clears the list earlier.
        /// </summary>
        public bool IsMirrorDamageActive(ChaosArenaInstance arena)
        {
            // RemainingMs counts down via TickHazards, so the effect expires on its own.
            return arena.ActiveHazards.Any(h => h.Type == ChaosArenaHazardType.MirrorDamage && h.RemainingMs > 0);
        }

        // --- Match countdown ---

        private void StartMatchWithCountdown(ChaosArenaInstance arena)
        {
            // countdownArenas.Add returns false while this arena is already counting down, so
            // joins in quick succession start only one countdown. The set entry is removed when
            // the countdown either begins the match or is cancelled.
            if (arena.IsActive) return;
            if (arena.PlayerUids.Count < coreConfig.MinPlayersToStart) return;

            if (!countdownArenas.Add(arena)) return;

            int countdown = coreConfig.CountdownSeconds;
            BroadcastToArena(arena, $"<font color=\"#FFD700\"><strong>[Chaos Arena]</strong> Match starting in {countdown} seconds! Mode: {arena.Mode}</font>");

            RunCountdown(arena, countdown);
        }

        /// <summary>
        /// Each second schedules the next step through RegisterHazardCallback, so EndMatch's key
        /// cleanup also covers pending countdown steps. Announcements come at 10, 5, 3, 2 and 1
        /// seconds left, and a CountdownSeconds of 0 or less begins the match at once.
        /// </summary>
        private void RunCountdown(ChaosArenaInstance arena, int secondsLeft)
        {
            if (secondsLeft <= 0)
            {
                countdownArenas.Remove(arena);
                BeginMatch(arena);
                return;
            }

            if (secondsLeft <= 3 || secondsLeft == 5 || secondsLeft == 10)
                BroadcastToArena(arena, $"<font color=\"#FFA500\">[Chaos Arena] {secondsLeft}...</font>");

            RegisterHazardCallback(arena, _ =>
            {
                // The member count is checked again before every step, so a player leaving during
                // the countdown cancels it within a second.
                if (arena.PlayerUids.Count < coreConfig.MinPlayersToStart)
                {
                    BroadcastToArena(arena, "<font color=\"#FF6347\">[Chaos Arena] Not enough players. Countdown cancelled.</font>");
                    countdownArenas.Remove(arena);
                    return;
                }
                RunCountdown(arena, secondsLeft - 1);
            }, 1000);
        }

        /// <summary>
        /// Stats for every online member are rebuilt from scratch, so kills and scores from an
        /// earlier match do not carry over, and in Team Deathmatch teams are reassigned in
        /// PlayerUids order. The mutator is applied before the first hazard is scheduled, so the
        /// interval and damage already reflect it.
        /// </summary>
        private void BeginMatch(ChaosArenaInstance arena)
        {
            arena.IsActive = true;
            arena.ActiveHazards.Clear();
            arena.KillFeed.Clear();
            arena.CurrentRound = 1;
            arena.MatchStartMs = sapi.World.ElapsedMilliseconds;

            // Initialize per-player stats
            foreach (string uid in arena.PlayerUids)
            {
                IServerPlayer player = QuestOnlinePlayers.GetByUid(uid);
                if (player != null) InitPlayerStats(arena, player);
            }

            // Roll random mutator
            if (coreConfig.MutatorsEnabled)
            {
                arena.ActiveMutator = RollMutator();
            }

            string mutatorInfo = arena.ActiveMutator != ChaosArenaMutator.None
                ? $" | Mutator: <font color=\"#FF69B4\">{arena.ActiveMutator}</font>"
                : "";
            string roundsInfo = arena.Mode == ChaosArenaMatchMode.Rounds
                ? $" | Round {arena.CurrentRound}/{arena.TotalRounds}"
                : "";

            BroadcastToArena(arena,
                $"<font color=\"#FF4500\"><strong>⚔️ MATCH STARTED!</strong></font>{roundsInfo}{mutatorInfo}");

            if (debug) QuestLog.Important(
                "encounter/combat",
                "[ChaosArena] Match started: mode={0}, players={1}, mutator={2}",
                arena.Mode, arena.PlayerUids.Count, arena.ActiveMutator);

            // Apply starting effects
            ApplyMutator(arena);
            ScheduleNextHazard(arena);

            // KotH tick
            if (arena.Mode == ChaosArenaMatchMode.KingOfTheHill)
            {
                // Only King of the Hill needs the per-second hill check; StartKothTick ignores the
                // call while a listener for this arena already exists.
                StartKothTick(arena);
            }

            // Register bots
            RegisterArenaBots(arena);
            // Bots are registered first and then started, both under the same position-derived
            // group id.
            ArenaBotSystem botSys = sapi.ModLoader.GetModSystem<ArenaBotSystem>();
            botSys?.StartGroup(GetBotGroupId(arena));
        }

        /// <summary>
        /// Applies only in Rounds mode. The winner gains a round win and PointsPerRoundWin; with
        /// TotalRounds 3, the win in round 3 makes CurrentRound 4 and ends the match. Otherwise
        /// zone hazards and their tick stop, every member's IsAlive flag is set again without
        /// reviving any entity, and a new mutator is rolled.
        /// </summary>
        private void EndRound(ChaosArenaInstance arena, string winnerUid)
        {
            if (arena.Mode != ChaosArenaMatchMode.Rounds) return;

            if (arena.PlayerStats.TryGetValue(winnerUid, out var winnerStats))
            {
                winnerStats.RoundsWon++;
                winnerStats.Score += coreConfig.PointsPerRoundWin;
                BroadcastToArena(arena,
                    $"<font color=\"#00FF7F\">✅ Round {arena.CurrentRound} winner: <strong>{winnerStats.PlayerName}</strong></font>");
            }

            arena.CurrentRound++;
            if (arena.CurrentRound > arena.TotalRounds)
            {
                EndMatch(arena);
            }
            else
            {
                // Brief pause between rounds
                arena.ActiveHazards.Clear();
                if (arena.HazardTickId != 0)
                {
                    sapi.Event.UnregisterGameTickListener(arena.HazardTickId);
                    arena.HazardTickId = 0;
                }

                // Respawn all players
                foreach (string uid in arena.PlayerUids)
                {
                    if (arena.PlayerStats.TryGetValue(uid, out var stats))
                        stats.IsAlive = true;
                }

                // Roll new mutator for next round
                if (coreConfig.MutatorsEnabled)
                {
                    arena.ActiveMutator = RollMutator();
                }

                // After a 5 s break the next round is announced, its mutator applied and the
                // hazard chain restarted, unless the match ended during the break.
                // ScheduleNextHazard reuses this match's key, so the hazard still pending from the
                // previous round is cancelled and replaced.
                RegisterHazardCallback(arena, _ =>
                {
                    if (!arena.IsActive) return;
                    string mutatorInfo = arena.ActiveMutator != ChaosArenaMutator.None
                        ? $" | Mutator: <font color=\"#FF69B4\">{arena.ActiveMutator}</font>" : "";
                    BroadcastToArena(arena,
                        $"<font color=\"#FFA500\"><strong>Round {arena.CurrentRound}/{arena.TotalRounds}</strong></font>{mutatorInfo}");
                    ApplyMutator(arena);
                    ScheduleNextHazard(arena);
                }, 5000);
            }
        }

        /// <summary>
        /// 30% of rolls give None. Otherwise one value is drawn uniformly from all but the first in
        /// the enum's order: with six values, Next(5) yields 0 to 4, and adding 1 selects indices 1
        /// to 5.
        /// </summary>
        private ChaosArenaMutator RollMutator()
        {
            // 30% chance of no mutator
            Array allValues = Enum.GetValues(typeof(ChaosArenaMutator));
            if (sapi.World.Rand.NextDouble() < 0.30) return ChaosArenaMutator.None;

            return (ChaosArenaMutator)allValues.GetValue(1 + sapi.World.Rand.Next(allValues.Length - 1));
        }

        /// <summary>
        /// Only Haste and Fragile change stats here, both under the shared "chaosarena-mutator"
        /// name that RemoveMutatorEffects and ResetMutatorStats zero. DoubleDamage, SuddenDeath,
        /// DoubleSpeed and SingleHazard act through the damage, interval and hazard-selection
        /// helpers instead, and LowGravity changes nothing in this method.
        /// </summary>
        private void ApplyMutator(ChaosArenaInstance arena)
        {
            switch (arena.ActiveMutator)
            {
                case ChaosArenaMutator.Haste:
                    foreach (string uid in arena.PlayerUids)
                    {
                        IServerPlayer player = QuestOnlinePlayers.GetByUid(uid);
                        if (player == null) continue;
                        player.Entity?.Stats.Set("walkspeed", "chaosarena-mutator", 0.3f, true);
                    }
                    break;
                case ChaosArenaMutator.LowGravity:
                    break;
                case ChaosArenaMutator.Fragile:
                    foreach (string uid in arena.PlayerUids)
                    {
                        IServerPlayer player = QuestOnlinePlayers.GetByUid(uid);
                        if (player?.Entity != null)
                        {
                            player.Entity.Stats.Set("maxhealthExtraPoints", "chaosarena-mutator", -10f, true);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Zeroes both mutator modifiers for each online member, whichever mutator was active.
        /// </summary>
        private void RemoveMutatorEffects(ChaosArenaInstance arena)
        {
            foreach (string uid in arena.PlayerUids)
            {
                IServerPlayer player = QuestOnlinePlayers.GetByUid(uid);
                if (player?.Entity == null) continue;
                player.Entity.Stats.Set("walkspeed", "chaosarena-mutator", 0f, true);
                player.Entity.Stats.Set("maxhealthExtraPoints", "chaosarena-mutator", 0f, true);
            }
        }

        /// <summary>
        /// Example: a 20000 ms interval under DoubleSpeed becomes 10000; a random draw of 0.9 adds
        /// (0.4 × 10000 × 0.5) = 2000 for 12000 ms. The jitter spans ±25%, and the result never
        /// drops below 2000 ms.
        /// </summary>
        private int GetAdjustedHazardInterval(ChaosArenaInstance arena)
        {
            int baseInterval = coreConfig.HazardIntervalMs;
            if (arena.ActiveMutator == ChaosArenaMutator.DoubleSpeed) baseInterval /= 2;
            // Add randomness: ±25%
            baseInterval += (int)((sapi.World.Rand.NextDouble() - 0.5) * baseInterval * 0.5);
            return Math.Max(2000, baseInterval);
        }

        /// <summary>
        /// Scales only the hazard damage dealt by this system, not player-on-player hits.
        /// </summary>
        private float GetDamageMultiplier(ChaosArenaInstance arena)
        {
            switch (arena.ActiveMutator)
            {
                case ChaosArenaMutator.DoubleDamage: return 2f;
                case ChaosArenaMutator.SuddenDeath: return 100f; // one-shot
                default: return 1f;
            }
        }

        // --- King of the Hill tick ---

        private void StartKothTick(ChaosArenaInstance arena)
        {
            // One KotH listener id is kept per arena. While one is registered for this arena,
            // further calls do nothing.
            if (kothTickIds.ContainsKey(arena.BlockPos)) return;
            // tickId is declared before registration so the closure reads the real id, which is
            // assigned as soon as the register call returns and before the listener first fires a
            // second later.
            long tickId = 0;
            tickId = sapi.Event.RegisterGameTickListener(_ =>
            {
                // The listener removes itself once the match ends or the mode changes, and drops
                // the id so a later match can register again.
                if (!arena.IsActive || arena.Mode != ChaosArenaMatchMode.KingOfTheHill)
                {
                    sapi.Event.UnregisterGameTickListener(tickId);
                    kothTickIds.Remove(arena.BlockPos);
                    return;
                }
                ProcessKoth(arena);
            }, 1000);
            // Stored under the arena's BlockPos, the same copied instance that keys
            // registeredArenas.
            kothTickIds[arena.BlockPos] = tickId;
        }

        /// <summary>
        /// The hill is the horizontal circle of 30% of the arena radius around the centre, so
        /// radius 20 gives a 6-block hill. Points go only to a sole living occupant,
        /// KothPointsPerSecond per call at one call per second; at 1 point per second and 60 to
        /// win, 60 uncontested seconds win. An empty hill keeps the last holder shown, and two or
        /// more occupants clear it.
        /// </summary>
        private void ProcessKoth(ChaosArenaInstance arena)
        {
            double hillRadius = arena.Radius * 0.3;
            double hillRadiusSq = hillRadius * hillRadius;

            string holderUid = null;
            int playersInHill = 0;
            foreach (string uid in arena.PlayerUids)
            {
                IServerPlayer p = QuestOnlinePlayers.GetByUid(uid);
                if (p?.Entity == null || !p.Entity.Alive) continue;
                double dx = p.Entity.Pos.X - arena.Center.X;
                double dz = p.Entity.Pos.Z - arena.Center.Z;
                if (dx * dx + dz * dz <= hillRadiusSq)
                {
                    holderUid = uid;
                    playersInHill++;
                }
            }

            if (playersInHill == 1 && holderUid != null)
            {
                if (!arena.KothPoints.ContainsKey(holderUid)) arena.KothPoints[holderUid] = 0;
                arena.KothPoints[holderUid] += coreConfig.KothPointsPerSecond;
                arena.KothHolderUid = holderUid;

                // Check win condition
                if (arena.KothPoints[holderUid] >= coreConfig.KothPointsToWin)
                {
                    IServerPlayer winner = QuestOnlinePlayers.GetByUid(holderUid);
                    BroadcastToArena(arena,
                        $"<font color=\"#00FF7F\">🏆 {winner?.PlayerName ?? "???"} wins King of the Hill!</font>");
                    EndMatch(arena);
                }
            }
            else if (playersInHill > 1)
            {
                arena.KothHolderUid = null; // Contested
            }
        }

        // --- Respawn ---

        private bool TryRespawn(ChaosArenaInstance arena, string playerUid)
        {
            // Returns false when respawns are off, the player has no stats or the cap is reached;
            // a negative MaxRespawns means no cap. With a cap of 2, the first two deaths respawn
            // and the third removes the player. The counter rises before the online check.
            if (arena.RespawnDelayMs <= 0) return false;

            if (!arena.PlayerStats.TryGetValue(playerUid, out var stats)) return false;
            if (arena.MaxRespawns >= 0 && stats.RespawnCount >= arena.MaxRespawns)
            {
                return false;
            }

            stats.RespawnCount++;
            IServerPlayer player = QuestOnlinePlayers.GetByUid(playerUid);
            if (player == null) return false;

            string sLabel = LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");
            player.SendMessage(GlobalConstants.GeneralChatGroup,
                $"<font color=\"#FFA500\">[Chaos Arena] Respawning in {arena.RespawnDelayMs / 1000}{sLabel}...</font>", EnumChatType.Notification);

            // The revive and teleport, to a random point within 60% of the radius and 1 block up,
            // happen only if the match still runs and the player is still a member. Until then the
            // player stays in PlayerUids but is not counted among living players.
            RegisterHazardCallback(arena, _ =>
            {
                if (!arena.IsActive) return;
                // Check if player is still in arena
                if (!arena.PlayerUids.Contains(playerUid)) return;
                Vec3d respawnPos = PositionUtils.GetRandomHorizontalOffset(arena.Center, 0, arena.Radius * 0.6, sapi.World.Rand);
                if (player.Entity != null)
                {
                    player.Entity.Revive();
                    player.Entity.TeleportTo(new Vec3d(respawnPos.X, respawnPos.Y + 1, respawnPos.Z));
                    stats.IsAlive = true;
                    player.SendMessage(GlobalConstants.GeneralChatGroup, "<font color=\"#90EE90\">[Chaos Arena] Respawned!</font>", EnumChatType.Notification);
                }
            }, arena.RespawnDelayMs);

            return true;
        }

        /// <summary>
        /// Sends to every online member as a chat broadcast; offline members are skipped.
        /// </summary>
        private void BroadcastToArena(ChaosArenaInstance arena, string message)
        {
            foreach (string uid in arena.PlayerUids)
            {
                IServerPlayer p = QuestOnlinePlayers.GetByUid(uid);
                p?.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Broadcast);
            }
        }

        // --- Persistent leaderboard ---

        private void LoadLeaderboard()
        {
            // With the leaderboard disabled nothing is read and the board stays empty. No stored
            // data keeps the empty board; unreadable data is logged and replaced with an empty
            // board, which the next save then writes over the stored bytes.
            if (!coreConfig.LeaderboardEnabled) return;
            try
            {
                byte[] data = sapi.WorldManager.SaveGame.GetData(LeaderboardSaveKey);
                if (data != null)
                {
                    leaderboard = SerializerUtil.Deserialize<Dictionary<string, ChaosArenaLeaderboardEntry>>(data)
                                ?? new Dictionary<string, ChaosArenaLeaderboardEntry>(StringComparer.Ordinal);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning(
                    "encounter/combat",
                    "[ChaosArena] Failed to load leaderboard: {0}", ex);
                leaderboard = new Dictionary<string, ChaosArenaLeaderboardEntry>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Writes the whole board under one save-game key; a failure is logged and the in-memory
        /// board is kept as it is.
        /// </summary>
        private void SaveLeaderboard()
        {
            if (!coreConfig.LeaderboardEnabled) return;
            try
            {
                byte[] data = SerializerUtil.Serialize(leaderboard);
                sapi.WorldManager.SaveGame.StoreData(LeaderboardSaveKey, data);
            }
            catch (Exception ex)
            {
                QuestLog.Warning(
                    "encounter/combat",
                    "[ChaosArena] Failed to save leaderboard: {0}", ex);
            }
        }

        /// <summary>
        /// Each kill adds PointsPerKill to the killer, while the victim gains a death, is marked
        /// not alive and has the death time recorded. Missing stats on either side skip that side,
        /// and the kill feed then shows "???" for that name.
        /// </summary>
        private void RecordKill(ChaosArenaInstance arena, string killerUid, string victimUid)
        {
            // Update session stats
            if (arena.PlayerStats.TryGetValue(killerUid, out var killerStats))
            {
                killerStats.Kills++;
                killerStats.Score += coreConfig.PointsPerKill;
            }
            if (arena.PlayerStats.TryGetValue(victimUid, out var victimStats))
            {
                victimStats.Deaths++;
                victimStats.IsAlive = false;
                victimStats.LastDeathMs = sapi.World.ElapsedMilliseconds;
            }

            // Update kill feed
            if (coreConfig.KillFeedEnabled)
            {
                string killerName = killerStats?.PlayerName ?? "???";
                string victimName = victimStats?.PlayerName ?? "???";
                string msg = $"<font color=\"#FF6347\">⚔ {killerName} killed {victimName}</font>";
                arena.KillFeed.Add(msg);
                BroadcastToArena(arena, msg);
            }
        }

        /// <summary>
        /// Ranks non-spectators by score, then kills, then fewest deaths, so two players on 30
        /// points are split by kills, and equal kills by deaths. The match-win bonus is added after
        /// the standings are announced but before the leaderboard update, so the stored total
        /// includes it while the announced score does not.
        /// </summary>
        private void FinalizeMatch(ChaosArenaInstance arena)
        {
            if (arena.PlayerStats.Count == 0) return;

            var sorted = arena.PlayerStats.Values
                .Where(s => !s.IsSpectator)
                .OrderByDescending(s => s.Score)
                .ThenByDescending(s => s.Kills)
                .ThenBy(s => s.Deaths)
                .ToList();

            // Announce standings
            BroadcastToArena(arena, "<font color=\"#FFD700\"><strong>═══ MATCH RESULTS ═══</strong></font>");
            for (int i = 0; i < sorted.Count; i++)
            {
                var s = sorted[i];
                string rank = i == 0 ? "🥇" : (i == 1 ? "🥈" : (i == 2 ? "🥉" : $"#{i + 1}"));
                string teamStr = s.Team != ChaosArenaTeam.None ? $" [{s.Team}]" : "";
                BroadcastToArena(arena, $"  {rank} <strong>{s.PlayerName}</strong>{teamStr} — {s.Kills}K/{s.Deaths}D | Score: {s.Score}");
            }

            // sorted is empty when every stats entry is a spectator; then there is no winner or
            // bonus and the leaderboard loop does nothing.
            if (sorted.Count > 0)
            {
                var winner = sorted[0];
                winner.Score += coreConfig.PointsPerMatchWin;
                BroadcastToArena(arena,
                    $"\n<font color=\"#00FF7F\">🏆 Winner: <strong>{winner.PlayerName}</strong> (+{coreConfig.PointsPerMatchWin} bonus)</font>");
            }

            // Update leaderboard
            if (coreConfig.LeaderboardEnabled)
            {
                foreach (var s in sorted)
                {
                    // The winner is the first sorted entry, compared by reference; every other
                    // ranked player records a loss.
                    UpdateLeaderboard(s, s == sorted[0]);
                }
                SaveLeaderboard();
            }

            // Give rewards
            GiveRewards(arena, sorted);
        }

        /// <summary>
        /// HighestKillStreak keeps the most kills reached in any single match, not consecutive
        /// kills. The stored name is refreshed every match, so a name change shows up.
        /// </summary>
        private void UpdateLeaderboard(ChaosArenaPlayerStats stats, bool isWinner)
        {
            if (!leaderboard.TryGetValue(stats.PlayerUID, out var entry))
            {
                entry = new ChaosArenaLeaderboardEntry { PlayerUID = stats.PlayerUID, PlayerName = stats.PlayerName };
                leaderboard[stats.PlayerUID] = entry;
            }
            entry.PlayerName = stats.PlayerName;
            entry.TotalKills += stats.Kills;
            entry.TotalDeaths += stats.Deaths;
            entry.TotalMatchesPlayed++;
            entry.TotalScore += stats.Score;
            if (isWinner) entry.TotalWins++;
            else entry.TotalLosses++;
            if (stats.Kills > entry.HighestKillStreak) entry.HighestKillStreak = stats.Kills;
        }

        /// <summary>
        /// Each placement gets every reward whose MaxPlacement is at least that placement: with
        /// MaxPlacement 1 and 3, first place receives both and third place only the latter. Offline
        /// players and item codes that do not resolve receive nothing, and a stack that does not
        /// fit the inventory drops at the player's feet.
        /// </summary>
        private void GiveRewards(ChaosArenaInstance arena, List<ChaosArenaPlayerStats> standings)
        {
            if (arena.Rewards == null || arena.Rewards.Count == 0) return;

            for (int i = 0; i < standings.Count; i++)
            {
                int placement = i + 1;
                ChaosArenaPlayerStats stats = standings[i];
                IServerPlayer player = QuestOnlinePlayers.GetByUid(stats.PlayerUID);
                if (player == null) continue;

                foreach (var reward in arena.Rewards)
                {
                    if (placement > reward.MaxPlacement) continue;
                    if (string.IsNullOrWhiteSpace(reward.ItemCode)) continue;

                    try
                    {
                        Item item = sapi.World.GetItem(new AssetLocation(reward.ItemCode));
                        if (item == null) continue;
                        var itemStack = new ItemStack(item, reward.Quantity);
                        RewardLog.Received(player, "Chaos arena", RewardLog.Stack(itemStack));
                        if (!player.InventoryManager.TryGiveItemstack(itemStack))
                            sapi.World.SpawnItemEntity(itemStack, player.Entity.Pos.XYZ);
                        player.SendMessage(GlobalConstants.GeneralChatGroup,
                            $"<font color=\"#00CED1\">[Reward] Received {reward.Quantity}x {reward.ItemCode}</font>", EnumChatType.Notification);
                    }
                    catch (Exception ex)
                    {
                        // Reward item failed to resolve/spawn — never silent.
                        QuestLog.Swallow(ex, "encounter/combat", "[ChaosArenaSystem]");
                    }
                }
            }
        }

        // --- Player stats helpers ---

        private void InitPlayerStats(ChaosArenaInstance arena, IServerPlayer player)
        {
            // Replaces any earlier stats for this player with a fresh object, resetting kills,
            // deaths, score, rounds won and respawn count.
            var stats = new ChaosArenaPlayerStats
            {
                PlayerUID = player.PlayerUID,
                PlayerName = player.PlayerName,
                IsAlive = true,
                IsSpectator = false
            };

            // Team assignment for TDM (alternate red/blue)
            if (arena.Mode == ChaosArenaMatchMode.TeamDeathmatch)
            {
                // Example: with the other players already on Red, Blue, Red, the counts are 2 and
                // 1, so the newcomer goes to Blue. The player's own earlier entry is excluded,
                // which matters when BeginMatch reinitializes stats for members already listed.
                int redCount = arena.PlayerStats.Values.Count(s => s.Team == ChaosArenaTeam.Red && s.PlayerUID != player.PlayerUID);
                int blueCount = arena.PlayerStats.Values.Count(s => s.Team == ChaosArenaTeam.Blue && s.PlayerUID != player.PlayerUID);
                // Ties go to Red. Red, Blue, Red, Blue alternate, counting only the other players
                // already in PlayerStats.
                stats.Team = redCount <= blueCount ? ChaosArenaTeam.Red : ChaosArenaTeam.Blue;
            }

            arena.PlayerStats[player.PlayerUID] = stats;
        }

        // --- Query helpers ---

        public IEnumerable<ChaosArenaLeaderboardEntry> GetTopPlayers(int count = 10, string sortBy = "score")
        {
            // Returns lazy LINQ queries over the live dictionary, evaluated only when enumerated.
            // A null or unknown sort key falls back to score, and winrate ranks only players with
            // at least three matches.
            switch (sortBy?.ToLowerInvariant())
            {
                case "kills": return leaderboard.Values.OrderByDescending(e => e.TotalKills).Take(count);
                case "wins": return leaderboard.Values.OrderByDescending(e => e.TotalWins).Take(count);
                case "winrate": return leaderboard.Values.Where(e => e.TotalMatchesPlayed >= 3).OrderByDescending(e => e.WinRate).Take(count);
                default: return leaderboard.Values.OrderByDescending(e => e.TotalScore).Take(count);
            }
        }

        /// <summary>
        /// Returns the live entry itself, so changes made to it by the caller show up in the board
        /// and in the next save.
        /// </summary>
        public ChaosArenaLeaderboardEntry GetPlayerLeaderboard(string playerUid)
        {
            return leaderboard.TryGetValue(playerUid, out var entry) ? entry : null;
        }
    }
}
