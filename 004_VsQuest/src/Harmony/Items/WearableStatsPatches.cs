using HarmonyLib;
using System.Reflection;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest.Harmony.Items
{
    /// <summary>
    /// Reaches the game's private wearable stat recalculation, so stat changes made outside the
    /// character inventory (held debuffs, stat modifier effects) are applied at once.
    /// </summary>
    public static class WearableStatsPatches
    {
        private static readonly MethodInfo UpdateWearableStats =
            AccessTools.Method(typeof(ModSystemWearableStats), "updateWearableStats");

        public static void RecalculateWearableStats(IServerPlayer player)
        {
            var system = player?.Entity?.Api?.ModLoader.GetModSystem<ModSystemWearableStats>();
            if (system == null || UpdateWearableStats == null) return;
            var inv = player.InventoryManager?.GetOwnInventory(GlobalConstants.characterInvClassName);
            UpdateWearableStats.Invoke(system, new object[] { inv, player });
        }
    }
}
