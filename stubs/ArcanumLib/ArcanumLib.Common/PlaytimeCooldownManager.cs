// Stand-in of the maker's library type ArcanumLib.Common.PlaytimeCooldownManager: per-player cooldowns by key, a combat timer, and playtime gates read from a playtime source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ArcanumLib.Common
{
    public class PlaytimeCooldownManager
    {
        private readonly Func<string, float> playtimeHours;
        private readonly Func<long> nowMs;
        private readonly Dictionary<string, long> lastSetMs = new Dictionary<string, long>();
        private readonly Dictionary<string, long> lastCombatMs = new Dictionary<string, long>();

        /// <param name="playtimeHours">Played hours of a player uid.</param>
        /// <param name="nowMs">Clock in milliseconds; real time when null.</param>
        public PlaytimeCooldownManager(Func<string, float> playtimeHours, Func<long> nowMs = null)
        {
            this.playtimeHours = playtimeHours;
            this.nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        private static string Key(string uid, string key) => uid + "|" + key;

        public void SetCooldown(string uid, string key) => lastSetMs[Key(uid, key)] = nowMs();

        public int GetCooldownRemaining(string uid, string key, float cooldownSeconds)
        {
            if (uid == null || !lastSetMs.TryGetValue(Key(uid, key), out long last)) return 0;
            double left = cooldownSeconds - (nowMs() - last) / 1000.0;
            return left > 0 ? (int)Math.Ceiling(left) : 0;
        }

        public bool IsOnCooldown(string uid, string key, float cooldownSeconds) => GetCooldownRemaining(uid, key, cooldownSeconds) > 0;

        /// <summary>Records that the player took part in combat now.</summary>
        public void MarkCombat(string uid)
        {
            if (uid != null) lastCombatMs[uid] = nowMs();
        }

        public int GetCombatRemaining(string uid, float combatSeconds)
        {
            if (uid == null || !lastCombatMs.TryGetValue(uid, out long last)) return 0;
            double left = combatSeconds - (nowMs() - last) / 1000.0;
            return left > 0 ? (int)Math.Ceiling(left) : 0;
        }

        public bool IsInCombat(string uid, float combatSeconds) => GetCombatRemaining(uid, combatSeconds) > 0;

        public bool HasRequiredPlaytime(string uid, float requiredHours) => GetPlaytimeRemaining(uid, requiredHours) <= 0f;

        public float GetPlaytimeRemaining(string uid, float requiredHours)
        {
            if (requiredHours <= 0f) return 0f;
            float played = playtimeHours?.Invoke(uid) ?? 0f;
            return Math.Max(0f, requiredHours - played);
        }
    }
}
