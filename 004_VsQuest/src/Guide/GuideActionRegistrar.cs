/*
 * Registers three guide quest actions with the quest system's registry under the names quest
 * messages use: "guidecheck", "guidegui" and "teleportto". It logs success, or logs the caught
 * exception if registration fails.
 */
using System;
using Vintagestory.API.Server;

namespace VsQuest.Guide
{
    public static class GuideActionRegistrar
    {
        public static void RegisterGuideActions(ICoreServerAPI sapi)
        {
            try
            {
                // If the quest system or its registry is missing, the null-conditional calls skip
                // registration silently, yet the success notice below is still logged.
                QuestSystem questSystem = sapi.ModLoader.GetModSystem<QuestSystem>();
                questSystem?.RegistryService?.RegisterAction("guidecheck", new GuideCheckAction());
                questSystem?.RegistryService?.RegisterAction("guidegui", new GuideOpenGuiAction());
                questSystem?.RegistryService?.RegisterAction("teleportto", new TeleportToGuidePointAction());

                sapi.Logger.Notification("[GuideActionRegistrar] Registered guide actions.");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[GuideActionRegistrar] Failed to register guide actions: {0}", ex);
            }
        }
    }
}
