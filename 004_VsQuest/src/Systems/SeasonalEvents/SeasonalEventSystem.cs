/*
 * Takes NPCs that belong to seasonal events out of the world while their event is inactive, puts
 * them back where they stood once it is active, and runs a wrap-up when an event's calendar window
 * closes. StartServerSide fills the static SeasonalEventCalendar from config assets and hooks
 * save/load, two timers, player joins and entity spawn/load. Stash serializes an entity into the
 * `stash` list, and RestoreDue respawns entries of active events every ten seconds. For unique
 * NPCs, `current` keeps the newest live instance, and OnEventNpcAppeared removes older copies.
 * CheckWindows compares each window with the persisted `windowState` and calls FinishEvent on a
 * close; FinishEvent queues prizes that DeliverPrizes hands out now or at login. SaveStash writes
 * all of this state to the save together, and LoadStash reads it back when the save game loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArcanumLib.Assets;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.SeasonalEvents
{
    /// <summary>
    /// Seasonal event calendar and lifecycle. Loads event windows from config/seasonalevents,
    /// stashes event NPCs while their event is inactive and restores them at the spot they left
    /// once it is active, runs the end-of-event wrap-up (prizes, currency conversions and resets)
    /// and provides the /avq event commands. Server side only.
    /// </summary>
    public class SeasonalEventSystem : ModSystem
    {
        /// <summary>
        /// Save-game data keys. SaveStash writes all five as JSON strings on every call, and
        /// LoadStash reads each one back when the save game loads.
        /// </summary>
        private const string StashKey = "brinevan:seasonalstash";
        private const string OverridesKey = "brinevan:seasonaloverrides";
        // A mod-config copy of the /avq event off/on overrides in the save data above. Ship it
        // by hand after editing it and it overrides what's in the world; a file that is not
        // there this restart keeps each event's last known state.
        private const string OverridesFile = "cyterex-seasonal-overrides.json";
        private const string WindowStateKey = "brinevan:seasonalwindow";
        private const string PendingPrizesKey = "brinevan:seasonalprizes";
        private const string CurrentKey = "brinevan:seasonalcurrent";

        /// <summary>
        /// Assigned in StartServerSide and null before that, which is why Stash and SaveStash test
        /// it.
        /// </summary>
        private ICoreServerAPI sapi;

        /// <summary>
        /// Entity id of the live instance of each unique event NPC, keyed "eventId|code".
        /// </summary>
        private Dictionary<string, long> current = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Last known IsInCalendarWindow per event id (case-insensitive). Persisted so a window
        // that closes while the server is down still gets its wrap-up on the first CheckWindows
        // tick after the restart.
        private Dictionary<string, bool> windowState = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // Prizes waiting to be handed to a player, keyed by player uid.
        private Dictionary<string, System.Collections.Generic.List<PendingPrize>> pendingPrizes = new Dictionary<string, System.Collections.Generic.List<PendingPrize>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Order matters: LoadStash keeps only the last record per unique NPC key, so a record
        /// appended later counts as newer.
        /// </summary>
        private List<StashedEntity> stash = new List<StashedEntity>();

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
        /// <summary>
        /// A low order value places this system ahead of systems with a higher ExecuteOrder.
        /// </summary>
        public override double ExecuteOrder() => 0.05;

        public override void Start(ICoreAPI api)
        {
            // This behavior code is the same string IsUnique searches for in an entity type's
            // server behavior JSON.
            api.RegisterEntityBehaviorClass("seasonalpresence", typeof(EntityBehaviorSeasonalPresence));
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;

            // The calendar is static, so it is emptied before loading; otherwise events from a
            // previous start would stay registered.
            SeasonalEventCalendar.Clear();
            foreach (var asset in ModAssetLoader.LoadAll<SeasonalEventConfigFile>(api, "config/seasonalevents"))
            {
                // An asset with no events list counts as empty.
                foreach (var ev in asset.Value.events ?? new List<SeasonalEventConfig>())
                {
                    // The duplicate check runs before Register, because afterwards the id is known
                    // either way.
                    if (SeasonalEventCalendar.IsKnown(ev?.id))
                        api.Logger.Warning("[SeasonalEvents] Duplicate event '{0}' in {1}, later one wins", ev.id, asset.Location);
                    SeasonalEventCalendar.Register(ev);
                    // Register decides validity by itself. An id that is still unknown after the
                    // call means the entry was rejected.
                    if (!SeasonalEventCalendar.IsKnown(ev?.id))
                        api.Logger.Warning("[SeasonalEvents] Skipped invalid event in {0} (need id and from/to as MM-dd)", asset.Location);
                }
            }

            foreach (var ev in SeasonalEventCalendar.All)
                api.Logger.Notification("[SeasonalEvents] '{0}' {1}..{2} active={3}", ev.id, ev.from, ev.to, SeasonalEventCalendar.IsActive(ev.id));

            RegisterCommands();
            // LoadStash runs when the save game is loaded and rebuilds every state field, so the
            // tick listeners below act on restored data.
            api.Event.SaveGameLoaded += LoadStash;
            api.Event.GameWorldSave += SaveStash;
            // Every 10 s stashed NPCs are checked for restore, and every 60 s the calendar windows
            // are checked for a close.
            api.Event.RegisterGameTickListener(_ => RestoreDue(), 10000);
            api.Event.RegisterGameTickListener(_ => CheckWindows(), 60000);
            api.Event.PlayerNowPlaying += DeliverPrizes;
            // Both spawn and load report to the same handler, so one entity can arrive twice.
            // OnEventNpcAppeared ignores an id it has already recorded.
            api.Event.OnEntitySpawn += OnEventNpcAppeared;
            api.Event.OnEntityLoaded += OnEventNpcAppeared;
        }

        /// <summary>
        /// With event id "yule" and code "game:elk", the key is "yule|game:elk". LoadStash splits
        /// stored keys at the first '|' to get the code back.
        /// </summary>
        private static string KeyOf(string eventId, string code) => eventId + "|" + code;

        /// <summary>
        /// "{eventId}|{code}" when the entity is a unique event NPC, else null.
        /// </summary>
        private static string KeyOf(Entity entity)
        {
            // Only an entity with a unique seasonalpresence behavior and a non-blank event id gets
            // a key. Callers treat null as "not tracked".
            var presence = entity.GetBehavior<EntityBehaviorSeasonalPresence>();
            return presence != null && presence.Unique && !string.IsNullOrWhiteSpace(presence.EventId)
                ? KeyOf(presence.EventId, entity.Code.ToString())
                : null;
        }

        /// <summary>
        /// True when the entity type has a seasonalpresence behavior marked unique.
        /// </summary>
        private bool IsUnique(string code)
        {
            // This reads the entity type's JSON, not a live entity, so it also works for stashed
            // records. An unknown type, or one without the behavior, yields false.
            var json = sapi.World.GetEntityType(new AssetLocation(code))?.Server?.BehaviorsAsJsonObj
                ?.FirstOrDefault(b => b?["code"].AsString(null) == "seasonalpresence");
            return json?["unique"].AsBool(false) ?? false;
        }

        private void OnEventNpcAppeared(Entity entity)
        {
            // Non-unique event NPCs are not tracked at all.
            var key = KeyOf(entity);
            if (key == null) return;
            // Of two instances of the same unique NPC, the newer one (higher EntityId) is kept.
            current.TryGetValue(key, out var have);
            // When the key is absent, TryGetValue leaves `have` at 0, so any real id counts as
            // newer.
            if (have == entity.EntityId)
                return; // fired again for an instance already recorded, e.g. OnEntityLoaded after OnEntitySpawn
            if (have > entity.EntityId)
            {
                // Example: current holds 120 and an older instance 90 loads, so 90 is removed and
                // 120 stays recorded.
                RemoveDuplicate(entity, key);
            }
            else
            {
                // The older instance is removed now only if it is loaded and alive. If it is
                // unloaded, it is caught later by the branch above when it loads.
                if (have != 0 && sapi.World.GetEntityById(have) is Entity existing && existing.Alive)
                    RemoveDuplicate(existing, key);
                current[key] = entity.EntityId;
                // A live instance now exists, so any stashed copy of the same NPC is dropped.
                // Otherwise RestoreDue would spawn a second one.
                stash.RemoveAll(r => string.Equals(KeyOf(r.EventId, r.Code), key, StringComparison.OrdinalIgnoreCase));
                SaveStash();
            }
        }

        private void RemoveDuplicate(Entity entity, string key)
        {
            sapi.Logger.Notification("[SeasonalEvents] Removing duplicate {0} (id {1}) at {2:0},{3:0},{4:0}: a newer one replaced it",
                entity.Code, entity.EntityId, entity.Pos.X, entity.Pos.Y, entity.Pos.Z);
            // Die runs from a callback one millisecond later, not inside the spawn/load event. The
            // Alive check skips an entity already gone by then.
            sapi.Event.RegisterCallback(_ =>
            {
                if (entity.Alive) entity.Die(EnumDespawnReason.Removed, null);
            }, 1);
        }

        /// <summary>
        /// Runs every minute: when an event's calendar window has closed since the last check,
        /// its end-of-event wrap-up is run. Crossing a window's edge - not being inside it -
        /// needs its own memory of how every event looked at the moment before, which lives in
        /// the `windowState` field.
        /// </summary>
        private void CheckWindows()
        {
            bool windowsChanged = false;
            // Iterates a copy of the event list.
            foreach (var ev in System.Linq.Enumerable.ToList(SeasonalEventCalendar.All))
            {
                bool nowOpen = SeasonalEventCalendar.IsInCalendarWindow(ev.id);
                // A missing id reads as false. An event seen for the first time therefore only has
                // its state recorded, and it is wrapped up only after an open window was recorded.
                // Example: the state is true when the server stops, the window closes during
                // downtime, and the first tick after restart sees true → false and runs the
                // wrap-up.
                windowState.TryGetValue(ev.id, out var wasOpen);
                if (wasOpen && !nowOpen)
                {
                    // An event already finished by hand while its window was open is not
                    // wrapped up again at the close.
                    if (!windowState.Remove(ev.id + "|finished"))
                        FinishEvent(ev);

                    // An event that was forced on goes back to following the calendar once its
                    // window has closed.
                    if (SeasonalEventCalendar.GetOverride(ev.id) == true)
                    {
                        SeasonalEventCalendar.SetOverride(ev.id, null);
                        StoreOverridesFile();
                        sapi.Logger.Notification("[SeasonalEvents] '{0}' was forced on; back to calendar now that its window closed", ev.id);
                    }
                }
                // The state is written only when it changes. For an event that stays closed,
                // nothing is stored and nothing is saved.
                if (wasOpen != nowOpen)
                {
                    windowState[ev.id] = nowOpen;
                    windowsChanged = true;
                }
            }
            if (windowsChanged) SaveStash();
        }

        /// <summary>
        /// Players ranked on an event's points currency, topmost first, with the last known
        /// name of each player (the uid when none is known).
        /// </summary>
        public List<(string uid, string name, int points)> GetLeaderboard(SeasonalEventConfig ev, int count)
        {
            // The progression system is looked up on each call, so a missing one just yields an
            // empty board.
            var progression = sapi.ModLoader.GetModSystem<Reputation.PlayerProgressionSystem>();
            var result = new List<(string, string, int)>();
            if (progression == null || string.IsNullOrWhiteSpace(ev?.pointsCurrency)) return result;
            // Take(count) cuts the ranking. A name comes from stored player data, so it also works
            // for players who are offline.
            foreach (var (uid, amount) in progression.GetCurrencyRanking(ev.pointsCurrency).Take(count))
            {
                result.Add((uid, sapi.PlayerData.GetPlayerDataByUid(uid)?.LastKnownPlayername ?? uid, amount));
            }
            return result;
        }

        /// <summary>
        /// End-of-event wrap-up: queue prizes for the top players on the points currency, convert
        /// and/or reset other currencies, and hand the prizes to everyone online now (the rest get
        /// theirs at their next login). Idempotent is not attempted: running it twice queues the
        /// prizes twice.
        /// </summary>
        public void FinishEvent(SeasonalEventConfig ev)
        {
            var progression = sapi.ModLoader.GetModSystem<Reputation.PlayerProgressionSystem>();
            // Without the progression system nothing happens: no prizes, conversions or resets.
            // CheckWindows still records the close.
            if (progression == null) return;

            // The ranking is taken before the conversions and resets below, so those changes do
            // not affect who gets a prize.
            var ranking = string.IsNullOrWhiteSpace(ev.pointsCurrency)
                ? new List<(string, int)>()
                : progression.GetCurrencyRanking(ev.pointsCurrency);

            foreach (var prize in ev.prizes ?? new List<SeasonalEventPrize>())
            {
                // Ranks are 1-based, and a fromRank below 1 is raised to 1. The loop stops at
                // toRank or at the number of ranked players. Example: fromRank 2, toRank 5 and 3
                // ranked players → ranks 2 and 3 each get the prize.
                for (int rank = Math.Max(1, prize.fromRank); rank <= prize.toRank && rank <= ranking.Count; rank++)
                {
                    string uid = ranking[rank - 1].Item1;
                    if (!pendingPrizes.TryGetValue(uid, out var queued))
                        pendingPrizes[uid] = queued = new List<PendingPrize>();
                    // Each prize stores its own copy of the command list, and the rank is kept for
                    // the message text.
                    queued.Add(new PendingPrize
                    {
                        EventId = ev.id,
                        Commands = prize.commands?.ToList() ?? new List<string>(),
                        MessageLangKey = prize.messageLangKey,
                        Rank = rank
                    });
                    sapi.Logger.Notification("[SeasonalEvents] '{0}' rank {1}: {2} ({3} pts)", ev.id, rank, uid, ranking[rank - 1].Item2);
                }
            }

            foreach (var conv in ev.conversions ?? new List<SeasonalEventConversion>())
            {
                // A conversion missing either currency name is skipped whole, and its source is
                // not drained.
                if (string.IsNullOrWhiteSpace(conv.from) || string.IsNullOrWhiteSpace(conv.to)) continue;
                progression.TransformCurrencyForAll(conv.from, (uid, amount) =>
                {
                    // Floor with the rate. Example: rate 0.5 and 7 points → 3 added; 1 point → 0,
                    // so nothing is added or logged, but the source is still set to 0.
                    int converted = (int)Math.Floor(amount * conv.rate);
                    if (converted > 0)
                    {
                        progression.AddCurrency(uid, conv.to, converted);
                        RewardLog.ReceivedByUid(uid, "Event end", $"{converted} {conv.to}", $"converted from {amount} {conv.from}");
                    }
                    return 0; // drain the source currency so "gold to points" is a one-way pipe each year
                });
            }

            // Resets run after conversions. A currency that is both converted and reset is
            // converted first, then zeroed.
            foreach (var reset in ev.resetCurrencies ?? new List<string>())
                progression.TransformCurrencyForAll(reset, (_, _) => 0);

            // The queue is saved before delivery, so prizes for players who are offline survive a
            // restart.
            SaveStash();
            foreach (var p in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>()) DeliverPrizes(p);
            sapi.Logger.Notification("[SeasonalEvents] '{0}' finished: {1} ranked player(s)", ev.id, ranking.Count);
        }

        /// <summary>
        /// Hands a player the prizes queued for them: each prize's commands run as the console
        /// ({player} and {uid} filled in), then its message is sent.
        /// </summary>
        private void DeliverPrizes(IServerPlayer player)
        {
            // Called on join and after each wrap-up. A player with nothing queued is a no-op with
            // no save.
            if (player == null || !pendingPrizes.TryGetValue(player.PlayerUID, out var queued) || queued.Count == 0) return;
            foreach (var prize in queued)
            {
                foreach (var command in prize.Commands)
                {
                    // Placeholders are filled by plain text replacement in every command.
                    string cmd = command.Replace("{player}", player.PlayerName).Replace("{uid}", player.PlayerUID);
                    try
                    {
                        // Each command runs with console caller type and the "*" privilege. The
                        // player does not need any permission.
                        sapi.ChatCommands.ExecuteUnparsed(cmd, new TextCommandCallingArgs
                        {
                            Caller = new Caller
                            {
                                Type = EnumCallerType.Console,
                                CallerPrivileges = new[] { "*" },
                                FromChatGroupId = GlobalConstants.ConsoleGroup
                            },
                            RawArgs = new CmdArgs(cmd)
                        }, null);
                    }
                    catch (Exception ex)
                    {
                        sapi.Logger.Error("[SeasonalEvents] Prize command '{0}' failed: {1}", cmd, ex);
                    }
                }
                if (!string.IsNullOrWhiteSpace(prize.MessageLangKey))
                    player.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(player.LanguageCode, prize.MessageLangKey, prize.Rank), EnumChatType.Notification);
            }
            // The whole queue is removed after one pass, including prizes with commands that
            // threw, and is not retried.
            pendingPrizes.Remove(player.PlayerUID);
            SaveStash();
        }

        // ------------------------------------------------------------------
        // When do NPCs with a seasonalpresence behavior come home?
        // ------------------------------------------------------------------

        /// <summary>
        /// Removes a persisted NPC from its place, but keeps it: its exact entity data is written
        /// to the save (SaveGame data key, rewritten on save/exit) with where it was. When its
        /// event is active, StartServerSide's tick listener spawns a copy at that position.
        /// </summary>
        public void Stash(Entity entity, string eventId)
        {
            // Does nothing before server start or for a dead entity.
            if (sapi == null || entity == null || !entity.Alive) return;
            string key = KeyOf(entity);
            // This is the same newest-id rule as OnEventNpcAppeared: an older copy is removed
            // instead of stashed.
            if (key != null && current.TryGetValue(key, out var newer) && newer > entity.EntityId)
            {
                // A newer instance of this unique NPC is live; this one goes without being stashed.
                entity.Die(EnumDespawnReason.Removed, null);
                return;
            }
            try
            {
                using (var ms = new MemoryStream())
                {
                    using (var writer = new BinaryWriter(ms))
                    {
                        // Serialized with forClient false, the same flag RestoreDue passes to
                        // FromBytes.
                        entity.ToBytes(writer, false);
                    }
                    // A unique NPC keeps only one stash record, so an older record is replaced.
                    if (key != null)
                        stash.RemoveAll(r => string.Equals(KeyOf(r.EventId, r.Code), key, StringComparison.OrdinalIgnoreCase));
                    stash.Add(new StashedEntity
                    {
                        EventId = eventId,
                        Code = entity.Code.ToString(),
                        Data = Convert.ToBase64String(ms.ToArray()),
                        X = entity.Pos.X,
                        Y = entity.Pos.Y,
                        Z = entity.Pos.Z
                    });
                    // Die runs only after serialization succeeded. If anything above throws, the
                    // entity stays in the world and only an error is logged.
                    entity.Die(EnumDespawnReason.Removed, null);
                    SaveStash();
                    sapi.Logger.Notification("[SeasonalEvents] Stashed {0} at {1:0},{2:0},{3:0} until '{4}' is active",
                        entity.Code, entity.Pos.X, entity.Pos.Y, entity.Pos.Z, eventId);
                }
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[SeasonalEvents] Failed to stash {0}: {1}", entity.Code, ex);
            }
        }

        /// <summary>
        /// Spawns stashed NPCs of active events back at the spots they left, once their chunk
        /// is loaded.
        /// </summary>
        private void RestoreDue()
        {
            if (stash.Count == 0) return;
            bool changed = false;
            // Iterates a copy, because entries are removed from the list inside the loop.
            foreach (var entry in stash.ToList())
            {
                // Entries of inactive events stay in the stash untouched.
                if (!SeasonalEventCalendar.IsActive(entry.EventId)) continue;
                var pos = new BlockPos((int)entry.X, (int)entry.Y, (int)entry.Z, 0);
                // The position is truncated to a block in dimension 0. While that chunk is not
                // loaded, the entry waits for a later tick.
                if (sapi.World.BlockAccessor.GetChunkAtBlockPos(pos) == null) continue;
                try
                {
                    var type = sapi.World.GetEntityType(new AssetLocation(entry.Code));
                    // A record whose entity type no longer exists can never be restored, so it is
                    // discarded.
                    if (type == null)
                    {
                        sapi.Logger.Warning("[SeasonalEvents] Dropping stashed '{0}': entity type no longer exists", entry.Code);
                        stash.Remove(entry);
                        changed = true;
                        continue;
                    }
                    var restored = sapi.World.ClassRegistry.CreateEntity(type);
                    using (var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(entry.Data))))
                    {
                        restored.FromBytes(reader, false);
                    }
                    // Clears the id carried in the stashed bytes, so the restored copy does not
                    // reuse the old instance's id.
                    restored.EntityId = 0;
                    // The saved position is applied explicitly after FromBytes.
                    restored.Pos.SetPos(entry.X, entry.Y, entry.Z);
                    sapi.World.SpawnEntity(restored);
                    sapi.Logger.Notification("[SeasonalEvents] Restored {0} for '{1}'", entry.Code, entry.EventId);
                }
                catch (Exception ex)
                {
                    sapi.Logger.Error("[SeasonalEvents] Failed to restore {0}: {1}", entry.Code, ex);
                }
                // The entry is removed after any attempt, including one that threw, so a failed
                // restore is only logged.
                stash.Remove(entry);
                changed = true;
            }
            if (changed) SaveStash();
        }

        private void LoadStash()
        {
            try
            {
                // Overrides from the save are applied first.
                string overrides = sapi.WorldManager.SaveGame.GetData<string>(OverridesKey, null);
                if (!string.IsNullOrEmpty(overrides))
                {
                    foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, bool>>(overrides) ?? new Dictionary<string, bool>())
                        SeasonalEventCalendar.SetOverride(kv.Key, kv.Value);
                }
                // When the mod-config file exists, every override is cleared and only the file's
                // entries are applied. An event absent from the file follows the calendar again.
                var fromFile = sapi.LoadModConfig<Dictionary<string, bool>>(OverridesFile);
                if (fromFile != null)
                {
                    foreach (var ev in SeasonalEventCalendar.All) SeasonalEventCalendar.SetOverride(ev.id, null);
                    foreach (var kv in fromFile) SeasonalEventCalendar.SetOverride(kv.Key, kv.Value);
                }
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[SeasonalEvents] Failed to read forced events: {0}", ex);
            }

            try
            {
                string windows = sapi.WorldManager.SaveGame.GetData<string>(WindowStateKey, null);
                // JSON deserialization gives a dictionary with the default comparer, so it is
                // copied into a case-insensitive one, like the field initializer. The same is done
                // for pendingPrizes.
                windowState = new Dictionary<string, bool>(
                    string.IsNullOrEmpty(windows)
                        ? new Dictionary<string, bool>()
                        : JsonConvert.DeserializeObject<Dictionary<string, bool>>(windows) ?? new Dictionary<string, bool>(),
                    StringComparer.OrdinalIgnoreCase);
                // Each try block covers one group. A failure here keeps the previous dictionaries,
                // and the stash and `current` are still read below.
                string prizes = sapi.WorldManager.SaveGame.GetData<string>(PendingPrizesKey, null);
                pendingPrizes = new Dictionary<string, List<PendingPrize>>(
                    string.IsNullOrEmpty(prizes)
                        ? new Dictionary<string, List<PendingPrize>>()
                        : JsonConvert.DeserializeObject<Dictionary<string, List<PendingPrize>>>(prizes) ?? new Dictionary<string, List<PendingPrize>>(),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[SeasonalEvents] Failed to read event state: {0}", ex);
            }

            try
            {
                string json = sapi.WorldManager.SaveGame.GetData<string>(StashKey, null);
                stash = !string.IsNullOrEmpty(json)
                    ? JsonConvert.DeserializeObject<List<StashedEntity>>(json) ?? new List<StashedEntity>()
                    : new List<StashedEntity>();
                int before = stash.Count;
                // A unique NPC keeps only its last stashed copy.
                stash = stash.Where(r => !IsUnique(r.Code))
                    .Concat(stash.Where(r => IsUnique(r.Code))
                        .GroupBy(r => KeyOf(r.EventId, r.Code), StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.Last()))
                    .ToList();
                if (stash.Count < before)
                    sapi.Logger.Notification("[SeasonalEvents] Dropped {0} duplicate stashed event NPC(s)", before - stash.Count);

                string live = sapi.WorldManager.SaveGame.GetData<string>(CurrentKey, null);
                // The code is the text after the first '|' in each stored key. Keys whose entity
                // type is no longer unique are dropped.
                current = string.IsNullOrEmpty(live)
                    ? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, long>(
                        (JsonConvert.DeserializeObject<Dictionary<string, long>>(live) ?? new Dictionary<string, long>())
                            .Where(kv => IsUnique(kv.Key.Substring(kv.Key.IndexOf('|') + 1))),
                        StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[SeasonalEvents] Failed to read stash: {0}", ex);
                // If the stash could not be read, restoring starts with an empty stash. `current`
                // keeps whatever it held before.
                stash = new List<StashedEntity>();
            }
        }

        /// <summary>
        /// Stores all five keys every time. StoreData puts the values into the save game data that
        /// the world save writes, and this method also runs on GameWorldSave.
        /// </summary>
        private void SaveStash()
        {
            try
            {
                sapi?.WorldManager.SaveGame.StoreData(StashKey, JsonConvert.SerializeObject(stash));
                sapi?.WorldManager.SaveGame.StoreData(OverridesKey, JsonConvert.SerializeObject(SeasonalEventCalendar.Overrides));
                sapi?.WorldManager.SaveGame.StoreData(WindowStateKey, JsonConvert.SerializeObject(windowState));
                sapi?.WorldManager.SaveGame.StoreData(PendingPrizesKey, JsonConvert.SerializeObject(pendingPrizes));
                sapi?.WorldManager.SaveGame.StoreData(CurrentKey, JsonConvert.SerializeObject(current));
            }
            catch (Exception ex)
            {
                sapi?.Logger.Error("[SeasonalEvents] Failed to save stash: {0}", ex);
            }
        }

        public override void Dispose()
        {
            // The calendar is static and outlives this instance, so it is emptied here.
            SeasonalEventCalendar.Clear();
            base.Dispose();
        }

        // ------------------------------------------------------------------
        // /avq event commands
        // ------------------------------------------------------------------

        private void RegisterCommands()
        {
            var parsers = sapi.ChatCommands.Parsers;
            // GetOrCreate shares the "avq" root with other systems that register under it. Every
            // "event" subcommand needs controlserver.
            sapi.ChatCommands.GetOrCreate("avq")
                .BeginSubCommand("event")
                    .WithDescription("Seasonal event windows")
                    .RequiresPrivilege(Privilege.controlserver)
                    .BeginSubCommand("list")
                        .HandleWith(_ => TextCommandResult.Success(SeasonalEventCalendar.All.Any()
                            ? string.Join("\n", SeasonalEventCalendar.All.Select(e =>
                            {
                                var forced = SeasonalEventCalendar.GetOverride(e.id);
                                // Shows the effective state from IsActive, plus the override when
                                // one is set.
                                return $"{e.id}: {e.from}..{e.to} active={SeasonalEventCalendar.IsActive(e.id)}"
                                    + (forced.HasValue ? " (forced " + (forced.Value ? "on" : "off") + ")" : "");
                            }))
                            : "No seasonal events loaded."))
                    .EndSubCommand()
                    .BeginSubCommand("top")
                        .WithDescription("Event leaderboard")
                        .WithArgs(parsers.Word("eventId"))
                        .HandleWith(args =>
                        {
                            var ev = SeasonalEventCalendar.Get((string)args[0]);
                            if (ev == null) return TextCommandResult.Error("Unknown event.");
                            // Shows at least ten rows. Example: leaderboardSize 5 → 10 rows; 25 →
                            // 25 rows.
                            var board = GetLeaderboard(ev, Math.Max(10, ev.leaderboardSize));
                            return TextCommandResult.Success(board.Count == 0
                                ? "No points yet."
                                : string.Join("\n", board.Select((t, i) => $"{i + 1}. {t.name} — {t.points}")));
                        })
                    .EndSubCommand()
                    .BeginSubCommand("finish")
                        .WithDescription("Run the end-of-event wrap-up now (prizes, conversions, resets). Irreversible.")
                        .WithArgs(parsers.Word("eventId"))
                        .HandleWith(args =>
                        {
                            var ev = SeasonalEventCalendar.Get((string)args[0]);
                            if (ev == null) return TextCommandResult.Error("Unknown event.");
                            // If the window is still open, a marker in windowState keeps its
                            // calendar close from running the wrap-up a second time.
                            if (SeasonalEventCalendar.IsInCalendarWindow(ev.id))
                                windowState[ev.id + "|finished"] = true;
                            FinishEvent(ev);
                            return TextCommandResult.Success("'" + ev.id + "' finished: prizes queued, currencies converted/reset.");
                        })
                    .EndSubCommand()
                    .BeginSubCommand("npcs")
                        .WithDescription("Event NPCs waiting for their event, with the spot they will return to")
                        .HandleWith(_ => ListStash())
                    .EndSubCommand()
                    .BeginSubCommand("on")
                        .WithArgs(parsers.Word("eventId"))
                        .HandleWith(args => SetOverride((string)args[0], true))
                    .EndSubCommand()
                    .BeginSubCommand("off")
                        .WithArgs(parsers.Word("eventId"))
                        .HandleWith(args => SetOverride((string)args[0], false))
                    .EndSubCommand()
                    .BeginSubCommand("auto")
                        .WithArgs(parsers.Word("eventId"))
                        .HandleWith(args => SetOverride((string)args[0], null))
                    .EndSubCommand()
                .EndSubCommand();
        }

        private TextCommandResult SetOverride(string id, bool? state)
        {
            // An unknown id is refused before anything is changed or written.
            if (!SeasonalEventCalendar.IsKnown(id)) return TextCommandResult.Error("Unknown event '" + id + "'.");
            SeasonalEventCalendar.SetOverride(id, state);
            // The override goes both to the save and to the mod-config file. LoadStash lets the
            // file replace the saved overrides at the next start.
            SaveStash();
            StoreOverridesFile();
            // Restores NPCs of a newly active event right away instead of on the next ten-second
            // tick. Forcing an event off does not stash anything here.
            RestoreDue();
            string mode = state == null ? "by calendar" : state.Value ? "forced ON" : "forced OFF";
            return TextCommandResult.Success($"'{id}' {mode}, active={SeasonalEventCalendar.IsActive(id)}. Kept across restarts until '/avq event auto {id}'.");
        }

        private void StoreOverridesFile()
        {
            try
            {
                // Writes a copy of the current overrides, with null meaning "by calendar". An
                // override reset to null is absent from the file.
                sapi.StoreModConfig(new Dictionary<string, bool>(SeasonalEventCalendar.Overrides), OverridesFile);
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[SeasonalEvents] Failed to write {0}: {1}", OverridesFile, ex);
            }
        }

        private TextCommandResult ListStash()
        {
            if (stash.Count == 0) return TextCommandResult.Success("No event NPCs are stashed.");
            return TextCommandResult.Success(string.Join("\n",
                stash.Select(r => $"{r.Code} [{r.EventId}] at {(int)r.X},{(int)r.Y},{(int)r.Z} (abs)")));
        }

        /// <summary>
        /// Serialized with Newtonsoft into the save under the pending-prizes key, so the fields
        /// must stay public.
        /// </summary>
        private class PendingPrize
        {
            public string EventId;
            public string MessageLangKey;
            public int Rank;
            public List<string> Commands = new List<string>();
        }

        /// <summary>
        /// Data holds the base64 of the entity's ToBytes output. X, Y and Z keep the exact position
        /// for the respawn, and are truncated to a block only for the chunk check.
        /// </summary>
        private class StashedEntity
        {
            public string EventId;
            public string Code;
            public string Data;
            public double X;
            public double Y;
            public double Z;
        }
    }
}
