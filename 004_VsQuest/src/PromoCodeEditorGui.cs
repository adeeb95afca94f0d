using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Controls;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsQuest
{
    /// <summary>
    /// GUI for creating and editing promo codes.
    /// </summary>
    public class PromoCodeEditorGui : GuiDialog
    {
        /// <summary>
        /// Element keys. The Compose* helpers register elements under these keys, and
        /// LoadFieldsForSelected and BuildPromoCodeFromFields look them up by the same key, so both
        /// sides must use the same constant.
        /// </summary>
        private const string KeyCodeSelect = "codeSelect";
        private const string KeyCodeInput = "codeInput";
        private const string KeyType = "typeSelect";
        private const string KeyMaxUses = "maxUses";
        private const string KeyEnabled = "enabledSelect";
        private const string KeyMessage = "messageInput";
        private const string KeyValidFrom = "validFrom";
        private const string KeyValidUntil = "validUntil";
        private const string KeyRequiredQuests = "requiredQuests";
        private const string KeyRequiredItems = "requiredItems";
        private const string KeyRewards = "rewards";
        private const string KeyStatus = "status";

        /// <summary>
        /// Layout in GUI units: two columns of ColW separated by Gap. Full-width rows use DlgW.
        /// </summary>
        private const double DlgW = 540;
        private const double ColW = 250;
        private const double Gap = 16;
        private const double InputH = 29;
        private const double LabelH = 20;
        private const double RowGap = 8;
        /// <summary>
        /// The right column's left edge is 250 + 16 = 266, so it ends at 516, inside DlgW.
        /// </summary>
        private const double RightX = ColW + Gap;

        /// <summary>
        /// The latest list from the server, replaced as a whole by OnDataReceived.
        /// </summary>
        private List<PromoCode> codes = new List<PromoCode>();
        /// <summary>
        /// Name of the code being edited, matched case-insensitively. Empty means a new code that
        /// has not been saved.
        /// </summary>
        private string originalCode = "";
        /// <summary>
        /// True while fields are filled from code, so OnCodeSelected ignores dropdown events fired
        /// during that time.
        /// </summary>
        private bool updating;

        public PromoCodeEditorGui(ICoreClientAPI capi) : base(capi) { }

        /// <summary>
        /// No hotkey, so the dialog only opens when code calls for it.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        /// <summary>
        /// Builds from whatever codes holds, which stays empty until data arrives.
        /// </summary>
        public override void OnGuiOpened() => Compose();

        public void OnDataReceived(string codesJson)
        {
            try
            {
                // A JSON literal null deserializes to null, so the ?? keeps codes non-null for the
                // LINQ calls below.
                codes = JsonConvert.DeserializeObject<List<PromoCode>>(codesJson) ?? new List<PromoCode>();
            }
            catch (Exception ex)
            {
                // Malformed input is logged and replaced by an empty list, so the dialog still
                // opens with a blank new-code form.
                QuestLog.Warning("system/errors", "[PromoCodeEditor] Failed to parse code list: {0}", ex);
                codes = new List<PromoCode>();
            }
            // Must run before Compose so the selector index and the loaded fields refer to the
            // same code.
            EnsureSelectedCodeExists();
            Compose();
        }

        /// <summary>
        /// Keeps originalCode pointing at an existing entry, falling back to the first one.
        /// Example: "SPRING" is selected and the new list is ["A","B"], so originalCode becomes
        /// "A". An empty list clears the selection.
        /// </summary>
        private void EnsureSelectedCodeExists()
        {
            if (codes.Count == 0)
            {
                originalCode = "";
                return;
            }
            // Whitespace-only counts as no selection. The case-insensitive match mirrors
            // LoadFieldsForSelected.
            bool found = !string.IsNullOrWhiteSpace(originalCode) &&
                codes.Any(c => string.Equals(c.code, originalCode, StringComparison.OrdinalIgnoreCase));
            if (!found)
                originalCode = codes[0].code ?? "";
        }

        /// <summary>
        /// When the reply carries a list, the dialog is rebuilt first and the status is set
        /// afterwards. Compose recreates the status element empty, so the reverse order would wipe
        /// the message.
        /// </summary>
        public void OnResultReceived(bool success, string message, string codesJson)
        {
            if (!string.IsNullOrEmpty(codesJson))
                OnDataReceived(codesJson);
            SetStatus(message, success);
        }

        private void Compose()
        {
            ClearComposers();
            // The dialog sizes itself to its contents and is centred on screen.
            var dlgBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            var insetBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            // FitToChildren lets the inset grow to enclose every row added below.
            insetBounds.BothSizing = ElementSizing.FitToChildren;

            SingleComposer = capi.Gui
                .CreateCompo("PromoCodeEditor", dlgBounds)
                .AddArcanumDialogBackground(insetBounds, true, true)
                .AddDialogTitleBar(
                    Lang.Get("brinevan:promo-editor-title"),
                    () => TryClose())
                .BeginChildElements(insetBounds);

            // Starts below the title bar. Each helper draws at y and then advances it by its own
            // row height.
            double y = 36;
            ComposeSelector(ref y);
            ComposeCodeInput(ref y);
            ComposeTypeAndUses(ref y);
            ComposeEnabledAndMessage(ref y);
            ComposeConditions(ref y);
            ComposeRequiredItems(ref y);
            ComposeRewards(ref y);
            ComposeStatus(ref y);
            ComposeFooter(ref y);

            SingleComposer.EndChildElements().Compose();

            // Loading sets dropdown selections, which could otherwise fire OnCodeSelected and
            // reload in the middle of a load.
            updating = true;
            LoadFieldsForSelected();
            updating = false;
        }

        private void ComposeSelector(ref double y)
        {
            // Values are the raw code names. Display names prefix disabled codes with "[OFF] ".
            string[] values = codes.Select(c => c.code ?? "").ToArray();
            string[] names = codes.Select(c => (c.enabled ? "" : "[OFF] ") + c.code).ToArray();
            // Array.IndexOf is case-sensitive here, unlike the lookups elsewhere. A miss (-1) or
            // an empty list is clamped to index 0.
            int sel = Math.Max(0, Array.IndexOf(values, originalCode));

            SingleComposer
                .AddStaticText(Lang.Get("brinevan:promo-editor-select"), CairoFont.WhiteDetailText(),
                    ElementBounds.Fixed(0, y, ColW, LabelH))
                .AddDropDown(values, names, sel, OnCodeSelected,
                    ElementBounds.Fixed(0, y + LabelH + 2, ColW, InputH), KeyCodeSelect)
                .AddSmallButton(Lang.Get("brinevan:promo-editor-new"), OnNew,
                    ElementBounds.Fixed(RightX, y + LabelH + 2, 80, InputH))
                .AddSmallButton(Lang.Get("brinevan:promo-editor-delete"), OnDelete,
                    ElementBounds.Fixed(RightX + 88, y + LabelH + 2, 80, InputH));
            // Advances by 20 + 29 + 8 + 2 = 59. The other single-row helpers use the same step.
            y += LabelH + InputH + RowGap + 2;
        }

        private void ComposeCodeInput(ref double y)
        {
            SingleComposer
                .AddStaticText(Lang.Get("brinevan:promo-editor-code"), CairoFont.WhiteDetailText(),
                    ElementBounds.Fixed(0, y, DlgW, LabelH))
                .AddTextInput(ElementBounds.Fixed(0, y + LabelH + 2, DlgW, InputH),
                    null, CairoFont.WhiteDetailText(), KeyCodeInput);
            y += LabelH + InputH + RowGap + 2;
        }

        private void ComposeTypeAndUses(ref double y)
        {
            SingleComposer
                .AddStaticText(Lang.Get("brinevan:promo-editor-type"), CairoFont.WhiteDetailText(),
                    ElementBounds.Fixed(0, y, ColW, LabelH))
                .AddStaticText(Lang.Get("brinevan:promo-editor-max-uses"), CairoFont.WhiteDetailText(),
                    ElementBounds.Fixed(RightX, y, ColW, LabelH))
                .AddDropDown(new[] { "single", "personal", "multi", "unlimited" },
                    new[] { "Single", "Personal", "Multi", "Unlimited" }, 1, null,
                    ElementBounds.Fixed(0, y + LabelH + 2, ColW, InputH), KeyType)
                .AddNumberInput(ElementBounds.Fixed(RightX, y + LabelH + 2, ColW, InputH),
                    null, CairoFont.WhiteDetailText(), KeyMaxUses);
            y += LabelH + InputH + RowGap + 2;
        }

        private void ComposeEnabledAndMessage(ref double y)
        {
            SingleComposer
                .AddStaticText(Lang.Get("brinevan:promo-editor-enabled"), CairoFont.WhiteDetailText(),
                    ElementBounds.Fixed(0, y, ColW, LabelH))
                .AddStaticText(Lang.Get("brinevan:promo-editor-message"), CairoFont.WhiteDetailText(),
                    ElementBounds.Fixed(RightX, y, ColW, LabelH))
                .AddDropDown(new[] { "true", "false" },
                    new[] { "Yes", "No" }, 0, null,
                    ElementBounds.Fixed(0, y + LabelH + 2, ColW, InputH), KeyEnabled)
                .AddTextInput(ElementBounds.Fixed(RightX, y + LabelH + 2, ColW, InputH),
                    null, CairoFont.WhiteDetailText(), KeyMessage);
            y += LabelH + InputH + RowGap + 2;
        }

        private void ComposeConditions(ref double y)
        {
            // Each picker returns the y below its own block. Only the left picker's result is
            // kept, so both pickers are taken to be the same height.
            double next = GuiDateTimePicker.Compose(SingleComposer,
                "brinevan:promo-editor-valid-from", KeyValidFrom,
                0, y, ColW,
                "brinevan:gui-datetime-now", "brinevan:gui-datetime-clear");
            GuiDateTimePicker.Compose(SingleComposer,
                "brinevan:promo-editor-valid-until", KeyValidUntil,
                RightX, y, ColW,
                "brinevan:gui-datetime-now", "brinevan:gui-datetime-clear");
            y = next;

            SingleComposer
                .AddStaticText(Lang.Get("brinevan:promo-editor-required-quests"), CairoFont.WhiteDetailText(),
                    ElementBounds.Fixed(0, y, DlgW, LabelH))
                .AddTextInput(ElementBounds.Fixed(0, y + LabelH + 2, DlgW, InputH),
                    null, CairoFont.WhiteDetailText(), KeyRequiredQuests);
            y += LabelH + InputH + RowGap + 2;
        }

        /// <summary>
        /// A text area for required items, one "code|amount" per line. The from-hand button sits 4
        /// units below the 80-high area.
        /// </summary>
        private void ComposeRequiredItems(ref double y)
        {
            SingleComposer
                .AddStaticText(Lang.Get("brinevan:promo-editor-required-items"), CairoFont.WhiteDetailText(),
                    ElementBounds.Fixed(0, y, DlgW, LabelH))
                .AddTextArea(ElementBounds.Fixed(0, y + LabelH + 2, DlgW, 80),
                    null, CairoFont.WhiteDetailText(), KeyRequiredItems)
                .AddSmallButton(Lang.Get("brinevan:promo-editor-from-hand"), OnAddRequiredFromHand,
                    ElementBounds.Fixed(DlgW - 130, y + LabelH + 2 + 84, 130, InputH));
            // Advances by 20 + 80 + 29 + 8 + 2 = 139, covering the label, the area and the button.
            y += LabelH + 80 + InputH + RowGap + 2;
        }

        private void ComposeRewards(ref double y)
        {
            SingleComposer
                .AddStaticText(Lang.Get("brinevan:promo-editor-rewards"), CairoFont.WhiteDetailText(),
                    ElementBounds.Fixed(0, y, DlgW, LabelH))
                .AddTextArea(ElementBounds.Fixed(0, y + LabelH + 2, DlgW, 120),
                    null, CairoFont.WhiteDetailText(), KeyRewards)
                .AddSmallButton(Lang.Get("brinevan:promo-editor-from-hand"), OnAddFromHand,
                    ElementBounds.Fixed(DlgW - 130, y + LabelH + 2 + 124, 130, InputH));
            // Advances by 20 + 120 + 29 + 8 + 2 = 179 for the taller rewards area.
            y += LabelH + 120 + InputH + RowGap + 2;
        }

        private void ComposeStatus(ref double y)
        {
            // Starts empty. SetStatus replaces its text later.
            SingleComposer.AddRichtext("", CairoFont.WhiteDetailText(),
                ElementBounds.Fixed(0, y, DlgW, 30), KeyStatus);
            y += 40;
        }

        /// <summary>
        /// Last row, so y is not advanced. Save is right-aligned at 540 - 100 = 440.
        /// </summary>
        private void ComposeFooter(ref double y)
        {
            SingleComposer
                .AddSmallButton(Lang.Get("brinevan:promo-editor-close"), OnClose,
                    ElementBounds.Fixed(0, y, 100, InputH))
                .AddArcanumButton(Lang.Get("brinevan:promo-editor-save"), OnSave,
                    ElementBounds.Fixed(DlgW - 100, y, 100, InputH), ArcanumButtonStyle.Primary);
        }

        /// <summary>
        /// Finds the selected code case-insensitively. If it is absent, the fields show a new
        /// enabled "personal" code, and originalCode is cleared so a save goes out with an empty
        /// OriginalCode.
        /// </summary>
        private void LoadFieldsForSelected()
        {
            var c = codes.FirstOrDefault(x => string.Equals(x.code, originalCode, StringComparison.OrdinalIgnoreCase));
            if (c == null)
            {
                c = new PromoCode { type = "personal", enabled = true };
                originalCode = "";
            }

            SingleComposer.GetTextInput(KeyCodeInput)?.SetValue(c.code ?? "");
            // SetDropdown skips values that are not offered, so an unknown type leaves the
            // dropdown on its current entry.
            SetDropdown(KeyType, c.type ?? "personal");
            SingleComposer.GetNumberInput(KeyMaxUses)?.SetValue(c.maxUses);
            SetDropdown(KeyEnabled, c.enabled ? "true" : "false");
            SingleComposer.GetTextInput(KeyMessage)?.SetValue(c.message ?? "");
            GuiDateTimePicker.SetDate(SingleComposer, KeyValidFrom, c.conditions?.validFrom);
            GuiDateTimePicker.SetDate(SingleComposer, KeyValidUntil, c.conditions?.validUntil);
            // Absent conditions give null lists, which the formatters turn into empty text.
            SingleComposer.GetTextInput(KeyRequiredQuests)?.SetValue(FormatRequiredQuests(c.conditions?.requiredQuests));
            SingleComposer.GetTextArea(KeyRequiredItems)?.SetValue(FormatRequiredItems(c.conditions?.requiredItems));
            SingleComposer.GetTextArea(KeyRewards)?.SetValue(FormatRewards(c.rewards));
        }

        /// <summary>
        /// Inverse of ParseRequiredQuests. Joining with ", " reads back through its comma split.
        /// </summary>
        private static string FormatRequiredQuests(List<string> quests)
        {
            if (quests == null || quests.Count == 0) return "";
            return string.Join(", ", quests);
        }

        /// <summary>
        /// Writes one "code|amount" line per item, the format ParseRequiredItems reads.
        /// </summary>
        private static string FormatRequiredItems(List<PromoCodeRequiredItem> items)
        {
            if (items == null || items.Count == 0) return "";
            return string.Join("\n", items.Select(i => $"{i.code}|{i.amount}"));
        }

        /// <summary>
        /// Selects the value only when the dropdown offers it. A missing dropdown, a missing list
        /// or an unknown value leaves the selection unchanged.
        /// </summary>
        private void SetDropdown(string key, string value)
        {
            var dd = SingleComposer.GetDropDown(key);
            if (dd?.listMenu == null) return;
            var values = dd.listMenu.Values;
            if (values != null && Array.IndexOf(values, value) >= 0)
                dd.SetSelectedValue(value);
        }

        /// <summary>
        /// Ignores events raised during programmatic loads and deselection events. Otherwise it
        /// retargets the editor and reloads every field, which drops unsaved edits.
        /// </summary>
        private void OnCodeSelected(string code, bool selected)
        {
            if (updating || !selected) return;
            originalCode = code;
            updating = true;
            LoadFieldsForSelected();
            updating = false;
        }

        /// <summary>
        /// Clearing originalCode makes LoadFieldsForSelected show the defaults for a new code.
        /// </summary>
        private bool OnNew()
        {
            originalCode = "";
            updating = true;
            LoadFieldsForSelected();
            updating = false;
            return true;
        }

        /// <summary>
        /// Collects the fields into a PromoCode and sends it as JSON together with the name it was
        /// loaded under, with Delete false. If the channel is not registered, the null-conditional
        /// call sends nothing and shows no status.
        /// </summary>
        private bool OnSave()
        {
            var code = BuildPromoCodeFromFields();
            if (code == null)
            {
                SetStatus("Invalid reward format", false);
                return true;
            }

            // JSON property names follow PromoCode's member names.
            string json = JsonConvert.SerializeObject(code);
            capi.Network.GetChannel("brinevan-promo")?.SendPacket(new PromoCodeEditorSaveMessage
            {
                OriginalCode = originalCode,
                CodeJson = json,
                Delete = false
            });
            return true;
        }

        /// <summary>
        /// Needs a loaded code. Only the original name is sent, with Delete true, and the local
        /// list is not changed here.
        /// </summary>
        private bool OnDelete()
        {
            if (string.IsNullOrWhiteSpace(originalCode))
            {
                SetStatus("Select a code to delete", false);
                return true;
            }
            capi.Network.GetChannel("brinevan-promo")?.SendPacket(new PromoCodeEditorSaveMessage
            {
                OriginalCode = originalCode,
                Delete = true
            });
            return true;
        }

        /// <summary>
        /// Appends an "item|&lt;code&gt;|&lt;stack size&gt;" reward line for the held item. A
        /// newline is added only if the existing text is non-blank and does not already end with
        /// one. Example: "item|a|1" becomes "item|a|1\nitem|b|4".
        /// </summary>
        private bool OnAddFromHand()
        {
            if (!ItemAttributeUtils.TryGetHeldItemCode(capi, out string itemCode, out int stackSize))
            {
                SetStatus("Hold an item in hand first", false);
                return true;
            }
            var area = SingleComposer.GetTextArea(KeyRewards);
            string current = area.GetText() ?? "";
            string line = $"item|{itemCode}|{stackSize}";
            if (!string.IsNullOrWhiteSpace(current) && !current.EndsWith("\n"))
                current += "\n";
            current += line;
            area.SetValue(current);
            return true;
        }

        /// <summary>
        /// Same as OnAddFromHand, but writes the "code|amount" line used for required items.
        /// </summary>
        private bool OnAddRequiredFromHand()
        {
            if (!ItemAttributeUtils.TryGetHeldItemCode(capi, out string itemCode, out int stackSize))
            {
                SetStatus("Hold an item in hand first", false);
                return true;
            }
            var area = SingleComposer.GetTextArea(KeyRequiredItems);
            string current = area.GetText() ?? "";
            string line = $"{itemCode}|{stackSize}";
            if (!string.IsNullOrWhiteSpace(current) && !current.EndsWith("\n"))
                current += "\n";
            current += line;
            area.SetValue(current);
            return true;
        }

        /// <summary>
        /// Builds a new PromoCode from the current field values. The int cast truncates a
        /// fractional max-uses value toward zero, so 3.9 becomes 3.
        /// </summary>
        private PromoCode BuildPromoCodeFromFields()
        {
            // Code and message are trimmed. Conditions are always created, so blank fields give
            // empty lists rather than null.
            var code = new PromoCode
            {
                code = SingleComposer.GetTextInput(KeyCodeInput).GetText()?.Trim(),
                type = SingleComposer.GetDropDown(KeyType).SelectedValue,
                maxUses = (int)SingleComposer.GetNumberInput(KeyMaxUses).GetValue(),
                enabled = SingleComposer.GetDropDown(KeyEnabled).SelectedValue == "true",
                message = SingleComposer.GetTextInput(KeyMessage).GetText()?.Trim(),
                conditions = new PromoCodeConditions(),
                rewards = ParseRewards(SingleComposer.GetTextArea(KeyRewards).GetText())
            };
            code.conditions.validFrom = GuiDateTimePicker.GetDate(SingleComposer, KeyValidFrom);
            code.conditions.validUntil = GuiDateTimePicker.GetDate(SingleComposer, KeyValidUntil);
            code.conditions.requiredQuests = ParseRequiredQuests(SingleComposer.GetTextInput(KeyRequiredQuests).GetText());
            code.conditions.requiredItems = ParseRequiredItems(SingleComposer.GetTextArea(KeyRequiredItems).GetText());
            return code;
        }

        private static string NullIfEmpty(string text)
        {
            // Whitespace-only input becomes null. Any other text is returned trimmed.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// Splits on commas or semicolons, trims the entries and drops blank ones. Example: "q1;
        /// q2,,  q3" gives [q1, q2, q3].
        /// </summary>
        private static List<string> ParseRequiredQuests(string text)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = part.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                    result.Add(trimmed);
            }
            return result;
        }

        /// <summary>
        /// Reads one "code|amount" per line. Extra pipe fields are ignored, and a line with a blank
        /// code is skipped.
        /// </summary>
        private static List<PromoCodeRequiredItem> ParseRequiredItems(string text)
        {
            var result = new List<PromoCodeRequiredItem>();
            if (string.IsNullOrWhiteSpace(text)) return result;

            // Splits on '\n' only. A trailing '\r' from CRLF text is removed by the Trim that
            // follows.
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Trim().Split('|');
                if (parts.Length < 1 || string.IsNullOrWhiteSpace(parts[0])) continue;

                // A missing or non-integer amount stays 1. Example: "game:stick|x" gives amount 1.
                int amount = 1;
                if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out int a))
                    amount = a;

                result.Add(new PromoCodeRequiredItem
                {
                    code = parts[0].Trim(),
                    amount = amount
                });
            }
            return result;
        }

        /// <summary>
        /// Writes one line per reward, in the format ParseOneRewardLine reads back.
        /// </summary>
        private string FormatRewards(List<PromoCodeReward> rewards)
        {
            if (rewards == null || rewards.Count == 0) return "";
            var lines = new List<string>();
            foreach (var r in rewards)
            {
                var line = FormatOneReward(r);
                if (!string.IsNullOrEmpty(line))
                    lines.Add(line);
            }
            return string.Join("\n", lines);
        }

        private static string FormatOneReward(PromoCodeReward r)
        {
            // A missing type is treated as "item". Types are lowercased so they match the
            // lowercased types that parsing stores.
            var type = r.type?.ToLowerInvariant() ?? "item";
            switch (type)
            {
                case "item":
                    // Uses itemCode and falls back to itemId. Parsing back always fills itemCode.
                    return $"item|{r.itemCode ?? r.itemId ?? ""}|{r.amount}";
                case "actionitem":
                    // The bool is written in lowercase so bool.TryParse reads it back. A null
                    // forceQuality is written as empty and reads back as an empty string, not
                    // null.
                    return $"actionitem|{r.itemId ?? ""}|{r.amount}|{r.applyQuality.ToString().ToLowerInvariant()}|{r.forceQuality ?? ""}";
                case "quest":
                    return $"quest|{r.questId}";
                case "reputation":
                    // A null reputationType is written as "npc".
                    return $"reputation|{r.reputationId ?? ""}|{r.reputationAmount}|{r.reputationType ?? "npc"}";
                default:
                    // For other types, writes the type followed by the first non-null identifier.
                    // The default parse case reads this back into itemId.
                    return $"{type}|{r.itemId ?? r.itemCode ?? r.questId ?? r.reputationId ?? ""}";
            }
        }

        /// <summary>
        /// Parses each non-empty line. Lines that yield null, such as those with no pipe, are
        /// dropped without a message.
        /// </summary>
        private List<PromoCodeReward> ParseRewards(string text)
        {
            var result = new List<PromoCodeReward>();
            if (string.IsNullOrWhiteSpace(text)) return result;

            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var r = ParseOneRewardLine(line.Trim());
                if (r != null) result.Add(r);
            }
            return result;
        }

        /// <summary>
        /// Needs at least "type|value", otherwise returns null. The type is lowercased and the
        /// amount starts at 1 unless a later field overrides it.
        /// </summary>
        private static PromoCodeReward ParseOneRewardLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            var parts = line.Split('|');
            if (parts.Length < 2) return null;
            var type = parts[0].Trim().ToLowerInvariant();
            var r = new PromoCodeReward { type = type, amount = 1 };
            switch (type)
            {
                case "item":
                    r.itemCode = parts[1].Trim();
                    if (parts.Length > 2 && int.TryParse(parts[2].Trim(), out int amountItem))
                        r.amount = amountItem;
                    break;
                case "actionitem":
                    r.itemId = parts[1].Trim();
                    if (parts.Length > 2 && int.TryParse(parts[2].Trim(), out int amountAction))
                        r.amount = amountAction;
                    if (parts.Length > 3)
                        r.applyQuality = bool.TryParse(parts[3].Trim(), out bool aq) && aq;
                    if (parts.Length > 4)
                        r.forceQuality = parts[4].Trim();
                    break;
                case "quest":
                    r.questId = parts[1].Trim();
                    break;
                case "reputation":
                    r.reputationId = parts[1].Trim();
                    // A missing or non-integer amount leaves reputationAmount at its default
                    // value.
                    if (parts.Length > 2 && int.TryParse(parts[2].Trim(), out int repAmount))
                        r.reputationAmount = repAmount;
                    if (parts.Length > 3)
                        r.reputationType = parts[3].Trim().ToLowerInvariant();
                    break;
                default:
                    // Unknown types keep everything after the first pipe. Example: "custom|a|b"
                    // gives itemId "a|b".
                    r.itemId = string.Join("|", parts.Skip(1)).Trim();
                    break;
            }
            return r;
        }

        /// <summary>
        /// Writes the message in green for success or red for failure. Does nothing before the
        /// dialog is composed.
        /// </summary>
        private void SetStatus(string message, bool success)
        {
            var richtext = SingleComposer?.GetRichtext(KeyStatus);
            if (richtext == null) return;
            string color = success ? "#9FCB6E" : "#CD665C";
            richtext.SetNewText($"<font color=\"{color}\">{message}</font>", CairoFont.WhiteDetailText());
        }

        private bool OnClose()
        {
            TryClose();
            return true;
        }
    }
}
