/*
 * Blocks shift-placing flagged quest items and soulbound items as ground storage by prefixing the
 * ground-storable behaviour's Interact. The target type and method are looked up by name at run
 * time, so the patch attaches only when both exist. When an item is blocked, the interaction is
 * marked handled, and both later handlers and the original are prevented.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ArcanumLib.Common;
using ArcanumLib.Core;
using VsQuest;
using Vintagestory.API.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.API.Common.Entities;
namespace VsQuest.Harmony
{
    public class QuestItemGroundStorageBlockPatch
    {
        /// <summary>
        /// Yields no method when either the type or its Interact method cannot be resolved.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            Type? groundStorableType = HarmonyLib.AccessTools.TypeByName("Vintagestory.GameContent.CollectibleBehaviorGroundStorable");
            if (groundStorableType == null) yield break;

            var interactMethod = HarmonyLib.AccessTools.Method(groundStorableType, "Interact");
            if (interactMethod != null) yield return interactMethod;
        }

        [HarmonyPatch]
        public class Interact_Patch
        {
            /// <summary>
            /// Delegates to the outer class's private helper, which a nested class is allowed to
            /// call.
            /// </summary>
            public static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
                QuestItemGroundStorageBlockPatch.TargetMethods();

            public static bool Prefix(ItemSlot itemslot, EntityAgent byEntity,
                BlockSelection blockSel, EntitySelection entitySel, bool firstEvent,
                ref EnumHandHandling handHandling, ref EnumHandling handling)
            {
                if (!HarmonyPatchSwitches.QuestItemGroundStorageBlockEnabled(
                        HarmonyPatchSwitches.QuestItemGroundStorageBlock_CollectibleBehaviorGroundStorable_Interact)) return true;
                if (itemslot?.Itemstack == null) return true;
                // Only shift-interactions are checked; null Controls or an unpressed shift lets
                // the original run.
                if (byEntity == null || byEntity.Controls?.ShiftKey != true) return true;

                // Either test is enough to block the item: the action-item ground-storage flag or
                // soulbound status.
                if (ItemAttributeUtils.IsActionItemBlockedGroundStorage(itemslot.Itemstack) ||
                    VsQuest.SoulboundItems.IsSoulbound(itemslot.Itemstack))
                {
                    // Together with returning false, these stop the default placement, later
                    // behaviours and the original Interact.
                    handHandling = EnumHandHandling.PreventDefault;
                    handling = EnumHandling.PreventSubsequent;
                    return false;
                }

                return true;
            }
        }
    }
}
