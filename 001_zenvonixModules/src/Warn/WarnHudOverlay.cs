/*
 * Shows a timed warning card near the top centre of the screen. It animates in three phases: a
 * slide-in, a hold with a pulsing glow, and a fade-out. The static Show queues work on the main
 * thread that closes any open WarnHudOverlay and shows a new one. The instance Show stores the
 * packet, resolves the accent colour, sets the total duration and composes the dialog. On each
 * draw, OnDrawContent gets alpha, scale, offset and text alphas for the current _elapsed from
 * GetAnimationState, then DrawCard and DrawText paint with Cairo. Blank packet fields fall back to
 * lang entries or are omitted.
 */
using Cairo;
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Theme;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using RGBA = ArcanumLib.Gui.Theme.RGBA;

namespace zenvonix.Modules.Warn
{
    public class WarnHudOverlay : TransientOverlay<WarnHudPacket>
    {
        public override double DrawOrder => 1.0;
        protected override string OverlayName => "warnhud-overlay";

        /// <summary>
        /// Card size in unscaled GUI units. The composer adds 40 to each side's total, giving 560
        /// by 210, and the card itself is padded by 20.
        /// </summary>
        private const float CardW = 520f;
        private const float CardH = 170f;
        private const float SurfacePadding = 20f;
        private const float SurfaceTop = 100f;
        /// <summary>
        /// Phase lengths in seconds. The total is SlideInDuration + DisplaySeconds +
        /// FadeOutDuration, so the default 8 s display gives 9.2 s.
        /// </summary>
        private const float SlideInDuration = 0.6f;
        private const float FadeOutDuration = 0.6f;
        /// <summary>
        /// Fade windows are fractions of slide-in progress t (0 to 1). The body window (0.35 to
        /// 0.85) starts and ends later than the title window (0.2 to 0.6), so the body trails the
        /// title.
        /// </summary>
        private const float TitleFadeStart = 0.2f;
        private const float TitleFadeEnd = 0.6f;
        private const float BodyFadeStart = 0.35f;
        private const float BodyFadeEnd = 0.85f;

        private RGBA _accentColor;
        private float _totalDuration;

        public WarnHudOverlay(ICoreClientAPI capi) : base(capi) { }

        /// <summary>
        /// Stays 0 until Show computes _totalDuration.
        /// </summary>
        protected override float DurationSeconds => _totalDuration;

        protected override void Compose()
        {
            if (capi?.Gui == null) return;

            float compWidth = CardW + 40;
            float compHeight = CardH + 40;

            // Anchored at the top centre of the screen and pushed 100 units down.
            ElementBounds composerBounds = ElementBounds.Fixed(EnumDialogArea.CenterTop, 0, 0, compWidth, compHeight)
                .WithFixedAlignmentOffset(0, SurfaceTop);

            ElementBounds cardBounds = ElementBounds.Fixed(0, 0, CardW, CardH).WithFixedPadding(SurfacePadding)
                .WithParent(composerBounds);

            // Registers the base's OnDrawInternal as the dynamic draw callback for the card bounds
            // under DrawKey.
            SingleComposer = capi.Gui.CreateCompo(OverlayName, composerBounds)
                .AddDynamicCustomDraw(cardBounds, OnDrawInternal, DrawKey)
                .Compose();
        }

        public override void Show(WarnHudPacket data)
        {
            // A null packet becomes a default packet, so the later drawing code never sees null
            // _data and gets the 8 s display and #FF6B6B accent.
            _data = data ?? new WarnHudPacket();
            _accentColor = ParseAccentColor(_data.AccentColorHex);
            _totalDuration = SlideInDuration + _data.DisplaySeconds + FadeOutDuration;
            // Resetting _elapsed and recomposing restarts the animation. TryOpen is skipped when
            // already open, so calling Show again on an open overlay replays the animation in
            // place.
            _elapsed = 0f;
            Compose();
            if (!IsOpened()) TryOpen();
        }

        protected override void OnDrawContent(Context ctx, ImageSurface surface, ElementBounds currentBounds, float elapsed, WarnHudPacket data)
        {
            if (data == null) return;

            // The context is scaled by the GUI scale and the bounds are divided by it, so
            // everything below draws in unscaled units.
            float scale = (float)RuntimeEnv.GUIScale;
            ctx.Scale(scale, scale);

            float x = (float)currentBounds.absPaddingX / scale;
            float y = (float)currentBounds.absPaddingY / scale;
            float cardW = (float)currentBounds.InnerWidth / scale;
            float cardH = (float)currentBounds.InnerHeight / scale;

            GetAnimationState(cardW, out float alpha, out float glowScale, out float yOffset,
                out float titleAlpha, out float bodyAlpha, out float glowA);

            if (alpha <= 0f) return;

            // Save/Restore keeps these transforms from leaking. The card is first shifted
            // vertically, then scaled about its own centre by translating to the centre, scaling,
            // and translating back.
            ctx.Save();
            ctx.Translate(0, yOffset * scale);
            ctx.Translate(x + cardW / 2f, y + cardH / 2f);
            ctx.Scale(glowScale, glowScale);
            ctx.Translate(-x - cardW / 2f, -y - cardH / 2f);

            DrawCard(ctx, x, y, cardW, cardH, alpha, glowA);
            DrawText(ctx, x, y, cardW, titleAlpha, bodyAlpha, data);

            ctx.Restore();
        }

