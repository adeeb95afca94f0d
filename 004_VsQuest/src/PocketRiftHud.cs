/*
 * A non-focusable HUD with one 260x10 stat bar, 170 px above bottom centre, which ItemPocketRift
 * opens and fills while charging. A null toggle code leaves no hotkey for it.
 */
using Vintagestory.API.Client;

namespace VsQuest
{
    public class PocketRiftHud : HudElement
    {
        public PocketRiftHud(ICoreClientAPI capi) : base(capi)
        {
            ElementBounds barBounds = ElementBounds.Fixed(0, 0, 260, 10);
            ElementBounds dialogBounds = ElementBounds.Fixed(EnumDialogArea.CenterBottom, 0, -170, 260, 10);

            SingleComposer = capi.Gui.CreateCompo("cyterexpocketrifthud", dialogBounds)
                .AddStatbar(barBounds, new double[] { 0.62, 0.32, 0.86 }, "bar")
                .Compose();

            SingleComposer.GetStatbar("bar").SetLineInterval(100f);
        }

        /// <summary>
        /// Maps progress 0–1 onto the bar's 0–100 range.
        /// </summary>
        public void SetProgress(float progress)
        {
            SingleComposer.GetStatbar("bar").SetValues(progress * 100f, 0f, 100f);
        }

        public override string ToggleKeyCombinationCode => null;

        public override bool Focusable => false;
    }
}
