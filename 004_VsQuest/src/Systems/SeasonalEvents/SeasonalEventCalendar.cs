using System;
using System.Collections.Generic;
using System.Globalization;
using ArcanumLib.Assets;
using Vintagestory.API.Server;

namespace VsQuest.Systems.SeasonalEvents
{
    /// <summary>
    /// One seasonal event definition. An event is "on" whenever the real date sits inside its
    /// from-to window, unless an admin override pins it.
    /// </summary>
    public class SeasonalEventConfig
    {
        public string id { get; set; }
        public bool enabled { get; set; } = true;

        /// <summary>Window start, "MM-dd" real date, inclusive.</summary>
        public string from { get; set; }

        /// <summary>Window end, "MM-dd" inclusive. from greater than to wraps the year.</summary>
        public string to { get; set; }

        /// <summary>Translation prefix for the tab copy.</summary>
        public string langPrefix { get; set; }

        /// <summary>Keys of the how-it-works entries; langkeys <c>{prefix}-info-howitworks-{key}</c>.</summary>
        public List<string> infoKeys { get; set; } = new List<string>();

        /// <summary>Top-N rows in the leaderboard tab.</summary>
        public int leaderboardSize { get; set; } = 10;

        public string pointsCurrency { get; set; }
        public List<SeasonalEventPrize> prizes { get; set; } = new List<SeasonalEventPrize>();
        public List<SeasonalEventConversion> conversions { get; set; } = new List<SeasonalEventConversion>();

        public List<string> resetCurrencies { get; set; } = new List<string>();
    }

    public class SeasonalEventPrize
    {
        public int fromRank { get; set; } = 1;
        public int toRank { get; set; } = 1;
        public string messageLangKey { get; set; }

        public List<string> commands { get; set; } = new List<string>();
    }

    public class SeasonalEventConversion
    {
        public string from { get; set; }
        public string to { get; set; }
        public double rate { get; set; }
    }

    /// <summary>Runtime calendar lookups and admin forcing overrides.</summary>
    public static class SeasonalEventCalendar
    {
        private static readonly Dictionary<string, SeasonalEventConfig> events = new Dictionary<string, SeasonalEventConfig>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Override keys ignore case, like event ids.
        /// </summary>
        private static readonly Dictionary<string, bool> overrides = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Clock; swappable for unit tests.</summary>
        public static Func<DateTime> Now { get; set; } = () => DateTime.Now;

        public static IEnumerable<SeasonalEventConfig> All => events.Values;

        public static void Clear()
        {
            events.Clear();
            // Overrides are dropped together with the definitions.
            overrides.Clear();
        }

        /// <summary>Registers one definition; ignores it when the id is blank or a date is unparsable.</summary>
        public static void Register(SeasonalEventConfig cfg)
        {
            if (string.IsNullOrWhiteSpace(cfg?.id)) return;
            // Dates are checked at registration, so every registered event has parseable bounds.
            // Registering an existing id replaces it.
            if (!TryParseDay(cfg.from, out _, out _) || !TryParseDay(cfg.to, out _, out _)) return;
            events[cfg.id] = cfg;
        }

        public static SeasonalEventConfig Get(string eventId)
        {
            return string.IsNullOrWhiteSpace(eventId) || !events.TryGetValue(eventId, out var cfg) ? null : cfg;
        }

        /// <summary>Pure calendar verdict (enabled flag plus date window), ignoring admin overrides. Used by admin commands.</summary>
        public static bool IsInCalendarWindow(string eventId)
        {
            var cfg = Get(eventId);
            return cfg != null && cfg.enabled && IsInWindow(cfg, Now());
        }

        public static bool IsKnown(string eventId) => !string.IsNullOrWhiteSpace(eventId) && events.ContainsKey(eventId);

        /// <summary>Admin forcing: true or false pins the event, null clears the pin (real dates decide).</summary>
        public static void SetOverride(string eventId, bool? state)
        {
            if (string.IsNullOrWhiteSpace(eventId)) return;
            if (state.HasValue) overrides[eventId] = state.Value; else overrides.Remove(eventId);
        }

        /// <summary>Active admin forcings only (event id to forced state); null states are already cleared out of this map.</summary>
        public static IReadOnlyDictionary<string, bool> Overrides => overrides;

        /// <summary>The active admin forcing for one event, or null when real dates decide it.</summary>
        public static bool? GetOverride(string eventId)
        {
            return string.IsNullOrWhiteSpace(eventId) || !overrides.TryGetValue(eventId, out var forced) ? null : forced;
        }

        /// <summary>Whether a stashed mob may wake: always for a blank id, otherwise when the event is active.</summary>
        public static bool IsAvailable(string eventId)
        {
            return string.IsNullOrWhiteSpace(eventId) || IsActive(eventId);
        }

        /// <summary>The definitive verdict: admin override first, otherwise the calendar window.</summary>
        public static bool IsActive(string eventId)
        {
            if (string.IsNullOrWhiteSpace(eventId)) return false;
            // An override wins even for an id that was never registered or is disabled.
            if (overrides.TryGetValue(eventId, out bool forced)) return forced;
            // Unknown or disabled events are inactive unless forced.
            if (!events.TryGetValue(eventId, out var cfg) || !cfg.enabled) return false;
            return IsInWindow(cfg, Now());
        }

        /// <summary>The instant the event's current calendar window ends (inclusive end day 23:59:59), or null when it is not inside its window.</summary>
        public static DateTime? CurrentWindowEnd(string eventId)
        {
            if (string.IsNullOrWhiteSpace(eventId) || !events.TryGetValue(eventId, out var cfg) || !cfg.enabled) return null;
            var now = Now();
            if (!IsInWindow(cfg, now)) return null;
            TryParseDay(cfg.to, out int endMonth, out int endDay);
            // The wrapping window's current stretch ends this year when it has not reached "to" yet, next year otherwise.
            int endYear = (now.Month * 100 + now.Day <= endMonth * 100 + endDay) ? now.Year : now.Year + 1;
            // The day is clamped to the month length, so an end of 02-29 becomes Feb 28 in a
            // non-leap year.
            var end = new DateTime(endYear, endMonth, Math.Min(endDay, DateTime.DaysInMonth(endYear, endMonth)));
            // One day later minus one second is 23:59:59 on the end day.
            return end.AddDays(1).AddSeconds(-1);
        }

        /// <summary>True when the "MM-dd" window contains the given real day; a from greater than to wraps the year boundary.</summary>
        public static bool IsInWindow(SeasonalEventConfig cfg, DateTime now)
        {
            if (!TryParseDay(cfg?.from, out int fromMonth, out int fromDay) || !TryParseDay(cfg.to, out int toMonth, out int toDay)) return false;
            // month*100+day orders days within a year. For example, 03-15 becomes 315.
            int fromKey = fromMonth * 100 + fromDay;
            int toKey = toMonth * 100 + toDay;
            int nowKey = now.Month * 100 + now.Day;
            if (fromKey <= toKey) return nowKey >= fromKey && nowKey <= toKey;
            // The window wraps the year end. For 11-01 to 02-28, Dec 10 (1210 ≥ 1101) and Jan 5
            // (105 ≤ 228) are both inside.
            return nowKey >= fromKey || nowKey <= toKey;
        }

        public static bool TryParseDay(string s, out int month, out int day)
        {
            // Both outs are 0 whenever parsing fails.
            month = day = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Trim().Split('-');
            if (parts.Length != 2) return false;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out month)) return false;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out day)) return false;
            // 2024 is a leap year, so 02-29 is accepted. In other years no date has the key 229,
            // but windows still compare by key.
            return month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(2024, month);
        }
    }
}
