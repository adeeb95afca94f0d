/*
 * Wraps a CategorizedLogger and registers the wrapper in the ArcanumServices registry under both
 * QuestLogger and ICategorizedLogger. Every logging call is forwarded to the inner logger. Init
 * disposes the static CategorizedLogger.Instance, builds a new wrapper and registers it. Dispose
 * reverses the registration and then disposes the inner logger. Categories holds the category
 * strings that callers pass as the first argument.
 */
using ArcanumLib.Core;
using ArcanumLib.Logging;
using System;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Categorized logger for VSQuest.
    /// Wraps <see cref="CategorizedLogger"/> 1:1 — same category path semantics,
    /// toggles, async writers, and crash safety — with lifecycle owned by
    /// ArcanumServices rather than a private static instance.
    /// </summary>
    public sealed class QuestLogger : ICategorizedLogger, IDisposable
    {
        /// <summary>
        /// The instance is looked up in the registry on every access and is not cached, so it
        /// follows whatever Init or Dispose last did.
        /// </summary>
        public static QuestLogger Instance => ArcanumServices.Get<QuestLogger>();

        private readonly CategorizedLogger _inner;

        public LogConfig Config => _inner.Config;

        public static void Init(ICoreAPI api, LogConfig config = null)
        {
            // This disposes the static CategorizedLogger.Instance, not any QuestLogger that is
            // already registered.
            CategorizedLogger.Instance?.Dispose();
            var instance = new QuestLogger(api, config);
            ArcanumServices.Register<QuestLogger>(instance);
            // The same object is registered under the interface, so callers asking for either type
            // share one logger.
            ArcanumServices.Register<ICategorizedLogger>(instance);
            // When api or its Logger is null, no startup notice is written.
            api?.Logger?.Notification("[QuestLogger] Singleton initialized (mode: {0}).", instance.Config.Mode);
        }

        /// <summary>
        /// This static call goes to CategorizedLogger's static ApplyConfig. The explicit interface
        /// method further down goes to this instance's inner logger instead.
        /// </summary>
        public static void ApplyConfig(LogConfig config)
        {
            CategorizedLogger.ApplyConfig(config);
        }

        public QuestLogger(ICoreAPI api, LogConfig config = null)
        {
            _inner = new CategorizedLogger(api, config, "ralvirix", "QuestLogger");
        }

        public void Dispose()
        {
            // Both registry entries are removed before the inner logger is disposed, so lookups
            // stop returning it before it closes.
            ArcanumServices.Unregister<QuestLogger>();
            ArcanumServices.Unregister<ICategorizedLogger>();
            _inner.Dispose();
        }

        // --- ICategorizedLogger delegation (exact mirror of CategorizedLogger) ---

        public void Info(string category, string message) => _inner.Info(category, message);
        public void Debug(string category, string message) => _inner.Debug(category, message);
        public void Warning(string category, string message, Exception ex = null) => _inner.Warning(category, message, ex);
        public void Error(string category, string message, Exception ex = null) => _inner.Error(category, message, ex);
        public void Important(string category, string message, Exception ex = null) => _inner.Important(category, message, ex);
        public void Structured(string category, string eventType, params (string Key, string Value)[] fields) => _inner.Structured(category, eventType, fields);
        public void FlushAll() => _inner.FlushAll();
        void ICategorizedLogger.ApplyConfig(LogConfig config) => ((ICategorizedLogger)_inner).ApplyConfig(config);

        /// <summary>
        /// These are slash-separated category paths. For example, RewardLog writes every grant and
        /// sale under PlayerRewards.
        /// </summary>
        public static class Categories
        {
            public const string Important = "important";
            public const string BossCombat = "bosses/boss-combat";
            public const string BossCredits = "bosses/boss-credits";
            public const string BossDeaths = "bosses/boss-deaths";
            public const string QuestEvents = "quests/quest-events";
            public const string QuestObjectives = "quests/quest-objectives";
            public const string PlayerDeaths = "players/player-deaths";
            public const string PlayerRewards = "players/player-rewards";
            public const string PlayerRunes = "players/player-runes";
            public const string SystemLoading = "system/loading";
            public const string SystemErrors = "system/errors";
            public const string SystemDatabase = "system/database";
            public const string SystemPerformance = "system/performance";
            public const string EncounterCombat = "encounter/combat";
            public const string EncounterChallengeConditions = "encounter/challenges";
            public const string PlayerModel = "player-model";
        }
    }
}
