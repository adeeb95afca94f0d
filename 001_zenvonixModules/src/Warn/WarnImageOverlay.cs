/*
 * Shows a large warning image in the middle of the screen, with image and sound chosen by
 * EffectiveHeat. Show computes the timeline and bakes the scaled bitmap into a GPU texture once.
 * OnRenderGUI then draws that texture every frame with the alpha from ComputeAlpha, while the
 * Cairo surface is only cleared and never redrawn. The static Show replaces any open instance on
 * the main thread, opening plays the matching sound, and TryClose frees the texture.
 */
using System;
using System.Collections.Generic;
using Cairo;
using ArcanumLib.Gui.Hud;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;

namespace zenvonix.Modules.Warn
{
    public class WarnImageOverlay : TransientOverlay<WarnHudPacket>
    {
        public override double DrawOrder => 0.9;
        protected override string OverlayName => "warnimage-overlay";

        /// <summary>
        /// The total is FadeInDuration + DisplaySeconds (4 if not positive) + HoldExtraDuration +
        /// FadeOutDuration. The default 8 s gives 10.9 s.
        /// </summary>
        private const float FadeInDuration = 0.5f;
        private const float FadeOutDuration = 0.9f;
        private const float HoldExtraDuration = 1.5f;
        private const float DrawZ = 100f;

        private float _totalDuration;
        private LoadedTexture _texture;
        /// <summary>
        /// Target rectangle in framebuffer pixels, set by BakeTexture.
        /// </summary>
        private float _drawX, _drawY, _drawW, _drawH;

        protected override float DurationSeconds => _totalDuration;

        /// <summary>
        /// Per-instance cache keyed by image index. Null entries record a missing or unreadable
        /// image, so its lookup is not repeated within this instance.
        /// </summary>
        private readonly Dictionary<int, BitmapExternal> _imageCache = new Dictionary<int, BitmapExternal>();

        public WarnImageOverlay(ICoreClientAPI capi) : base(capi) { }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            PlaySound();
        }

        public override void Show(WarnHudPacket data)
        {
            _data = data ?? new WarnHudPacket();
            _totalDuration = FadeInDuration + (_data.DisplaySeconds > 0f ? _data.DisplaySeconds : 4f) + HoldExtraDuration + FadeOutDuration;
            _elapsed = 0f;
            // The old texture is released before Compose and BakeTexture build the new one.
            DisposeTexture();
            Compose();
            BakeTexture();
            if (!IsOpened()) TryOpen();
        }

        public override bool TryClose()
        {
            DisposeTexture();
            return base.TryClose();
        }

        /// <summary>
        /// Returns false, so the Cairo surface is never redrawn after it is first cleared.
        /// </summary>
        protected override bool ShouldRedraw(float elapsed) => false;

        protected override void OnDrawContent(Context ctx, ImageSurface surface, ElementBounds currentBounds, float elapsed, WarnHudPacket data)
        {
            // Clears the surface; the image itself is drawn in OnRenderGUI.
            ctx.SetSourceRGBA(0, 0, 0, 0);
            ctx.Paint();
        }

        public override void OnRenderGUI(float deltaTime)
        {
            base.OnRenderGUI(deltaTime);

            // Without a baked texture nothing is drawn, for example when the image is missing or
            // baking failed.
            if (_texture == null || _texture.TextureId <= 0 || _data == null) return;

            float alpha = ComputeAlpha(_elapsed);
            if (alpha <= 0f) return;

            Vec4f color = new Vec4f(1f, 1f, 1f, alpha);

            // Any active scissor clipping is switched off just for this draw so the image is not
            // cropped. It is turned back on in finally even if rendering throws.
            bool clipped = capi.Render.ScissorStack.Count > 0;
            if (clipped) capi.Render.GlScissorFlag(false);
            try
            {
                capi.Render.Render2DTexturePremultipliedAlpha(_texture.TextureId, _drawX, _drawY, _drawW, _drawH, DrawZ, color);
            }
            finally
            {
                if (clipped) capi.Render.GlScissorFlag(true);
            }
        }

        /// <summary>
        /// Heat 1 gives image 1 at 55%, heat 2 gives image 2 at 80%, and heat 3 gives image 2 at
        /// 85%. Every other value, including 0 and negatives, gives image 3 at 100%.
        /// </summary>
        private static (int imageIndex, float coverage) GetImageSettings(int heat)
        {
            return heat switch
            {
                1 => (1, 0.55f),
                2 => (2, 0.8f),
                3 => (2, 0.85f),
                _ => (3, 1.0f)
            };
        }

        private BitmapExternal GetImage(int imageIndex)
        {
            if (_imageCache.TryGetValue(imageIndex, out var cached))
                return cached;

            // A missing asset is logged and cached as null.
            var asset = capi.Assets.TryGet(new AssetLocation($"zenvonix:textures/warn/warn{imageIndex}.png"));
            if (asset == null)
            {
                capi.Logger.Warning("[WarnImageOverlay] Warning image not found for index {0}", imageIndex);
                _imageCache[imageIndex] = null;
                return null;
            }

            try
            {
                var bmp = new BitmapExternal(asset.Data, asset.Data.Length, capi.Logger);
                _imageCache[imageIndex] = bmp;
                return bmp;
            }
            catch (Exception ex)
            {
                capi.Logger.Warning("[WarnImageOverlay] Failed to load warning image for index {0}: {1}", imageIndex, ex.Message);
                _imageCache[imageIndex] = null;
                return null;
            }
        }

