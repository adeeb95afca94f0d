/*
 * Adds two quest actions, one for duel stats and one for a duel leaderboard, to the quest system's
 * registry under fixed cyterex: keys.
 */
using System;
using CyterexServerMods.Modules.Duel.Actions;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace zenvonix.Systems.Actions.Duel
{
    /// <summary>
    /// Registers duel-related quest actions with the QuestRegistryService.
    /// </summary>
    public static class DuelActionRegistrar
    {
        /// <summary>
        /// Register duel actions with the QuestRegistryService.
        /// </summary>
        public static void RegisterDuelActions(ICoreServerAPI sapi)
        {
            try
            {
                // The null-conditional calls make a missing quest system or registry a silent
                // no-op, yet the success notice below is still logged; only an exception reaches
                // the error log.
                var questSystem = sapi.ModLoader.GetModSystem<VsQuest.QuestSystem>(true);
                questSystem?.RegistryService?.RegisterAction("cyterex:showduelstats", new DuelStatsAction());
                questSystem?.RegistryService?.RegisterAction("cyterex:showduelleaderboard", new DuelLeaderboardAction());
                
                sapi.Logger.Notification("[DuelActionRegistrar] Registered duel actions via QuestRegistryService");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[DuelActionRegistrar] Failed to register actions: " + ex.Message);
            }
        }
    }
}
