/*
 * Rewrites displayed item names through two Harmony postfixes, one on
 * CollectibleObject.GetHeldItemName and one on ItemStack.GetName. Each postfix tries three sources
 * in order and stops at the first that applies: a quest name stored on the stack, then an action
 * item looked up in the static registry, then a nested localization lookup for names the game left
 * as raw keys. Quest and action-item names are wrapped in italics unless they already contain
 * markup. The helpers keep no state of their own and only rewrite the ref result.
 */
using HarmonyLib;
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsQuest.Harmony.Items
{
    /// <summary>
    /// Centralized item-name patches for action items + itemizer fallback.
    /// </summary>
    public class ItemNamePatches
    {
        /// <summary>
        /// Returns true only when it replaced __result; false leaves the name as it was and lets
        /// the caller fall through to the nested-key lookup.
        /// </summary>
        private static bool TryResolveActionItemName(ItemStack stack, ref string __result)
        {
            var collectible = stack?.Collectible;
            if (collectible?.Code == null) return false;

            string actionItemId = stack.Attributes?.GetString("brinevan:actionitemid", null);
            if (string.IsNullOrWhiteSpace(actionItemId)) return false;

            var registry = ItemSystem.StaticActionItemRegistry;
            if (registry == null || registry.Count == 0) return false;

            ActionItem actionItem = null;
            // When the stored id is not a registry key, the first entry in the registry's
            // enumeration order whose itemCode matches the stack's code, ignoring case, is used
            // instead.
            if (!registry.TryGetValue(actionItemId, out actionItem))
            {
                string code = collectible.Code.ToString();
                foreach (var entry in registry)
                {
                    if (string.Equals(entry.Value.itemCode, code, StringComparison.OrdinalIgnoreCase))
                    {
                        actionItem = entry.Value;
                        break;
                    }
                }
            }

            if (actionItem == null || string.IsNullOrWhiteSpace(actionItem.name)) return false;

            // Tries nested localization first, then Lang.Get, with any Lang.Get exception
            // swallowed; if both give nothing, the raw name is shown as written.
            string resolvedName = LocalizationUtils.GetFromNested(actionItem.name);
            if (string.IsNullOrWhiteSpace(resolvedName))
            {
                try { resolvedName = Lang.Get(actionItem.name); }
                catch { resolvedName = null; }
            }

            if (string.IsNullOrWhiteSpace(resolvedName) || resolvedName == actionItem.name)
                resolvedName = actionItem.name;

            if (string.IsNullOrWhiteSpace(resolvedName) || string.Equals(resolvedName, __result, StringComparison.Ordinal))
                return false;

            // Text containing '<' is treated as already carrying markup and is left unwrapped;
            // otherwise Sword becomes <i>Sword</i>.
            __result = resolvedName.IndexOf('<') >= 0 ? resolvedName : "<i>" + resolvedName + "</i>";
            return true;
        }

        private static void TryResolveNestedItemName(CollectibleObject collectible, ref string __result)
        {
            if (collectible?.Code == null) return;
            // A result without ':' cannot be the raw key built below, so it is left alone.
            if (__result == null || __result.IndexOf(':') < 0) return;

            string className = collectible.ItemClass.Name();
            if (className == null) return;

            string fallback = collectible.Code.Domain + ":" + className + "-" + collectible.Code.Path;
            // Acts only when the result is exactly the raw key domain:className-path; e.g. domain
            // game, class name C and path axe give game:C-axe, and the altKey game:C-axe-name is
            // tried first.
            if (!string.Equals(__result, fallback, StringComparison.Ordinal)) return;

            string altKey = collectible.Code.Domain + ":" + className + "-" + collectible.Code.Path + "-name";
            string resolved = LocalizationUtils.GetFromNested(altKey);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                __result = resolved;
                return;
            }

            // If the -name key has no translation, the bare key is looked up; if that also fails,
            // the raw key stays as the result.
            resolved = LocalizationUtils.GetFromNested(fallback);
            if (!string.IsNullOrWhiteSpace(resolved))
                __result = resolved;
        }

        [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetHeldItemName))]
        public class CollectibleObject_GetHeldItemName_ActionItem_ItemizerName_Patch
        {
            /// <summary>
            /// A quest name takes precedence over action-item and nested names, and each branch
            /// returns as soon as it sets the result.
            /// </summary>
            public static void Postfix(ItemStack itemStack, ref string __result)
            {
                if (!HarmonyPatchSwitches.ItemEnabled(HarmonyPatchSwitches.Item_CollectibleObject_GetHeldItemName)) return;
                if (itemStack == null) return;

                // Items granted by a quest carry the quest name and are shown in italics.
                if (itemStack.Attributes != null)
                {
                    string questName = itemStack.Attributes.GetString("brinevan:questName", null);
                    if (!string.IsNullOrWhiteSpace(questName))
                    {
                        string resolvedQuestName = LocalizationUtils.ResolveKeyOrText(questName);
                        __result = resolvedQuestName.IndexOf('<') >= 0 ? resolvedQuestName : "<i>" + resolvedQuestName + "</i>";
                        return;
                    }
                }

                if (TryResolveActionItemName(itemStack, ref __result)) return;

                TryResolveNestedItemName(itemStack.Collectible, ref __result);
            }
        }

        /// <summary>
        /// Applies the same quest and action-item naming to ItemStack.GetName().
        /// </summary>
        [HarmonyPatch(typeof(ItemStack), nameof(ItemStack.GetName))]
        public class ItemStack_GetName_ActionItem_ItemizerName_Patch
        {
            public static void Postfix(ItemStack __instance, ref string __result)
            {
                // Checks the same switch as the held-name patch, so one setting turns both patches
                // on or off.
                if (!HarmonyPatchSwitches.ItemEnabled(HarmonyPatchSwitches.Item_CollectibleObject_GetHeldItemName)) return;
                if (__instance == null) return;

                if (__instance.Attributes != null)
                {
                    string questName = __instance.Attributes.GetString("brinevan:questName", null);
                    if (!string.IsNullOrWhiteSpace(questName))
                    {
                        questName = LocalizationUtils.ResolveKeyOrText(questName);
                        __result = questName.IndexOf('<') >= 0 ? questName : "<i>" + questName + "</i>";
                        return;
                    }
                }

                // Follows the same fallback order as the held-name postfix: quest name, then
                // action item, then nested key.
                if (TryResolveActionItemName(__instance, ref __result)) return;

                TryResolveNestedItemName(__instance.Collectible, ref __result);
            }
        }
    }
}
