/*
 * Builds a fixed-size, centred window with a code input, a redeem button and a status line,
 * composed once in the constructor. The button handler only sends the trimmed code. The result
 * arrives later through OnResult, which stores it in Status and rewrites the status text.
 */
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace VsQuest
{
    /// <summary>
    /// The promo code window a ShowPromoCodeGuiMessage opens: the player types a code, Redeem sends
    /// it to the server (RedeemPromoCodeMessage) and the server's answer shows below.
    /// </summary>
    public class PromoCodeGui : GuiDialog
    {
        public string Status { get; private set; } = "";

        public override string ToggleKeyCombinationCode => null;

        public PromoCodeGui(ICoreClientAPI capi) : base(capi)
        {
            Compose();
        }

        private void Compose()
        {
            var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            // All child bounds below are laid out inside this 320 by 150 area, so the input,
            // button and status line stack from y 40 to y 139.
            var bg = ElementBounds.Fixed(0, 0, 320, 150);
            SingleComposer = capi.Gui.CreateCompo("promocode", dialogBounds)
                .AddArcanumDialogBackground(bg)
                .AddDialogTitleBar(Lang.Get("brinevan:promo-title"), () => TryClose())
                .BeginChildElements(bg)
                    .AddTextInput(ElementBounds.Fixed(10, 40, 300, 30), null, CairoFont.WhiteSmallText(), "code")
                    .AddSmallButton(Lang.Get("brinevan:promo-redeem"), OnRedeem, ElementBounds.Fixed(10, 80, 300, 28), EnumButtonStyle.Normal, "redeem")
                    .AddDynamicText(Status, CairoFont.WhiteSmallText(), ElementBounds.Fixed(10, 115, 300, 24), "status")
                .EndChildElements()
                .Compose();
        }

        private bool OnRedeem()
        {
            string code = SingleComposer.GetTextInput("code")?.GetText()?.Trim();
            // An empty or whitespace-only code sends nothing. The handler returns true either way.
            if (string.IsNullOrEmpty(code)) return true;
            capi.Network.GetChannel(VsQuestNetworkRegistry.QuestChannel)?.SendPacket(new RedeemPromoCodeMessage { Code = code });
            return true;
        }

        public void OnResult(bool success, string message)
        {
            Status = message ?? "";
            // Status is updated even when the composer or the status element is missing, so the
            // text survives until the next result.
            SingleComposer?.GetDynamicText("status")?.SetNewText(Status);
        }
    }
}
