/*
 * Replaces the dialogue window layout for NPCs carrying EntityBehaviorQuestGiver with an
 * Arcanum-themed one; other NPCs keep vanilla Compose. The prefix reads the dialog's private
 * npcEntity through cached reflection handles, and ComposeAshen builds a composer with a title
 * bar, a framed clipped rich-text area, an Arcanum scrollbar and a goodbye button. It then writes
 * the clip bounds and rich-text element back into the dialog's private fields so
 * GuiDialogueDialog_UpdateScrollbar_Patch and other readers of those fields work on the new
 * elements.
 */
using System;
using System.Reflection;
using ArcanumLib.Common;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Theme;
using Cairo;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest.Harmony.Dialogue
{
    [HarmonyPatch(typeof(GuiDialogueDialog), "Compose")]
    public static class GuiDialogueDialog_Compose_Patch
    {
        /// <summary>
        /// Reflection handles, resolved once by EnsureReflection and shared by every dialog.
        /// </summary>
        private static FieldInfo fiNpcEntity;
        private static FieldInfo fiClipBounds;
        private static FieldInfo fiTextElem;
        private static MethodInfo miUpdateScrollbar;
        private static MethodInfo miOnNewScrollbar;

        /// <summary>
        /// Returning false skips vanilla Compose; returning true lets it run.
        /// </summary>
        static bool Prefix(GuiDialogueDialog __instance)
        {
            if (!HarmonyPatchSwitches.DialogueEnabled(HarmonyPatchSwitches.Dialogue_GuiDialogueDialogCompose)) return true;
            try
            {
                EnsureReflection();
                var npcEntity = fiNpcEntity.GetValue(__instance) as EntityAgent;

                bool isAshenNPC = npcEntity != null && npcEntity.GetBehavior<EntityBehaviorQuestGiver>() != null;
                if (!isAshenNPC)
                {
                    return true;
                }

                ComposeAshen(__instance);
                // The custom layout is complete, so vanilla Compose must not build a second one.
                return false;
            }
            catch (Exception ex)
            {
                var capi = AccessTools.Field(typeof(GuiDialog), "capi")?.GetValue(__instance) as ICoreClientAPI;
                QuestLog.Warning("system/errors", "[Ashen] dialogue compose patch failed, falling back: " + ex);
                // Any exception falls back to vanilla Compose rather than leaving the dialog
                // without a layout.
                return true;
            }
        }

        private static void ComposeAshen(GuiDialogueDialog dlg)
        {
            EnsureReflection();

            var capi = (ICoreClientAPI)AccessTools.Field(typeof(GuiDialog), "capi").GetValue(dlg);
            var npcEntity = (EntityAgent)fiNpcEntity.GetValue(dlg);

            // Removes earlier composers so a recompose does not stack a second layout.
            dlg.ClearComposers();

            // The dialog sizes itself to the fixed child boxes below plus the standard padding.
            ElementBounds mainBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            mainBounds.BothSizing = ElementSizing.FitToChildren;

            // Anchored to the right middle of the screen, pulled inward by the screen padding.
            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.RightMiddle)
                .WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, 0.0);

            // Starts 36 below the top to leave room for the title bar; 510 high reaches past the
            // button row at 508.
            ElementBounds fullMainBounds = ElementBounds.Fixed(0.0, 36.0, 600.0, 510.0);
            fullMainBounds.WithParent(mainBounds);

            // The card frame is 460 high, ending at 36 + 460 = 496, 12 above the button row.
            ElementBounds scrollable = ElementBounds.Fixed(0.0, 36.0, 600.0, 460.0);
            scrollable.WithParent(mainBounds);

            // Inset 12 from the card on each side: 12 + 564 = 576, which leaves the strip at 582
            // free for the scrollbar.
            ElementBounds inscrollBounds = ElementBounds.Fixed(12.0, 48.0, 564.0, 436.0);
            inscrollBounds.WithParent(mainBounds);

            // Bounds of the rich text inside the clip, 548 wide, so the text stays 16 narrower
            // than the clipped area.
            ElementBounds clipBounds = ElementBounds.Fixed(0.0, 0.0, 548.0, 436.0);

            // Same top and height as the clipped area, so scrollbar and text align; 582 + 8 = 590
            // stays inside the 600-wide card.
            ElementBounds scrollbarBounds = ElementBounds.Fixed(582.0, 48.0, 8.0, 436.0);
            scrollbarBounds.WithParent(mainBounds);

            // 508 + 36 puts the button's bottom at 544.
            int buttonsHeight = 508;
            ElementBounds buttonBounds = ElementBounds.Fixed(0.0, buttonsHeight, 160.0, 36.0);
            buttonBounds.WithParent(mainBounds);

            string name = npcEntity.GetBehavior<EntityBehaviorNameTag>()?.DisplayName;
            // Tries the "tradingwindow-<entity code path>" key with the name tag as its argument;
            // a blank result falls back to the raw name, or "" without a name tag.
            string maybeLangCode = LocalizationUtils.GetSafeMatchingStrictDomains("tradingwindow-" + npcEntity.Code.Path, new object[] { name });
            if (string.IsNullOrWhiteSpace(maybeLangCode))
                maybeLangCode = name ?? "";
            CairoFont mainTextFont = CairoFont.WhiteSmallText();
            // Secondary theme text colour, forced fully opaque.
            mainTextFont.Color = new double[] { ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 1.0 };

            // The key includes the entity id, so dialogs for different NPCs get distinct composer
            // keys.
            GuiComposer compo = capi.Gui.CreateCompo("dialogue-" + npcEntity.EntityId, dialogBounds)
                .AddArcanumDialogBackground(mainBounds, true, true)
                .AddDialogTitleBar(maybeLangCode, () => dlg.TryClose())
                .BeginChildElements(mainBounds)

                .AddStaticCustomDraw(fullMainBounds, new DrawDelegateWithBounds(
                    (ctx, surface, b) =>
                    {
                    }))

                .AddStaticCustomDraw(scrollable, new DrawDelegateWithBounds(
                    (ctx, surface, b) =>
                    {
                        // Corner radius of 8 scaled units; the inner stroke below uses 8 - 2 = 6
                        // so it follows the outer curve 2 units inside.
                        double d = GuiElement.scaled(8.0);
                        var r = b.drawX;
                        var t = b.drawY;
                        var w = b.OuterWidth;
                        var h = b.OuterHeight;
                        ArcanumGuiTheme.DrawCardBounds(ctx, b, ArcanumGuiTheme.SurfaceCard.WithAlpha(0.45), ArcanumGuiTheme.BorderShadow.WithAlpha(0.55), GuiElement.scaled(1.0));
                        ArcanumGuiTheme.StrokeRoundedRect(ctx, r + GuiElement.scaled(2.0), t + GuiElement.scaled(2.0), w - GuiElement.scaled(4.0), h - GuiElement.scaled(4.0), d - GuiElement.scaled(2.0), ArcanumGuiTheme.BorderSilver.WithAlpha(0.45), GuiElement.scaled(1.0));
                        ArcanumGuiTheme.DrawCornerOrnament(ctx, r, t, w, h, GuiElement.scaled(8.0), ArcanumGuiTheme.BorderSilver.WithAlpha(0.65));
                    }))

                .BeginClip(inscrollBounds)
                .AddRichtext("", mainTextFont, clipBounds, "dialogueText")
                .EndClip()

                .AddArcanumScrollbar(value => miOnNewScrollbar?.Invoke(dlg, new object[] { value }), scrollbarBounds, "scrollbar")
                .AddArcanumButton(Lang.Get("Goodbye!", Array.Empty<object>()), () => { dlg.TryClose(); return true; }, buttonBounds)
                .EndChildElements()
                .Compose(true);

            // Stored under "single", the key SingleComposer reads, which the scrollbar patch uses
            // to find the "scrollbar" element.
            dlg.Composers["single"] = compo;

            // The clipped area, 436 high, is stored as the dialog's clipBounds, not the rich-text
            // bounds; the scrollbar patch takes its fixedHeight as the visible height.
            fiClipBounds.SetValue(dlg, inscrollBounds);
            // Hands the new rich-text element to the dialog so text updates land in the Arcanum
            // layout.
            fiTextElem.SetValue(dlg, compo.GetRichtext("dialogueText"));
        }

        private static void EnsureReflection()
        {
            // Only fiNpcEntity is checked; all handles are assigned together right after.
            if (fiNpcEntity != null)
                return;

            fiNpcEntity = AccessTools.Field(typeof(GuiDialogueDialog), "npcEntity");
            fiClipBounds = AccessTools.Field(typeof(GuiDialogueDialog), "clipBounds");
            fiTextElem = AccessTools.Field(typeof(GuiDialogueDialog), "textElem");
            miUpdateScrollbar = AccessTools.Method(typeof(GuiDialogueDialog), "updateScrollbarBounds");
            // Looked up by its float overload, matching the float the scrollbar callback passes.
            miOnNewScrollbar = AccessTools.Method(typeof(GuiDialogueDialog), "OnNewScrollbarValue", new Type[] { typeof(float) });
        }
    }
}
