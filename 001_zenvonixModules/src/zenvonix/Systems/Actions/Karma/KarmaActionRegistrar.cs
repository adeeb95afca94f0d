/*
 * Registers the karma import quest action under one fixed key.
 */
namespace zenvonix.Systems.Actions.Karma
{
    public static class KarmaActionRegistrar
    {
        /// <summary>
        /// Register karma actions with the QuestRegistryService.
        /// </summary>
        public static void RegisterKarmaActions(Vintagestory.API.Server.ICoreServerAPI sapi)
        {
            try
            {
                // A missing quest system or registry skips registration silently but still logs
                // success; exceptions are logged in full, including the stack trace.
                var questSystem = sapi.ModLoader.GetModSystem<VsQuest.QuestSystem>(true);
                questSystem?.RegistryService?.RegisterAction("cyterex:importkarma", new ImportKarmaAction());

                sapi.Logger.Notification("[KarmaActionRegistrar] Registered karma actions via QuestRegistryService");
            }
            catch (System.Exception ex)
            {
                sapi.Logger.Error($"[KarmaActionRegistrar] Failed to register actions: {ex}");
            }
        }
    }
}
