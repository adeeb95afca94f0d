/*
 * Kill counting for an objective whose args are read the same way by every method: TryCountKill
 * adds one to a per-player counter in the player's watched attributes when the killed entity's
 * quest target id and code match, and IsCompletable and GetProgress only read that counter back.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    /// <summary>
    /// Counts kills of entities marked with a kill-action target id (a "questtarget" behavior's
    /// targetId, or EncounterAttrKeys.KillActionTargetId that encounter bosses carry) and of a matching code.
    /// Args: killId, entityCode ("*" or a trailing "*" match widely), need.
    /// </summary>
    public class KillActionTargetObjective : ActionObjectiveBase
    {
        /// <summary>
        /// The entityCode goes into the key as given, so differently written patterns keep separate
        /// counters.
        /// </summary>
        public static string CountKey(string killId, string entityCode) => $"vsquest:killactiontarget:{killId}:{entityCode}:count";

        private static bool TryParse(string[] args, out string killId, out string entityCode, out int need)
        {
            killId = entityCode = null;
            need = 1;
            if (args == null || args.Length < 2) return false;
            killId = args[0];
            entityCode = args[1];
            // A third arg that is not a number, or is negative, gives need 1; zero is kept, so
            // such an objective is completable at once and never counts a kill.
            if (args.Length >= 3 && (!int.TryParse(args[2], out need) || need < 0)) need = 1;
            return !string.IsNullOrWhiteSpace(killId) && !string.IsNullOrWhiteSpace(entityCode);
        }

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            if (!TryParse(args, out var killId, out var entityCode, out int need)) return false;
            var attrs = byPlayer?.Entity?.WatchedAttributes;
            return attrs != null && attrs.GetInt(CountKey(killId, entityCode), 0) >= need;
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            if (!TryParse(args, out var killId, out var entityCode, out int need)) return new List<int> { 0, 0 };
            int have = byPlayer?.Entity?.WatchedAttributes?.GetInt(CountKey(killId, entityCode), 0) ?? 0;
            // Progress is capped at need, so 5 kills with need 3 reads as {3, 3}.
            return new List<int> { Math.Min(have, need), need };
        }

        /// <summary>Counts the kill when the entity carries the objective's target id and code; returns true if counted.</summary>
        public bool TryCountKill(IPlayer byPlayer, Entity killed, string[] args)
        {
            if (!TryParse(args, out var killId, out var entityCode, out int need)) return false;
            var attrs = byPlayer?.Entity?.WatchedAttributes;
            string code = killed?.Code?.ToString();
            if (attrs == null || code == null) return false;
            string targetId = killed.GetQuestTargetId();
            // The target id must match killId, ignoring case, before the code is looked at.
            if (!string.Equals(targetId, killId, StringComparison.OrdinalIgnoreCase)) return false;
            // The code is tried with its domain and as the bare path, so an entityCode written
            // without a domain can still match.
            if (!ItemCodeMatches(code, entityCode) && !ItemCodeMatches(killed.Code.Path, entityCode)) return false;
            string key = CountKey(killId, entityCode);
            int have = attrs.GetInt(key, 0);
            // Kills past need are not counted and return false, so the stored count stays at most
            // need.
            if (have >= need) return false;
            attrs.SetInt(key, have + 1);
            // Marking the path dirty sends the new count to the client.
            attrs.MarkPathDirty(key);
            return true;
        }
    }
}