        private void BakeTexture()
        {
            if (_data == null) return;

            var (imageIndex, coverage) = GetImageSettings(_data.EffectiveHeat);
            var image = GetImage(imageIndex);
            if (image == null) return;

            float frameWidth = capi.Render.FrameWidth;
            float frameHeight = capi.Render.FrameHeight;

            // When coverage is 1, one dimension can exceed the screen. The centring below then
            // gives a negative offset and the edges fall outside the frame.
            ComputeCoverDimensions(image.Width, image.Height, frameWidth, frameHeight, coverage, out _drawW, out _drawH);

            // Center the bitmap on screen
            _drawX = (frameWidth - _drawW) / 2f;
            _drawY = (frameHeight - _drawH) / 2f;

            // Bake the texture at full target size so the image is downsampled once via Cairo
            _texture?.Dispose();
            _texture = new LoadedTexture(capi);

            // Truncated to whole pixels, with at least 1 pixel per side so the surface is always
            // valid.
            int texW = Math.Max(1, (int)_drawW);
            int texH = Math.Max(1, (int)_drawH);

            ImageSurface surface = null;
            try
            {
                surface = new ImageSurface(Format.Argb32, texW, texH);
                SurfaceDrawImage.Image(surface, image, 0, 0, texW, texH);
                // The bitmap is drawn at final size into a temporary surface and uploaded. The
                // surface is disposed in finally either way.
                capi.Gui.LoadOrUpdateCairoTexture(surface, true, ref _texture);
            }
            catch (Exception ex)
            {
                capi.Logger.Warning("[WarnImageOverlay] Failed to bake warning texture: {0}", ex.Message);
                _texture?.Dispose();
                _texture = null;
            }
            finally
            {
                surface?.Dispose();
            }
        }

        /// <summary>
        /// Scales the image by the larger of the two ratios so it covers the box with its aspect
        /// ratio kept. For a 1000×500 image on 1920×1080 at 0.8, the box is 1536×864, the scales
        /// are 1.536 and 1.728, and the result is 1728×864. Non-positive inputs yield the full
        /// screen.
        /// </summary>
        private static void ComputeCoverDimensions(int imgW, int imgH, float screenW, float screenH, float coverage,
            out float drawW, out float drawH)
        {
            if (imgW <= 0 || imgH <= 0 || coverage <= 0f)
            {
                drawW = screenW;
                drawH = screenH;
                return;
            }

            float maxW = screenW * coverage;
            float maxH = screenH * coverage;

            // Cover the coverage box while preserving aspect ratio
            float scaleX = maxW / imgW;
            float scaleY = maxH / imgH;
            float scale = Math.Max(scaleX, scaleY);

            drawW = imgW * scale;
            drawH = imgH * scale;
        }

        /// <summary>
        /// Smoothstep fade-in, then full alpha, then a smoothstep fade-out over the last 0.9 s.
        /// With the default 10.9 s total, elapsed 0.25 gives 0.5 and elapsed 10.45 gives 0.5. Past
        /// the end, t clamps to 1 and alpha is 0.
        /// </summary>
        private float ComputeAlpha(float elapsed)
        {
            if (elapsed < FadeInDuration)
            {
                return Smoothstep(elapsed / FadeInDuration);
            }

            float fadeOutStart = _totalDuration - FadeOutDuration;
            if (elapsed < fadeOutStart)
            {
                return 1f;
            }

            float t = (elapsed - fadeOutStart) / FadeOutDuration;
            return Math.Max(0f, 1f - Smoothstep(t));
        }

        /// <summary>
        /// Clamps t to the range 0 to 1, then applies 3t² - 2t³.
        /// </summary>
        private static float Smoothstep(float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return t * t * (3f - 2f * t);
        }

        private void PlaySound()
        {
            try
            {
                if (_data == null) return;
                var (imageIndex, _) = GetImageSettings(_data.EffectiveHeat);
                // Uses the same index as the image, so heat 2 and 3 share a sound.
                var location = new AssetLocation("zenvonix", $"sounds/effect/warn{imageIndex}");
                capi.Gui.PlaySound(location, false, 1.0f);
            }
            catch (Exception ex)
            {
                capi.Logger.Warning("[WarnImageOverlay] Failed to play warning sound: {0}", ex.Message);
            }
        }

        private void DisposeTexture()
        {
            _texture?.Dispose();
            _texture = null;
        }

        /// <summary>
        /// Runs on the main thread. It closes the first open WarnImageOverlay, which also frees its
        /// texture, then shows the warning in a new instance with an empty cache.
        /// </summary>
        public static void Show(ICoreClientAPI capi, WarnHudPacket packet)
        {
            capi.Event.EnqueueMainThreadTask(() =>
            {
                WarnImageOverlay existing = capi.Gui.OpenedGuis.Find(g => g is WarnImageOverlay) as WarnImageOverlay;
                existing?.TryClose();

                WarnImageOverlay overlay = new WarnImageOverlay(capi);
                overlay.Show(packet);
            }, "warnimage-show");
        }
    }
}
