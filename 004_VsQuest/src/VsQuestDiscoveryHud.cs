using Vintagestory.API.Client;

namespace VsQuest
{
    /// <summary>
    /// The discovery line at the top of the screen: a quest's discovery notification (a
    /// localization key with its arguments), shown for a few seconds.
    /// </summary>
    public class VsQuestDiscoveryHud : HudElement
    {
        public const int ShowMs = 4000;
        private long hideCallbackId;

        /// <summary>The text shown now (or last).</summary>
        public string Text { get; private set; } = "";

        public VsQuestDiscoveryHud(ICoreClientAPI capi) : base(capi) { }

        public void Show(string langKey, string[] args = null)
        {
            if (string.IsNullOrWhiteSpace(langKey)) return;
            Text = LocalizationUtils.GetSafe(langKey, args ?? new object[0]);
            ClearComposers();
            var bounds = ElementBounds.Fixed(EnumDialogArea.CenterTop, 0, 120, 600, 40);
            SingleComposer = capi.Gui.CreateCompo("vsquest-discovery", bounds)
                .AddStaticText(Text, CairoFont.WhiteSmallText().WithOrientation(EnumTextOrientation.Center), ElementBounds.Fixed(0, 0, 600, 40), "text")
                .Compose();
            TryOpen();
            if (hideCallbackId != 0) capi.Event.UnregisterCallback(hideCallbackId);
            hideCallbackId = capi.Event.RegisterCallback(dt => { hideCallbackId = 0; TryClose(); }, ShowMs);
        }
    }
}