        /// <summary>
        /// The defaults describe the steady hold state. _elapsed selects the phase: slide-in below
        /// 0.6 s, hold until 0.6 + DisplaySeconds, and fade-out after that.
        /// </summary>
        private void GetAnimationState(float cardWidth, out float alpha, out float scale,
            out float yOffset, out float titleAlpha, out float bodyAlpha, out float glowA)
        {
            alpha = 1f;
            scale = 1f;
            yOffset = 0f;
            titleAlpha = 1f;
            bodyAlpha = 1f;
            glowA = 0f;

            if (_elapsed < SlideInDuration)
            {
                // At t = 0, BackOut and FadeIn are both 0, so alpha is 0, scale is 0.8 and yOffset
                // is -100. At t = 0.8, BackOut ≈ 1.047, so scale ≈ 1.009 and yOffset ≈ +4.7, a
                // slight overshoot before settling at scale 1 and offset 0 when t = 1.
                float t = _elapsed / SlideInDuration;
                float inT = BackOut(t);
                float outT = FadeIn(t);

                alpha = outT;
                scale = 0.8f + (0.2f * inT);
                yOffset = (1f - inT) * -100f;

                titleAlpha = ComputeTextFade(t, TitleFadeStart, TitleFadeEnd);
                bodyAlpha = ComputeTextFade(t, BodyFadeStart, BodyFadeEnd);
                glowA = 0.25f * alpha;
            }
            else if (_elapsed < SlideInDuration + (_data?.DisplaySeconds ?? 0f))
            {
                // Glow pulses between 0.15 and 0.25. The absolute sine repeats every π/2.5 ≈ 1.26
                // s.
                glowA = 0.15f + 0.1f * (float)System.Math.Abs(System.Math.Sin((_elapsed - SlideInDuration) * 2.5f));
            }
            else
            {
                // t runs from 0 to 1 over the 0.6 s fade. For example, at t = 0.5 alpha is 0.875,
                // scale is 0.98, yOffset is -7.5 and glowA is 0.15.
                float t = (_elapsed - SlideInDuration - (_data?.DisplaySeconds ?? 0f)) / FadeOutDuration;
                float outT = t * t * t;
                float slideT = t * t;

                alpha = 1f - outT;
                scale = 1f - (slideT * 0.08f);
                yOffset = -slideT * 30f;
                titleAlpha = alpha;
                bodyAlpha = alpha;
                glowA = 0.2f * (1f - slideT);
            }
        }

