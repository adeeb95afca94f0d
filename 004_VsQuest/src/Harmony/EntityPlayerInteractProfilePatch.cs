/*
 * On the client, sneak-interacting with another player's entity opens the player profile GUI on
 * that player. The checks run in order, and any failing one simply returns, leaving OnInteract's
 * normal result untouched.
 */
using ArcanumLib.Common;
using HarmonyLib;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using VsQuest.Gui.PlayerProfile;

namespace VsQuest.Harmony
{
    [HarmonyPatch]
    public static class EntityPlayerInteractProfilePatch
    {
        /// <summary>
        /// Harmony calls this to find the method to patch, because the class attribute names no
        /// target.
        /// </summary>
        private static MethodBase TargetMethod()
            => AccessTools.Method(typeof(EntityPlayer), nameof(EntityPlayer.OnInteract));

        public static void Postfix(
            EntityPlayer __instance,
            EntityAgent byEntity,
            ItemSlot slot,
            Vec3d hitPosition,
            EnumInteractMode mode)
        {
            if (!HarmonyPatchSwitches.EntityMiscEnabled(HarmonyPatchSwitches.EntityMisc_EntityPlayerInteractProfile)) return;
            if (mode != EnumInteractMode.Interact) return;
            // The profile GUI exists only on the client, so calls on the server stop here.
            if (byEntity?.World?.IsClient() != true) return;

            if (byEntity.World.Api is not ICoreClientAPI capi) return;
            // Only interactions made by the local player's own entity open the GUI.
            if (byEntity != capi.World.Player.Entity) return;
            if (!byEntity.Controls.Sneak) return;
            if (__instance == byEntity) return;

            var playerUid = __instance.PlayerUID;
            if (string.IsNullOrEmpty(playerUid)) return;

            var manager = capi.ModLoader.GetModSystem<PlayerProfileGuiManager>();
            if (manager == null) return;

            var gui = manager.GetGui();
            if (gui == null) return;

            // The viewed player is set before TryOpen is called.
            gui.ViewPlayer(playerUid);
            gui.TryOpen();
        }
    }
}
