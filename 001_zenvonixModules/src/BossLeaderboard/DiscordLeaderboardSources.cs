/*
 * Registers Discord pinned-message leaderboards with DiscordInfoSources once the server reaches
 * the GameReady phase. Each source is a title plus an async delegate that produces text rows. A
 * Board wraps the pair, and its Fetch turns a finished row list into an InfoLeaderboard, or into
 * null when the rows fail or are null. Boards come from each encounter hologram block type that
 * has an encounterId, from three fixed boss-kill categories, from duels and from two city
 * rankings. The order values start at 10 for encounters and then run 30–32, 50, 60 and 61. Every
 * row list is capped at Top entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CyterexDbLib;
using CyterexDbLib.Modules;
using CyterexServerMods.Core;
using CyterexServerMods.Modules.Discord.Bot;
using CyterexServerMods.Modules.Duel.Services;
using zenvonix.Modules.BossLeaderboard.Services;
using zenvonix.Modules.Hologram;
using VsQuest.Systems.Database;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;

namespace zenvonix.Modules.BossLeaderboard
{
    /// <summary>
    /// Регистрирует в <see cref="DiscordInfoSources"/> источники топов, уже собираемые для игры:
    /// БД-таблицы сервера (боссы, эвенты, дуэли, города) и голограммы <see cref="BlockEncounterLeaderboard"/>.
    ///
    /// Список блоков-голограмм берётся из реестра блоков, и каждый такой блок даёт
    /// отдельный топ закреплённого сообщения.
    /// </summary>
    public static class DiscordLeaderboardSources
    {
        /// <summary>Префикс ресурсов <c>lang/&lt;код&gt;.json</c> этого мода.</summary>
        private const string LangPrefix = "zenvonix:";

        /// <summary>
        /// Row cap for every board: it is passed to each data service and is the loop bound in the
        /// city builder.
        /// </summary>
        private const int Top = 5;

        /// <summary>Срезает «: Топ-N» и вариации со счётчиком из готового заголовка голограммы.</summary>
        private static readonly Regex TopSuffix =
            new Regex(@"\s*:\s*Топ-\d+.*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Registration is deferred because RegisterAll reads the block registry, which is only
        /// complete by GameReady.
        /// </summary>
        public static void Register(ICoreServerAPI sapi)
        {
            // К фазе GameReady реестр блоков уже заполнен — блоки читаем здесь же.
            sapi.Event.ServerRunPhase(EnumServerRunPhase.GameReady, () => RegisterAll(sapi));
        }

        /// <summary>
        /// The key and order are handed to DiscordInfoSources as given. Only the bound Board.Fetch
        /// is registered, so rows are re-read on every fetch rather than captured once.
        /// </summary>
        private static void Add(string key, int order, string title, Func<Task<List<string>>> rows)
        {
            DiscordInfoSources.RegisterLeaderboard(key, order, new Board(title, rows).Fetch);
        }

        private static void RegisterAll(ICoreServerAPI sapi)
        {
            // Encounter boards take consecutive order values starting here, one per matching block
            // type, in registry order.
            int order = 10;

            // 1) типы блоков-голограмм из реестра блоков
            foreach (Block block in sapi.World.Blocks
                         .Where(b => b?.Code != null && b is BlockEncounterLeaderboard))
            {
                JsonObject cfg = block.Attributes;
                string encounterId = cfg?["encounterId"]?.AsString("") ?? "";
                // A hologram block with no encounterId gets no board at all.
                if (string.IsNullOrWhiteSpace(encounterId)) continue;

                string difficultyId = cfg?["difficultyId"]?.AsString("") ?? "";
                // Only "waves" changes anything. Any other metric value is shown as a duration,
                // with the stopwatch emoji.
                string metric = cfg?["metric"]?.AsString("time") ?? "time";
                string titleKey = cfg?["titleKey"]?.AsString("zenvonix:hologram-encounter-title")
                                  ?? "zenvonix:hologram-encounter-title";
                // The hologram title is localized and then stripped of its top suffix. For
                // example, "X : Топ-10 (3)" becomes "X" before the emoji is prefixed.
                string title = (metric == "waves" ? "🌊 " : "⏱️ ")
                               + TopSuffix.Replace(Lang.Get(titleKey), "");

                // The lambda captures this iteration's locals, so each block type keeps its own
                // encounter, difficulty and metric.
                Add("encounter:" + block.Code, order++, title,
                    () => FetchEncounter(sapi, encounterId, difficultyId, metric));
            }

            // 2) фиксированные ссылки — ВСЕГДА, даже если в мире ни одной голограммы этого типа нет:
            //    ссылка читает базу, а не конкретный блок — стоят ли голограммы, неважно.
            order = 30;
            // These three boards read the database rather than any placed block, so they exist
            // with or without holograms in the world. They get orders 30, 31 and 32.
            foreach (string category in new[] { "ossuary", "void", "duat" })
            {
                string title = "⚔️ " + Lang.Get($"{LangPrefix}hologram-boss-{category}-title");
                // BossRows is synchronous, so its result is wrapped in an already-completed task.
                Add("bosskills:" + category, order++, title, () => Task.FromResult(BossRows(category)));
            }

            Add("duels", 50, "🤺 " + Lang.Get($"{LangPrefix}hologram-duel-title"),
                () => Task.FromResult(DuelRows(sapi)));

            // Two CityRows instances differ only by mode; the bound Fetch method is the row
            // delegate.
            Add("cities:population", 60, "🏙️ " + Lang.Get($"{LangPrefix}hologram-population-title"),
                new CityRows(political: false).Fetch);
            Add("cities:political", 61, "👑 " + Lang.Get($"{LangPrefix}hologram-political-title"),
                new CityRows(political: true).Fetch);
        }

        private static async Task<List<string>> FetchEncounter(ICoreServerAPI sapi, string encounterId,
                                                                string difficultyId, string metric)
        {
            // Without the quest system or its sync service, the result is null, and Board maps
            // that to no leaderboard.
            VsQuestSyncService sync = sapi.ModLoader.GetModSystem<VsQuest.QuestSystem>(true)?.GetDbSyncService();
            if (sync == null) return null;

            // A null record list from the service passes through as null.
            List<DbEncounterRecord> records = await sync.FetchEncounterLeaderboardAsync(encounterId, difficultyId, metric, Top);
            return records?.Select(r =>
            {
                string name = string.IsNullOrEmpty(r.PlayerName) ? "?" : r.PlayerName;
                // Wave boards show a count instead of a time.
                if (metric == "waves") return $"{name} — {r.WaveCount} волн";
                TimeSpan time = TimeSpan.FromSeconds(r.DurationSeconds);
                // Under an hour, the format is minutes:seconds.hundredths. For example, 83.456 s
                // gives "1:23.45", since ff truncates. At an hour or more it is h:mm:ss, so 3725 s
                // gives "1:02:05".
                return name + " — " + time.ToString(time.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss\.ff",
                                                    CultureInfo.InvariantCulture);
            }).ToList();
        }

        private static List<string> BossRows(string category)
        {
            // A missing service yields null. Tuple Item2 is the player name and Item3 the kill
            // count.
            return ModServices.Get<BossLeaderboardService>()?
                .GetTopPlayers(category, Top)
                .Select(p => $"{p.Item2} — {p.Item3}")
                .ToList();
        }

        private static List<string> DuelRows(ICoreServerAPI sapi)
        {
            // Item1 is used as a player uid, Item2 as a stored name, Item3 as wins and Item4 as a
            // percentage.
            List<(string, string, int, double, int, int)> top = ModServices.Get<DuelStatisticsService>()?.GetTopDuelists(Top);
            if (top == null) return null;

            List<string> rows = new List<string>();
            foreach (var d in top)
            {
                // The name falls back from the stored name, to the world's player record for the
                // uid, and finally to "?".
                string name = !string.IsNullOrEmpty(d.Item2) ? d.Item2 : sapi.World.PlayerByUid(d.Item1)?.PlayerName ?? "?";
                rows.Add($"{name} — {d.Item3} побед ({d.Item4:F0}%)");
            }
            return rows;
        }

        // =================================================================

        /// <summary>Сбор строк топа для закреплённого сообщения.</summary>
        private sealed class Board
        {
            private readonly string title;
            private readonly Func<Task<List<string>>> rows;

            public Board(string title, Func<Task<List<string>>> rows)
            {
                this.title = title;
                this.rows = rows;
            }

            /// <summary>
            /// rows() is invoked anew on each call. The continuation runs on the default scheduler,
            /// not the game thread.
            /// </summary>
            public Task<InfoLeaderboard> Fetch() =>
                rows().ContinueWith(Map, TaskScheduler.Default);

            /// <summary>
            /// Faulted or cancelled tasks become null instead of rethrowing, so a failing source
            /// simply yields no leaderboard.
            /// </summary>
            private InfoLeaderboard Map(Task<List<string>> t) =>
                t.Status == TaskStatus.RanToCompletion && t.Result != null ? new InfoLeaderboard(title, t.Result) : null;
        }

        /// <summary>Топ городов из таблицы городов в БД.</summary>
        private sealed class CityRows
        {
            private readonly bool political;

            public CityRows(bool political) { this.political = political; }

            public Task<List<string>> Fetch()
            {
                // If the "cities" database module is not available, this returns an
                // already-completed null task.
                CitiesModule cities = CyterexDbModSystem.GetModule<CitiesModule>("cities");
                if (cities == null) return Task.FromResult<List<string>>(null);

                return cities.GetAllAsync().ContinueWith(Build, TaskScheduler.Default);
            }

            private List<string> Build(Task<Dictionary<string, CityEntry>> t)
            {
                // A failed, cancelled or null dictionary load produces null rows.
                if (t.Status != TaskStatus.RanToCompletion || t.Result == null) return null;

                List<KeyValuePair<string, CityEntry>> sorted = new List<KeyValuePair<string, CityEntry>>();
                foreach (KeyValuePair<string, CityEntry> kv in t.Result)
                {
                    // Political mode keeps only cities flagged IsPolitical. Population mode keeps
                    // only cities with at least one player, so empty or player-less cities are
                    // hidden.
                    bool visible = political ? kv.Value.IsPolitical : (kv.Value.Players?.Count ?? 0) > 0;
                    if (visible) sorted.Add(kv);
                }
                // Sorts in descending order. List.Sort is unstable, so the order of tied cities is
                // not fixed.
                sorted.Sort(Compare);

                List<string> rows = new List<string>();
                // Takes at most Top cities, or fewer if fewer are visible.
                for (int i = 0; i < sorted.Count && i < Top; i++)
                {
                    KeyValuePair<string, CityEntry> city = sorted[i];
                    rows.Add(political
                        ? $"{city.Key} — {city.Value.PoliticalPoints}"
                        : $"{city.Key} — {(city.Value.Players?.Count ?? 0)} жит.");
                }
                return rows;
            }

            /// <summary>
            /// Comparing b to a gives descending order: by player count in population mode and by
            /// PoliticalPoints otherwise.
            /// </summary>
            private int Compare(KeyValuePair<string, CityEntry> a, KeyValuePair<string, CityEntry> b)
            {
                if (!political)
                    return (b.Value.Players?.Count ?? 0).CompareTo(a.Value.Players?.Count ?? 0);
                return b.Value.PoliticalPoints.CompareTo(a.Value.PoliticalPoints);
            }
        }
    }
}
