// Stand-in of the mod RP Voice Chat's type RPVoiceChat.Gui.RadioReceiverDialog: a receiver's tuning window (frequency, on/off, range, volume and the station heard).
using RPVoiceChat.GameContent.BlockEntity;
using Vintagestory.API.Client;

namespace RPVoiceChat.Gui
{
    public class RadioReceiverDialog : GuiDialog
    {
        readonly BlockEntityRadioReceiver receiver;
        bool refreshing;

        public override string ToggleKeyCombinationCode => null;

        /// <summary>The window's inputs call the receiver's requests; a change made while the window is refreshed is none of the player's.</summary>
        public RadioReceiverDialog(ICoreClientAPI capi, BlockEntityRadioReceiver receiver) : base(capi)
        {
            this.receiver = receiver;
            var font = CairoFont.WhiteSmallText();
            SingleComposer = capi.Gui.CreateCompo("radioreceiver", ElementBounds.Fixed(0, 0, 300, 200))
                .AddDynamicText("", font, ElementBounds.Fixed(10, 10, 280, 20), "station")
                .AddTextInput(ElementBounds.Fixed(10, 40, 280, 25), text => { if (!refreshing) receiver.RequestSetFrequency(text); }, font, "frequency")
                .AddSwitch(on => { if (!refreshing) receiver.RequestSetEnabled(on); }, ElementBounds.Fixed(10, 75, 30, 30), "enabled")
                .AddTextInput(ElementBounds.Fixed(10, 115, 135, 25), text => { if (!refreshing && int.TryParse(text, out var blocks)) receiver.RequestSetPlaybackRange(blocks); }, font, "range")
                .AddTextInput(ElementBounds.Fixed(155, 115, 135, 25), text => { if (!refreshing && int.TryParse(text, out var percent)) receiver.RequestSetPlaybackVolume(percent); }, font, "volume")
                .Compose();
            RefreshData();
        }

        /// <summary>Shows the receiver's current settings and station.</summary>
        public void RefreshData()
        {
            refreshing = true;
            try
            {
                SingleComposer.GetDynamicText("station").SetNewText(receiver.HeardStationName);
                SingleComposer.GetTextInput("frequency").SetValue(receiver.TunedFrequency);
                SingleComposer.GetSwitch("enabled").SetValue(receiver.IsEnabled);
                SingleComposer.GetTextInput("range").SetValue(receiver.PlaybackRangeBlocks.ToString());
                SingleComposer.GetTextInput("volume").SetValue(receiver.PlaybackVolumePercent.ToString());
            }
            finally { refreshing = false; }
        }
    }
}
