using System;
using ArcanumLib.Gui.Controls;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace VsQuest.Harmony.Dialogue
{
    // Drives the Arcanum scrollbar in place of the vanilla one: sizes it to the
    // clip and text heights and moves it to the end of the text.
    [HarmonyPatch(typeof(GuiDialogueDialog), "updateScrollbarBounds")]
    public static class GuiDialogueDialog_UpdateScrollbar_Patch
    {
        static bool Prefix(GuiDialogueDialog __instance)
        {
            if (!HarmonyPatchSwitches.DialogueEnabled(HarmonyPatchSwitches.Dialogue_GuiDialogueDialogUpdateScrollbar)) return true;
            // The patch applies only when the Arcanum scrollbar is present. Vanilla dialogues fall
            // through to the original method.
            var arcanum = __instance.SingleComposer?.GetElement("scrollbar")
                as ArcanumScrollbar;
            if (arcanum == null) return true; // vanilla path

            var textElem = AccessTools.Field(typeof(GuiDialogueDialog), "textElem")
                .GetValue(__instance) as GuiElementRichtext;
            // If the text or clip is missing, the vanilla method is still skipped. Vanilla would
            // look for its own scrollbar, which the Arcanum composer does not have.
            if (textElem == null) return false;

            var clipBounds = AccessTools.Field(typeof(GuiDialogueDialog), "clipBounds")
                .GetValue(__instance) as Vintagestory.API.Client.ElementBounds;
            if (clipBounds == null) return false;

            arcanum.SetHeights((float)clipBounds.fixedHeight, (float)textElem.Bounds.fixedHeight);
            // This scrolls to the bottom, so the newest text shows. For example, a 700-high text
            // in a 436 clip gives position 264. Text shorter than the clip gives 0.
            arcanum.SetScrollbarPosition(
                Math.Max(0f, (float)textElem.Bounds.fixedHeight - (float)clipBounds.fixedHeight));
            return false;
        }
    }
}
