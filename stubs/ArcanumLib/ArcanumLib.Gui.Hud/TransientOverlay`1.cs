// Stand-in of the maker's library type ArcanumLib.Gui.Hud.TransientOverlay<TPacket>: a HUD card shown for a packet, drawn
// with Cairo through one dynamic custom draw, redrawn while ShouldRedraw says so and closed when DurationSeconds has passed.
using Cairo;
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Hud
{
    public abstract class TransientOverlay<TPacket> : HudElement where TPacket : class
    {
        protected TPacket _data;
        protected float _elapsed;
        private long tickListenerId;

        protected TransientOverlay(ICoreClientAPI capi) : base(capi) { }

        protected abstract string OverlayName { get; }
        protected virtual string DrawKey => "overlay";
        protected abstract float DurationSeconds { get; }
        protected virtual bool ShouldRedraw(float elapsed) => true;
        /// <summary>Sound played when the overlay opens; null plays none.</summary>
        protected virtual string OpenSound => null;
        protected abstract void OnDrawContent(Context ctx, ImageSurface surface, ElementBounds currentBounds, float elapsed, TPacket data);

        protected void OnDrawInternal(Context ctx, ImageSurface surface, ElementBounds currentBounds) => OnDrawContent(ctx, surface, currentBounds, _elapsed, _data);

        protected virtual void Compose()
        {
            ElementBounds bounds = ElementBounds.Fixed(EnumDialogArea.CenterTop, 0, 0, 600, 300);
            SingleComposer = capi.Gui.CreateCompo(OverlayName, bounds)
                .AddDynamicCustomDraw(ElementBounds.Fixed(0, 0, 600, 300).WithParent(bounds), OnDrawInternal, DrawKey)
                .Compose();
        }

        public virtual void Show(TPacket data)
        {
            _data = data;
            _elapsed = 0f;
            Compose();
            if (!string.IsNullOrEmpty(OpenSound)) capi.Gui.PlaySound(new global::Vintagestory.API.Common.AssetLocation(OpenSound), false, 1f);
            if (!IsOpened()) TryOpen();
        }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            tickListenerId = capi.Event.RegisterGameTickListener(dt => OnRenderGUI(dt), 50);
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            capi.Event.UnregisterGameTickListener(tickListenerId);
        }

        public override void OnRenderGUI(float deltaTime)
        {
            _elapsed += deltaTime;
            if (_elapsed >= DurationSeconds) { TryClose(); return; }
            if (ShouldRedraw(_elapsed)) SingleComposer?.GetCustomDraw(DrawKey)?.Redraw();
        }
    }
}
