/*
 * Builds a PlayerProfilePacket on the server by pulling from quest, achievement, title, rune,
 * combat and progression systems, for either a live player (Build) or a UID (BuildOffline). Each
 * public builder creates the packet with name and online flag, then runs a fixed sequence of
 * private Append helpers, each of which fills its own group of fields and mostly skips its work
 * when its system is not loaded. The offline helpers look the UID up among currently online
 * players and read live entity state only when it is found; otherwise they leave fields at their
 * defaults. BuildOfflineWithDbData runs BuildOffline first and then merges database snapshots on
 * top, keeping the larger of live and stored counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VsQuest;
using VsQuest.Achievements;
using VsQuest.Services;
using VsQuest.Systems.Combat;
using VsQuest.Systems.Interfaces;
using VsQuest.Systems.Reputation;
using VsQuest.Systems.Rewards;
using VsQuest.Systems.Runes;
using VsQuest.Systems.Titles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest.Gui.PlayerProfile
{
    /// <summary>
    /// Berechnet PlayerProfilePacket serverseitig aus Spieleraktivitaet + Achievements + QuestSystem + Runen + Login/Boss/PVP/Playtime.
    /// </summary>
    public static class PlayerProfileDataBuilder
    {
        /// <summary>
        /// Keys into the player entity's WatchedAttributes; this stats tree holds the death and PvP
        /// counters read by AppendDeathStats, and a missing key reads as 0.
        /// </summary>
        private const string PlayerStatsTreeKey = "brinevan:playerstats";
        private const string DeathsKey = "deaths";
        private const string PvpDeathsKey = "pvpDeaths";
        private const string PvpKillsKey = "pvpKills";
        /// <summary>
        /// Title tree keys are used only by AppendOfflineTitleData; the live path asks TitleSystem
        /// directly.
        /// </summary>
        private const string TitlesTreeKey = "brinevan:titles";
        private const string EquippedTitleKey = "equipped";
        private const string UnlockedTitlesKey = "unlocked";

        /// <summary>Erzeugt den vollstaendigen Serverzustand fuer eine Spielerprofil-Uebersicht.</summary>
        public static PlayerProfilePacket Build(IServerPlayer player, ICoreServerAPI sapi, bool isOwnProfile = true)
        {
            // Both arguments are required up front because the helpers dereference player.Entity
            // and sapi.ModLoader without further null checks.
            if (player == null) throw new ArgumentNullException(nameof(player));
            if (sapi == null) throw new ArgumentNullException(nameof(sapi));

            var uid = player.PlayerUID;
            // IsOnline is fixed to true because the caller already holds a live IServerPlayer;
            // "???" is the same placeholder that BuildOfflineWithDbData later checks before
            // replacing the name.
            var packet = new PlayerProfilePacket
            {
                PlayerName = player.PlayerName ?? "???",
                IsOwnProfile = isOwnProfile,
                IsOnline = true
            };

            // AppendTrialData and AppendPlaytime need only the UID, so they are shared with the
            // offline path. AppendCustomTabData runs last, so registered tabs receive a packet
            // whose built-in fields are already filled.
            AppendPlaytime(packet, uid, sapi);
            AppendTrialData(packet, uid, sapi);
            AppendQuestData(packet, player, sapi);
            AppendAchievementData(packet, player, sapi);
            AppendDeathStats(packet, player);
            AppendTitleData(packet, player, sapi);
            AppendRuneState(packet, player, sapi);
            AppendCustomTabData(packet, player, sapi);

            return packet;
        }

        /// <summary>Erzeugt einen Offline-Zustand fuer gesuchte Spielerprofile aus persistierten Daten.</summary>
        public static PlayerProfilePacket BuildOffline(string uid, ICoreServerAPI sapi, bool isOwnProfile = true)
        {
            // Null, empty and whitespace-only UIDs are all rejected, since every lookup below is
            // keyed by this string.
            if (string.IsNullOrWhiteSpace(uid)) throw new ArgumentException("UID must not be empty", nameof(uid));
            if (sapi == null) throw new ArgumentNullException(nameof(sapi));

            // The name comes from the online list first, then from stored player data, and is
            // "???" when neither knows the UID.
            var displayName = ResolvePlayerName(uid, sapi);
            var packet = new PlayerProfilePacket
            {
                PlayerName = displayName,
                IsOwnProfile = isOwnProfile,
                IsOnline = false
            };

            AppendPlaytime(packet, uid, sapi);
            AppendTrialData(packet, uid, sapi);
            // From here on the offline variants are used; each reads live attributes only if the
            // UID happens to be online right now, so an offline player yields mostly zeros and
            // empty lists.
            AppendOfflineQuestData(packet, uid, sapi);
            AppendOfflineTitleData(packet, uid, sapi);
            AppendOfflineRuneState(packet, uid, sapi);
            AppendOfflineAchievementData(packet, uid, sapi);
            AppendOfflineDeathCauses(packet, uid, sapi);
            AppendOfflineCustomTabData(packet, uid, sapi);

            return packet;
        }

        /// <summary>
        /// Baut einen Offline-Profilpacket und ueberschreibt/erganzt aus DB sofern verfuegbar.
        /// </summary>
        public static PlayerProfilePacket BuildOfflineWithDbData(
            string uid,
            ICoreServerAPI sapi,
            bool isOwnProfile,
            Systems.Database.DbProfileSnapshot dbProfile,
            List<Systems.Database.DbAchievementEntry> dbAchievements,
            List<Systems.Database.DbTitleEntry> dbTitles,
            Systems.Database.DbPlayerData dbPlayerData = null)
        {
            // The offline packet must exist before the merge, because every Math.Max below
            // compares against the values it already holds.
            var packet = BuildOffline(uid, sapi, isOwnProfile);

            // Count echte Registry-Groesse fuer den Summary-Header.
            // AppendOfflineAchievementData skippt den Block wenn der Spieler offline ist;
            // ohne diese Zeile landet TotalAchievements bei 0.
            var asSysEarly = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
            if (asSysEarly != null)
                packet.TotalAchievements = asSysEarly.AchievementRegistry.Count;

            // --- DB-Snapshot: jeweils den groesseren Wert uebernehmen ---
            if (dbProfile != null)
            {
                // Only the placeholder is replaced, so a name found online or in stored player
                // data wins over the DB name.
                if (!string.IsNullOrEmpty(dbProfile.PlayerName) && packet.PlayerName == "???")
                    packet.PlayerName = dbProfile.PlayerName;

                // Achievements
                packet.AchievementPoints  = Math.Max(packet.AchievementPoints, dbProfile.AchievementPoints);
                // Math.Max lets the DB raise a counter but never lower it: live 3 and DB 5 gives
                // 5, while live 7 and DB 5 keeps 7.
                packet.UnlockedAchievements = Math.Max(packet.UnlockedAchievements, dbProfile.AchievementsUnlocked);

                // Quests
                packet.CompletedQuests = Math.Max(packet.CompletedQuests, dbProfile.CompletedQuests);
                // The snapshot carries only one quest figure, so it serves as the floor for both
                // the distinct count and the repeat-inclusive total.
                packet.TotalQuestCompletions = Math.Max(packet.TotalQuestCompletions, dbProfile.CompletedQuests);

                // PvP
                packet.TotalDeaths  = Math.Max(packet.TotalDeaths, dbProfile.TotalDeaths);
                packet.PvPKills     = Math.Max(packet.PvPKills, dbProfile.PvPKills);
                packet.PvPDeaths    = Math.Max(packet.PvPDeaths, dbProfile.PvPDeaths);

                // Boss
                packet.TotalBossKills     = Math.Max(packet.TotalBossKills, dbProfile.TotalBossKills);
                // One DB figure feeds both fields, mirroring AppendTrialData, which fills both
                // from GetTotalKillCount.
                packet.DefeatedTrialCount = Math.Max(packet.DefeatedTrialCount, dbProfile.TotalBossKills);

                // Reputation
                packet.TrialReputation = Math.Max(packet.TrialReputation, dbProfile.TrialReputation);

                // Playtime: DB-Wert bevorzugen wenn fuer Social-Profil noch 0
                if (packet.PlaytimeHours == 0f && dbProfile.PlaytimeMs > 0L)
                    packet.PlaytimeHours = dbProfile.PlaytimeMs / 3600000f;

                // Showcase-IDs aus DB haben Vorrang
                if (dbProfile.ShowcaseIds != null && dbProfile.ShowcaseIds.Count > 0)
                    packet.ShowcaseAchievementIds = dbProfile.ShowcaseIds;
            }

            // --- DbPlayerData: aktive/abgeschlossene Quests ---
            if (dbPlayerData != null)
            {
                // The completed-quest list is only replaced when the DB has entries, so an empty
                // DB list keeps whatever the offline path read from attributes.
                if (dbPlayerData.CompletedQuests.Count > 0)
                {
                    packet.CompletedQuestIds = dbPlayerData.CompletedQuests;
                    packet.CompletedQuests   = Math.Max(packet.CompletedQuests, dbPlayerData.CompletedQuests.Count);
                    // If neither attributes nor the snapshot gave a total, the distinct count
                    // stands in: 4 completed IDs with total 0 gives a total of 4.
                    if (packet.TotalQuestCompletions <= 0)
                        packet.TotalQuestCompletions = packet.CompletedQuests;
                }
                // The offline helpers in this class do not fill ActiveQuestsList, so these DB
                // entries are the only ones. ProgressText is empty because no live quest state
                // exists to render, and titles use the same questId + "-title" key as
                // AppendQuestData.
                packet.ActiveQuests = dbPlayerData.ActiveQuests.Count;
                foreach (var questId in dbPlayerData.ActiveQuests)
                {
                    packet.ActiveQuestsList.Add(new PlayerProfileActiveQuest
                    {
                        QuestId = questId,
                        Title = LocalizationUtils.GetSafe(questId + "-title"),
                        ProgressText = ""
                    });
                }
            }

            // --- Achievements aus DB ---
            if (dbAchievements != null)
            {
                // DB rows replace the unlocked list and progress map completely, discarding what
                // the online-only branch may have added. AchievementUnlockedAt and
                // AchievementTiers are not cleared; they are only written per ID.
                packet.UnlockedAchievementIds.Clear();
                packet.AchievementProgress.Clear();
                foreach (var ach in dbAchievements)
                {
                    if (ach.Unlocked)
                        packet.UnlockedAchievementIds.Add(ach.AchievementId);
                    // Progress is stored for every DB row, locked or not, while tiers are stored
                    // only for unlocked rows and timestamps only when positive.
                    packet.AchievementProgress[ach.AchievementId] = ach.Progress;
                    if (ach.UnlockedAt > 0L) packet.AchievementUnlockedAt[ach.AchievementId] = ach.UnlockedAt;
                    if (ach.Unlocked) packet.AchievementTiers[ach.AchievementId] = ach.Tier;
                }
                // This keeps the higher of the DB list size and the earlier value, which may come
                // from the snapshot or from a live count.
                packet.UnlockedAchievements = Math.Max(packet.UnlockedAchievementIds.Count, packet.UnlockedAchievements);
            }

            // --- Titles aus DB ---
            var titleSys = sapi.ModLoader.GetModSystem<TitleSystem>(true);
            // The title list is rebuilt when either source exists. If TitleSystem is absent but DB
            // titles exist, the list stays empty and only the equipped fields are set, using the
            // raw ID.
            if (dbTitles != null || titleSys != null)
            {
                packet.Titles.Clear();
                // Equipped title precedence: the first DB row flagged Equipped, then the
                // snapshot's EquippedTitleId, then an empty string.
                var equippedDb = dbTitles?.FirstOrDefault(t => t.Equipped)?.TitleId;
                var equippedId = equippedDb ?? dbProfile?.EquippedTitleId ?? "";
                packet.EquippedTitleId = equippedId;
                // EquippedTitleText carries the definition's TitleKey rather than localized text,
                // falling back to the raw ID when the registry has no such title.
                packet.EquippedTitleText = titleSys?.GetTitle(equippedId)?.TitleKey ?? equippedId ?? "";
                packet.EquippedTitleColor = titleSys?.GetTitleColor(equippedId) ?? "";
                if (titleSys != null)
                {
                    foreach (var kvp in titleSys.Registry)
                    {
                        // The presence of a DB row with the registry key, compared
                        // case-insensitively, counts as unlocked. With dbTitles null, every
                        // registry title is reported locked.
                        var unlocked = dbTitles != null && dbTitles.Any(t => t.TitleId.Equals(kvp.Key, System.StringComparison.OrdinalIgnoreCase));
                        packet.Titles.Add(new PlayerProfileTitleEntry
                        {
                            Id = kvp.Key,
                            TitleText = LocalizationUtils.GetSafe(kvp.Value.TitleKey ?? kvp.Key),
                            DescriptionText = string.IsNullOrWhiteSpace(kvp.Value.DescriptionKey)
                                ? "" : LocalizationUtils.GetSafe(kvp.Value.DescriptionKey),
                            Category = kvp.Value.Category,
                            Icon = kvp.Value.Icon,
                            SortOrder = kvp.Value.SortOrder,
                            Unlocked = unlocked,
                            Equipped = string.Equals(equippedId, kvp.Key, System.StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }
            }

            return packet;
        }

        /// <summary>
        /// UIDs are compared case-insensitively against online players; a player who is online but
        /// has a null name still returns "???" without consulting stored data.
        /// </summary>
        private static string ResolvePlayerName(string uid, ICoreServerAPI sapi)
        {
            var online = QuestOnlinePlayers.All.FirstOrDefault(p => p != null && string.Equals(p.PlayerUID, uid, StringComparison.OrdinalIgnoreCase));
            if (online != null) return online.PlayerName ?? "???";

            var pd = sapi.PlayerData.GetPlayerDataByUid(uid);
            return pd?.LastKnownPlayername ?? "???";
        }

        private static void AppendPlaytime(PlayerProfilePacket packet, string uid, ICoreServerAPI sapi)
        {
            // The playtime value is filled if either the overview or the header setting wants it;
            // a missing config counts as enabled for all flags.
            var qs = QuestSystemCache.Get(sapi);
            var profileConfig = qs?.CoreConfig?.PlayerProfile;
            var showPlaytime = (profileConfig?.ShowPlaytimeInOverview ?? true)
                || (profileConfig?.ShowPlaytimeInHeader ?? true);

            // -1 marks playtime as hidden, whereas 0 means it is visible but unknown or failed.
            // The DB merge only fills in a value of exactly 0, so a hidden -1 stays hidden.
            packet.PlaytimeHours = showPlaytime ? TryGetPlaytimeHours(uid, sapi) : -1f;

            // The dates need QuestSystem. A date hidden by config is sent as 0, the same as an
            // unknown date. LoginStreak has no config gate.
            if (qs != null)
            {
                packet.FirstJoinMs = (profileConfig?.ShowFirstJoinDate ?? true)
                    ? (qs.GetFirstJoinMs(uid) ?? 0L)
                    : 0L;
                packet.LastOnlineMs = (profileConfig?.ShowLastOnlineDate ?? true)
                    ? (qs.GetLastOnlineMs(uid) ?? 0L)
                    : 0L;
                packet.LoginStreak = qs.GetLoginStreak(uid);
            }
        }

        private static void AppendTrialData(PlayerProfilePacket packet, string uid, ICoreServerAPI sapi)
        {
            // Rank, reputation and currency come from the first registered combat module; without
            // one, these fields and all boss entries stay at defaults.
            var playerProgressionSystem = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            var combatModuleForProfile = CombatModuleRegistry.GetFirst();
            if (combatModuleForProfile != null)
            {
                // Title and TrialRankName both receive the rank name.
                packet.Title = combatModuleForProfile.GetRankName(uid);
                packet.TrialRankName = combatModuleForProfile.GetRankName(uid);
                packet.TrialReputation = combatModuleForProfile.GetReputation(uid);
                packet.VoidShards = combatModuleForProfile.GetCurrency(uid);
            }

            if (playerProgressionSystem != null)
            {
                // Both fields take the same total kill count from the progression system.
                packet.DefeatedTrialCount = playerProgressionSystem.GetTotalKillCount(uid);
                packet.TotalBossKills = playerProgressionSystem.GetTotalKillCount(uid);
            }

            // One BossEntry is added per tuple the combat module reports, in that order.
            var bossProfileEntries = combatModuleForProfile?.GetBossProfileEntries();
            if (bossProfileEntries != null)
            {
                foreach (var (bossCode, bossKey, categoryKey, isTrial) in bossProfileEntries)
                {
                    // Kills fall back to 0 when the progression system is not loaded, while best
                    // result and tiers still come from the combat module.
                    var kills = playerProgressionSystem?.GetKillCount(uid, bossKey) ?? 0;
                    var (bestTier, bestTime) = combatModuleForProfile.GetBestResult(uid, bossKey);
                    // Only trial bosses get a per-tier breakdown of clears, deathless clears,
                    // times and server records; other bosses get an empty tier list.
                    var tiers = isTrial
                        ? combatModuleForProfile.GetTierClears(uid, bossKey).Select(t =>
                            new PlayerProfileBossTierEntry
                            {
                                Tier             = t.Tier,
                                Clears           = t.LifetimeClears,
                                DeathlessClears  = t.DeathlessClears,
                                BestTimeSeconds  = t.BestTimeSeconds,
                                ServerRank       = t.ServerRank,
                                RecordHolder     = t.RecordHolder,
                                RecordSeconds    = t.RecordSeconds
                            }).ToList()
                        : new List<PlayerProfileBossTierEntry>();

                    // The display name is resolved from the entity code and the tuple's category
                    // key, whereas the entry's CategoryKey is asked from the module by bossKey.
                    var (bossName, bossNameKey) = PlayerProfileNameResolver.ResolveBossName(bossCode, categoryKey);
                    packet.BossEntries.Add(new PlayerProfileBossEntry
                    {
                        Tiers = tiers,
                        CategoryKey = combatModuleForProfile.GetBossCategoryKey(bossKey),
                        BossKey = bossKey,
                        BossName = bossName,
                        BossNameKey = bossNameKey,
                        BossEntityCode = bossCode,
                        KillCount = kills,
                        BestTier = bestTier,
                        BestTimeSeconds = bestTime,
                        IsTrial = isTrial
                    });
                }
            }
        }

        /// <summary>
        /// Active quests come from QuestSystem, while completed quests come from entity attributes
        /// and are read even when QuestSystem is missing.
        /// </summary>
        private static void AppendQuestData(PlayerProfilePacket packet, IServerPlayer player, ICoreServerAPI sapi)
        {
            var uid = player.PlayerUID;
            var qs = QuestSystemCache.Get(sapi);
            if (qs != null)
            {
                var quests = qs.GetPlayerQuests(uid);
                // ActiveQuests is the raw list count; entries without a quest ID are skipped
                // below, so ActiveQuestsList can be shorter than this number.
                packet.ActiveQuests = quests?.Count ?? 0;
                packet.TotalQuests = qs.QuestRegistry?.Count ?? 0;

                if (quests != null)
                {
                    foreach (var quest in quests)
                    {
                        if (quest == null || string.IsNullOrWhiteSpace(quest.questId)) continue;
                        var titleKey = quest.questId + "-title";
                        var title = LocalizationUtils.GetSafe(titleKey);
                        var progressText = QuestProgressTextUtil.GetActiveQuestText(sapi, player, quest);

                        packet.ActiveQuestsList.Add(new PlayerProfileActiveQuest
                        {
                            QuestId = quest.questId,
                            Title = title,
                            ProgressText = progressText ?? ""
                        });
                    }
                }
            }

            // The array holds distinct completed quest IDs, while the separate integer counts
            // total completions, which may include repeats.
            var completedQuests = player.Entity.WatchedAttributes.GetStringArray("brinevan:playercompleted", Array.Empty<string>());
            packet.CompletedQuests = completedQuests?.Length ?? 0;
            packet.TotalQuestCompletions = player.Entity.WatchedAttributes.GetInt("brinevan:playercompletedtotal", 0);
            // When no total is stored but IDs exist, the distinct count is used, so the total is
            // never shown below zero-with-completions.
            if (packet.TotalQuestCompletions == 0 && packet.CompletedQuests > 0)
                packet.TotalQuestCompletions = packet.CompletedQuests;
            packet.CompletedQuestIds = completedQuests?.ToList() ?? new List<string>();
        }

        /// <summary>
        /// This is the same attribute read as the online path, but it is only possible while the
        /// UID is online. Otherwise the counts are 0 and the list is empty, and only TotalQuests is
        /// filled.
        /// </summary>
        private static void AppendOfflineQuestData(PlayerProfilePacket packet, string uid, ICoreServerAPI sapi)
        {
            var online = QuestOnlinePlayers.GetByUid(uid);
            var entity = online?.Entity;

            var completedQuests = entity?.WatchedAttributes?.GetStringArray("brinevan:playercompleted", Array.Empty<string>());
            packet.CompletedQuests = completedQuests?.Length ?? 0;
            packet.TotalQuestCompletions = entity?.WatchedAttributes?.GetInt("brinevan:playercompletedtotal", 0) ?? 0;
            if (packet.TotalQuestCompletions == 0 && packet.CompletedQuests > 0)
                packet.TotalQuestCompletions = packet.CompletedQuests;
            packet.CompletedQuestIds = completedQuests?.ToList() ?? new List<string>();

            // Totals count is online-independent
            var qs = QuestSystemCache.Get(sapi);
            packet.TotalQuests = qs?.QuestRegistry?.Count ?? 0;
        }

        /// <summary>
        /// The helper makes two passes over the registry: the first collects unlocked IDs and
        /// positive unlock times, and the second records progress and reached tier for every
        /// achievement, locked ones included.
        /// </summary>
        private static void AppendAchievementData(PlayerProfilePacket packet, IServerPlayer player, ICoreServerAPI sapi)
        {
            var achievementSystem = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
            if (achievementSystem == null) return;

            packet.AchievementPoints = achievementSystem.GetPoints(player);
            var count = 0;
            foreach (var kvp in achievementSystem.AchievementRegistry)
            {
                if (achievementSystem.IsUnlocked(player, kvp.Key))
                {
                    count++;
                    packet.UnlockedAchievementIds.Add(kvp.Key);
                    var unlockedAt = achievementSystem.GetUnlockedAt(player, kvp.Key);
                    if (unlockedAt > 0L) packet.AchievementUnlockedAt[kvp.Key] = unlockedAt;
                }
            }
            packet.UnlockedAchievements = count;
            packet.TotalAchievements = achievementSystem.AchievementRegistry.Count;
            // The showcase list is taken as returned from AchievementSystem.
            packet.ShowcaseAchievementIds = achievementSystem.GetShowcase(player);

            foreach (var kvp in achievementSystem.AchievementRegistry)
            {
                packet.AchievementProgress[kvp.Key] = achievementSystem.GetProgress(player, kvp.Key);
                packet.AchievementTiers[kvp.Key] = achievementSystem.GetReachedTier(player, kvp.Key);
            }
        }

        /// <summary>
        /// Offline-Achievement-Daten ueber playeruid lesen.
        /// Ist der Spieler nicht eingeloggt, werden nur Showcase und Punkte gesetzt.
        /// </summary>
        private static void AppendOfflineAchievementData(PlayerProfilePacket packet, string uid, ICoreServerAPI sapi)
        {
            var achievementSystem = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
            if (achievementSystem == null) return;

            var online = QuestOnlinePlayers.GetByUid(uid);
            packet.ShowcaseAchievementIds = achievementSystem.GetShowcase(uid);
            packet.AchievementPoints = achievementSystem.GetPoints(uid);
            // Without an online player the unlocked lists, TotalAchievements and progress stay
            // empty or 0. BuildOfflineWithDbData then sets the total from the registry and can
            // fill the rest from DB rows.
            if (online == null)
            {
                return;
            }

            var count = 0;
            foreach (var kvp in achievementSystem.AchievementRegistry)
            {
                if (achievementSystem.IsUnlocked(online, kvp.Key))
                {
                    count++;
                    packet.UnlockedAchievementIds.Add(kvp.Key);
                    var unlockedAt = achievementSystem.GetUnlockedAt(online, kvp.Key);
                    if (unlockedAt > 0L) packet.AchievementUnlockedAt[kvp.Key] = unlockedAt;
                }
            }
            packet.UnlockedAchievements = count;
            packet.TotalAchievements = achievementSystem.AchievementRegistry.Count;

            foreach (var kvp in achievementSystem.AchievementRegistry)
            {
                packet.AchievementProgress[kvp.Key] = achievementSystem.GetProgress(online, kvp.Key);
                packet.AchievementTiers[kvp.Key] = achievementSystem.GetReachedTier(online, kvp.Key);
            }
        }

        private static void AppendDeathStats(PlayerProfilePacket packet, IServerPlayer player)
        {
            // A missing stats tree yields 0 for all three counters.
            var stats = player.Entity.WatchedAttributes.GetTreeAttribute(PlayerStatsTreeKey);
            packet.TotalDeaths = stats?.GetInt(DeathsKey, 0) ?? 0;
            packet.PvPDeaths = stats?.GetInt(PvpDeathsKey, 0) ?? 0;
            packet.PvPKills = stats?.GetInt(PvpKillsKey, 0) ?? 0;

            // Death causes and the event log arrive as JSON strings and are forwarded under fixed
            // CustomData keys. Blank strings are omitted, so the client sees no key instead of an
            // empty value.
            var causesJson = DeathCauseTracker.Get(player);
            if (!string.IsNullOrWhiteSpace(causesJson) && packet.CustomData != null)
                packet.CustomData["deathCauses"] = causesJson;

            var eventsJson = ProfileEventLog.Get(player);
            if (!string.IsNullOrWhiteSpace(eventsJson) && packet.CustomData != null)
                packet.CustomData["profileEvents"] = eventsJson;
        }

        /// <summary>Offline: DeathCauses & ProfileEvents aus playeruid lesen.</summary>
        private static void AppendOfflineDeathCauses(PlayerProfilePacket packet, string uid, ICoreServerAPI sapi)
        {
            // These are the same CustomData keys as the online path, looked up by UID through sapi
            // instead of a live player.
            var causesJson = DeathCauseTracker.Get(uid, sapi);
            if (!string.IsNullOrWhiteSpace(causesJson) && packet.CustomData != null)
                packet.CustomData["deathCauses"] = causesJson;

            var eventsJson = ProfileEventLog.Get(uid, sapi);
            if (!string.IsNullOrWhiteSpace(eventsJson) && packet.CustomData != null)
                packet.CustomData["profileEvents"] = eventsJson;
        }

        /// <summary>TitleSystem-Daten inkl. freigeschalteter Titel fuer den Titel-Tab lesen.</summary>
        private static void AppendTitleData(PlayerProfilePacket packet, IServerPlayer player, ICoreServerAPI sapi)
        {
            var titleSys = sapi.ModLoader.GetModSystem<TitleSystem>(true);
            if (titleSys == null) return;

            // The equipped ID may be null; the packet then gets "" for ID and text, and the color
            // comes from whatever GetTitleColor returns for null.
            var equippedId = titleSys.GetEquippedTitleId(player);
            packet.EquippedTitleId = equippedId ?? "";
            packet.EquippedTitleText = titleSys.GetTitle(equippedId)?.TitleKey ?? equippedId ?? "";
            packet.EquippedTitleColor = titleSys.GetTitleColor(equippedId) ?? "";

            var unlocked = titleSys.GetUnlockedTitleIds(player);
            // The registry drives the list, so unlocked IDs that are not registered are never
            // shown; unlocked membership is checked case-insensitively.
            foreach (var kvp in titleSys.Registry)
            {
                var def = kvp.Value;
                var isUnlocked = unlocked.Any(u => u.Equals(kvp.Key, System.StringComparison.OrdinalIgnoreCase));
                packet.Titles.Add(new PlayerProfileTitleEntry
                {
                    Id = kvp.Key,
                    TitleText = LocalizationUtils.GetSafe(def.TitleKey ?? kvp.Key),
                    DescriptionText = string.IsNullOrWhiteSpace(def.DescriptionKey)
                        ? ""
                        : LocalizationUtils.GetSafe(def.DescriptionKey),
                    Category = def.Category,
                    Icon = def.Icon,
                    SortOrder = def.SortOrder,
                    Unlocked = isUnlocked,
                    Equipped = string.Equals(equippedId, kvp.Key, System.StringComparison.OrdinalIgnoreCase)
                });
            }
        }

        /// <summary>Offline: Titel-Daten aus Attributes lesen, sofern der Spieler online ist.</summary>
        private static void AppendOfflineTitleData(PlayerProfilePacket packet, string uid, ICoreServerAPI sapi)
        {
            var titleSys = sapi.ModLoader.GetModSystem<TitleSystem>(true);
            if (titleSys == null) return;

            // Spieler-Entity aus playeruid — falls Spieler online, lesen aus Attributes
            var online = QuestOnlinePlayers.GetByUid(uid);
            var entity = online?.Entity;
            // For a player who is not online nothing is set, leaving the equipped fields and
            // Titles at their defaults for the DB merge to fill.
            if (entity == null) return;

            // The raw title tree is read here instead of TitleSystem's per-player methods; a
            // missing tree leaves the equipped ID null, which becomes "" in the packet.
            var titlesTree = entity.WatchedAttributes.GetTreeAttribute(TitlesTreeKey);
            var equippedId = titlesTree?.GetString(EquippedTitleKey, "");
            packet.EquippedTitleId = equippedId ?? "";
            packet.EquippedTitleText = titleSys.GetTitle(equippedId)?.TitleKey ?? equippedId ?? "";
            packet.EquippedTitleColor = titleSys.GetTitleColor(equippedId) ?? "";

            // The unlocked array is read through a cast to TreeAttribute. If the tree is missing
            // or is another implementation, unlockedArr is null and every title is reported
            // locked.
            var unlockedArr = (entity.WatchedAttributes.GetTreeAttribute(TitlesTreeKey) as TreeAttribute)
                ?.GetStringArray(UnlockedTitlesKey, Array.Empty<string>());

            foreach (var kvp in titleSys.Registry)
            {
                var def = kvp.Value;
                var isUnlocked = unlockedArr != null && unlockedArr.Any(u =>
                    u.Equals(kvp.Key, System.StringComparison.OrdinalIgnoreCase));
                packet.Titles.Add(new PlayerProfileTitleEntry
                {
                    Id = kvp.Key,
                    TitleText = LocalizationUtils.GetSafe(def.TitleKey ?? kvp.Key),
                    DescriptionText = string.IsNullOrWhiteSpace(def.DescriptionKey)
                        ? ""
                        : LocalizationUtils.GetSafe(def.DescriptionKey),
                    Category = def.Category,
                    Icon = def.Icon,
                    SortOrder = def.SortOrder,
                    Unlocked = isUnlocked,
                    Equipped = string.Equals(equippedId, kvp.Key, System.StringComparison.OrdinalIgnoreCase)
                });
            }
        }

        private static void AppendRuneState(PlayerProfilePacket packet, IServerPlayer player, ICoreServerAPI sapi)
        {
            var runeSys = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            if (runeSys == null) return;
            // A null state leaves RuneState untouched, unlike the offline variant, which
            // substitutes an empty state.
            var state = runeSys.GetPlayerState(player);
            if (state == null) return;

            var runeState = new PlayerProfileRuneState
            {
                EquippedCore = state.EquippedCore ?? ""
            };
            // Exactly five shard slots, indexes 0 to 4, are copied, and empty slots become "" so
            // the client always receives five positions.
            for (var i = 0; i < 5; i++)
                runeState.EquippedShards.Add(state.EquippedShards[i] ?? "");
            // Each unlocked rune is sent with its ID and current level only.
            foreach (var kvp in state.Unlocked)
                runeState.Unlocked.Add(new PlayerProfileRuneEntry { Id = kvp.Key, Level = kvp.Value.Level });
            packet.RuneState = runeState;
        }

        /// <summary>Offline: Runen-Zustand lesen, sofern der Spieler online ist; sonst leerer Zustand.</summary>
        private static void AppendOfflineRuneState(PlayerProfilePacket packet, string uid, ICoreServerAPI sapi)
        {
            var runeSys = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            if (runeSys == null) return;

            var online = QuestOnlinePlayers.GetByUid(uid);
            // An empty state is sent when the player is not online or has no rune state, so
            // RuneState is always non-null whenever the rune system is loaded.
            if (online == null)
            {
                packet.RuneState = new PlayerProfileRuneState();
                return;
            }

            var state = runeSys.GetPlayerState(online);
            if (state == null)
            {
                packet.RuneState = new PlayerProfileRuneState();
                return;
            }

            var runeState = new PlayerProfileRuneState
            {
                EquippedCore = state.EquippedCore ?? ""
            };
            for (var i = 0; i < 5; i++)
                runeState.EquippedShards.Add(state.EquippedShards[i] ?? "");
            foreach (var kvp in state.Unlocked)
                runeState.Unlocked.Add(new PlayerProfileRuneEntry { Id = kvp.Key, Level = kvp.Value.Level });
            packet.RuneState = runeState;
        }

        /// <summary>
        /// Returns 0 when QuestSystem is missing or the lookup throws, and the exception is logged
        /// as a warning. That 0 means visible but unknown, distinct from the -1 used to hide
        /// playtime.
        /// </summary>
        private static float TryGetPlaytimeHours(string playerUid, ICoreServerAPI sapi)
        {
            try
            {
                var qs = QuestSystemCache.Get(sapi);
                if (qs != null) return qs.GetPlaytimeHours(playerUid);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[PlayerProfileDataBuilder] non-critical GUI operation failed: {0}", ex);
            }
            return 0f;
        }

        private static void AppendCustomTabData(
            PlayerProfilePacket packet, IServerPlayer player, ICoreServerAPI sapi)
        {
            // Custom tabs are optional; without a loaded ProfileTabRegistry, the packet gets no
            // extra tab data.
            var tabReg = sapi.ModLoader
                .GetModSystem<ProfileTabRegistry>(true);
            tabReg?.PopulatePacketData(player, packet);
        }

        private static void AppendOfflineCustomTabData(
            PlayerProfilePacket packet, string uid, ICoreServerAPI sapi)
        {
            var tabReg = sapi.ModLoader
                .GetModSystem<ProfileTabRegistry>(true);
            // The offline variant passes the UID and sapi, since there is no live player object to
            // hand over.
            tabReg?.PopulateOfflinePacketData(uid, sapi, packet);
        }
    }
}
