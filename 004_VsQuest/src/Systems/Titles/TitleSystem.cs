using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Assets;
using ArcanumLib.Common;
using ArcanumLib.Data;
using VsQuest.Systems.Database;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Titles
{
    /// <summary>
    /// Player title unlock and equip management for VSQuest.
    ///
    /// Purpose: holds the title registry, per-player unlocked sets and the active
    /// title.
    /// </summary>
    public class TitleSystem : ModSystem, ITitleApi
    {
        public static string AchievementTitleIdPrefix = "";

        private const string StorageKey = "brinevan:titles";
        private const string UnlockedKey = "unlocked";
        private const string EquippedKey = "equipped";
        private const string AchievementPrefix = "achievement:";
        private readonly Dictionary<string, TitleDef> registry = new Dictionary<string, TitleDef>(StringComparer.OrdinalIgnoreCase);

        private ICoreServerAPI sapi;
        private ICoreClientAPI capi;
        private VsQuestSyncService dbSyncService;
        private QuestSystem questSystem;
        private long playtimeTickListenerId;

        public event Action<IServerPlayer, string> ServerEquippedTitleChanged;

        public IReadOnlyDictionary<string, TitleDef> Registry => registry;

        /// <summary>Loads on both sides.</summary>
        public override bool ShouldLoad(EnumAppSide forSide) => true;

        /// <summary>Hooks the PlayerJoin event for playtime title eval and starts a 60s periodic tick.</summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            questSystem = api.ModLoader.GetModSystem<QuestSystem>();
            sapi.Event.PlayerJoin += OnPlayerJoin;
            playtimeTickListenerId = sapi.Event.RegisterGameTickListener(UpdatePlaytimeTitles, 60000);
            TitleChatCommandSubRegistry.Register(api);
        }

        public void SetDbSyncService(VsQuestSyncService syncService) => dbSyncService = syncService;

        /// <summary>Stores the client API.</summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
        }

        /// <summary>Unhooks player events on shutdown.</summary>
        public override void Dispose()
        {
            if (sapi != null)
            {
                sapi.Event.PlayerJoin -= OnPlayerJoin;
                // A listener id of 0 is treated as "not registered", and it is reset so a repeated
                // Dispose does not unregister twice.
                if (playtimeTickListenerId != 0)
                {
                    sapi.Event.UnregisterGameTickListener(playtimeTickListenerId);
                    playtimeTickListenerId = 0;
                }
            }
            base.Dispose();
        }

        // ---- Registry loading ----

        public override void AssetsLoaded(ICoreAPI api)
        {
            base.AssetsLoaded(api);
            // Both branches load the same registry, so server and client each resolve titles from
            // their own copy.
            if (api.IsServer())
                LoadTitleRegistry(api);
            else
                LoadTitleRegistry(api);
        }

        private void LoadTitleRegistry(ICoreAPI api)
        {
            IReadOnlyDictionary<string, TitleDef> loaded = ModAssetLoader.LoadFlatDictionary<TitleDef>(
                api,
                "config/titles",
                MergeStrategy.ServerFirst);

            foreach (var kv in loaded)
            {
                // A definition with no Id takes its dictionary key as the Id, so RegisterTitle
                // below does not drop it for having an empty Id.
                if (string.IsNullOrWhiteSpace(kv.Value.Id))
                    kv.Value.Id = kv.Key;
                RegisterTitle(kv.Value);
            }

            QuestLog.Important("system/loading", "[TitleSystem] {0} titles loaded", registry.Count);
        }

        /// <summary>Adds a title definition to the registry.</summary>
        public void RegisterTitle(TitleDef def)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.Id)) return;
            // A later registration with the same id, in any letter case, replaces the earlier
            // definition.
            registry[def.Id] = def;
        }

        /// <summary>Adds a title definition through a compact convenience overload.</summary>
        public void RegisterTitle(string id, string titleKey, string category = "general", string icon = null,
            int sortOrder = 100, string descriptionKey = null, string unlockSource = null)
        {
            RegisterTitle(new TitleDef
            {
                Id = id,
                TitleKey = titleKey,
                DescriptionKey = descriptionKey,
                Category = category ?? "general",
                SortOrder = sortOrder,
                Icon = icon,
                UnlockSource = unlockSource
            });
        }

        /// <summary>Returns a title definition by id, or null if unknown.</summary>
        public TitleDef GetTitle(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            return registry.TryGetValue(id, out TitleDef def) ? def : null;
        }

        // ---- Per-player unlock state persisted via watched attributes ----

        /// <summary>Grants a title to a player. No-op when already unlocked or unknown.</summary>
        public void UnlockTitle(IServerPlayer player, string titleId)
        {
            if (player == null || string.IsNullOrWhiteSpace(titleId)) return;

            // Only allow titles that exist in the registry.
            if (!registry.ContainsKey(titleId)) return;

            ITreeAttribute tree = player.Entity.WatchedAttributes.GetOrCreateTreeAttribute(StorageKey);
            string[] unlocked = tree.GetStringArray(UnlockedKey, Array.Empty<string>());
            // Ids are compared case-insensitively, matching the registry's OrdinalIgnoreCase
            // comparer, so "Veteran" and "veteran" count as one title and are never stored twice.
            if (unlocked.Any(u => u.Equals(titleId, StringComparison.OrdinalIgnoreCase)))
                return;

            // The stored array is replaced with a copy plus the new id rather than edited in
            // place, and MarkPathDirty below is what makes the watched attribute resync to
            // clients.
            var list = new List<string>(unlocked);
            list.Add(titleId);
            tree.SetStringArray(UnlockedKey, list.ToArray());
            player.Entity.WatchedAttributes.MarkPathDirty(StorageKey);

            QuestLog.Important("players/player-rewards", "[TitleSystem] Player {0} unlocked title {1}", player.PlayerName, titleId);

            // Achievement-gated titles get no separate title profile event.
            TitleDef unlockedDef = registry[titleId];
            // Profile events are logged only for titles whose UnlockSource does not start with
            // "achievement:". The unlock itself, the log line and the DB sync still happen for
            // achievement titles.
            if (!(unlockedDef?.UnlockSource?.StartsWith(AchievementPrefix, StringComparison.OrdinalIgnoreCase) == true))
                VsQuest.Gui.PlayerProfile.ProfileEventLog.Add(player, "title", titleId, "");

            dbSyncService?.QueueTitleSync(player.PlayerUID, player.PlayerName, titleId);
        }

        /// <summary>Returns true when the player has unlocked the given title.</summary>
        public bool IsUnlocked(IServerPlayer player, string titleId)
        {
            if (player == null || string.IsNullOrWhiteSpace(titleId)) return false;
            ITreeAttribute tree = player.Entity.WatchedAttributes.GetTreeAttribute(StorageKey);
            // A player who has never had the storage tree created gets a null tree and reads as
            // having no titles.
            string[] unlocked = tree?.GetStringArray(UnlockedKey, Array.Empty<string>());
            return unlocked != null && unlocked.Any(u => u.Equals(titleId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Returns the player's unlocked title ids.</summary>
        public IReadOnlyCollection<string> GetUnlockedTitleIds(IServerPlayer player)
        {
            if (player == null) return Array.Empty<string>();
            ITreeAttribute tree = player.Entity.WatchedAttributes.GetTreeAttribute(StorageKey);
            string[] unlocked = tree?.GetStringArray(UnlockedKey, Array.Empty<string>());
            if (unlocked == null) return Array.Empty<string>();
            // A copy is returned, so callers never see later changes to the attribute array.
            return unlocked.ToList().AsReadOnly();
        }

        /// <summary>Unlocks any registry title bound to the given achievement id.</summary>
        public void UnlockTitleFromAchievement(IServerPlayer player, string achievementId)
        {
            if (player == null || string.IsNullOrWhiteSpace(achievementId)) return;

            foreach (var kvp in registry)
            {
                // This matches an UnlockSource of exactly "achievement:" plus the id, ignoring
                // case, and every matching title is unlocked, not only the first.
                if (string.Equals(kvp.Value?.UnlockSource, AchievementPrefix + achievementId, StringComparison.OrdinalIgnoreCase))
                    UnlockTitle(player, kvp.Key);
            }
        }

        // ---- Equipped title ----

        /// <summary>Returns the player's currently equipped title id or null.</summary>
        public string GetEquippedTitleId(IServerPlayer player)
        {
            if (player == null) return null;
            ITreeAttribute tree = player.Entity.WatchedAttributes.GetTreeAttribute(StorageKey);
            return tree?.GetString(EquippedKey, null);
        }

        /// <summary>Resolves a player UID to their equipped title id (server-side, null if not online).</summary>
        public string GetEquippedTitleId(string playerUid)
        {
            if (sapi == null || string.IsNullOrWhiteSpace(playerUid)) return null;
            // Only online players are searched, so an offline UID yields null rather than its
            // stored title.
            IServerPlayer player = sapi.Server.Players.FirstOrDefault(p =>
                string.Equals(p.PlayerUID, playerUid, StringComparison.OrdinalIgnoreCase));
            return player != null ? GetEquippedTitleId(player) : null;
        }

        /// <summary>Resolves the display text for a title id (falls back to the id when no translation exists).</summary>
        public string GetTitleText(string titleId)
        {
            if (string.IsNullOrWhiteSpace(titleId)) return null;
            TitleDef def = GetTitle(titleId);
            if (def == null) return titleId;

            if (string.IsNullOrWhiteSpace(def.TitleKey)) return titleId;

            string text = LocalizationUtils.GetSafe(def.TitleKey);
            // If the lookup returns nothing, or returns the key itself, the key is treated as
            // untranslated and the raw title id is shown instead.
            return string.IsNullOrWhiteSpace(text) || text.Equals(def.TitleKey, StringComparison.OrdinalIgnoreCase)
                ? titleId
                : text;
        }

        /// <summary>Resolves display text for the currently equipped title.</summary>
        public string GetEquippedTitleText(IServerPlayer player)
        {
            return GetTitleText(GetEquippedTitleId(player));
        }

        /// <summary>
        /// Returns the hex color string (e.g. "#FF4444") for a title,
        /// or null if the title has no configured color.
        /// </summary>
        public string GetTitleColor(string titleId)
        {
            if (string.IsNullOrWhiteSpace(titleId)) return null;
            TitleDef def = GetTitle(titleId);
            return def?.ColorHex; // already null when unset
        }

        /// <summary>Returns the hex color for the currently equipped title, or null.</summary>
        public string GetEquippedTitleColor(IServerPlayer player)
            => GetTitleColor(GetEquippedTitleId(player));

        /// <summary>
        /// Equips or clears a title. Returns false when the title is unknown or not unlocked.
        /// </summary>
        public bool EquipTitle(IServerPlayer player, string titleId)
        {
            if (player == null) return false;

            // Allow clearing the title by passing empty/null
            if (string.IsNullOrWhiteSpace(titleId))
            {
                // Clearing also raises ServerEquippedTitleChanged with null, but it queues no DB
                // equip sync.
                SetEquippedTitleInternal(player, null);
                return true;
            }

            if (!registry.ContainsKey(titleId)) return false;
            // Equipping requires both a registry entry and an unlocked record. A stored unlocked
            // id whose definition was later removed cannot be equipped.
            if (!IsUnlocked(player, titleId)) return false;

            SetEquippedTitleInternal(player, titleId);
            return true;
        }

        /// <summary>Equips a title by player UID (server-side). Returns false if player is offline or title invalid.</summary>
        public bool EquipTitle(string playerUid, string titleId)
        {
            if (sapi == null) return false;
            IServerPlayer player = sapi.Server.Players.FirstOrDefault(p =>
                string.Equals(p.PlayerUID, playerUid, StringComparison.OrdinalIgnoreCase));
            return player != null && EquipTitle(player, titleId);
        }

        private void SetEquippedTitleInternal(IServerPlayer player, string titleId)
        {
            ITreeAttribute tree = player.Entity.WatchedAttributes.GetOrCreateTreeAttribute(StorageKey);
            tree.SetString(EquippedKey, titleId);
            player.Entity.WatchedAttributes.MarkPathDirty(StorageKey);
            // Listeners run synchronously before the log and DB sync, so an exception in a handler
            // skips both.
            ServerEquippedTitleChanged?.Invoke(player, titleId);
            QuestLog.Important("players/player-rewards", "[TitleSystem] Player {0} equipped title {1}", player.PlayerName, titleId ?? "(none)");

            // Queue DB sync when a title was equipped
            if (!string.IsNullOrWhiteSpace(titleId))
                dbSyncService?.QueueTitleEquip(player.PlayerUID, titleId);
        }

        // ---- ITitleApi ----

        IReadOnlyDictionary<string, TitleDef> ITitleApi.GetAllTitles() => registry;

        /// <summary>Evaluates playtime-bound titles when a player joins.</summary>
        private void OnPlayerJoin(IServerPlayer byPlayer)
        {
            if (byPlayer == null) return;
            // Failures are logged and swallowed so one player's error never interrupts join
            // handling.
            try { AutoEquipPlaytimeTitle(byPlayer); }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[TitleSystem] Playtime auto-equip failed on join for {0}: {1}", byPlayer.PlayerName, ex.Message); }
        }

        /// <summary>Periodic sweep so players get re-evaluated as they accumulate more playtime.</summary>
        private void UpdatePlaytimeTitles(float dt)
        {
            if (sapi == null) return;
            foreach (var player in sapi.World.AllOnlinePlayers.OfType<IServerPlayer>())
            {
                // Each player is isolated so one failure does not stop the sweep for the rest.
                try { AutoEquipPlaytimeTitle(player); }
                catch (Exception ex) { QuestLog.Warning("system/errors", "[TitleSystem] Playtime auto-equip failed for {0}: {1}", player?.PlayerName, ex.Message); }
            }
        }

        /// <summary>
        /// Unlocks every playtime title whose threshold (in hours) the player has reached
        /// and equips the one with the highest threshold, unless a title of another
        /// category is equipped.
        /// </summary>
        public void AutoEquipPlaytimeTitle(IServerPlayer player)
        {
            if (player == null) return;
            // The QuestSystem lookup is retried here in case it was null at server start. With no
            // QuestSystem, hours stay 0, so only thresholds of 0 or below qualify.
            if (questSystem == null) questSystem = sapi?.ModLoader.GetModSystem<QuestSystem>();
            float hours = questSystem?.GetPlaytimeHours(player.PlayerUID) ?? 0f;

            // Candidates: all playtime-category titles.
            var candidates = registry.Values
                .Where(t => string.Equals(t.Category, "playtime", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (candidates.Count == 0) return;

            // First, unlock every playtime title the player already qualifies for based on current hours.
            foreach (var def in candidates)
            {
                int? threshold = GetPlaytimeThreshold(def);
                // Hours are a float compared against whole-hour thresholds. For example, 9.5 hours
                // meets "playtime:5" but not "playtime:10".
                if (threshold.HasValue && hours >= threshold.Value)
                    UnlockTitle(player, def.Id);
            }

            // Now pick the highest-threshold title the player qualifies for.
            var best = candidates
                .Where(t => {
                    int? threshold = GetPlaytimeThreshold(t);
                    return threshold.HasValue && hours >= threshold.Value;
                })
                .OrderByDescending(t => GetPlaytimeThreshold(t)!.Value)
                .FirstOrDefault();
            if (best == null) return; // not enough playtime

            string currentEquipped = GetEquippedTitleId(player);
            if (!string.IsNullOrWhiteSpace(currentEquipped))
            {
                TitleDef equippedDef = GetTitle(currentEquipped);
                // A playtime title never replaces a title from another category. A currently
                // equipped id missing from the registry does not block the auto-equip.
                if (equippedDef != null && !string.Equals(equippedDef.Category, "playtime", StringComparison.OrdinalIgnoreCase))
                    return; // equipped title is from a different category (achievement, quest, etc.) — don't override
            }
            // Equipping only when the id differs avoids re-firing ServerEquippedTitleChanged, the
            // log line and the DB sync on every 60-second tick.
            if (!string.Equals(currentEquipped, best.Id, StringComparison.OrdinalIgnoreCase))
                EquipTitle(player, best.Id);
        }

        private static int? GetPlaytimeThreshold(TitleDef def)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.UnlockSource)) return null;
            const string prefix = "playtime:";
            if (!def.UnlockSource.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            string valueStr = def.UnlockSource.Substring(prefix.Length);
            // UnlockSource "playtime:10" gives 10. "playtime:abc" or "playtime:" give null, and
            // such titles are never unlocked or equipped by playtime.
            return int.TryParse(valueStr, out int parsed) ? parsed : null;
        }

        /// <summary>Builds the id used for an achievement-bound title.</summary>
        public static string MakeAchievementTitleId(string achievementId)
        {
            // The achievement id is lowercased and colons become dashes. With an empty prefix,
            // "quest:boss" gives "title-achievement-quest-boss", and a null id gives
            // "title-achievement-".
            return AchievementTitleIdPrefix + "title-achievement-" + (achievementId ?? "").ToLowerInvariant().Replace(':', '-');
        }

        // Reads the equipped title id directly from an entity's watched attributes
        public string GetEquippedTitleIdFromEntity(Entity entity)
        {
            if (entity == null) return null;
            ITreeAttribute tree = entity.WatchedAttributes.GetTreeAttribute(StorageKey);
            return tree?.GetString(EquippedKey, null);
        }
    }
}
