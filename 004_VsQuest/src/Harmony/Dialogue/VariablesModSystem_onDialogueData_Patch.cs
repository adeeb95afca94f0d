/*
 * Runs on the client after VariablesModSystem.onDialogueData. If the first open GuiDialogueDialog
 * belongs to a quest-giver NPC and this player's DialogueController currently sits on a
 * DlgTalkComponent owned by "player", it strips each link and the line break right after it from
 * the rich text, refreshes the scrollbar, and calls ContinueExecute on the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace VsQuest.Harmony.Dialogue
{
    /// <summary>
    /// For quest-giver NPCs whose current dialogue component is a player talk component,
    /// removes the option links (and the line break following each) from the open dialogue
    /// text and lets the controller continue straight into the next component.
    /// </summary>
    [HarmonyPatch(typeof(VariablesModSystem), "onDialogueData")]
    public static class VariablesModSystem_onDialogueData_Patch
    {
        public static void Postfix(VariablesModSystem __instance, VariableData dlgData)
        {
            if (!HarmonyPatchSwitches.DialogueEnabled(HarmonyPatchSwitches.Dialogue_VariablesModSystemOnDialogueData)) return;
            // On a server api the cast yields null, so the patch only acts on the client.
            var capi = ((object)__instance?.Api) as ICoreClientAPI;
            if (capi == null) return;
            if (dlgData == null) return;

            var player = capi.World?.Player;
            if (player == null) return;
            string playerUid = player.PlayerUID;

            // Takes the first open dialogue window; other dialogs are ignored.
            var dialogGui = capi.Gui?.OpenedGuis?.OfType<GuiDialogueDialog>().FirstOrDefault();
            if (dialogGui == null) return;

            try
            {
                EnsureReflection();
                var npcEntity = fiNpcEntity.GetValue(dialogGui) as EntityAgent;
                if (npcEntity == null) return;
                if (npcEntity.GetBehavior<EntityBehaviorQuestGiver>() == null) return;

                var convBehavior = npcEntity.GetBehavior<EntityBehaviorConversable>();
                if (convBehavior == null) return;

                DialogueController ctrl;
                // Controllers are keyed by player UID, so each player advances only their own
                // conversation.
                if (!convBehavior.ControllerByPlayer.TryGetValue(playerUid, out ctrl) || ctrl == null) return;

                // currentDialogueCmp is private, hence the reflection handle.
                var currentCmp = fiCurrentDialogueCmp.GetValue(ctrl) as DialogueComponent;
                var dlgText = currentCmp as DlgTalkComponent;
                if (dlgText == null) return;
                // Only player-owned talk components are stripped and advanced; NPC lines are left
                // alone.
                if (dlgText.Owner != "player") return;

                var textElem = fiTextElem.GetValue(dialogGui) as GuiElementRichtext;

                if (textElem?.Components != null)
                {
                    // Drop every link together with the line break that follows it.
                    var newComps = new List<RichTextComponentBase>();
                    // For example [text, link, "\n", link, "\n"] becomes [text]; a link without a
                    // following break is dropped alone.
                    for (int ci = 0; ci < textElem.Components.Length; ci++)
                    {
                        var comp = textElem.Components[ci];
                        if (comp is LinkTextComponent)
                        {
                            if (ci + 1 < textElem.Components.Length && IsOptionLineBreak(textElem.Components[ci + 1]))
                                ci++;  // skip the joining newline that followed the stripped link
                            continue;   // drop stripped link
                        }
                        newComps.Add(comp);
                    }
                    // Replaces the whole component list in one call rather than editing the
                    // existing array.
                    textElem.SetNewText(newComps.ToArray());
                    // Recomputes scrollbar size and position for the shorter text; for the Arcanum
                    // layout GuiDialogueDialog_UpdateScrollbar_Patch handles this call.
                    miUpdateScrollbarBounds?.Invoke(dialogGui, null);
                }

                // Runs even when the text element is missing, so the conversation still advances.
                ctrl.ContinueExecute();
            }
            catch (Exception ex)
            {
                // Errors are logged through QuestLog.Swallow and not rethrown.
                QuestLog.Swallow(ex, "system/errors", "[VariablesModSystem_onDialogueData_Patch]", capi);
            }
        }

        /// <summary>
        /// True only for a plain RichTextComponent whose text is exactly one line break.
        /// </summary>
        private static bool IsOptionLineBreak(RichTextComponentBase comp)
        {
            var rtc = comp as RichTextComponent;
            if (rtc == null) return false;
            string t = null;
            try { t = rtc.DisplayText; }
            catch
            {
                // If reading DisplayText throws, the value is read by reflection from the property
                // or, failing that, the displayText field.
                var mi = (MemberInfo)AccessTools.Property(typeof(RichTextComponent), "DisplayText") ?? AccessTools.Field(typeof(RichTextComponent), "displayText");
                t = mi switch
                {
                    PropertyInfo pi => pi.GetValue(rtc) as string,
                    FieldInfo fi => fi.GetValue(rtc) as string,
                    _ => null,
                };
            }
            // Only a single "\r\n", "\n" or "\r" counts; "\n\n" or text with a break does not.
            return t == "\r\n" || t == "\n" || t == "\r";
        }

        static FieldInfo fiNpcEntity;
        static FieldInfo fiTextElem;
        static FieldInfo fiCurrentDialogueCmp;
        static MethodInfo miUpdateScrollbarBounds;

        static void EnsureReflection()
        {
            // Guarded on fiTextElem only; all four handles are assigned together below.
            if (fiTextElem != null) return;

            fiNpcEntity = AccessTools.Field(typeof(GuiDialogueDialog), "npcEntity");
            fiTextElem = AccessTools.Field(typeof(GuiDialogueDialog), "textElem");
            fiCurrentDialogueCmp = AccessTools.Field(typeof(DialogueController), "currentDialogueCmp");
            miUpdateScrollbarBounds = AccessTools.Method(typeof(GuiDialogueDialog), "updateScrollbarBounds");
        }
    }
}
