using System;
using ArcanumLib.Core;
using ArcanumLib.Performance;
using Vintagestory.API.Server;

namespace VsQuest.Services
{
    /// <summary>
    /// Single entry point for all deferred / batched server work in VsQuest.
    ///
    /// The shared ArcanumLib.Performance.DeferredWorkService does the scheduling,
    /// batching, try/catch isolation, and warning summaries.
    ///
    /// Tick-side paths go through this facade so:
    ///   - One batch dispatcher per kind, not per quest / per schedule.
    ///   - A failing handler cannot take down the rest of the tick.
    ///   - Warning summaries fire in one place.
    /// </summary>
    public static class QuestDeferred
    {
        private static bool noServiceWarned;

        /// <summary>
        /// Looked up on every access, so a service registered after start-up is picked up.
        /// </summary>
        private static DeferredWorkService Service =>
            ArcanumServices.Get<DeferredWorkService>();

        /// <summary>
        /// Schedule a deferred task. Dropped with a one-time warning when the
        /// DeferredWorkService is not registered.
        /// </summary>
        public static void Schedule(string key, Action action, int delayMs)
        {
            DeferredWorkService service = Service;
            if (service == null)
            {
                // Warns once per process, so a missing service does not flood the log.
                if (!noServiceWarned)
                {
                    noServiceWarned = true;
                    QuestLog.Warning("system/errors", "[QuestDeferred] DeferredWorkService is not registered — all deferred tasks will be dropped.");
                }
                return;
            }
            service.Schedule(key, action, delayMs);
        }

        /// <summary>
        /// Schedule a fire-and-forget callback through the DeferredWorkService.
        /// </summary>
        public static void ScheduleCallback(string key, Action action, int delayMs)
        {
            // Unlike Schedule, these wrappers drop work silently when no service is registered.
            Service?.ScheduleCallback(key, action, delayMs);
        }

        /// <summary>
        /// Coalesced variant — calls with the same key are merged.
        /// </summary>
        public static void Coalesce(string key, Action action, int delayMs)
        {
            Service?.Coalesce(key, action, delayMs);
        }

        /// <summary>
        /// End-of-tick hook for last-frame bookkeeping.
        /// </summary>
        public static void AtEndOfTick(Action action)
        {
            Service?.AtEndOfTick(action);
        }

        /// <summary>True iff a scheduled entry with this key is still pending.</summary>
        public static bool IsPending(string key) => Service?.IsPending(key) ?? false;

        /// <summary>
        /// Cancel a scheduled entry before it executes. No-op if not present.
        /// </summary>
        public static void Cancel(string key)
        {
            Service?.Cancel(key);
        }

        /// <summary>
        /// Cancel a fire-and-forget callback by key.
        /// </summary>
        public static void CancelCallback(string key)
        {
            Service?.CancelCallback(key);
        }

        /// <summary>
        /// Cancel all fire-and-forget callbacks whose key starts with prefix
        /// (e.g. "questfx.glow:UID").
        /// </summary>
        public static void CancelCallbacksByPrefix(string prefix)
        {
            Service?.CancelCallbacksByPrefix(prefix);
        }

        /// <summary>True iff a ScheduleCallback timer for this key is still pending.</summary>
        public static bool IsCallbackPending(string key) => Service?.IsCallbackPending(key) ?? false;

        /// <summary>Kill switch (true when no service is registered).</summary>
        public static bool IsEnabled
        {
            // Reports enabled when no service exists, even though work is then dropped.
            get => Service?.IsEnabled ?? true;
            set
            {
                // Setting the value without a service does nothing and is not remembered.
                if (Service != null) Service.IsEnabled = value;
            }
        }
    }
}
