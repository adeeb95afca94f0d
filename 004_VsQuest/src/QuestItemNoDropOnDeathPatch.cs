using System;
using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>
    /// One-time keep-inventory flags for the player death inventory hook
    /// (QuestItemNoDropOnDeathPatchesCoreConfig.PlayerInventoryManager_OnDeath): an encounter sets
    /// the flag so the player's next death keeps the inventory.
    /// </summary>
    public static class QuestItemNoDropOnDeathPatch
    {
        private static readonly HashSet<string> keepOnce = new HashSet<string>(StringComparer.Ordinal);

        public static void SetKeepInventoryOnce(string playerUid)
        {
            if (!string.IsNullOrEmpty(playerUid)) lock (keepOnce) keepOnce.Add(playerUid);
        }

        public static void ClearKeepInventoryOnce(string playerUid)
        {
            if (playerUid != null) lock (keepOnce) keepOnce.Remove(playerUid);
        }

        /// <summary>True (and the flag cleared) when this death keeps the inventory.</summary>
        public static bool ConsumeKeepInventoryOnce(string playerUid)
        {
            if (playerUid == null) return false;
            lock (keepOnce) return keepOnce.Remove(playerUid);
        }
    }
}
