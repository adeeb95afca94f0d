using ArcanumLib.Common;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace VsQuest.Harmony
{
    /// <summary>
    /// Localization fallback for quest NPC nametags.
    ///
    /// This patch short-circuits EntityBehaviorNameTag.DisplayName on the client for
    /// entities whose code is in our shared quest NPC domain. It resolves the
    /// `game:nametag-&lt;code&gt;` lang key; if the entry is missing (the lookup is empty
    /// or echoes the key back), the vanilla display name is used instead.
    /// </summary>
    [HarmonyPatch(typeof(EntityBehaviorNameTag), "get_DisplayName")]
    public static class NpcNameTagLocalizePatch
    {
        public static bool Prefix(EntityBehaviorNameTag __instance, ref string __result)
        {
            if (!HarmonyPatchSwitches.EntityMiscEnabled(HarmonyPatchSwitches.EntityMisc_NpcNameTagLocalize)) return true;
            try
            {
                var entity = __instance?.entity;
                if (entity == null) return true;
                // This only applies on the client. Server-side lookups always keep the vanilla
                // name.
                if (entity.Api?.IsClient() != true) return true;
                if (!EntityPrefixAndCreatureNamePatch.IsQuestDomain(entity.Code?.Domain)) return true;

                // Only intervene on quest NPCs with the BehaviorQuestGiver; other entities
                // (vigil-event triggers etc.) keep their own localized name path.
                var qg = entity.GetBehavior<EntityBehaviorQuestGiver>();
                if (qg == null) return true;

                var path = entity.Code?.Path;
                if (string.IsNullOrWhiteSpace(path)) return true;

                // Quest NPC names use the game:nametag-<code> key.
                var vsKey = "game:nametag-" + path;

                // For an entity with path "guard" the key is "game:nametag-guard".
                var resolved = LocalizationUtils.GetSafe(vsKey);
                // A missing entry comes back empty or as the key itself, compared
                // case-insensitively. Either way the vanilla display name is kept.
                if (string.IsNullOrWhiteSpace(resolved) || string.Equals(resolved, vsKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // Setting __result and returning false replaces the getter's result without
                // running vanilla code.
                __result = resolved;
                return false;
            }
            catch
            {
                // Any failure falls back to the vanilla getter rather than hiding the name.
                return true;
            }
        }
    }
}
