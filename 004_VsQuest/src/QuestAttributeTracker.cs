using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Tracks WatchedAttribute keys set on a player's entity for a quest and
    /// removes them again when the quest's state is cleaned up.
    ///
    /// <para>
    /// Each recorded key is stored in a per-quest tracker string array
    /// (<c>brinevan:questattrs:&lt;questId&gt;</c>) on the entity. Cleanup
    /// reads the tracker, removes each recorded key, then removes the tracker.
    /// </para>
    /// </summary>
    public static class QuestAttributeTracker
    {
        private const string TrackerKeyPrefix = "brinevan:questattrs:";

        /// <summary>
        /// Record an attribute key (and an optional second key) under the quest's
        /// tracker list. The list keeps the union of all recorded keys.
        /// </summary>
        public static void Record(IServerPlayer player, string questId, string attributeKey, string onceKey = null)
        {
            if (player?.Entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(questId)) return;
            if (string.IsNullOrWhiteSpace(attributeKey)) return;

            var tree = player.Entity.WatchedAttributes;
            string trackerKey = TrackerKeyPrefix + questId;
            // Duplicates are caught with an exact, case-sensitive string match.
            var existing = tree.GetStringArray(trackerKey, Array.Empty<string>())?.ToList() ?? new List<string>();
            if (!existing.Contains(attributeKey)) existing.Add(attributeKey);
            if (!string.IsNullOrWhiteSpace(onceKey) && !existing.Contains(onceKey))
                existing.Add(onceKey);
            // The whole array is written back on every call, so the last writer wins if two calls
            // race.
            tree.SetStringArray(trackerKey, existing.ToArray());
            tree.MarkPathDirty(trackerKey);
        }

        /// <summary>
        /// Remove every recorded attribute key for this quest plus the tracker
        /// itself.
        /// </summary>
        public static void RemoveForQuest(IServerPlayer player, string questId)
        {
            if (player?.Entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(questId)) return;
            // Off the server this returns before removing anything, including the tracker.
            if (!(player.Entity.Api is ICoreServerAPI sapi)) return;

            var tree = player.Entity.WatchedAttributes;
            string trackerKey = TrackerKeyPrefix + questId;
            var recorded = tree.GetStringArray(trackerKey, Array.Empty<string>());

            // Each recorded key is removed before the tracker, because the tracker is the only
            // list of what to remove.
            if (recorded != null && recorded.Length > 0)
            {
                foreach (var k in recorded)
                {
                    if (string.IsNullOrWhiteSpace(k)) continue;
                    tree.RemoveAttribute(k);
                    tree.MarkPathDirty(k);
                }
            }
            // The tracker is removed even when it was empty or missing.
            tree.RemoveAttribute(trackerKey);
            tree.MarkPathDirty(trackerKey);

            // Mirror the cleanup into the player's stored variables and resend them.
            var varsys = sapi.ModLoader.GetModSystem<VariablesModSystem>();
            if (varsys?.VarData?.PlayerVariables != null &&
                varsys.VarData.PlayerVariables.TryGetValue(player.PlayerUID, out var evars) &&
                evars?.Variables != null)
            {
                // The same recorded keys are also dropped from the player's stored variables, so
                // both copies agree.
                if (recorded != null)
                {
                    foreach (var k in recorded)
                    {
                        if (string.IsNullOrWhiteSpace(k)) continue;
                        evars.Variables.Remove(k);
                    }
                }
                evars.Variables.Remove(trackerKey);
            }
            if (varsys?.VarData != null)
            {
                // The full variable data is resent whenever it exists, even if this player had no
                // entry.
                sapi.Network.GetChannel("variable")?.SendPacket(varsys.VarData, player);
            }
        }

        /// <summary>
        /// Remove every tracked quest attribute the player has on their entity,
        /// regardless of which quest recorded it.
        /// </summary>
        public static void RemoveAllForPlayer(IServerPlayer player)
        {
            if (player?.Entity?.WatchedAttributes == null) return;
            var tree = player.Entity.WatchedAttributes;
            // A snapshot is taken because RemoveForQuest changes the tree while the keys are being
            // walked.
            var keys = tree.Keys.ToList();
            var trackerKeys = new List<string>();
            foreach (var k in keys)
            {
                if (k?.StartsWith(TrackerKeyPrefix) == true) trackerKeys.Add(k);
            }
            foreach (var tk in trackerKeys)
            {
                // Stripping the prefix recovers the questId, for example
                // "brinevan:questattrs:q1" gives "q1".
                RemoveForQuest(player, tk.Substring(TrackerKeyPrefix.Length));
            }
        }
    }
}
