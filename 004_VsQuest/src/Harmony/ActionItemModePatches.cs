/*
 * Replaces the vanilla tool-mode behaviour for any item stack whose attributes give a mode list
 * through ItemModeManager.TryGetModes. On the client, GetToolModes returns skill items built from
 * those modes. GetToolMode reports the active index stored on the stack. SetToolMode stores a
 * clamped index and skips the original method. Each patch checks its own HarmonyPatchSwitches
 * entry first, and when a check fails it leaves the vanilla result or call untouched.
 */
using HarmonyLib;
using ArcanumLib.Items;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VsQuest.Harmony
{
    public class ActionItemModePatches
    {
        [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetToolModes))]
        public class CollectibleObject_GetToolModes_ActionItemModes_Patch
        {
            /// <summary>
            /// The postfix runs after vanilla and overwrites __result only when every guard passes,
            /// so items without modes keep their normal tool modes.
            /// </summary>
            public static void Postfix(CollectibleObject __instance, ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel, ref SkillItem[] __result)
            {
                if (!HarmonyPatchSwitches.ActionItemModeEnabled(HarmonyPatchSwitches.ActionItemMode_CollectibleObject_GetToolModes_ActionItemModes)) return;
                if (slot?.Itemstack?.Attributes == null) return;
                if (!ItemModeManager.TryGetModes(slot.Itemstack.Attributes, out var modes, CyterexItemModeConfig.Config)) return;
                // Building the skill items needs the client API taken from the player's entity.
                // Without it, the vanilla array is kept.
                if (!(forPlayer?.Entity?.Api is ICoreClientAPI capi)) return;
                __result = ItemModeManager.GetToolModeSkillItems(capi, modes, CyterexItemModeConfig.Config);
            }
        }

        [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetToolMode))]
        public class CollectibleObject_GetToolMode_ActionItemModes_Patch
        {
            public static void Postfix(CollectibleObject __instance, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, ref int __result)
            {
                if (!HarmonyPatchSwitches.ActionItemModeEnabled(HarmonyPatchSwitches.ActionItemMode_CollectibleObject_GetToolMode_ActionItemModes)) return;
                if (slot?.Itemstack?.Attributes == null) return;
                if (!ItemModeManager.TryGetModes(slot.Itemstack.Attributes, out var modes, CyterexItemModeConfig.Config)) return;
                // The mode count is passed along with the attributes, so the reported index
                // belongs to the same list that GetToolModes builds.
                __result = ItemModeManager.GetActiveModeIndex(slot.Itemstack.Attributes, modes.Count, CyterexItemModeConfig.Config);
            }
        }

        [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.SetToolMode))]
        public class CollectibleObject_SetToolMode_ActionItemModes_Patch
        {
            /// <summary>
            /// Returning false skips vanilla SetToolMode for mode-carrying items. Returning true
            /// lets the original run.
            /// </summary>
            public static bool Prefix(CollectibleObject __instance, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
            {
                if (!HarmonyPatchSwitches.ActionItemModeEnabled(HarmonyPatchSwitches.ActionItemMode_CollectibleObject_SetToolMode_ActionItemModes)) return true;
                if (slot?.Itemstack?.Attributes == null) return true;
                if (!ItemModeManager.TryGetModes(slot.Itemstack.Attributes, out var modes, CyterexItemModeConfig.Config)) return true;

                // The incoming index is clamped into the mode list before it is stored. For
                // example, with 3 modes, 5 becomes 2 and -1 becomes 0.
                var index = toolMode;
                if (index < 0) index = 0;
                if (index >= modes.Count) index = modes.Count - 1;
                ItemModeManager.SetActiveModeIndex(slot, index, CyterexItemModeConfig.Config);
                return false;
            }
        }
    }
}
