/*
 * Moves the health bar in boss health-bar dialogs down before it is composed, by editing the
 * bounds passed to AddStatbar and then letting the original method run with them.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;

namespace VsQuest.Harmony;

[HarmonyPatch(typeof(GuiComposerHelpers), nameof(GuiComposerHelpers.AddStatbar), new Type[] { typeof(GuiComposer), typeof(ElementBounds), typeof(double[]), typeof(string) })]
public static class BossHealthBarStatbarPatch
{
    public static bool Prefix(GuiComposer composer, ElementBounds bounds, double[] color, string key)
    {
        if (!HarmonyPatchSwitches.BossEnabled(HarmonyPatchSwitches.Boss_BossBarLayout)) return true;
        if (composer == null || composer.DialogName == null || !composer.DialogName.StartsWith("bosshealthbar")) return true;
        // Only bounds at exactly y 18 with height 14 are moved, so other statbars keep their
        // layout. Once moved to 26, the same bounds no longer match and are not moved twice.
        if (bounds == null || bounds.fixedY != 18 || bounds.fixedHeight != 14) return true;

        try
        {
            // Slide the static statbar down so the larger boss text has clear space above it.
            bounds.fixedY = 26;
            // Recomputed so the new offset is in place before the original builds the element.
            bounds.CalcWorldBounds();
        }
        catch (Exception ex)
        {
            VsQuest.QuestLog.Swallow(ex, "bosses/boss-combat", "[BossHealthBarStatbarPatch]");
        }

        // Always true: the patch only changes the arguments, and the original still adds the
        // statbar.
        return true;
    }
}