        private void DrawCard(Context ctx, float x, float y, float cardW, float cardH, float alpha, float glowA)
        {
            float radius = 10f;

            // The glow extends 4 units beyond every edge with a radius 4 larger. Its opacity is
            // also multiplied by the card alpha.
            if (glowA > 0)
            {
                ArcanumGuiTheme.DrawGlow(ctx, x - 4f, y - 4f, cardW + 8f, cardH + 8f,
                    radius + 4f, 8.0, _accentColor.WithAlpha(glowA * alpha));
            }

            // Paint order matters because each layer covers the previous one: shadow, gradient
            // fill, inner highlight, then the accent border.
            ArcanumGuiTheme.DrawSoftShadow(ctx, x, y, cardW, cardH, radius, 6.0, 0.4f * alpha);
            ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, x, y, cardW, cardH, radius,
                ArcanumGuiTheme.SurfaceBase.WithAlpha(alpha), ArcanumGuiTheme.SurfaceCard.WithAlpha(alpha));
            ArcanumGuiTheme.DrawInnerHighlight(ctx, x, y, cardW, cardH, radius, 0.15 * alpha);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x, y, cardW, cardH, radius,
                _accentColor.WithAlpha(0.85 * alpha), 2.0);
        }

        private void DrawText(Context ctx, float x, float y, float cardW, float titleAlpha, float bodyAlpha, WarnHudPacket data)
        {
            // The title falls back to the lang title. Reason, action and duration get their lang
            // label prefix, or become "" when the packet field is blank, which skips their line
            // below.
            string title = !string.IsNullOrWhiteSpace(data.Title) ? data.Title : Lang.Get("zenvonix:warn-hud-title");
            string reason = !string.IsNullOrWhiteSpace(data.Reason) ? Lang.Get("zenvonix:warn-hud-reason") + " " + data.Reason : "";
            string action = !string.IsNullOrWhiteSpace(data.Action) ? Lang.Get("zenvonix:warn-hud-action") + " " + data.Action : "";
            string duration = !string.IsNullOrWhiteSpace(data.Duration) ? Lang.Get("zenvonix:warn-hud-duration") + " " + data.Duration : "";

            if (titleAlpha > 0f)
            {
                ctx.SetSourceRGBA(_accentColor.R, _accentColor.G, _accentColor.B, titleAlpha);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(28.0);
                TextExtents te = ctx.TextExtents(title);
                // Centres the title horizontally by subtracting half the text width and the x
                // bearing. The baseline sits 42 units below the card top.
                ctx.MoveTo(x + (cardW / 2f) - (te.Width / 2.0) - te.XBearing, y + 42f);
                ctx.ShowText(title);
            }

            // The title may already be drawn while the body is still invisible during slide-in.
            if (bodyAlpha <= 0f) return;

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(17.0);
            ctx.SetSourceRGBA(
                ArcanumGuiTheme.TextPrimary.R,
                ArcanumGuiTheme.TextPrimary.G,
                ArcanumGuiTheme.TextPrimary.B,
                0.95 * bodyAlpha);

            // Message is always drawn at 70 below the card top. Each extra line is drawn only if
            // non-blank, 24 units lower. For example, a reason plus a duration land at 94 and 118.
            float bodyY = y + 70f;
            DrawLine(ctx, x, ref bodyY, cardW, data.Message);
            if (!string.IsNullOrWhiteSpace(reason)) DrawLine(ctx, x, ref bodyY, cardW, reason);
            if (!string.IsNullOrWhiteSpace(action)) DrawLine(ctx, x, ref bodyY, cardW, action);
            if (!string.IsNullOrWhiteSpace(duration)) DrawLine(ctx, x, ref bodyY, cardW, duration);
        }

        /// <summary>
        /// Centres text like the title and advances the shared baseline by 24 through the ref
        /// parameter.
        /// </summary>
        private static void DrawLine(Context ctx, float x, ref float y, float cardW, string text)
        {
            TextExtents te = ctx.TextExtents(text);
            ctx.MoveTo(x + (cardW / 2f) - (te.Width / 2.0) - te.XBearing, y);
            ctx.ShowText(text);
            y += 24f;
        }

        /// <summary>
        /// Back-out easing: 0 at t = 0, 1 at t = 1, and rises above 1 shortly before the end. The
        /// constant controls how far it overshoots.
        /// </summary>
        private static float BackOut(float t)
        {
            const float overshoot = 1.70158f;
            return 1f + (overshoot + 1f) * (float)System.Math.Pow(t - 1f, 3) + overshoot * (float)System.Math.Pow(t - 1f, 2);
        }

        /// <summary>
        /// Returns 1 - (1 - t)²: 0 at 0, 0.75 at 0.5, 1 at 1.
        /// </summary>
        private static float FadeIn(float t) => 1f - (1f - t) * (1f - t);

        /// <summary>
        /// Maps t into the start–end window and applies the same quadratic ease. For the title at t
        /// = 0.4, local is 0.5 and the result is 0.75.
        /// </summary>
        private static float ComputeTextFade(float t, float start, float end)
        {
            if (t <= start) return 0f;
            if (t >= end) return 1f;
            float local = (t - start) / (end - start);
            return 1f - (1f - local) * (1f - local);
        }

        /// <summary>
        /// An unparseable hex string falls back to the theme's StatusFailed colour.
        /// </summary>
        private static RGBA ParseAccentColor(string hex)
        {
            RGBA? parsed = RGBA.ParseHexColor(hex);
            return parsed ?? ArcanumGuiTheme.StatusFailed;
        }

        /// <summary>
        /// Runs on the main thread. It closes the first open WarnHudOverlay before opening a fresh
        /// one, so a new warning replaces the card on screen.
        /// </summary>
        public static void Show(ICoreClientAPI capi, WarnHudPacket packet)
        {
            capi.Event.EnqueueMainThreadTask(() =>
            {
                WarnHudOverlay existing = capi.Gui.OpenedGuis.Find(g => g is WarnHudOverlay) as WarnHudOverlay;
                existing?.TryClose();

                WarnHudOverlay overlay = new WarnHudOverlay(capi);
                overlay.Show(packet);
            }, "warnhud-overlay");
        }
    }
}
