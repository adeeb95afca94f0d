using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace VsQuest.Harmony.Dialogue
{
    /// <summary>
    /// Tints temporary quest options (those whose link is gated by conditions) distinctly
    /// so the player can tell apart fixed dialog options from dynamically added quest options.
    /// Links whose jump target is an open/show trigger are tinted as menu actions instead.
    /// </summary>
    [HarmonyPatch(typeof(DlgTalkComponent), "genText")]
    public static class DlgTalkComponentColorPatch
    {
        /// <summary>
        /// Reflection handles are resolved on first use and cached for the life of the process. If
        /// the lookup fails, the handle stays null and is looked up again on the next call.
        /// </summary>
        static MethodInfo conditionsMetMethod;
        static FieldInfo usedAnswersField;
        static FieldInfo controllerField;
        static FieldInfo dialogueField;

        /// <summary>
        /// RGBA components in the 0..1 range, as Cairo font colours expect.
        /// </summary>
        static readonly double[] TemporaryQuestColor = new double[] { 0.2, 0.7, 1.0, 1.0 };
        static readonly double[] MenuActionColor = new double[] { 1.0, 0.85, 0.2, 1.0 };

        public static void Postfix(DlgTalkComponent __instance, RichTextComponentBase[] __result)
        {
            // When the switch is off, the links keep the colours that genText produced.
            if (!HarmonyPatchSwitches.DialogueEnabled(HarmonyPatchSwitches.Dialogue_DlgTalkComponentColor)) return;
            if (__result == null || __result.Length == 0) return;
            var textSpecs = __instance.Text;
            if (textSpecs == null) return;

            if (conditionsMetMethod == null)
                conditionsMetMethod = AccessTools.Method(typeof(DlgTalkComponent), "conditionsMet", new Type[] { typeof(ConditionElement[]) });
            if (usedAnswersField == null)
                usedAnswersField = AccessTools.Field(typeof(DlgTalkComponent), "usedAnswers");

            // Load target components from DialogController.dialogue for menu-action detection.
            if (controllerField == null)
                controllerField = AccessTools.Field(typeof(DialogueComponent), "controller");
            if (dialogueField == null)
                dialogueField = AccessTools.Field(typeof(DialogueController), "dialogue");
            // Without conditionsMet the visible specs cannot be rebuilt, so the links are left
            // untinted rather than tinted against the wrong specs.
            if (conditionsMetMethod == null) return;
            var controller = controllerField?.GetValue(__instance) as DialogueController;
            // A null controller or field gives a null array, which leaves the lookup empty. Menu
            // detection then finds nothing, but condition tinting still runs.
            var dialogueComponents = dialogueField?.GetValue(controller) as DialogueComponent[];
            // Matching on codes is case-insensitive. When codes are duplicated, the last component
            // with that code wins.
            var componentByCode = new Dictionary<string, DialogueComponent>(StringComparer.OrdinalIgnoreCase);
            if (dialogueComponents != null)
            {
                foreach (var dc in dialogueComponents)
                {
                    if (dc == null) continue;
                    if (!string.IsNullOrWhiteSpace(dc.Code))
                    {
                        componentByCode[dc.Code] = dc;
                    }
                }
            }

            // Compute visible text specs in order, filtering by conditionsMet.
            var visibleSpecs = new List<DialogeTextElement>();
            foreach (var spec in textSpecs)
            {
                if (spec == null) continue;
                // The spec list is filtered with the same check genText uses. The visible specs
                // then line up one-to-one, in order, with the link components it emitted.
                var cond = conditionsMetMethod.Invoke(__instance, new object[] { spec.Conditions });
                if (cond is bool b && b)
                {
                    visibleSpecs.Add(spec);
                }
            }

            int specIndex = 0;
            foreach (var t in __result)
            {
                var link = t as LinkTextComponent;
                if (link == null) continue;
                // If there are more links than visible specs, the extra links are left uncoloured
                // rather than read past the end of the list.
                if (specIndex >= visibleSpecs.Count) break;
                var spec = visibleSpecs[specIndex];

                if (link.Font != null)
                {
                    // Menu-action links are rendered in a distinct yellow.
                    var jumpTargetIsMenu = !string.IsNullOrWhiteSpace(spec.JumpTo)
                        && componentByCode.TryGetValue(spec.JumpTo, out var jumpTarget)
                        && !string.IsNullOrWhiteSpace(jumpTarget.Trigger)
                        && IsMenuOrUiTrigger(jumpTarget.Trigger);

                    // The menu check comes first, so a gated option that jumps to an open/show
                    // trigger shows as yellow, not blue.
                    if (jumpTargetIsMenu)
                    {
                        // Jump target is an open/show trigger -> yellow menu action.
                        link.Font = link.Font.WithColor(MenuActionColor);
                    }
                    else if (spec.Conditions != null && spec.Conditions.Length > 0)
                    {
                        // Default: gated link -> ashen blue temporary quest option.
                        link.Font = link.Font.WithColor(TemporaryQuestColor);
                    }
                }

                // The counter advances once per link, even when the font is null, so later links
                // stay paired with their own specs.
                specIndex++;
            }
        }

        /// <summary>
        /// This checks only the first token. For example, "openTrade; foo" gives "openTrade", which
        /// counts as a menu trigger.
        /// </summary>
        private static bool IsMenuOrUiTrigger(string trigger)
        {
            if (string.IsNullOrWhiteSpace(trigger)) return false;
            // Normalize trigger string: trim, take first word (before space or semicolon).
            var normalized = trigger.Trim().Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)[0];
            // Open/show triggers open a menu instead of dispatching a quest mutation.
            return normalized.StartsWith("open", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("show", StringComparison.OrdinalIgnoreCase);
        }
    }
}
