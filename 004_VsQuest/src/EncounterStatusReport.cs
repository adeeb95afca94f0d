/*
 * Builds a status entry for each ambient encounter run by EncounterRunnerSystem. Each entry holds
 * the display name, every boss in the pool, the bosses active under the current rotation, the next
 * rotation time and the first active modifier. Game-calendar hours are converted into real Unix
 * seconds using the calendar's time speed, so the times are estimates that shift if that speed
 * changes. The result is an empty list when the runner system or the calendar is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Server;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    public class EncounterStatusInfo
    {
        public string EncounterId;
        public string Name;

        public List<string> AllBosses = new List<string>();     // ← все доступные боссы
        public List<string> ActiveBosses = new List<string>();  // ← активные сейчас (по ротации)

        /// <summary>
        /// Unix seconds of the next rotation. It is null when there is no rotation system or when
        /// that time has already passed.
        /// </summary>
        public long? NextRotationUnix;

        public string ModifierName;
        public long? NextModifierUnix;
    }

    public static class EncounterStatusReport
    {
        public static List<EncounterStatusInfo> Build(ICoreServerAPI sapi, string langCode = "ru")
        {
            var list = new List<EncounterStatusInfo>();

            var es = sapi?.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            var cal = sapi?.World?.Calendar;
            if (es == null || cal == null) return list;

            double now = cal.TotalHours;
            // Real seconds per in-game hour equal 3600 / (SpeedOfTime × CalendarSpeedMul), with
            // the divisor floored at 0.001. Example: SpeedOfTime 60 and multiplier 0.5 give 120 s
            // per game hour, so a rotation 3 game hours ahead lands at now + 360 s.
            double realSecPerHour = 3600.0 / System.Math.Max(0.001, cal.SpeedOfTime * cal.CalendarSpeedMul);
            long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Локальный хелпер: totalHours → unix-секунды; null, если already past.
            long? ToUnix(double totalHours) => totalHours <= now
                ? null
                : nowUnix + (long)((totalHours - now) * realSecPerHour);

            foreach (var ori in es.AmbientOrchestrators)
            {
                var def = ori?.Definition;
                if (def == null) continue;

                // Falls back to the raw encounterId when no name key is set.
                string name = string.IsNullOrWhiteSpace(def.nameKey)
                    ? def.encounterId
                    : LocalizationUtils.GetL(langCode, def.nameKey);

                var bosses = def.mode?.bosses ?? new List<VsQuest.Systems.EncounterEngine.AmbientBossEntry>();

                var info = new EncounterStatusInfo
                {
                    EncounterId = def.encounterId,
                    Name = name,
                };

                // Инициализация списка боссов — RotationSystem.AllEntries весь пул,
                // fallback на def.mode.bosses если ротация не инициализирована или пуста.
                var allKeys = ori.RotationSystem?.AllEntries?.Select(e => e.Key).ToList();
                if (allKeys == null || allKeys.Count == 0)
                    allKeys = bosses.Select(b => b.bossKey).ToList();
                info.AllBosses = allKeys
                    .Select(key => {
                        // Each key is matched to a pool entry ignoring case, and the entry's
                        // localized name is used. If there is no entry, no name key, or the lookup
                        // returns the key unchanged, the text after the last colon is shown
                        // instead.
                        var pool = bosses.Find(x => string.Equals(x?.bossKey, key, StringComparison.OrdinalIgnoreCase));
                        string n = string.IsNullOrWhiteSpace(pool?.nameKey) ? null : LocalizationUtils.GetL(langCode, pool.nameKey);
                        return string.IsNullOrWhiteSpace(n) || n == pool.nameKey
                            ? (key?.Split(':').LastOrDefault() ?? key)
                            : n;
                    }).ToList();

                // Текущие активные боссы (из RotationSystem).
                info.ActiveBosses = ori.RotationSystem?.GetActiveKeys()?
                    .Select(key => {
                        // Uses the same name resolution as AllBosses. A null rotation system or a
                        // null key list yields an empty list.
                        var pool = bosses.Find(x => string.Equals(x?.bossKey, key, StringComparison.OrdinalIgnoreCase));
                        string n = string.IsNullOrWhiteSpace(pool?.nameKey) ? null : LocalizationUtils.GetL(langCode, pool.nameKey);
                        return string.IsNullOrWhiteSpace(n) || n == pool.nameKey
                            ? (key?.Split(':').LastOrDefault() ?? key)
                            : n;
                    }).ToList()
                    ?? new List<string>();


                if (ori.RotationSystem != null)
                    info.NextRotationUnix = ToUnix(ori.RotationSystem.GetNextRotationTime());

                // Modes with no active modifier key are skipped. ModifierName and NextModifierUnix
                // stay null when no mode has one.
                foreach (var m in ori.GetRegisteredModes())
                {
                    var nameKey = m.GetActiveModifierNameKey();
                    if (string.IsNullOrWhiteSpace(nameKey)) continue;

                    info.ModifierName = LocalizationUtils.GetL(langCode, nameKey);
                    info.NextModifierUnix = ToUnix(m.GetNextModifierRollHours());
                    break; // Первая модификация (один режим — одна накладка).
                }

                list.Add(info);
            }

            return list;
        }
    }
}
