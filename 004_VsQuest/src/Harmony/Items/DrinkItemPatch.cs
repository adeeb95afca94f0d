/*
 * Reports drinks to the achievement system by wrapping CollectibleObject.tryEatStop. The prefix
 * saves a copy of the held stack before the original method consumes it, and Harmony passes that
 * copy to the postfix as __state. The postfix uses the copy to find what was drunk and how
 * intoxicating it is. Only a finished drink counts: it must be on the server, by an online player,
 * with intoxication above zero. Each such drink raises OnDrink once. When the drink-item switch is
 * off, both halves return at once, so nothing is captured or fired.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using ArcanumLib.Common;

namespace VsQuest.Harmony.Items
{
    /// <summary>
    /// Item miscellaneous patches (DrinkItem implementation).
    /// </summary>
    [HarmonyPatch(typeof(CollectibleObject), "tryEatStop")]
    public class DrinkItemPatch
    {
        public static void Prefix(ItemSlot slot, ref ItemStack __state)
        {
            if (!HarmonyPatchSwitches.ItemMiscEnabled(HarmonyPatchSwitches.ItemMisc_DrinkItem)) return;
            // The copy is taken before the original runs, so the postfix still sees the stack as
            // it was even after eating shrinks or empties the slot.
            __state = slot?.Itemstack?.Clone();
        }

        public static void Postfix(CollectibleObject __instance, float secondsUsed, ItemSlot slot, EntityAgent byEntity, ItemStack __state)
        {
            if (!HarmonyPatchSwitches.ItemMiscEnabled(HarmonyPatchSwitches.ItemMisc_DrinkItem)) return;
            TryFireDrinkEvent(__instance, secondsUsed, slot, byEntity, __state);
        }

        public static void TryFireDrinkEvent(
            CollectibleObject collectible,
            float secondsUsed,
            ItemSlot slot,
            EntityAgent byEntity,
            ItemStack consumedStack)
        {
            // A use shorter than 0.95 seconds is treated as an interrupted drink and ignored.
            if (secondsUsed < 0.95f) return;
            if (byEntity?.Api?.IsServer() != true) return;
            if (slot == null) return;
            if (consumedStack == null) return;

            if (byEntity is not EntityPlayer player) return;

            var serverApi = byEntity.Api as ICoreServerAPI;
            // Only players the quest service lists as online can receive the event.
            var targetPlayer = Services.QuestOnlinePlayers.GetByUid(player.PlayerUID);
            if (targetPlayer == null) return;

            float intoxication;
            // A liquid container's drink is its liquid, not the container.
            ItemStack drunk = consumedStack;

            // For a liquid container the intoxication is read per litre from the liquid's
            // containable props. For any other item it comes from the item's own nutrition
            // properties.
            if (collectible is BlockLiquidContainerBase container)
            {
                drunk = container.GetContent(consumedStack);
                var props = drunk == null ? null : BlockLiquidContainerBase.GetContainableProps(drunk);
                intoxication = props?.NutritionPropsPerLitre?.Intoxication ?? 0f;
            }
            else
            {
                var nutrition = collectible.GetNutritionProperties(byEntity.World, consumedStack, byEntity);
                intoxication = nutrition?.Intoxication ?? 0f;
            }

            // Missing props give 0, so items without intoxication never fire.
            if (intoxication <= 0f) return;

            // "alcohol" is used only when the drunk stack has no collectible code.
            var drinkCode = drunk.Collectible?.Code?.ToString() ?? "alcohol";

            var drinkSys = serverApi.ModLoader.GetModSystem<VsQuest.Achievements.AchievementSystem>();
            drinkSys?.Events.OnDrink(targetPlayer, drinkCode, 1);
        }
    }
}
