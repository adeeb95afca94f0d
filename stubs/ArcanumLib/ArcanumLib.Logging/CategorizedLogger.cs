// Stand-in of the maker's type ArcanumLib.Logging.CategorizedLogger: writes category-tagged lines to the game's mod logger.
using System;
using System.Linq;
using Vintagestory.API.Common;

namespace ArcanumLib.Logging
{
    public class CategorizedLogger : ICategorizedLogger, IDisposable
    {
        public static CategorizedLogger Instance { get; private set; }

        private readonly ICoreAPI api;
        private readonly string prefix;

        public LogConfig Config { get; private set; }

        public CategorizedLogger(ICoreAPI api, LogConfig config, string modId, string name)
        {
            this.api = api;
            Config = config ?? new LogConfig();
            prefix = "[" + (name ?? modId) + "]";
            Instance = this;
        }

        public static void ApplyConfig(LogConfig config)
        {
            if (Instance != null && config != null) Instance.Config = config;
        }

        void ICategorizedLogger.ApplyConfig(LogConfig config)
        {
            if (config != null) Config = config;
        }

        private bool Enabled(string category)
        {
            if (Config.Categories != null && category != null && Config.Categories.TryGetValue(category, out bool on)) return on;
            return !string.Equals(Config.Mode, "off", StringComparison.OrdinalIgnoreCase);
        }

        private string Line(string category, string message, Exception ex)
            => prefix + " [" + category + "] " + message + (ex != null ? " " + ex : "");

        public void Info(string category, string message) { if (Enabled(category)) api?.Logger?.Notification("{0}", Line(category, message, null)); }
        public void Debug(string category, string message)
        {
            if (string.Equals(Config.Mode, "debug", StringComparison.OrdinalIgnoreCase)) api?.Logger?.Debug("{0}", Line(category, message, null));
        }
        public void Warning(string category, string message, Exception ex = null) { if (Enabled(category)) api?.Logger?.Warning("{0}", Line(category, message, ex)); }
        public void Error(string category, string message, Exception ex = null) => api?.Logger?.Error("{0}", Line(category, message, ex));
        public void Important(string category, string message, Exception ex = null) => api?.Logger?.Notification("{0}", Line(category, message, ex));
        public void Structured(string category, string eventType, params (string Key, string Value)[] fields)
        {
            if (Enabled(category)) api?.Logger?.Notification("{0}", Line(category, eventType + " " + string.Join(" ", (fields ?? Array.Empty<(string, string)>()).Select(f => f.Item1 + "=" + f.Item2)), null));
        }
        public void FlushAll() { }
        public void Dispose()
        {
            if (Instance == this) Instance = null;
        }
    }
}
