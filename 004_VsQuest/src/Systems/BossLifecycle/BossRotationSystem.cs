/*
 * Rotates through an ordered list of keyed entries on a schedule in in-game hours, with a window
 * of activeCount consecutive entries active at once that wraps around the list. Callers register
 * entries, can restore saved state with Initialize, and then call TickRotation with the current
 * total hours. When the due time passes, the window moves forward by activeCount and the next
 * rotation is scheduled from the interval of the new first entry. OnRotated reports the old and
 * new first entries. An unset index of -1 is turned into 0 by the getters and by Advance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VsQuest.Systems.BossLifecycle
{
    public class BossRotationSystem
    {
        private readonly Vintagestory.API.Server.ICoreServerAPI sapi;

        private List<RotationEntry> entries = new List<RotationEntry>();
        /// <summary>
        /// Index of the first active entry; it stays -1 until an entry is read or chosen.
        /// </summary>
        private int activeIndex = -1;
        /// <summary>
        /// Size of the active window and also the step taken by each rotation; it is always at
        /// least 1.
        /// </summary>
        private int activeCount = 1;

        private double defaultRotationHours = 168; // 7 days
        /// <summary>
        /// Total hours at which the next rotation is due; a value of 0 or less disables
        /// TickRotation.
        /// </summary>
        private double nextRotationTotalHours;

        /// <summary>
        /// Raised with the previous and new first active entries, by Advance and at most once by
        /// the catch-up in Initialize.
        /// </summary>
        public event Action<RotationEntry, RotationEntry> OnRotated;

        public BossRotationSystem(Vintagestory.API.Server.ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        public void SetRotationInterval(double hours)
        {
            // This affects only entries registered afterwards and the fallback cases; existing
            // entries keep the interval they stored.
            defaultRotationHours = hours > 0 ? hours : 168;
        }

        public void SetActiveCount(int count)
        {
            activeCount = count > 0 ? count : 1;
        }

        public int GetActiveCount() => activeCount;

        public void RegisterEntry(string key, double rotationIntervalHours = 0)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            // Keys are unique, ignoring case; a duplicate registration is ignored and the first
            // interval is kept.
            if (entries.Exists(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))) return;

            entries.Add(new RotationEntry
            {
                Key = key,
                RotationIntervalHours = rotationIntervalHours > 0 ? rotationIntervalHours : defaultRotationHours
            });
        }

        public void UnregisterEntry(string key)
        {
            entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            // Removal shifts later entries down, so the index is clamped only when it falls past
            // the end; otherwise it may now point to a different entry.
            if (activeIndex >= entries.Count)
                activeIndex = entries.Count > 0 ? 0 : -1;
        }

        public List<string> GetActiveKeys()
        {
            var result = new List<string>();
            if (entries.Count == 0) return result;
            if (activeIndex < 0) activeIndex = 0;

            // Example: with 5 entries, activeIndex 3 and activeCount 3, the indices are 3, 4 and
            // 0; a count larger than the list is capped at the list size, so no key appears twice.
            int n = Math.Min(activeCount, entries.Count);
            for (int i = 0; i < n; i++)
            {
                int idx = (activeIndex + i) % entries.Count;
                result.Add(entries[idx].Key);
            }
            return result;
        }

        public string GetActiveKey() => GetActiveKeys().FirstOrDefault();

        public RotationEntry GetActiveEntry()
        {
            if (entries.Count == 0) return null;
            if (activeIndex < 0) activeIndex = 0;
            // Only the first entry of the active window is returned.
            return entries[activeIndex];
        }

        /// <summary>
        /// An unknown key leaves the current index unchanged.
        /// </summary>
        public void SetActiveKey(string key)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.Equals(entries[i].Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    activeIndex = i;
                    return;
                }
            }
        }

        public void Advance()
        {
            if (entries.Count == 0) return;
            if (activeIndex < 0) activeIndex = 0;

            var oldEntry = entries[activeIndex];
            AdvanceIndex();
            var newEntry = entries[activeIndex];

            OnRotated?.Invoke(oldEntry, newEntry);
        }

        private void AdvanceIndex()
        {
            if (entries.Count == 0) return;
            if (activeIndex < 0) activeIndex = 0;
            // The window moves by its full width: with 5 entries, index 3 and count 2, the next
            // index is (3+2)%5 = 0.
            activeIndex = (activeIndex + activeCount) % entries.Count;
        }

        public void ScheduleNextRotation(double atHours)
        {
            nextRotationTotalHours = atHours;
        }

        public void TickRotation(double nowHours)
        {
            if (nextRotationTotalHours <= 0) return;
            if (nowHours < nextRotationTotalHours) return;

            Advance();

            // The interval comes from the entry that has just become first, not from the one whose
            // turn ended.
            var entry = GetActiveEntry();
            double interval = entry != null && entry.RotationIntervalHours > 0
                ? entry.RotationIntervalHours
                : defaultRotationHours;

            // The next due time is measured from now and not from the missed due time, so a late
            // tick does not cause rotations back to back.
            ScheduleNextRotation(nowHours + interval);
        }

        public void CancelScheduledRotation()
        {
            nextRotationTotalHours = 0;
        }

        /// <summary>
        /// Initializes the rotation system with persisted state.
        /// Resumes deterministically from savedNextRotationTotalHours and savedActiveKey.
        /// </summary>
        public void Initialize(double savedNextRotationTotalHours, string savedActiveKey)
        {
            bool hasSavedKey = !string.IsNullOrWhiteSpace(savedActiveKey);
            if (hasSavedKey)
            {
                SetActiveKey(savedActiveKey);
            }

            double nowHours = sapi?.World?.Calendar?.TotalHours ?? 0.0;
            // A saved due time that is still in the future is kept unchanged.
            bool hasFutureSavedTime = savedNextRotationTotalHours > nowHours;

            if (hasFutureSavedTime)
            {
                ScheduleNextRotation(savedNextRotationTotalHours);
            }
            else
            {
                // Determine the interval for computing catch-up.
                var currentEntry = GetActiveEntry();
                double intervalHours = currentEntry != null && currentEntry.RotationIntervalHours > 0
                    ? currentEntry.RotationIntervalHours
                    : defaultRotationHours;

                // A saved time of 0 means nothing was scheduled, so a fresh interval starts from
                // now instead of catching up.
                bool needsCatchUp = savedNextRotationTotalHours > 0 && intervalHours > 0 && entries.Count > 0;
                if (needsCatchUp)
                {
                    var oldEntry = GetActiveEntry();
                    double schedule = savedNextRotationTotalHours;
                    int safety = 0;
                    // Sets an upper bound on the number of replayed rotations for very large gaps.
                    const int maxCatchUp = 100_000;

                    // Advance entries whose scheduled rotation is already past real time.
                    while (schedule <= nowHours && safety < maxCatchUp)
                    {
                        // Each missed rotation moves the window and adds the interval of the entry
                        // it lands on. Example: saved due time 100, now 250, intervals of 100: due
                        // 100 advances and gives 200, due 200 advances and gives 300, which is
                        // later than now, so two rotations are replayed.
                        AdvanceIndex();
                        var nextEntry = GetActiveEntry();
                        schedule += nextEntry != null && nextEntry.RotationIntervalHours > 0
                            ? nextEntry.RotationIntervalHours
                            : intervalHours;
                        safety++;
                    }

                    ScheduleNextRotation(schedule);

                    // Fire OnRotated once if the final state differs from the saved one.
                    var newEntry = GetActiveEntry();
                    // Only the net change is announced, so listeners see one rotation even when
                    // several were replayed, and none if the window wrapped back to the same first
                    // entry.
                    if (!string.Equals(oldEntry?.Key, newEntry?.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        OnRotated?.Invoke(oldEntry, newEntry);
                    }
                }
                else
                {
                    ScheduleNextRotation(nowHours + intervalHours);
                }
            }
        }

        public string GetNextKey()
        {
            if (entries.Count == 0) return null;
            if (activeIndex < 0) activeIndex = 0;
            // Uses the same step as AdvanceIndex without changing any state.
            int nextIdx = (activeIndex + activeCount) % entries.Count;
            return entries[nextIdx].Key;
        }

        public double GetNextRotationTime() => nextRotationTotalHours;

        /// <summary>
        /// Exposes the live list as read-only, so it also shows entries registered later.
        /// </summary>
        public IReadOnlyList<RotationEntry> AllEntries => entries;
    }

    /// <summary>
    /// A key with its own rotation length in in-game hours, fixed when the entry is registered.
    /// </summary>
    public class RotationEntry
    {
        public string Key;
        public double RotationIntervalHours;
    }
}
