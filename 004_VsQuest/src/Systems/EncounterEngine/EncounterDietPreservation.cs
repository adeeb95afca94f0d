/*
 * Keeps a player's hunger state stable across an encounter. CaptureDiet copies saturation, the
 * five nutrition levels and max saturation from the "hunger" watched-attribute tree into a static
 * map keyed by player UID. RestoreDiet later writes them back and removes the entry. Because the
 * map is shared, a second capture before a restore overwrites the first snapshot, and Clear drops
 * an entry without restoring anything. A restore does nothing unless a capture succeeded for that
 * UID.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using VsQuest;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Preserves player diet (fruit, vegetable, grain, protein, dairy nutrition)
    /// during encounters.
    /// Captures pre-encounter nutrition and restores on encounter end.
    /// </summary>
    public static class EncounterDietPreservation
    {
        private sealed class NutritionSnapshot
        {
            public float currentSaturation;
            public float fruitLevel;
            public float vegetableLevel;
            public float grainLevel;
            public float proteinLevel;
            public float dairyLevel;
            public float maxSaturation;
        }

        /// <summary>
        /// UIDs are compared case-insensitively. An entry lives from a successful capture until
        /// RestoreDiet or Clear removes it.
        /// </summary>
        private static readonly Dictionary<string, NutritionSnapshot> pending =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Capture current nutrition levels for a player. Call before encounter starts.</summary>
        public static void CaptureDiet(IServerPlayer player)
        {
            if (player?.Entity == null) return;
            try
            {
                var hungerTree = player.Entity.WatchedAttributes?.GetTreeAttribute("hunger");
                if (hungerTree == null) return;

                // Max saturation falls back to 150 when it is absent, and that value later sets
                // the saturation floor on restore.
                pending[player.PlayerUID] = new NutritionSnapshot
                {
                    currentSaturation = hungerTree.GetFloat("currentsaturation"),
                    fruitLevel = hungerTree.GetFloat("fruitLevel"),
                    vegetableLevel = hungerTree.GetFloat("vegetableLevel"),
                    grainLevel = hungerTree.GetFloat("grainLevel"),
                    proteinLevel = hungerTree.GetFloat("proteinLevel"),
                    dairyLevel = hungerTree.GetFloat("dairyLevel"),
                    maxSaturation = hungerTree.GetFloat("maxsaturation", 150f)
                };
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[EncounterDietPreservation] Failed to capture diet for '{0}': {1}", player.PlayerUID, ex);
            }
        }

        /// <summary>Restore nutrition levels for a player. Call after encounter ends.</summary>
        public static void RestoreDiet(IServerPlayer player)
        {
            if (player?.Entity == null) return;
            if (!pending.TryGetValue(player.PlayerUID, out var snap)) return;

            try
            {
                // The snapshot is removed before the tree is read. A missing hunger tree or a
                // failure while writing still discards it, and a repeated restore becomes a no-op.
                pending.Remove(player.PlayerUID);

                var tree = player.Entity.WatchedAttributes?.GetTreeAttribute("hunger");
                if (tree == null) return;

                // Restore nutrition levels
                float restoredSaturation = tree.GetFloat("currentsaturation");
                // Saturation is never lowered: it becomes the largest of the captured value, the
                // current value and half the captured max. For example, captured 40, current 20
                // and max 150 give max(40, max(20, 75)) = 75.
                float minSatisfaction = snap.maxSaturation / 2f;
                tree.SetFloat("currentsaturation", Math.Max(snap.currentSaturation, Math.Max(restoredSaturation, minSatisfaction)));

                // Unlike saturation, the nutrition levels and max saturation are overwritten
                // outright with the captured values, so any gain or loss during the encounter is
                // discarded.
                tree.SetFloat("fruitLevel", snap.fruitLevel);
                tree.SetFloat("vegetableLevel", snap.vegetableLevel);
                tree.SetFloat("grainLevel", snap.grainLevel);
                tree.SetFloat("proteinLevel", snap.proteinLevel);
                tree.SetFloat("dairyLevel", snap.dairyLevel);
                tree.SetFloat("maxsaturation", snap.maxSaturation);

                // Marking the hunger path dirty makes the changed watched attributes sync to
                // clients.
                player.Entity.WatchedAttributes.MarkPathDirty("hunger");
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[EncounterDietPreservation] Failed to restore diet for '{0}': {1}", player.PlayerUID, ex);
            }
        }

        /// <summary>Remove pending snapshot for a player (e.g., on disconnect).</summary>
        public static void Clear(string playerUid)
        {
            // Blank UIDs are ignored, and a UID with no snapshot is a no-op.
            if (string.IsNullOrWhiteSpace(playerUid)) return;
            pending.Remove(playerUid);
        }
    }
}
