using HarmonyLib;
using ArcanumLib.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Achievements;

namespace VsQuest.Harmony.Blocks
{
    /// <summary>
    /// Fires the "translocator" interact event for the achievement system
    /// when a player fully repairs a Static Translocator on the server.
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityStaticTranslocator), nameof(BlockEntityStaticTranslocator.DoRepair))]
    public class TranslocatorRepairPatch
    {
        /// <summary>
        /// The player check comes first, so repairs done without a server player never count.
        /// </summary>
        public static void Postfix(BlockEntityStaticTranslocator __instance, Vintagestory.API.Common.IPlayer byPlayer)
        {
            if (!HarmonyPatchSwitches.BlockMiscEnabled(HarmonyPatchSwitches.BlockMisc_TranslocatorRepair)) return;

            IServerPlayer sPlayer = byPlayer as IServerPlayer;
            if (sPlayer == null)
                return;

            // Both a null Api and a client-side Api stop here, so the event only fires on the
            // server.
            if (__instance?.Api?.IsServer() != true)
                return;

            // Only count a finished repair, not partial progress.
            if (!__instance.FullyRepaired)
                return;

            ICoreServerAPI serverApi = __instance.Api as ICoreServerAPI;
            if (serverApi == null)
                return;

            // Returns silently when the achievement mod system is not loaded, so the repair itself
            // is unaffected.
            AchievementSystem achievementSystem = serverApi.ModLoader.GetModSystem<AchievementSystem>();
            if (achievementSystem == null)
                return;

            // The "translocator" key must match the interact key the achievement definitions
            // listen for.
            achievementSystem.Events.OnInteract(sPlayer, "translocator");
        }
    }
}
