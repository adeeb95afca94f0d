/*
 * Carries player-profile, online-player-list, title-equip and leaderboard traffic over one named
 * network channel between client and server. On the server, profile and leaderboard requests are
 * rate-limited per player UID. An online profile target is answered straight away. Other work runs
 * as async tasks that fetch from the database sync service, hop back to the main thread through
 * RunOnMainThread to read game state, and reply through SendPacketMainThread. Leaderboards come
 * from database rows overlaid with live in-memory stats, or entirely from in-memory state when the
 * database is off, empty or failing, and each result is cached per category and online flag. On
 * the client, incoming packets are moved onto the main thread and either update the profile GUI or
 * raise events for listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Achievements;
using VsQuest.Services;
using VsQuest.Systems.Database;
using VsQuest.Systems.Reputation;
using VsQuest.Systems.Titles;

namespace VsQuest.Gui.PlayerProfile
{
    /// <summary>
    /// StartServerSide sets sapi and the system references, while StartClientSide sets only capi
    /// and profileGuiManager, so each side's handlers rely only on the fields their own start
    /// method fills.
    /// </summary>
    public class PlayerProfileNetworkHandler : ModSystem
    {
        /// <summary>
        /// Both sides register the same message types in the same order on this channel name, and
        /// each side attaches handlers only for the messages it receives.
        /// </summary>
        private const string ChannelName = "brinevan:playerprofile";
        private ICoreServerAPI sapi;
        private ICoreClientAPI capi;
        private const string ProfileCommand = "profile";
        /// <summary>
        /// Client side only: the most recent profile packet from the server, stored before the GUI
        /// update is queued so LastPacket is current even when no GUI exists.
        /// </summary>
        private PlayerProfilePacket lastPacket;

        // Leaderboard cache (5 min TTL)
        private readonly Dictionary<string, (LeaderboardResponse response, long timestamp)> _leaderboardCache =
            new Dictionary<string, (LeaderboardResponse, long)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Expired entries are not evicted; a read simply ignores them. They stay until a fresh
        /// build overwrites the same key or the refreshleaders command clears the whole cache.
        /// </summary>
        private const long LeaderboardCacheTtlMs = 300000;

        // Profile request rate limit (1 req/sec per player)
        private readonly Dictionary<string, long> _profileRequestCooldown =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept apart from the profile cooldowns so a profile request and a leaderboard request in
        /// the same second do not block each other.
        /// </summary>
        private readonly Dictionary<string, long> _leaderboardRequestCooldown =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both intervals are in Unix milliseconds, the same unit CheckRateLimit reads from the
        /// clock.
        /// </summary>
        private const long ProfileRequestMinIntervalMs = 1000;
        private const long LeaderboardRequestMinIntervalMs = 1000;

        // Allowed leaderboard category names (server-side validation)
        private static readonly HashSet<string> ValidLeaderboardCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "playtime", "achievements", "bosses", "quests", "pvp", "online"
        };

        /// <summary>Returns true if the player is within their rate limit; false if they are too early.
        /// Caller is responsible for registering the cooldown by calling this once per request.</summary>
        private static bool CheckRateLimit(Dictionary<string, long> cooldowns, string uid, long minIntervalMs)
        {
            // A missing UID is treated as over the limit, so the request is dropped.
            if (string.IsNullOrEmpty(uid)) return false;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (cooldowns.TryGetValue(uid, out long lastRequest))
            {
                // Worked example with a 1000 ms interval: requests at 0, 400 and 1100 ms. The
                // first passes and stores 0, the second fails because 400 < 1000, and the third
                // passes because 1100 - 0 >= 1000.
                if (now - lastRequest < minIntervalMs)
                    return false;
            }
            // The timestamp is stored only when a request passes, so rejected requests do not push
            // the window forward.
            cooldowns[uid] = now;
            return true;
        }

        /// <summary>
        /// Executes <paramref name="work"/> on the main game thread and returns its result.
        /// Network handlers are called on the network thread, and the game's API (entities,
        /// dimensions, etc.) is not safe to access from there.
        /// </summary>
        private Task<T> RunOnMainThread<T>(Func<T> work)
        {
            // RunContinuationsAsynchronously keeps the awaiting caller's remaining code from
            // running inline inside the main-thread callback when SetResult is called, so that
            // code does not block the game tick.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            sapi.Event.EnqueueMainThreadTask(() =>
            {
                // Any exception from work is stored on the task rather than thrown on the main
                // thread, so it resurfaces at the caller's await and lands in that caller's catch
                // block.
                try { tcs.SetResult(work()); }
                catch (Exception ex) { tcs.SetException(ex); }
            }, "brinevan-profile-main");
            // The task completes only after the main thread has drained this queued task, so
            // awaiting it waits for at least one main-thread pass.
            return tcs.Task;
        }

        /// <summary>
        /// Sends a profile/leaderboard packet from the main thread. SendPacket accesses server
        /// network connection state, which is not thread-safe to call from the async worker.
        /// </summary>
        private void SendPacketMainThread<T>(T packet, IServerPlayer player)
        {
            // A null packet or recipient sends nothing and logs nothing.
            if (packet == null || player == null) return;
            try
            {
                // Only the enqueue happens here; the actual send runs later on the main thread,
                // after whatever tasks are already queued.
                sapi?.Event?.EnqueueMainThreadTask(() =>
                {
                    // Send failures are logged inside the queued task, because the outer catch
                    // only covers failures to enqueue.
                    try { sapi.Network.GetChannel(ChannelName).SendPacket(packet, new[] { player }); }
                    catch (Exception ex) { QuestLog.Warning("system/database", "[PlayerProfile] send failed: {0}", ex); }
                }, "brinevan-profile-send");
            }
            catch (Exception ex) { QuestLog.Warning("system/database", "[PlayerProfile] enqueue failed: {0}", ex); }
        }

        /// <summary>
        /// Set only in StartServerSide; every server path below reaches playtime data and the
        /// database sync service through this reference.
        /// </summary>
        private QuestSystem questSystem;
        private AchievementSystem achievementSystem;
        private TitleSystem titleSystem;
        /// <summary>
        /// Client side only; used to find or open the profile window when packets arrive.
        /// </summary>
        private PlayerProfileGuiManager profileGuiManager;

        public PlayerProfilePacket LastPacket => lastPacket;
        private VsQuest.Systems.Reputation.PlayerProgressionSystem progressionSystem;
        
        /// <summary>
        /// Stores the API and resolves the quest, achievement, progression and title systems before
        /// registering the channel. Handlers read these fields, so they must be set before any
        /// message can arrive.
        /// </summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            questSystem = QuestSystemCache.Get(api);
            achievementSystem = api.ModLoader.GetModSystem<AchievementSystem>(true);
            progressionSystem = api.ModLoader.GetModSystem<VsQuest.Systems.Reputation.PlayerProgressionSystem>(true);
            titleSystem = api.ModLoader.GetModSystem<TitleSystem>(true);
            
            // The server handles four request types and only sends the rest; the client registers
            // the mirror image.
            sapi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<PlayerProfileRequest>()
                .RegisterMessageType<PlayerProfilePacket>()
                .RegisterMessageType<OnlinePlayerListRequest>()
                .RegisterMessageType<OnlinePlayerListResponse>()
                .RegisterMessageType<TitleEquipRequest>()
                .RegisterMessageType<OpenProfileGuiPacket>()
                .RegisterMessageType<LeaderboardRequest>()
                .RegisterMessageType<LeaderboardResponse>()
                .SetMessageHandler<PlayerProfileRequest>(OnClientRequest)
                .SetMessageHandler<OnlinePlayerListRequest>(OnOnlineListRequest)
                .SetMessageHandler<TitleEquipRequest>(OnTitleEquipRequest)
                .SetMessageHandler<LeaderboardRequest>(OnLeaderboardRequest);
            
            // The optional word is treated as a player UID, not a player name, and is matched
            // case-insensitively against the caller's UID.
            api.ChatCommands.Create(ProfileCommand)
                .WithDescription("Open player profile GUI")
                .RequiresPrivilege(Privilege.chat)
                .WithArgs(api.ChatCommands.Parsers.OptionalWord("target"))
                .HandleWith(OnProfileCommand);

            // GetOrCreate attaches a subcommand to an existing "avq" command if there is one
            // instead of replacing it.
            api.ChatCommands.GetOrCreate("avq")
                .BeginSubCommand("refreshleaders")
                .WithDescription("Clear leaderboard cache, sync DB, and re-check champion achievements")
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(OnRefreshLeadersCommand)
                .EndSubCommand();
        }
        
        /// <summary>
        /// Runs three steps in order: queue a playtime sync for each online player, empty the
        /// leaderboard cache, then force an immediate champion check. The sync is only queued, so a
        /// leaderboard built right after may still read older database rows.
        /// </summary>
        private TextCommandResult OnRefreshLeadersCommand(TextCommandCallingArgs args)
        {
            var dbSync = questSystem?.GetDbSyncService();
            if (dbSync != null && dbSync.IsEnabled)
            {
                // A dictionary of hours played keyed by player UID; online players missing from it
                // get no sync queued.
                var hours = questSystem?.GetAllPlaytimeHours();
                if (hours != null)
                {
                    foreach (var p in QuestOnlinePlayers.All)
                    {
                        if (p == null) continue;
                        if (hours.TryGetValue(p.PlayerUID, out var h))
                            dbSync.QueuePlaytimeSync(p.PlayerUID, p.PlayerName, (long)(h * 3600000f));
                    }
                }
            }

            // Uses the same lock object as the builders, so a concurrent build cannot interleave
            // with the clear.
            lock (_leaderboardCache) { _leaderboardCache.Clear(); }

            var svc = achievementSystem?.LeaderboardCheckService;
            svc?.ForceCheckNow();

            return TextCommandResult.Success("DB sync queued, leaderboard cache cleared, champion check triggered.");
        }

        private TextCommandResult OnProfileCommand(TextCommandCallingArgs args)
        {
            // Callers without a server player, such as the console, get an error and nothing is
            // sent.
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null) return TextCommandResult.Error("Only players can use this command");
            
            string targetUid = args.Parsers[0].GetValue() as string;
            // With no argument the command shows the caller's own profile.
            if (string.IsNullOrWhiteSpace(targetUid))
                targetUid = player.PlayerUID;
            
            bool isOwnProfile = string.Equals(targetUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase);
            // The client opens the profile window (on the target's profile), then the packet fills it.
            sapi.Network.GetChannel(ChannelName).SendPacket(new OpenProfileGuiPacket { TargetPlayerUID = isOwnProfile ? null : targetUid }, new[] { player });
            var targetPlayer = isOwnProfile ? player : QuestOnlinePlayers.GetByUid(targetUid);
            if (targetPlayer == null)
            {
                // An offline target is handled fire-and-forget: the command returns at once with
                // an empty success message, and the profile packet follows once the database or
                // fallback build completes.
                _ = SendOfflineProfileAsync(player, targetUid, isOwnProfile);
                return TextCommandResult.Success("");
            }
            // For an online target the packet is built synchronously from the live player inside
            // the command handler.
            var packet = BuildProfilePacket(targetPlayer, isOwnProfile);
            sapi.Network.GetChannel(ChannelName).SendPacket(packet, new[] { player });
            
            return TextCommandResult.Success("");
        }
        
        /// <summary>
        /// Registers the same channel and message types as the server, but with handlers for the
        /// four server-to-client messages.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            profileGuiManager = api.ModLoader.GetModSystem<PlayerProfileGuiManager>(true);
            capi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<PlayerProfileRequest>()
                .RegisterMessageType<PlayerProfilePacket>()
                .RegisterMessageType<OnlinePlayerListRequest>()
                .RegisterMessageType<OnlinePlayerListResponse>()
                .RegisterMessageType<TitleEquipRequest>()
                .RegisterMessageType<OpenProfileGuiPacket>()
                .RegisterMessageType<LeaderboardRequest>()
                .RegisterMessageType<LeaderboardResponse>()
                .SetMessageHandler<PlayerProfilePacket>(OnServerResponse)
                .SetMessageHandler<OnlinePlayerListResponse>(OnOnlineListResponse)
                .SetMessageHandler<OpenProfileGuiPacket>(OnOpenProfileGui)
                .SetMessageHandler<LeaderboardResponse>(OnLeaderboardResponse);
            
            capi.ChatCommands.Create(ProfileCommand)
                .WithDescription("Open player profile GUI")
                .HandleWith(_ => {
                    // Sends a request with no target UID, which the server resolves to the
                    // sender's own profile.
                    capi.Network.GetChannel(ChannelName)?.SendPacket(new PlayerProfileRequest());
                    return TextCommandResult.Success("");
                });
        }
        
        /// <summary>
        /// Answers a client's profile request. Rate-limited requests are dropped with no reply, and
        /// the client gets nothing back to tell it why.
        /// </summary>
        private void OnClientRequest(IServerPlayer fromPlayer, PlayerProfileRequest request)
        {
            if (fromPlayer == null) return;
            if (!CheckRateLimit(_profileRequestCooldown, fromPlayer.PlayerUID, ProfileRequestMinIntervalMs)) return;

            // A null request or a blank target means the sender's own profile.
            string targetUid = string.IsNullOrWhiteSpace(request?.TargetPlayerUID) ? fromPlayer.PlayerUID : request.TargetPlayerUID;
            var targetPlayer = QuestOnlinePlayers.GetByUid(targetUid);
            // Compared case-insensitively; the builders use this flag to decide what the viewer is
            // shown.
            bool isOwnProfile = string.Equals(targetUid, fromPlayer.PlayerUID, StringComparison.OrdinalIgnoreCase);

            if (targetPlayer != null)
            {
                // Online: build directly from the live player
                var packet = BuildProfilePacket(targetPlayer, isOwnProfile);
                sapi.Network.GetChannel(ChannelName).SendPacket(packet, new[] { fromPlayer });
            }
            else
            {
                // Offline: DB queries are safe on background thread
                _ = SendOfflineProfileAsync(fromPlayer, targetUid, isOwnProfile);
            }
        }

        /// <summary>
        /// The caller discards the returned task, so every exception must be caught and logged
        /// here. If the build fails, no packet is sent and the requester receives nothing.
        /// </summary>
        private async Task SendOfflineProfileAsync(IServerPlayer fromPlayer, string targetUid, bool isOwnProfile)
        {
            try
            {
                var packet = await BuildOfflineProfilePacketAsync(targetUid, isOwnProfile);
                SendPacketMainThread(packet, fromPlayer);
            }
            catch (Exception ex) { QuestLog.Warning("system/database", "[PlayerProfile] offline profile failed: {0}", ex); }
        }
        
        /// <summary>
        /// Runs on the network thread, so only the field store happens here and the GUI update is
        /// queued onto the main thread.
        /// </summary>
        private void OnServerResponse(PlayerProfilePacket packet)
        {
            lastPacket = packet;
            capi.Event.EnqueueMainThreadTask(() =>
            {
                var gui = profileGuiManager?.GetGui();
                gui?.UpdateFromPacket(packet);
            }, "brinevan-profile-update");
        }
        
        /// <summary>
        /// When the packet names a player other than the local one, the open window is pointed at
        /// that player, opened and recomposed. Otherwise the manager opens the local profile at the
        /// packet's tab index.
        /// </summary>
        private void OnOpenProfileGui(OpenProfileGuiPacket packet)
        {
            capi.Event.EnqueueMainThreadTask(() =>
            {
                // Another player's profile: shown in the open window, filled by that player's packet.
                var gui = profileGuiManager?.GetGui();
                if (gui != null && !string.IsNullOrWhiteSpace(packet.TargetPlayerUID) && packet.TargetPlayerUID != capi.World.Player?.PlayerUID)
                {
                    gui.ViewPlayer(packet.TargetPlayerUID);
                    gui.TryOpen();
                    gui.RequestRecompose();
                    return;
                }
                profileGuiManager?.Open(packet.TabIndex);
            }, "brinevan-open-profile");
        }
        
        /// <summary>
        /// A null UID asks for the local player's own profile; does nothing if the client API or
        /// the channel is not available.
        /// </summary>
        public void RequestProfile(string targetPlayerUid = null)
        {
            capi?.Network.GetChannel(ChannelName)?.SendPacket(new PlayerProfileRequest
            {
                TargetPlayerUID = targetPlayerUid
            });
        }

        /// <summary>
        /// Raised on the client main thread once an online-list response arrives.
        /// </summary>
        public event Action<OnlinePlayerListResponse> OnlinePlayerListReceived;

        public void RequestOnlinePlayerList()
        {
            capi?.Network.GetChannel(ChannelName)?.SendPacket(new OnlinePlayerListRequest());
        }

        /// <summary>
        /// Builds the list from QuestOnlinePlayers, skips null entries and replaces a missing name
        /// with "???".
        /// </summary>
        private void OnOnlineListRequest(IServerPlayer fromPlayer, OnlinePlayerListRequest request)
        {
            var response = new OnlinePlayerListResponse();
            foreach (var player in QuestOnlinePlayers.All)
            {
                if (player == null) continue;
                response.Players.Add(new OnlinePlayerEntry
                {
                    PlayerUID = player.PlayerUID,
                    PlayerName = player.PlayerName ?? "???"
                });
            }
            sapi.Network.GetChannel(ChannelName).SendPacket(response, new[] { fromPlayer });
        }

        private void OnOnlineListResponse(OnlinePlayerListResponse response)
        {
            capi.Event.EnqueueMainThreadTask(() => { OnlinePlayerListReceived?.Invoke(response); }, "brinevan-online-list");
        }
            
        /// <summary>
        /// Raised on the client main thread with each leaderboard response, whether it was freshly
        /// built or served from the server cache.
        /// </summary>
        public event Action<LeaderboardResponse> LeaderboardReceived;

        /// <summary>
        /// The category is checked only on the server; a name outside the allowed set gets no
        /// response at all.
        /// </summary>
        public void RequestLeaderboard(string category, bool onlineOnly = false)
        {
            capi?.Network.GetChannel(ChannelName)?.SendPacket(new LeaderboardRequest
            {
                Category = category,
                OnlineOnly = onlineOnly
            });
        }

        /// <summary>
        /// The rate limit is recorded before the category is checked, so even a request with an
        /// unknown category starts that player's one-second window.
        /// </summary>
        private void OnLeaderboardRequest(IServerPlayer fromPlayer, LeaderboardRequest request)
        {
            if (request == null || fromPlayer == null) return;
            if (!CheckRateLimit(_leaderboardRequestCooldown, fromPlayer.PlayerUID, LeaderboardRequestMinIntervalMs)) return;
            if (string.IsNullOrWhiteSpace(request.Category) ||
                !ValidLeaderboardCategories.Contains(request.Category))
                return;

            // Run DB queries on background thread; send the response back on main thread
            _ = SendLeaderboardAsync(fromPlayer, request.Category, request.OnlineOnly);
        }

        /// <summary>
        /// Exceptions from the build are caught and logged, because the caller discards this task
        /// and the requester then receives no reply.
        /// </summary>
        private async Task SendLeaderboardAsync(IServerPlayer fromPlayer, string category, bool onlineOnly)
        {
            try
            {
                var response = await BuildLeaderboardResponseAsync(category, onlineOnly);

                // Enqueue the SendPacket call back on main thread — network channel not safe
                // to call from background thread.
                SendPacketMainThread(response, fromPlayer);
            }
            catch (Exception ex) { QuestLog.Warning("system/database", "[PlayerProfile] leaderboard request failed: {0}", ex); }
        }

        /// <summary>
        /// Runs on the network thread and only queues the event onto the main thread, so listeners
        /// can touch GUI state.
        /// </summary>
        private void OnLeaderboardResponse(LeaderboardResponse response)
        {
            capi.Event.EnqueueMainThreadTask(() => { LeaderboardReceived?.Invoke(response); }, "brinevan-leaderboard");
        }

        /// <summary>
        /// Builds a leaderboard response, preferring DB when available and falling back to in-memory.
        /// </summary>
        private async Task<LeaderboardResponse> BuildLeaderboardResponseAsync(string category, bool onlineOnly)
        {
            string cacheKey = $"{category}:{onlineOnly}";
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            lock (_leaderboardCache)
            {
                // A cache hit hands the same response instance to every requester within the TTL.
                if (_leaderboardCache.TryGetValue(cacheKey, out var cached) && (nowMs - cached.timestamp) < LeaderboardCacheTtlMs)
                {
                    return cached.response;
                }
            }
            // Taken before the database await, so IsOnline flags reflect who was online when the
            // request started.
            var onlineUids = new HashSet<string>(
                QuestOnlinePlayers.All.Where(p => p != null && !string.IsNullOrEmpty(p.PlayerUID))
                    .Select(p => p.PlayerUID),
                StringComparer.OrdinalIgnoreCase);

            // "online" is not stored as its own database category; it is the playtime ranking
            // restricted to online players.
            string dbCategory = category == "online" ? "playtime" : category;
            bool filterOnline = category == "online" || onlineOnly;

            var dbSync = questSystem?.GetDbSyncService();
            List<DbLeaderboardEntry> dbEntries = null;

            if (dbSync != null && dbSync.IsEnabled)
            {
                try
                {
                    // A failed fetch leaves dbEntries null, which sends the main-thread step to
                    // the in-memory fallback.
                    dbEntries = await dbSync.FetchLeaderboardAsync(dbCategory, 50);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/database", "[PlayerProfileNetworkHandler] DB leaderboard fetch failed, falling back to in-memory: {0}", ex);
                }
            }

            return await RunOnMainThread(delegate {
                // An empty database result is handled like a failure and also falls back to
                // in-memory data.
                if (dbEntries != null && dbEntries.Count > 0)
                {
                    try
                    {
                        var entries = dbEntries.Select(e => new LeaderboardEntry
                        {
                            PlayerUID = e.PlayerUID,
                            PlayerName = e.PlayerName,
                            Score = dbCategory == "playtime" ? e.Score / 3600000.0 : (double)e.Score,
                            IsOnline = onlineUids.Contains(e.PlayerUID)
                        }).ToList();

                        // Add players known from playtime tracking that are missing from the DB result.
                        var hours = questSystem?.GetAllPlaytimeHours();
                        // Players tracked for playtime but absent from the database rows are added
                        // with their hours for playtime, or 0 for other categories; the overlay
                        // below can still raise that 0 from UID-based stats.
                        if (hours != null)
                        {
                            var knownUids = new HashSet<string>(entries.Select(e => e.PlayerUID), StringComparer.OrdinalIgnoreCase);
                            foreach (var kv in hours)
                            {
                                if (knownUids.Contains(kv.Key)) continue;
                                entries.Add(new LeaderboardEntry
                                {
                                    PlayerUID = kv.Key,
                                    PlayerName = ResolvePlayerName(kv.Key, onlineUids),
                                    Score = dbCategory == "playtime" ? kv.Value : 0f,
                                    IsOnline = onlineUids.Contains(kv.Key)
                                });
                            }
                        }

                        // Overlay online players' freshest in-memory counts over the DB row.
                        OverlayLiveScores(entries, dbCategory, onlineUids);

                        // For "online", restrict to currently-online players.
                        if (filterOnline) entries = entries.Where(e => e.IsOnline).ToList();

                        // Bosses are re-scored before sorting so the order uses unique kills first
                        // and total kills as the tie-breaker; ranks are then assigned 1 through at
                        // most 50.
                        ApplyBossUniqueScores(entries, dbCategory);
                        entries = entries.OrderByDescending(e => e.Score).ThenByDescending(e => e.SecondaryScore).Take(50).ToList();
                        for (int i = 0; i < entries.Count; i++) entries[i].Rank = i + 1;

                        var response = new LeaderboardResponse
                        {
                            Category = category,
                            OnlineOnly = onlineOnly,
                            Entries = entries
                        };

                        // The cache timestamp is nowMs, captured before the database await, so the
                        // five-minute lifetime counts from when the request began.
                        lock (_leaderboardCache) { _leaderboardCache[cacheKey] = (response, nowMs); }

                        return response;
                    }
                    catch (Exception ex)
                    {
                        // An exception while merging or sorting the database rows drops to the
                        // in-memory build instead of failing the whole request.
                        QuestLog.Warning("system/database", "[PlayerProfileNetworkHandler] DB leaderboard build failed, falling back to in-memory: {0}", ex);
                        // Fall through to in-memory
                    }
                }

                // Fallback: build from in-memory data
                return BuildLeaderboardResponseInMemory(dbCategory, filterOnline, onlineUids, category, cacheKey, nowMs);
            });
        }

        /// <summary>
        /// Builds a leaderboard response entirely from in-memory server state.
        /// Used as a fallback when the DB is unavailable.
        /// </summary>
        private LeaderboardResponse BuildLeaderboardResponseInMemory(string category, bool onlineOnly, HashSet<string> onlineUids, string responseCategory = null, string cacheKey = null, long nowMs = 0)
        {
            var achievementSystemRef = achievementSystem;
            var entries = new List<LeaderboardEntry>();

            // Playtime entries come straight from the tracked-hours dictionary, scored in hours.
            if (category == "playtime")
            {
                var hours = questSystem?.GetAllPlaytimeHours();
                if (hours != null)
                {
                    foreach (var kv in hours)
                    {
                        var uid = kv.Key;
                        bool isOnline = onlineUids.Contains(uid);
                        if (onlineOnly && !isOnline) continue;
                        string name = ResolvePlayerName(uid, onlineUids);

                        entries.Add(new LeaderboardEntry
                        {
                            PlayerUID = uid,
                            PlayerName = name,
                            Score = kv.Value,
                            IsOnline = isOnline
                        });
                    }
                }
            }
            else
            {
                // Iterate the playtime dictionary (all known players, online + offline) so
                // the leaderboard reflects every player ever tracked, not just those
                // currently in the world.
                var knownUids = questSystem?.GetAllPlaytimeHours();
                // Seeds one entry per tracked player. Bosses and achievements can be scored by UID
                // alone, while quests and pvp start at 0 because they need a loaded entity.
                if (knownUids != null)
                {
                    foreach (var kv in knownUids)
                    {
                        var uid = kv.Key;
                        bool isOnline = onlineUids.Contains(uid);
                        if (onlineOnly && !isOnline) continue;

                        var entry = new LeaderboardEntry
                        {
                            PlayerUID = uid,
                            PlayerName = ResolvePlayerName(uid, onlineUids),
                            Score = category switch
                            {
                                "bosses" => progressionSystem?.GetTotalKillCount(uid) ?? 0,
                                "achievements" => achievementSystem?.GetPoints(uid) ?? 0,
                                _ => 0
                            },
                            IsOnline = isOnline
                        };
                        entries.Add(entry);
                    }
                }

                // Each server player in the world's player list either updates its existing entry
                // or is added as a new one, subject to the online filter.
                var allPlayers = sapi.World.AllPlayers;
                var uidToEntry = new Dictionary<string, LeaderboardEntry>(StringComparer.Ordinal);
                foreach (var e in entries) uidToEntry[e.PlayerUID] = e;

                foreach (var player in allPlayers)
                {
                    var sp = player as IServerPlayer;
                    if (sp == null) continue;
                    var uid = sp.PlayerUID;

                    if (!uidToEntry.TryGetValue(uid, out var entry))
                    {
                        bool sp_ = onlineUids.Contains(uid);
                        if (onlineOnly && !sp_) continue;
                        entry = new LeaderboardEntry
                        {
                            PlayerUID = uid,
                            PlayerName = sp.PlayerName ?? "???",
                            Score = 0,
                            IsOnline = sp_
                        };
                        entries.Add(entry);
                        uidToEntry[uid] = entry;
                    }

                    switch (category)
                    {
                        // Takes the larger of the entity-based and UID-based achievement points.
                        // The entity-based value is used only when the player's watched attributes
                        // exist; otherwise that side counts as 0.
                        case "achievements":
                            var nonPersistentTree = sp.Entity?.WatchedAttributes;
                            entry.Score = Math.Max(nonPersistentTree != null ? achievementSystemRef?.GetPoints(sp) ?? 0 : 0,
                                                   achievementSystemRef?.GetPoints(uid) ?? 0);
                            break;

                        case "bosses":
                            entry.Score = progressionSystem?.GetTotalKillCount(uid) ?? 0;
                            break;

                        // Counts completed quests as the length of the stored completed-quest
                        // array; a player without a loaded entity ends up with 0.
                        case "quests":
                            entry.Score = sp.Entity?.WatchedAttributes?
                                .GetStringArray("brinevan:playercompleted", Array.Empty<string>())?.Length ?? 0;
                            break;

                        // Reads pvpKills from the player stats tree, with 0 when the tree or the
                        // entity is missing.
                        case "pvp":
                            entry.Score = sp.Entity?.WatchedAttributes?
                                .GetTreeAttribute("brinevan:playerstats")?.GetInt("pvpKills", 0) ?? 0;
                            break;
                    }
                }
            }

            // Uses the same re-scoring, two-key sort, top-50 cut and 1-based ranking as the
            // database path, so both paths produce comparable responses.
            ApplyBossUniqueScores(entries, category);
            entries = entries.OrderByDescending(e => e.Score).ThenByDescending(e => e.SecondaryScore).Take(50).ToList();
            for (int i = 0; i < entries.Count; i++) entries[i].Rank = i + 1;

            var response = new LeaderboardResponse
            {
                Category = responseCategory ?? category,
                OnlineOnly = onlineOnly,
                Entries = entries
            };
            // Stored under the key the caller passed, so the database and fallback paths fill the
            // same cache slot.
            lock (_leaderboardCache)
            {
                _leaderboardCache[cacheKey] = (response, nowMs);
            }
            return response;
        }

        /// <summary>
        /// Walks every online player and writes their freshest in-memory copy of the stats
        /// into the matching entry row, adding online players missing from the DB result.
        /// The DB leaderboard query trails the in-memory state, so without this overlay
        /// recent progress would not show up.
        /// </summary>
        private void OverlayLiveScores(List<LeaderboardEntry> entries, string category, HashSet<string> onlineUids)
        {
            // Playtime has no live per-entity value to overlay, so it is left untouched.
            if (entries == null || string.IsNullOrEmpty(category) || category == "playtime") return;

            var onlineByUid = new Dictionary<string, IServerPlayer>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in sapi.World.AllOnlinePlayers)
            {
                var sp = p as IServerPlayer;
                if (sp == null || string.IsNullOrEmpty(sp.PlayerUID)) continue;
                onlineByUid[sp.PlayerUID] = sp;
            }

            // Append online players who aren't in the DB result yet (DB sync hasn't fired for them).
            foreach (var kv in onlineByUid)
            {
                // Online players missing from the database rows are appended with Score 0, so the
                // live value below always replaces it.
                if (entries.Any(e => string.Equals(e.PlayerUID, kv.Key, StringComparison.OrdinalIgnoreCase))) continue;
                entries.Add(new LeaderboardEntry { PlayerUID = kv.Key, PlayerName = kv.Value.PlayerName ?? "???", IsOnline = true });
            }

            foreach (var entry in entries)
            {
                // Offline entries get sp null: bosses and UID-based achievement points still
                // resolve, while quests and pvp yield 0.
                onlineByUid.TryGetValue(entry.PlayerUID, out var sp);
                double live = category switch
                {
                    "achievements" => Math.Max(sp?.Entity?.WatchedAttributes == null ? 0 : achievementSystem?.GetPoints(sp) ?? 0,
                                               achievementSystem?.GetPoints(entry.PlayerUID) ?? 0),
                    "bosses"       => progressionSystem?.GetTotalKillCount(entry.PlayerUID) ?? 0,
                    "quests"       => sp?.Entity?.WatchedAttributes?.GetStringArray("brinevan:playercompleted", Array.Empty<string>())?.Length ?? 0,
                    "pvp"          => sp?.Entity?.WatchedAttributes?.GetTreeAttribute("brinevan:playerstats")?.GetInt("pvpKills", 0) ?? 0,
                    _ => 0
                };
                // Scores are only raised, never lowered. A database 12 with a live 15 becomes 15,
                // and a database 12 with a live 10 stays 12.
                if (live > entry.Score) entry.Score = live;
            }
        }

        /// <summary>
        /// For bosses, Score becomes the unique kill count and SecondaryScore the larger of the
        /// prior score and the total kill count. Example: prior 30, total 28, unique 5 gives Score
        /// 5 and SecondaryScore 30.
        /// </summary>
        private void ApplyBossUniqueScores(List<LeaderboardEntry> entries, string category)
        {
            if (category != "bosses" || progressionSystem == null) return;

            foreach (var entry in entries)
            {
                entry.SecondaryScore = Math.Max(entry.Score, progressionSystem.GetTotalKillCount(entry.PlayerUID));
                entry.Score = progressionSystem.GetUniqueKillCount(entry.PlayerUID);
            }
        }

        /// <summary>
        /// Prefers the online player's current name, then the server's last known name for that
        /// UID, and finally "???".
        /// </summary>
        private string ResolvePlayerName(string uid, HashSet<string> onlineUids)
        {
            var sp = QuestOnlinePlayers.GetByUid(uid);
            if (sp != null) return sp.PlayerName ?? "???";
            return sapi.PlayerData.GetPlayerDataByUid(uid)?.LastKnownPlayername ?? "???";
        }
        
        private PlayerProfilePacket BuildProfilePacket(IServerPlayer player, bool isOwnProfile = true)
        {
            return PlayerProfileDataBuilder.Build(player, sapi, isOwnProfile);
        }
        
        /// <summary>
        /// Builds a profile packet for an offline player.
        /// </summary>
        private PlayerProfilePacket BuildOfflineProfilePacket(string uid, bool isOwnProfile)
        {
            return PlayerProfileDataBuilder.BuildOffline(uid, sapi, isOwnProfile);
        }

        /// <summary>
        /// Starts four database fetches at once and awaits them together; reading Result afterwards
        /// does not block because every task has already completed. Any fetch or build failure is
        /// logged and falls back to the non-database offline build, which also runs on the main
        /// thread.
        /// </summary>
        private async Task<PlayerProfilePacket> BuildOfflineProfilePacketAsync(string uid, bool isOwnProfile)
        {
            var dbSync = questSystem?.GetDbSyncService();
            if (dbSync != null && dbSync.IsEnabled)
            {
                try
                {
                    var profileTask = dbSync.FetchProfileAsync(uid);
                    var achievementsTask = dbSync.FetchPlayerAchievementsAsync(uid);
                    var titlesTask = dbSync.FetchPlayerTitlesAsync(uid);
                    var playerDataTask = dbSync.FetchPlayerDataAsync(uid);

                    await Task.WhenAll(profileTask, achievementsTask, titlesTask, playerDataTask);

                    var profile = profileTask.Result;
                    var achievements = achievementsTask.Result;
                    var titles = titlesTask.Result;
                    var playerData = playerDataTask.Result;

                    // The packet builder reads game state, so it runs on the main thread even
                    // though the data came from the database.
                    return await RunOnMainThread(() =>
                        PlayerProfileDataBuilder.BuildOfflineWithDbData(uid, sapi, isOwnProfile,
                            profile, achievements, titles, playerData));
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/database", "[PlayerProfileNetworkHandler] DB offline profile fetch failed, falling back: {0}", ex);
                }
            }

            return await RunOnMainThread(() => PlayerProfileDataBuilder.BuildOffline(uid, sapi, isOwnProfile));
        }
        
        /// <summary>
        /// Equips the requested title for the sender, then sends them a fresh own-profile packet so
        /// an open GUI shows the change. The reply is sent whatever EquipTitle does, since its
        /// result is not checked.
        /// </summary>
        private void OnTitleEquipRequest(IServerPlayer fromPlayer, TitleEquipRequest request)
        {
            if (request == null) return;

            if (titleSystem == null) return;

            titleSystem.EquipTitle(fromPlayer, request.TitleId);

            var packet = BuildProfilePacket(fromPlayer, true);
            sapi.Network.GetChannel(ChannelName).SendPacket(packet, new[] { fromPlayer });
        }
    }
}
