/*
 * Builds the tab shown for a seasonal-event NPC from the event's config and its translation keys.
 * The entity's EventId selects a SeasonalEventConfig, and each section is added only when its lang
 * keys exist or its data is present. Sections are added in a fixed order: about, how-it-works,
 * countdown, then the leaderboard with the viewer's own place. Null is returned when the entity
 * has no known event, the event has no langPrefix, or no section qualified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Controls;
using VsQuest.Systems.Reputation;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest.Systems.SeasonalEvents
{
    /// <summary>
    /// The Custom Quest window's tab for a seasonal-event NPC, built entirely from data:
    /// copy from lang keys {langPrefix}-info-*, leaderboard from
    /// SeasonalEventSystem.GetLeaderboard.
    /// </summary>
    public class SeasonalEventInfoTabProvider : ICustomTabProvider
    {
        public string Key => "seasonalevent";

        public CustomTabData BuildTabData(ICoreServerAPI sapi, IServerPlayer player, long entityId)
        {
            var entity = sapi?.World.GetEntityById(entityId);
            // A missing entity, or one without the seasonal presence behavior, gives a null id,
            // which Get turns into null and ends the build.
            string eventId = entity?.GetBehavior<EntityBehaviorSeasonalPresence>()?.EventId;
            var ev = SeasonalEventCalendar.Get(eventId);
            if (ev == null || string.IsNullOrWhiteSpace(ev.langPrefix)) return null;

            // The player's own language wins and the server locale is the fallback; every Tr
            // lookup uses this one value, so the whole tab is in one language.
            string lang = player.LanguageCode ?? Lang.CurrentLocale;
            string Tr(string suffix, params object[] args) => Lang.GetL(lang, ev.langPrefix + "-info-" + suffix, args);

            var sections = new List<CustomTabSection>();

            // Has is a local function declared near the end of the method; C# allows calling it
            // before its declaration.
            if (Has("about")) sections.Add(new CustomTabSection
            {
                titleKey = Tr("about-title"),
                entries = new List<CustomTabEntry> { new CustomTabEntry { descKey = "<font size=\"14\" color=\"#FDBA74\">" + Tr("about") + "</font>" } }
            });

            var how = new List<CustomTabEntry>();
            bool HasHow(string k) => Has("howitworks-" + k);
            CustomTabEntry HowEntry(string k) => new CustomTabEntry
            {
                nameKey = Has("howitworks-" + k + "-name") ? Tr("howitworks-" + k + "-name") : null,
                descKey = Tr("howitworks-" + k)
            };
            // Entries keep the infoKeys order, and keys without a translation are skipped. A name
            // is attached only when the matching -name key exists. With infoKeys [a, b] and only
            // howitworks-b translated, one entry results.
            how.AddRange((ev.infoKeys ?? new List<string>()).Where(HasHow).Select(HowEntry));
            if (how.Count > 0) sections.Add(new CustomTabSection { titleKey = Tr("howitworks-title"), entries = how });

            // Countdown to the end of the calendar window.
            var windowEnd = SeasonalEventCalendar.CurrentWindowEnd(ev.id);
            // CurrentWindowEnd ignores admin overrides, so an event kept on only by an override
            // shows no countdown.
            if (windowEnd.HasValue)
            {
                var remaining = windowEnd.Value - SeasonalEventCalendar.Now();
                // Example: with the window ending at 23:59:59 and now at 12:00 two days earlier,
                // remaining is 2 days 11:59:59, shown as 2 days and 11 hours. Below one day, hours
                // and minutes are shown instead.
                string left = remaining.TotalDays >= 1
                    ? Lang.GetL(lang, "brinevan:event-timer-days", (int)remaining.TotalDays, remaining.Hours)
                    : Lang.GetL(lang, "brinevan:event-timer-hours", remaining.Hours, remaining.Minutes);
                sections.Add(new CustomTabSection
                {
                    titleKey = Tr("time-title"),
                    entries = new List<CustomTabEntry> { new CustomTabEntry { descKey = Lang.GetL(lang, "brinevan:event-timer", left), isActive = true } }
                });
            }

            var sys = sapi?.ModLoader.GetModSystem<SeasonalEventSystem>();
            // The leaderboard appears only when the event system is loaded and the event defines a
            // points currency.
            if (sys != null && !string.IsNullOrWhiteSpace(ev.pointsCurrency))
            {
                var board = sys.GetLeaderboard(ev, ev.leaderboardSize);
                var rows = new List<CustomTabEntry>();
                for (int i = 0; i < board.Count; i++)
                {
                    // The viewer's own row is highlighted, matching the uid case-insensitively.
                    bool mine = string.Equals(board[i].uid, player.PlayerUID, StringComparison.OrdinalIgnoreCase);
                    rows.Add(new CustomTabEntry { nameKey = $"{i + 1}. {board[i].name}", descKey = Tr("points", board[i].points), isActive = mine });
                }
                if (rows.Count == 0) rows.Add(new CustomTabEntry { descKey = Tr("leaderboard-empty") });

                var provider = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>();
                var ranking = provider?.GetCurrencyRanking(ev.pointsCurrency);
                // The viewer's place comes from the full currency ranking rather than the top-N
                // board, so a player outside the shown rows still sees a rank. -1 covers a missing
                // progression system, a missing ranking, or a player who is not ranked.
                int myIndex = ranking?.FindIndex(r => string.Equals(r.playerUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase)) ?? -1;
                string myPlace = myIndex >= 0 ? Tr("my-place", myIndex + 1, ranking[myIndex].amount) : Tr("my-place-none");

                sections.Add(new CustomTabSection { titleKey = Tr("leaderboard-title"), introKey = Has("leaderboard-intro") ? Tr("leaderboard-intro") : null, entries = rows });
                sections.Add(new CustomTabSection { entries = new List<CustomTabEntry> { new CustomTabEntry { descKey = "<font color=\"#86EFAC\">" + myPlace + "</font>" } } });
            }

            bool Has(string suffix) => Lang.HasTranslation(ev.langPrefix + "-info-" + suffix, true, true);

            return sections.Count == 0 ? null : new CustomTabData { tabNameKey = Tr("tab"), sections = sections, decorPrefix = ev.langPrefix };
        }
    }
}
