using System;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Common;
using zenvonix.Core;

namespace zenvonix.Modules.HangWatchdog
{
    /// <summary>
    /// Long main-thread jobs name what they are doing in <see cref="Step"/>; when one step stays
    /// set for longer than the limit, a watchdog thread logs it, so a hang can be traced.
    /// </summary>
    public class HangWatchdogModule : IModule
    {
        private const int LimitMs = 10000;
        private static volatile string step;
        private static long stepSince;
        private Timer timer;
        private ILogger logger;
        private string reported;

        public static string Step
        {
            get => step;
            set { step = value; Interlocked.Exchange(ref stepSince, Environment.TickCount64); }
        }

        public string Name => "HangWatchdog";

        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            if (api.Side != EnumAppSide.Server) return;
            logger = api.Logger;
            timer = new Timer(_ => Check(), null, 1000, 1000);
        }

        private void Check()
        {
            string s = step;
            if (s == null || s == reported) return;
            if (Environment.TickCount64 - Interlocked.Read(ref stepSince) < LimitMs) return;
            reported = s;
            logger?.Warning("[HangWatchdog] main thread stuck for over {0} s at: {1}", LimitMs / 1000, s);
        }

        public void Dispose(Harmony harmony)
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
