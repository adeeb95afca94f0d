// Stand-in of the player model mod PlayerModelLib's model picker (the mod can't be had): the model typed in is put on the
// player's entity at once (its skinModel), as a preview; Confirm closes the picker and keeps it.
using Vintagestory.API.Client;

namespace PlayerModelLib
{
    public class GuiDialogPlayerModelPicker : GuiDialog
    {
        public override string ToggleKeyCombinationCode => null;

        /// <summary>Composes the model input, showing the model the player wears, and the Confirm button.</summary>
        public GuiDialogPlayerModelPicker(ICoreClientAPI capi) : base(capi)
        {
            var attributes = capi.World.Player.Entity.WatchedAttributes;
            SingleComposer = capi.Gui.CreateCompo("playermodelpicker", ElementBounds.Fixed(0, 0, 300, 100))
                .AddTextInput(ElementBounds.Fixed(10, 10, 280, 25), text => { if (!string.IsNullOrWhiteSpace(text)) attributes.SetString("skinModel", text.Trim()); }, CairoFont.WhiteSmallText(), "model")
                .AddSmallButton("Confirm", () => TryClose(), ElementBounds.Fixed(10, 50, 120, 30), EnumButtonStyle.Normal, "confirm")
                .Compose();
            SingleComposer.GetTextInput("model").SetValue(attributes.GetString("skinModel", ""));
        }
    }
}
