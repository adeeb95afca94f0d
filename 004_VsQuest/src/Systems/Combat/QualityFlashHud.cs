/*
 * Draws a brief full-screen colour flash. Trigger sets the colour, starts the alpha at 0.45 and
 * opens the HUD; each frame the alpha drops by 1.5 per second, so a flash lasts about 0.3 s before
 * the HUD closes itself. A lazily created 2×2 white texture is stretched over the whole frame and
 * tinted with premultiplied colour. QualityFlashSystem creates and registers the HUD on the client
 * and forwards ShowFlash calls to Trigger.
 */
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsQuest.Systems.Combat
{
    /// <summary>
    /// Full-screen flash tinted in a quality colour that fades out quickly.
    /// Drawn as a premultiplied-alpha tinted white texture.
    /// </summary>
    public class QualityFlashHud : HudElement
    {
        public override string ToggleKeyCombinationCode => null;
        public override bool ShouldReceiveMouseEvents() => false;

        private float _flashAlpha = 0f;
        private string _flashColor = "#FFD700";
        private Cairo.Color _flashRgb = new Cairo.Color(1, 0.84, 0);
        /// <summary>
        /// Alpha lost per second: 0.45 / 1.5 = 0.3 seconds from trigger to close.
        /// </summary>
        private const float FadeSpeed = 1.5f;

// Shared 2x2 white texture, tinted per flash.
        private LoadedTexture _white;

        public QualityFlashHud(ICoreClientAPI capi) : base(capi) { }

        /// <summary>
        /// A new trigger during a running flash resets the alpha to 0.45, restarting the fade in
        /// the new colour.
        /// </summary>
        public void Trigger(string colorHex)
        {
            _flashColor = colorHex;
            _flashRgb = HexToColor(colorHex);
            _flashAlpha = 0.45f;
            if (!IsOpened()) TryOpen();
        }

        /// <summary>
        /// Reads two hex digits each from positions 1, 3 and 5 of a "#RRGGBB" string; a short or
        /// non-hex string throws inside the try and yields gold.
        /// </summary>
        private Cairo.Color HexToColor(string hex)
        {
            try
            {
                int r = int.Parse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                int g = int.Parse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                int b = int.Parse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
                return new Cairo.Color(r / 255.0, g / 255.0, b / 255.0);
            }
            catch
            {
                return new Cairo.Color(1, 0.84, 0); // fallback gold
            }
        }

        public override void OnRenderGUI(float deltaTime)
        {
            base.OnRenderGUI(deltaTime);

            // Idle frames return before any fading or drawing.
            if (_flashAlpha <= 0f) return;

            _flashAlpha -= FadeSpeed * deltaTime;
            if (_flashAlpha <= 0f)
            {
                _flashAlpha = 0f;
                TryClose();
                return;
            }

            EnsureWhiteTexture();
            // Skips drawing if texture creation did not produce a usable texture id.
            if (_white == null || _white.TextureId == 0) return;

            // Full-screen quad with premultiplied colour tint at current alpha.
            float a = _flashAlpha;
            // Colour channels are multiplied by alpha for premultiplied blending; gold at 0.45
            // becomes about (0.45, 0.378, 0, 0.45).
            capi.Render.Render2DTexturePremultipliedAlpha(
                _white.TextureId,
                0f, 0f,                                          // posx, posy
                (float)capi.Render.FrameWidth, (float)capi.Render.FrameHeight,
                50f,                                              // zpos (high priority, renders above most)
                new Vec4f((float)_flashRgb.R * a,
                          (float)_flashRgb.G * a,
                          (float)_flashRgb.B * a,
                          a)  // rgbaModulate (premultiplied alpha)
            );
        }

        private void EnsureWhiteTexture()
        {
            // The texture is built once and rebuilt only if it is missing or its id is zero.
            if (_white != null && _white.TextureId != 0) return;
            using (var surface = new Cairo.ImageSurface(Format.Argb32, 2, 2))
            using (var ctx = new Cairo.Context(surface))
            {
                ctx.SetSourceRGBA(1, 1, 1, 1);
                ctx.Paint();
                _white = new LoadedTexture(capi);
                capi.Gui.LoadOrUpdateCairoTexture(surface, true, ref _white);
            }
        }

        public override void Dispose()
        {
            // Releases the GPU texture and nulls the field so a later render would rebuild it.
            _white?.Dispose();
            _white = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// Client-side system that triggers a quality-colour screen flash after boss defeat.
    /// Forwards flash requests to the HUD element.
    /// </summary>
    public class QualityFlashSystem : ModSystem
    {
        private QualityFlashHud _hud;

        /// <summary>
        /// Only the client loads this system.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI capi)
        {
            _hud = new QualityFlashHud(capi);
            capi.Gui.RegisterDialog(_hud);
        }

        public void ShowFlash(string colorHex)
        {
            // Does nothing if the HUD has not been created yet, for example before StartClientSide
            // has run.
            _hud?.Trigger(colorHex);
        }
    }
}
