/*
 * Prefixes NpcControl's private Event_OnPlayerInteractEntity. For mode 1 clicks by server players
 * on an EntityPlayerBot, or on an EntityAnimalBot with the seraph-faceless shape, it writes the
 * entity id into NpcControl's private per-player dictionary via reflection. It then marks handling
 * as Handled and skips the original. Every other interaction runs vanilla. Reflection errors are
 * passed to QuestLog.Swallow instead of propagating.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace VsQuest.Harmony
{
    /// <summary>
    /// Re-routes clicks on our NPC entities away from NpcControl's edit-mode path so
    /// quest NPCs (seraph-faceless helpers, EntityPlayerBot) keep their
    /// quest-interaction prompt instead of opening NPC edit UI.
    /// </summary>
    [HarmonyPatch(typeof(Vintagestory.ServerMods.NpcControl), "Event_OnPlayerInteractEntity")]
    public static class NpcControlPatch
    {
        /// <summary>
        /// This cache is reused until an instance of a different runtime type arrives.
        /// </summary>
        private static FieldInfo currentEntityField;
        private static Type currentEntityFieldOwner;

        [HarmonyPrefix]
        public static bool Prefix(Entity entity, IPlayer byPlayer, int mode, object __instance, ref EnumHandling handling)
        {
            if (!HarmonyPatchSwitches.EntityMiscEnabled(HarmonyPatchSwitches.EntityMisc_NpcControl)) return true;
            // Only mode 1 from a server-side player is intercepted. Other modes and other player
            // types fall through.
            if (mode != 1 || !(byPlayer is IServerPlayer)) return true;

            if (entity is EntityPlayerBot)
            {
                StoreCurrentEntity(__instance, byPlayer, entity);
                handling = EnumHandling.Handled;
                return false;
            }

            // The shape base is compared as an exact, case-sensitive string. The == true check
            // treats any null along the chain as no match.
            if (entity is EntityAnimalBot && entity.Properties?.Client?.Shape?.Base?.ToString()?.Equals("game:entity/humanoid/seraph-faceless") == true)
            {
                StoreCurrentEntity(__instance, byPlayer, entity);
                handling = EnumHandling.Handled;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps the player's dictionary entry pointing at this entity even though the original
        /// handler is skipped.
        /// </summary>
        private static void StoreCurrentEntity(object npcControlInstance, IPlayer byPlayer, Entity entity)
        {
            try
            {
                var type = npcControlInstance.GetType();
                if (currentEntityField == null || currentEntityFieldOwner != type)
                {
                    // If the field is not found, null is cached, and the null check above retries
                    // the lookup on the next call.
                    currentEntityField = type.GetField("currentEntityIdByPlayerUid", BindingFlags.NonPublic | BindingFlags.Instance);
                    currentEntityFieldOwner = type;
                }
                var dict = currentEntityField?.GetValue(npcControlInstance) as System.Collections.Generic.Dictionary<string, long>;
                if (dict == null) return;
                // The indexer overwrites any earlier entity id stored for the same player UID.
                dict[byPlayer.PlayerUID] = entity.EntityId;
            }
            catch (Exception e)
            {
                QuestLog.Swallow(e, "quests/quest-events", "[NpcControlPatch]", null);
            }
        }
    }
}
