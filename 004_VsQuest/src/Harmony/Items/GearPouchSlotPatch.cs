/*
 * Handles right-clicking a gear pouch slot with an empty source slot by taking one item out of the
 * pouch. On success it reports one moved item and returns false to skip the original method;
 * otherwise vanilla handling runs.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace VsQuest.Harmony.Items
{
	[HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.ActivateSlotRightClick))]
	public class GearPouchSlotPatch
	{
		public static bool Prefix(ItemSlot __instance, ItemSlot sourceSlot, ref ItemStackMoveOperation op)
		{
			// only takeout (empty hand presses the pouch slot) - vanilla paste handles filling
			if (sourceSlot == null || !sourceSlot.Empty) return true;
			if (!(__instance?.Itemstack?.Collectible is ItemGearPouch pouch)) return true;
			if (ItemGearPouch.GetCount(__instance.Itemstack) <= 0) return true;

			if (!pouch.TryTakeOneInto(__instance, sourceSlot, op.World)) return true;

			op.MovedQuantity = 1;
			return false;
		}
	}
}
