/*
 * Records which player is behind the current slot activation in a thread-static field. Prefixes on
 * InventoryBase.ActivateSlot and ItemSlot.ActivateSlot store op.ActingPlayer before the original
 * runs, and postfixes reset the field to null afterwards. Code running on the same thread during
 * that call can read ActingPlayer. Set and Clear are only called while the matching switch is
 * enabled.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;

namespace VsQuest.Harmony
{
    public static class ItemMoveActingPlayerContext
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, which starts as null, so activations on
        /// different threads do not see each other's player.
        /// </summary>
        [ThreadStatic] public static IPlayer ActingPlayer;

        public static void Set(IPlayer player)
        {
            ActingPlayer = player;
        }

        public static void Clear()
        {
            ActingPlayer = null;
        }
    }

    public class ItemMoveActingPlayerContextPatch
    {
        [HarmonyPatch(typeof(InventoryBase), nameof(InventoryBase.ActivateSlot))]
        public class InventoryBase_ActivateSlot_Patch
        {
            public static void Prefix(ref ItemStackMoveOperation op)
            {
                if (!HarmonyPatchSwitches.ItemMoveActingPlayerContextEnabled(HarmonyPatchSwitches.ItemMoveActingPlayerContext_InventoryBase_ActivateSlot)) return;
                // A null op stores null, the same state as no activation.
                ItemMoveActingPlayerContext.Set(op?.ActingPlayer);
            }

            public static void Postfix()
            {
                if (!HarmonyPatchSwitches.ItemMoveActingPlayerContextEnabled(HarmonyPatchSwitches.ItemMoveActingPlayerContext_InventoryBase_ActivateSlot)) return;
                // Clear sets null rather than restoring an earlier value. If one activation runs
                // inside the other, the inner postfix nulls the player before the outer call
                // finishes.
                ItemMoveActingPlayerContext.Clear();
            }
        }

        [HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.ActivateSlot))]
        public class ItemSlot_ActivateSlot_Patch
        {
            public static void Prefix(ref ItemStackMoveOperation op)
            {
                if (!HarmonyPatchSwitches.ItemMoveActingPlayerContextEnabled(HarmonyPatchSwitches.ItemMoveActingPlayerContext_ItemSlot_ActivateSlot)) return;
                ItemMoveActingPlayerContext.Set(op?.ActingPlayer);
            }

            public static void Postfix()
            {
                if (!HarmonyPatchSwitches.ItemMoveActingPlayerContextEnabled(HarmonyPatchSwitches.ItemMoveActingPlayerContext_ItemSlot_ActivateSlot)) return;
                ItemMoveActingPlayerContext.Clear();
            }
        }

    }
}
