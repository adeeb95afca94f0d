using System;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace VsQuest
{
    /// <summary>
    /// A labelled date-time field for dialogs: a text input holding "yyyy-MM-dd HH:mm" (or
    /// empty for no date) with a "now" and a "clear" button under it. The field is found again by
    /// its key.
    /// </summary>
    public static class GuiDateTimePicker
    {
        public const string Format = "yyyy-MM-dd HH:mm";
        private const double LabelH = 20, InputH = 29, ButtonW = 80, Gap = 4;

        /// <summary>Adds the picker at (x, y) with the given width; returns the y below it.</summary>
        public static double Compose(GuiComposer composer, string labelLangKey, string key, double x, double y, double width, string nowLangKey, string clearLangKey)
        {
            composer
                .AddStaticText(Lang.Get(labelLangKey), CairoFont.WhiteDetailText(), ElementBounds.Fixed(x, y, width, LabelH))
                .AddTextInput(ElementBounds.Fixed(x, y + LabelH + 2, width, InputH), null, CairoFont.WhiteDetailText(), key)
                .AddSmallButton(Lang.Get(nowLangKey), () => { SetDate(composer, key, DateTime.Now.ToString(Format, CultureInfo.InvariantCulture)); return true; },
                    ElementBounds.Fixed(x, y + LabelH + 2 + InputH + Gap, ButtonW, InputH))
                .AddSmallButton(Lang.Get(clearLangKey), () => { SetDate(composer, key, null); return true; },
                    ElementBounds.Fixed(x + ButtonW + Gap, y + LabelH + 2 + InputH + Gap, ButtonW, InputH));
            return y + LabelH + 2 + InputH + Gap + InputH + 8;
        }

        /// <summary>Shows the date (any text DateTime reads, shown in the picker's format; unreadable text as it is; null clears).</summary>
        public static void SetDate(GuiComposer composer, string key, string date)
        {
            var input = composer?.GetTextInput(key);
            if (input == null) return;
            if (string.IsNullOrWhiteSpace(date)) { input.SetValue(""); return; }
            input.SetValue(DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
                ? dt.ToString(Format, CultureInfo.InvariantCulture) : date.Trim());
        }

        /// <summary>The entered date in the picker's format, or null when the field is empty or holds no date.</summary>
        public static string GetDate(GuiComposer composer, string key)
        {
            string text = composer?.GetTextInput(key)?.GetText()?.Trim();
            if (string.IsNullOrEmpty(text)) return null;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
                ? dt.ToString(Format, CultureInfo.InvariantCulture) : null;
        }
    }
}
