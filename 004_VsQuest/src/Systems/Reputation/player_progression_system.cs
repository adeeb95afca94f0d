/*
 * Keeps per-player progression on the server (reputation, currencies, kill counts, first clears,
 * best encounter results and purchase counts) together with per-encounter leaderboards. Both are
 * held in two dictionaries and stored in the world save under two keys. StartServerSide loads
 * them, hooks world saves and registers a handler that merges one uid's data into another. Every
 * mutator sets a shared dirty flag, and Save writes only when it is set, on each world save and on
 * Dispose. Encounter results go through RecordEncounterResult, which updates the player's
 * BestResult, publishes an event, logs profile events and inserts into the leaderboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VsQuest.Services;
using VsQuest.Events;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Reputation
{
    public class PlayerProgressionSystem : Vintagestory.API.Common.ModSystem
    {
        /// <summary>
        /// Keys under which the two dictionaries are stored in the world save; changing either
        /// leaves previously saved data unread.
        /// </summary>
        private const string SaveKey = "brinevan:reputation:playerdata";
        private const string GlobalRecordsSaveKey = "brinevan:reputation:globalrecords";

        /// <summary>
        /// Per-player data keyed by uid. Load always replaces this instance, either with the saved
        /// dictionary or with a fresh case-insensitive one when nothing is saved or loading fails.
        /// </summary>
        private Dictionary<string, PlayerProgressData> playerData = new Dictionary<string, PlayerProgressData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Leaderboards keyed by "encounter:metric", or by the bare encounter key for older time
        /// entries read by GetGlobalRecords. UpdateGlobalRecord keeps each list sorted, one entry
        /// per uid and at most ten long. The field is readonly, so Load copies saved entries into
        /// it and the case-insensitive comparer is kept.
        /// </summary>
        private readonly Dictionary<string, List<GlobalRecord>> globalRecords = new Dictionary<string, List<GlobalRecord>>(StringComparer.OrdinalIgnoreCase);
        private Vintagestory.API.Server.ICoreServerAPI sapi;
        /// <summary>
        /// Set by every change to either dictionary, and also when GetOrCreate adds an entry during
        /// a read. Save clears it before writing.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Looked up lazily in IsReputationKey, because the other mod system may not be reachable
        /// yet when this one starts.
        /// </summary>
        private ReputationSystem reputationSystem;

        /// <summary>
        /// sapi must be set before Load, which reads the save through it. Load runs before the
        /// transfer handler is registered, so any transfer sees loaded data.
        /// </summary>
        public override void StartServerSide(Vintagestory.API.Server.ICoreServerAPI api)
        {
            sapi = api;
            Load();
            api.Event.GameWorldSave += OnWorldSave;
            ArcanumLib.PlayerTransfer.PlayerDataTransfer.Register("reputation", TransferPlayer);
            ProgressionChatCommandSubRegistry.Register(api);
        }

        /// <summary>
        /// Moves the source uid's profile to the target uid. When both exist, the callback merges
        /// them, and best times are then taken as the smaller of the two instead of whatever
        /// MergeValues produced. Leaderboard entries are repointed as well.
        /// </summary>
        private void TransferPlayer(ArcanumLib.PlayerTransfer.PlayerTransferContext ctx)
        {
            bool moved = ArcanumLib.PlayerTransfer.PlayerDataMerge.MoveEntry(playerData, ctx.FromUid, ctx.ToUid,
                (t, src) =>
                {
                    var merged = ArcanumLib.PlayerTransfer.PlayerDataMerge.MergeValues(t, src);
                    // bestTimeMinutes is a minimum (best), not a sum.
                    foreach (var kv in merged.bestResults)
                    {
                        // A side without this result counts as double.MaxValue, so the other
                        // side's time wins. For example, target 12.5 and source absent gives 12.5.
                        double tT = t.bestResults.TryGetValue(kv.Key, out var lt) ? lt.bestTimeMinutes : double.MaxValue;
                        double sT = src.bestResults.TryGetValue(kv.Key, out var ls) ? ls.bestTimeMinutes : double.MaxValue;
                        kv.Value.bestTimeMinutes = Math.Min(tT, sT);
                    }
                    return merged;
                });

            // Repoint leaderboard records; merging can introduce duplicates, so
            // every list is re-deduped per (uid, metric).
            int recordsFixed = 0;
            // The keys are copied first because the loop writes a new list back into the
            // dictionary it walks.
            foreach (string recordKey in globalRecords.Keys.ToList())
            {
                var list = globalRecords[recordKey];
                if (list == null) continue;
                foreach (var r in list)
                {
                    // Uids are compared ignoring case, which matches the dictionaries' comparers.
                    if (r == null || !string.Equals(r.playerUid, ctx.FromUid, StringComparison.OrdinalIgnoreCase)) continue;
                    r.playerUid = ctx.ToUid;
                    r.playerName = ctx.ToName;
                    recordsFixed++;
                }
                // Groups by lowercased uid and metric and keeps one record per group. Waves
                // records sort by the negated wave count, so 12 waves beats 8; ties and time
                // records then go by the lowest time. Lists are not re-sorted or trimmed here, but
                // GetGlobalRecords sorts before reading.
                globalRecords[recordKey] = list
                    .GroupBy(r => ((r?.playerUid ?? "").ToLowerInvariant(), r?.metric ?? ""))
                    .Select(g => g.OrderBy(r => r.metric == "waves" ? -r.waveCount : 0)
                                  .ThenBy(r => r.bestTimeMinutes)
                                  .First())
                    .ToList();
            }

            // The world is marked for saving and a note is added only when the profile moved or at
            // least one record was repointed.
            if (moved || recordsFixed > 0)
            {
                dirty = true;
                ctx.Note("reputation", $"profile {(moved ? "merged" : "none")}, {recordsFixed} records");
            }
        }

        /// <summary>
        /// Unhooks the world-save handler and then saves once more; the save writes only if
        /// something is still dirty.
        /// </summary>
        public override void Dispose()
        {
            if (sapi != null) sapi.Event.GameWorldSave -= OnWorldSave;
            Save();
            base.Dispose();
        }

        private void OnWorldSave()
        {
            Save();
        }

        /// <summary>
        /// Returns 0 for a blank key or an unknown entry. Through GetOrCreate, a lookup for an
        /// unseen uid still creates and dirties an empty profile.
        /// </summary>
        public int GetReputation(string playerUid, string reputationKey)
        {
            if (string.IsNullOrWhiteSpace(reputationKey)) return 0;
            var data = GetOrCreate(playerUid);
            return data.reputations.TryGetValue(reputationKey, out int rep) ? rep : 0;
        }

        /// <summary>
        /// Only positive amounts are added. Lowering a value goes through ForceSetReputation or
        /// ClearReputation.
        /// </summary>
        public void AddReputation(string playerUid, string reputationKey, int amount)
        {
            if (amount <= 0 || string.IsNullOrWhiteSpace(reputationKey)) return;
            var data = GetOrCreate(playerUid);
            data.reputations.TryGetValue(reputationKey, out int current);
            data.reputations[reputationKey] = current + amount;
            dirty = true;
        }

        /// <summary>
        /// Returns false while the ReputationSystem cannot be found. In that case
        /// MigrateLegacyCurrency treats every key as a currency. The lookup is retried on each call
        /// until it succeeds.
        /// </summary>
        private bool IsReputationKey(string key)
        {
            if (reputationSystem == null)
            {
                reputationSystem = sapi?.ModLoader?.GetModSystem<ReputationSystem>();
            }
            return reputationSystem?.IsConfiguredReputationKey(key) ?? false;
        }

        /// <summary>
        /// If the key is not a configured reputation, any amount stored under it in reputations is
        /// moved and added to the currency balance. For example, reputations["x"]=30 and
        /// currencies["x"]=5 become currencies["x"]=35 with no reputation entry. Each currency
        /// accessor but the ranking, the bulk transform and ForceSetCurrency calls this first, so a
        /// balance is not left split across both maps.
        /// </summary>
        private void MigrateLegacyCurrency(PlayerProgressData data, string currencyKey)
        {
            if (IsReputationKey(currencyKey)) return;
            if (data.reputations.Remove(currencyKey, out int lostAmount))
            {
                data.currencies.TryGetValue(currencyKey, out int curAmt);
                data.currencies[currencyKey] = curAmt + lostAmount;
                dirty = true;
            }
        }

        /// <summary>
        /// Even a read can migrate a legacy amount and so mark the data dirty.
        /// </summary>
        public int GetCurrency(string playerUid, string currencyKey)
        {
            if (string.IsNullOrWhiteSpace(currencyKey)) return 0;
            var data = GetOrCreate(playerUid);
            MigrateLegacyCurrency(data, currencyKey);
            return data.currencies.TryGetValue(currencyKey, out int amt) ? amt : 0;
        }

        /// <summary>
        /// Lists only players with a positive balance, highest first. It does not migrate, so
        /// amounts still sitting in reputations are not counted. List.Sort is unstable, so tied
        /// players come in no guaranteed order.
        /// </summary>
        public List<(string playerUid, int amount)> GetCurrencyRanking(string currencyKey)
        {
            var ranking = new List<(string playerUid, int amount)>();
            if (string.IsNullOrWhiteSpace(currencyKey)) return ranking;

            foreach (var kvp in playerData)
            {
                if (kvp.Value?.currencies != null && kvp.Value.currencies.TryGetValue(currencyKey, out int amount) && amount > 0)
                    ranking.Add((kvp.Key, amount));
            }

            ranking.Sort((a, b) => b.amount.CompareTo(a.amount)); // Decreasing order
            return ranking;
        }

        /// <summary>
        /// f receives each holder's uid and current balance. A result of zero or less removes the
        /// entry. Players without the key are skipped. Example: with f = (u, a) =&gt; a / 2, a
        /// balance of 1 becomes 0 and is removed. Dirty is set for every visited holder, even when
        /// f returns the same amount.
        /// </summary>
        public void TransformCurrencyForAll(string currencyKey, Func<string, int, int> f)
        {
            if (string.IsNullOrWhiteSpace(currencyKey) || f == null) return;

            foreach (var kvp in playerData)
            {
                var currencies = kvp.Value?.currencies;
                if (currencies == null || !currencies.TryGetValue(currencyKey, out int amount)) continue;
                int newAmount = f(kvp.Key, amount);
                if (newAmount <= 0)
                    currencies.Remove(currencyKey);
                else
                    currencies[currencyKey] = newAmount;
                dirty = true;
            }
        }

        public void AddCurrency(string playerUid, string currencyKey, int amount)
        {
            if (amount <= 0 || string.IsNullOrWhiteSpace(currencyKey)) return;
            var data = GetOrCreate(playerUid);
            MigrateLegacyCurrency(data, currencyKey);
            data.currencies.TryGetValue(currencyKey, out int current);
            data.currencies[currencyKey] = current + amount;
            dirty = true;
        }

        /// <summary>
        /// A non-positive amount succeeds without touching any data. A short balance fails with no
        /// change. Spending the exact balance leaves a zero entry rather than removing it: balance
        /// 10 minus 10 stores 0, and spending 11 returns false.
        /// </summary>
        public bool SpendCurrency(string playerUid, string currencyKey, int amount)
        {
            if (amount <= 0) return true;
            if (string.IsNullOrWhiteSpace(currencyKey)) return false;
            var data = GetOrCreate(playerUid);
            MigrateLegacyCurrency(data, currencyKey);
            if (data.currencies.TryGetValue(currencyKey, out int current) && current >= amount)
            {
                data.currencies[currencyKey] = current - amount;
                dirty = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the amount back exactly as AddCurrency does, migration included.
        /// </summary>
        public void RefundCurrency(string playerUid, string currencyKey, int amount)
        {
            if (amount <= 0 || string.IsNullOrWhiteSpace(currencyKey)) return;
            var data = GetOrCreate(playerUid);
            MigrateLegacyCurrency(data, currencyKey);
            data.currencies.TryGetValue(currencyKey, out int current);
            data.currencies[currencyKey] = current + amount;
            dirty = true;
        }

        public bool HasFirstClear(string playerUid, string encounterKey)
        {
            if (string.IsNullOrWhiteSpace(encounterKey)) return false;
            var data = GetOrCreate(playerUid);
            return data.firstClears.Contains(encounterKey);
        }

        /// <summary>
        /// The set's Add returns false for a key already present, so repeat clears do not mark the
        /// data dirty.
        /// </summary>
        public void RecordFirstClear(string playerUid, string encounterKey)
        {
            if (string.IsNullOrWhiteSpace(encounterKey)) return;
            var data = GetOrCreate(playerUid);
            if (data.firstClears.Add(encounterKey)) dirty = true;
        }

        public int GetKillCount(string playerUid, string encounterKey)
        {
            if (string.IsNullOrWhiteSpace(encounterKey)) return 0;
            var data = GetOrCreate(playerUid);
            return data.killCounts.TryGetValue(encounterKey, out int count) ? count : 0;
        }

        /// <summary>Sum of all boss kills for player.</summary>
        public int GetTotalKillCount(string playerUid)
        {
            var data = GetOrCreate(playerUid);
            int sum = 0;
            foreach (var kvp in data.killCounts) sum += kvp.Value;
            return sum;
        }

        /// <summary>Number of distinct kill entries with ≥ 1 kill.</summary>
        public int GetUniqueKillCount(string playerUid)
        {
            var data = GetOrCreate(playerUid);
            int n = 0;
            foreach (var kvp in data.killCounts) if (kvp.Value > 0) n++;
            return n;
        }

        /// <summary>
        /// Adds one kill. This counter is kept apart from the BestResult.totalKills that
        /// RecordEncounterResult maintains.
        /// </summary>
        public void IncrementKillCount(string playerUid, string encounterKey)
        {
            if (string.IsNullOrWhiteSpace(encounterKey)) return;
            var data = GetOrCreate(playerUid);
            data.killCounts.TryGetValue(encounterKey, out int current);
            data.killCounts[encounterKey] = current + 1;
            dirty = true;
        }

        /// <summary>
        /// Only raises the count, never lowers it: with 5 stored, setting 3 leaves 5. Negative
        /// counts are ignored.
        /// </summary>
        public void SetKillCount(string playerUid, string encounterKey, int count)
        {
            if (string.IsNullOrWhiteSpace(encounterKey) || count < 0) return;
            var data = GetOrCreate(playerUid);
            data.killCounts.TryGetValue(encounterKey, out int existing);
            if (count > existing)
            {
                data.killCounts[encounterKey] = count;
                dirty = true;
            }
        }

        /// <summary>
        /// Returns top N killers, summing the kill counts whose key satisfies the key filter.
        /// </summary>
        public List<(string uid, string name, int kills)> GetTopKillersByBossKeyFilter(Func<string, bool> keyFilter, int topCount)
        {
            var result = new List<(string uid, string name, int kills)>();
            if (keyFilter == null || sapi == null) return result;

            foreach (var kvp in playerData)
            {
                int sum = 0;
                foreach (var kill in kvp.Value.killCounts)
                {
                    if (keyFilter(kill.Key)) sum += kill.Value;
                }
                if (sum <= 0) continue;

                // The online player's name comes first, then the last known name from stored
                // player data, and the uid is the last fallback.
                string name = sapi.World?.PlayerByUid(kvp.Key)?.PlayerName;
                if (string.IsNullOrEmpty(name))
                {
                    try { name = sapi.PlayerData.GetPlayerDataByUid(kvp.Key)?.LastKnownPlayername; }
                    catch (Exception ex) { sapi.Logger.Warning("[PlayerProgressionSystem] Failed to resolve player name for '{0}': {1}", kvp.Key, ex.Message); }
                }
                result.Add((kvp.Key, name ?? kvp.Key, sum));
            }

            // Most kills first, ties broken by name. A topCount of zero or less yields an empty
            // list.
            return result
                .OrderByDescending(x => x.kills)
                .ThenBy(x => x.name)
                .Take(topCount)
                .ToList();
        }

        /// <summary>
        /// Like SetKillCount, this only raises: with 40 stored, a value of 25 leaves 40.
        /// ForceSetReputation can lower it.
        /// </summary>
        public void SetReputation(string playerUid, string reputationKey, int value)
        {
            if (string.IsNullOrWhiteSpace(reputationKey)) return;
            var data = GetOrCreate(playerUid);
            data.reputations.TryGetValue(reputationKey, out int current);
            if (value > current)
            {
                data.reputations[reputationKey] = value;
                dirty = true;
            }
        }

        /// <summary>
        /// Stores any value, lower or negative included, with no comparison against the current
        /// one.
        /// </summary>
        public void ForceSetReputation(string playerUid, string reputationKey, int value)
        {
            if (string.IsNullOrWhiteSpace(reputationKey)) return;
            var data = GetOrCreate(playerUid);
            data.reputations[reputationKey] = value;
            dirty = true;
        }

        /// <summary>
        /// Does not create a profile for an unknown uid; nothing is changed in that case.
        /// </summary>
        public void ClearReputation(string playerUid, string reputationKey)
        {
            if (string.IsNullOrWhiteSpace(reputationKey)) return;
            if (!playerData.TryGetValue(playerUid, out PlayerProgressData data)) return;
            if (data.reputations.Remove(reputationKey)) dirty = true;
        }

        /// <summary>
        /// Stores the value as given, even zero or negative, and runs no legacy migration.
        /// </summary>
        public void ForceSetCurrency(string playerUid, string currencyKey, int value)
        {
            if (string.IsNullOrWhiteSpace(currencyKey)) return;
            var data = GetOrCreate(playerUid);
            data.currencies[currencyKey] = value;
            dirty = true;
        }

        /// <summary>
        /// Passes a null metric, so the lookup tries the bare encounter key first and then
        /// "encounter:time".
        /// </summary>
        public BestResult GetBestResult(string playerUid, string encounterKey) => GetBestResult(playerUid, encounterKey, null);

        /// <summary>
        /// A deathless run maps to 0 deaths and any other run to -1. RecordEncounterResult counts
        /// -1 neither as deathless nor as added deaths. The duration also serves as the reported
        /// value.
        /// </summary>
        public void RecordBestResult(string playerUid, string encounterKey, double durationMinutes, int challengeCount, bool wasDeathless)
        {
            RecordEncounterResult(playerUid, encounterKey, "time", durationMinutes, 0, durationMinutes, wasDeathless ? 0 : -1, challengeCount);
        }

        /// <summary>
        /// Results are stored per "encounter:metric", for example "boss:time" and "boss:waves", so
        /// each metric keeps its own counters.
        /// </summary>
        public void RecordEncounterResult(string playerUid, string encounterKey, string metric,
            double value, int waveCount, double durationMinutes, int deaths, int challengeCount = 0)
        {
            if (string.IsNullOrWhiteSpace(encounterKey) || string.IsNullOrWhiteSpace(metric)) return;
            string recordKey = encounterKey + ":" + metric;
            var data = GetOrCreate(playerUid);
            bool firstClear = false;
            if (!data.bestResults.TryGetValue(recordKey, out var br))
            {
                br = new BestResult();
                data.bestResults[recordKey] = br;
            }
            // A first clear here means no earlier result for this encounter and metric. It is
            // separate from the firstClears set behind HasFirstClear.
            firstClear = br.totalKills == 0;
            // A new time record needs an earlier usable time, so a first run is logged as a first
            // clear and never as a record.
            bool hadValidTime = br.bestTimeMinutes > 0 && br.bestTimeMinutes < double.MaxValue;
            bool newTimeRecord = metric == "time" && hadValidTime && durationMinutes > 0 && durationMinutes < br.bestTimeMinutes;

            br.totalKills++;
            // Zero deaths counts as deathless, positive deaths are summed, and negative values
            // change neither.
            if (deaths == 0) br.deathlessKills++;
            if (deaths > 0) br.totalDeaths += deaths;

            if (metric == "time" && durationMinutes > 0 && durationMinutes < br.bestTimeMinutes)
                br.bestTimeMinutes = durationMinutes;
            if (metric == "waves" && waveCount > br.bestWaves)
                br.bestWaves = waveCount;
            // The highest challenge count is kept across runs, whatever the metric.
            if (challengeCount > br.bestChallengesCount)
                br.bestChallengesCount = challengeCount;

            // Dirty is set before the side effects, so the result is saved even if publishing or
            // logging fails. Those steps catch their own exceptions.
            dirty = true;
            PublishEncounterRecorded(playerUid, encounterKey, metric, value, waveCount, durationMinutes, deaths, challengeCount);

            LogProfileEvent(playerUid, encounterKey, firstClear, newTimeRecord, durationMinutes);
            UpdateGlobalRecord(playerUid, recordKey, metric, value, waveCount, durationMinutes, deaths);
        }

        /// <summary>
        /// Static and fire-and-forget. It logs only when the player is online. A first clear takes
        /// priority over a record in the same run.
        /// </summary>
        private static void LogProfileEvent(string playerUid, string encounterKey, bool firstClear, bool newTimeRecord, double durationMinutes)
        {
            if (!firstClear && !newTimeRecord) return;
            try
            {
                var player = QuestOnlinePlayers.GetByUid(playerUid);
                if (player == null) return;
                if (firstClear)
                    VsQuest.Gui.PlayerProfile.ProfileEventLog.Add(player, "firstclear", encounterKey, "");
                else
                    VsQuest.Gui.PlayerProfile.ProfileEventLog.Add(player, "record", encounterKey,
                        ((int)Math.Round(durationMinutes * 60)).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[PlayerProgressionSystem] Failed to log profile event: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Skipped without sapi or with a blank uid or key. Deaths are clamped to 0, so the -1 from
        /// RecordBestResult is published as 0. The challenge count is not part of the event.
        /// </summary>
        private void PublishEncounterRecorded(string playerUid, string encounterKey, string metric,
            double value, int waveCount, double durationMinutes, int deaths, int challengeCount)
        {
            if (sapi == null || string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(encounterKey)) return;
            try
            {
                QuestEvents.Publish("encounter.recorded", new EncounterRecordedEvent
                {
                    PlayerUid = playerUid,
                    EncounterKey = encounterKey,
                    Metric = metric,
                    Value = value,
                    WaveCount = waveCount,
                    DurationMinutes = durationMinutes,
                    Deaths = Math.Max(0, deaths)
                });
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[PlayerProgressionSystem] Failed to publish encounter recorded event: {0}", ex);
            }
        }

        /// <summary>
        /// Skips time results with no positive duration and waves results with no waves. The stored
        /// name falls back to the uid when the player is offline. The timestamp is whole in-game
        /// hours from the calendar, not wall-clock time.
        /// </summary>
        private void UpdateGlobalRecord(string playerUid, string recordKey, string metric,
            double value, int waveCount, double durationMinutes, int deaths)
        {
            if (metric == "time" && durationMinutes <= 0) return;
            if (metric == "waves" && waveCount <= 0) return;

            if (!globalRecords.TryGetValue(recordKey, out var list))
            {
                list = new List<GlobalRecord>();
                globalRecords[recordKey] = list;
            }

            var player = QuestOnlinePlayers.GetByUid(playerUid);

            var newRecord = new GlobalRecord
            {
                playerUid = playerUid,
                playerName = player?.PlayerName ?? playerUid,
                metric = metric,
                bestTimeMinutes = metric == "time" ? durationMinutes : 0,
                waveCount = metric == "waves" ? waveCount : 0,
                deaths = deaths,
                timestamp = (long)(sapi?.World?.Calendar?.TotalHours ?? 0)
            };

            // Sorting before deduplicating means only each player's best entry survives. For
            // example, with an existing 5.0 and a new 6.0 for the same uid, 5.0 sorts first and
            // 6.0 is removed. Trimming comes last, so one player never takes up two of the ten
            // places.
            list.Add(newRecord);
            SortGlobalRecords(list, metric);
            DeduplicateGlobalRecords(list);

            if (list.Count > 10)
                list.RemoveRange(10, list.Count - 10);
        }

        private static void SortGlobalRecords(List<GlobalRecord> list, string metric)
        {
            // A blank metric is treated as time. Mixed metrics group by ordinal name. Waves sort
            // by more waves first, times by shorter first. Ties go to the earlier timestamp, so 12
            // waves at hour 300 ranks above 12 waves at hour 450.
            list.Sort((a, b) =>
            {
                string am = string.IsNullOrWhiteSpace(a.metric) ? "time" : a.metric;
                string bm = string.IsNullOrWhiteSpace(b.metric) ? "time" : b.metric;
                if (am != bm) return string.Compare(am, bm, StringComparison.Ordinal);
                if (am == "waves")
                {
                    if (b.waveCount != a.waveCount) return b.waveCount.CompareTo(a.waveCount);
                    return a.timestamp.CompareTo(b.timestamp);
                }
                if (b.bestTimeMinutes != a.bestTimeMinutes) return a.bestTimeMinutes.CompareTo(b.bestTimeMinutes);
                return a.timestamp.CompareTo(b.timestamp);
            });
        }

        private static void DeduplicateGlobalRecords(List<GlobalRecord> list)
        {
            // Uids differing only in case count as the same player. Lists hold one metric each, so
            // the uid alone is the key here.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Walks forwards and steps the index back after each RemoveAt so no entry is skipped. The first
            // (best-sorted) entry per uid survives, because later duplicates of a uid already seen
            // are removed.
            for (int i = 0; i < list.Count; i++)
            {
                if (!seen.Add(list[i].playerUid))
                    list.RemoveAt(i--);
            }
        }

        /// <summary>
        /// With a metric, only that exact key is tried. Without one, the bare encounter key and
        /// then "encounter:time" are tried. A blank key returns null, and an unknown uid gets an
        /// empty profile created.
        /// </summary>
        public BestResult GetBestResult(string playerUid, string encounterKey, string metric = null)
        {
            if (string.IsNullOrWhiteSpace(encounterKey)) return null;
            var data = GetOrCreate(playerUid);
            string recordKey = string.IsNullOrWhiteSpace(metric) ? encounterKey : encounterKey + ":" + metric;
            if (data.bestResults.TryGetValue(recordKey, out var result)) return result;
            if (!string.IsNullOrWhiteSpace(metric)) return null;
            return data.bestResults.TryGetValue(encounterKey + ":time", out result) ? result : null;
        }

        public List<GlobalRecord> GetGlobalRecords(string encounterKey, int count = 5)
        {
            return GetGlobalRecords(encounterKey, "time", count);
        }

        /// <summary>
        /// For time, a missing "encounter:time" list falls back to a list stored under the bare
        /// encounter key.
        /// </summary>
        public List<GlobalRecord> GetGlobalRecords(string encounterKey, string metric, int count = 5)
        {
            string recordKey = string.IsNullOrWhiteSpace(metric) ? encounterKey : encounterKey + ":" + metric;
            if (!globalRecords.TryGetValue(recordKey, out var list) || list == null)
            {
                if (string.Equals(metric, "time", StringComparison.OrdinalIgnoreCase) &&
                    globalRecords.TryGetValue(encounterKey, out var legacy) && legacy != null) list = legacy;
                else return new List<GlobalRecord>();
            }

            // Sorts the stored list in place, which also restores order after TransferPlayer
            // rewrites it.
            SortGlobalRecords(list, metric);

            var result = new List<GlobalRecord>(Math.Min(count, list.Count));
            // Only the first count entries are examined. Invalid ones are skipped without being
            // replaced, so count 5 with one zero-time entry among them returns 4.
            for (int i = 0; i < Math.Min(count, list.Count); i++)
            {
                string recordMetric = string.IsNullOrWhiteSpace(list[i].metric) ? "time" : list[i].metric;
                if (recordMetric == "waves" && list[i].waveCount > 0) result.Add(list[i]);
                else if (recordMetric == "time" && list[i].bestTimeMinutes > 0 && list[i].bestTimeMinutes < double.MaxValue) result.Add(list[i]);
            }
            return result;
        }

        // ── Purchase limits (world-scoped, account-wide per player) ──────────────

        public int GetPurchaseCount(string playerUid, string itemCode)
        {
            if (string.IsNullOrWhiteSpace(itemCode)) return 0;
            var data = GetOrCreate(playerUid);
            return data.purchaseCounts.TryGetValue(itemCode, out int n) ? n : 0;
        }

        /// <summary>
        /// Adds one to the count and stamps the purchase with wall-clock UTC milliseconds, unlike
        /// the in-game hours used on leaderboards.
        /// </summary>
        public void RecordPurchase(string playerUid, string itemCode)
        {
            if (string.IsNullOrWhiteSpace(itemCode)) return;
            var data = GetOrCreate(playerUid);
            data.purchaseCounts.TryGetValue(itemCode, out int n);
            data.purchaseCounts[itemCode] = n + 1;
            data.purchaseTimestamps[itemCode] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            dirty = true;
        }

        /// <summary>
        /// Returns 0 when the item was never bought or its purchase was reset.
        /// </summary>
        public long GetLastPurchaseTimestamp(string playerUid, string itemCode)
        {
            if (string.IsNullOrWhiteSpace(itemCode)) return 0;
            var data = GetOrCreate(playerUid);
            return data.purchaseTimestamps.TryGetValue(itemCode, out long ts) ? ts : 0;
        }

        /// <summary>
        /// Clears both count and timestamp and marks dirty even when neither existed.
        /// </summary>
        public void ResetPurchase(string playerUid, string itemCode)
        {
            if (string.IsNullOrWhiteSpace(itemCode)) return;
            var data = GetOrCreate(playerUid);
            data.purchaseCounts.Remove(itemCode);
            data.purchaseTimestamps.Remove(itemCode);
            dirty = true;
        }

        /// <summary>
        /// Removes the whole profile. Leaderboard entries for the uid stay in place.
        /// </summary>
        public void ResetPlayerData(string playerUid)
        {
            if (string.IsNullOrWhiteSpace(playerUid)) return;
            if (playerData.Remove(playerUid))
            {
                dirty = true;
            }
        }

        // ── Rank ────────────────────────────────────────────────────────────────

        public string GetRankName(int reputation, List<RankDefinition> ranks)
        {
            if (ranks == null) return "";
            for (int i = ranks.Count - 1; i >= 0; i--)
            {
                if (reputation >= ranks[i].requiredReputation) return ranks[i].nameKey;
            }
            return "";
        }

        /// <summary>
        /// Returns the first rank still above the reputation: 250 against 0, 100 and 500 gives the
        /// 500 rank. It returns null once the highest rank is reached.
        /// </summary>
        public (string name, int requiredReputation)? GetNextRankInfo(int reputation, List<RankDefinition> ranks)
        {
            if (ranks == null) return null;
            foreach (var rank in ranks)
            {
                if (reputation < rank.requiredReputation) return (rank.nameKey, rank.requiredReputation);
            }
            return null;
        }

        // ── Persistence ─────────────────────────────────────────────────────────

        public void Save()
        {
            // Both dictionaries are written whenever the flag is set. Clearing it before writing
            // means a failed write is not retried until another change sets it again.
            if (!dirty || sapi == null) return;
            dirty = false;
            try
            {
                sapi.WorldManager.SaveGame.StoreData(SaveKey, playerData);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[ReputationSystem] Failed to save player data: {0}", ex);
            }

            // Each dictionary is written in its own try, so a failure in one does not stop the
            // other.
            try
            {
                sapi.WorldManager.SaveGame.StoreData(GlobalRecordsSaveKey, globalRecords);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[ReputationSystem] Failed to save global records: {0}", ex);
            }
        }

        private void Load()
        {
            try
            {
                // A missing save gives an empty case-insensitive dictionary. A read error is
                // logged and gives the same.
                playerData = sapi.WorldManager.SaveGame.GetData<Dictionary<string, PlayerProgressData>>(SaveKey) ?? new Dictionary<string, PlayerProgressData>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[ReputationSystem] Failed to load player data: {0}", ex);
                playerData = new Dictionary<string, PlayerProgressData>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                var loadedRecords = sapi.WorldManager.SaveGame.GetData<Dictionary<string, List<GlobalRecord>>>(GlobalRecordsSaveKey);
                if (loadedRecords != null)
                {
                    // Saved lists are merged into the existing readonly dictionary. A key already
                    // present is overwritten.
                    foreach (var kvp in loadedRecords) globalRecords[kvp.Key] = kvp.Value;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[ReputationSystem] Failed to load global records: {0}", ex);
            }
        }

        /// <summary>
        /// A blank uid gets a throwaway profile that is never stored, so writes for it are lost and
        /// reads return zero. A new stored profile marks the data dirty.
        /// </summary>
        private PlayerProgressData GetOrCreate(string playerUid)
        {
            if (string.IsNullOrWhiteSpace(playerUid)) return new PlayerProgressData();
            if (!playerData.TryGetValue(playerUid, out var data))
            {
                data = new PlayerProgressData();
                playerData[playerUid] = data;
                dirty = true;
            }
            return data;
        }
    }

    /// <summary>
    /// One rank threshold. GetRankName and GetNextRankInfo expect these in ascending order of
    /// requiredReputation.
    /// </summary>
    public class RankDefinition
    {
        public string nameKey;
        public int requiredReputation;
    }
}
