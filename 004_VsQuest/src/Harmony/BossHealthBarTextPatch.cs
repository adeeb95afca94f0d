/*
 * Widens and enlarges static text in boss health-bar dialogs by rewriting the bounds and font
 * passed to AddStaticText, then letting the original add the text.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;

namespace VsQuest.Harmony;

[HarmonyPatch(typeof(GuiComposerHelpers), nameof(GuiComposerHelpers.AddStaticText), new Type[] { typeof(GuiComposer), typeof(string), typeof(CairoFont), typeof(ElementBounds), typeof(string) })]
public static class BossHealthBarTextPatch
{
    public static bool Prefix(GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key)
    {
        if (!HarmonyPatchSwitches.BossEnabled(HarmonyPatchSwitches.Boss_BossBarLayout)) return true;
        if (composer == null || composer.DialogName == null || !composer.DialogName.StartsWith("bosshealthbar")) return true;
        // Unlike the statbar patch, there is no position check, so every non-blank static text in
        // a dialog named bosshealthbar... is resized.
        if (bounds == null || font == null || string.IsNullOrWhiteSpace(text)) return true;

        try
        {
            // Reserve more text room and enlarge the boss name.
            bounds.fixedWidth = 850;
            bounds.fixedHeight = 24;
            bounds.CalcWorldBounds();
            // The font is fitted after the new 850 by 24 bounds are computed, so it scales to the
            // enlarged box.
            font.AutoFontSize(text, bounds);
        }
        catch (Exception ex)
        {
            VsQuest.QuestLog.Swallow(ex, "bosses/boss-combat", "[BossHealthBarTextPatch]");
        }

        // On failure the error is logged, and the original still runs with whatever changes were
        // already applied.
        return true;
    }
}
