/*
 * Shows one line of text near the bottom centre of the screen, giving a cable length in metres and
 * a spool count, either as single values or as ranges. Both display methods build the text, push
 * it to the "distance" dynamic text element only when it differs from the last text written, and
 * open the HUD if it is closed.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace GondolaCableCar {
    internal sealed class PlanningDistanceHud : HudElement {
        /// <summary>
        /// Last text written. Built text always contains " m", so the first call never equals this
        /// empty start value and always draws.
        /// </summary>
        private string previous = "";
        public PlanningDistanceHud(ICoreClientAPI api) : base(api) {
            ElementBounds bounds = ElementBounds.Fixed(0.0, 0.0, 480.0, 28.0)
                .WithAlignment(EnumDialogArea.CenterBottom).WithFixedOffset(0.0, -130.0);
            SingleComposer = api.Gui.CreateCompo("gondola-planning-distance", bounds)
                .AddDynamicText("", CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(0.0, 0.0, 480.0, 28.0), "distance")
                .Compose(true);
        }

        internal void Show(double length, int spools, bool approximate) {
            // Example: length 12.34, 3 spools and approximate give "≈ 12.3 m  ·  3 × " followed by
            // the localized spool item name.
            string text = $"{(approximate ? "≈ " : "")}{length:0.0} m  ·  {spools} × "
                + Lang.Get("gondolacablecar:item-cablespool");
            if (text != previous) {
                GuiElementDynamicTextHelper.GetDynamicText(SingleComposer, "distance")
                    .SetNewText(text, false, false, false);
                previous = text;
            }
            if (!IsOpened()) TryOpen();
        }

        internal void ShowRange(double min, double max, int low, int high) {
            // Bounds closer than 0.05 collapse to one value: 10.02 and 10.06 show "10.0", while
            // 10.0 and 10.1 show "10.0–10.1".
            string lengthText = Math.Abs(max - min) < 0.05
                ? $"{min:0.0}" : $"{min:0.0}–{max:0.0}";
            // Equal spool counts show a single number, e.g. 4 rather than "4–4".
            string spoolText = low == high ? $"{low}" : $"{low}–{high}";
            string text = $"{lengthText} m · {spoolText} × "
                + Lang.Get("gondolacablecar:item-cablespool");
            if (text != previous) {
                GuiElementDynamicTextHelper.GetDynamicText(SingleComposer, "distance")
                    .SetNewText(text, false, false, false);
                previous = text;
            }
            if (!IsOpened()) TryOpen();
        }
    }
}
