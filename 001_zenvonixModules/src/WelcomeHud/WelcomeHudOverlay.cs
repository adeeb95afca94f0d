/*
 * Draws the login welcome banner on the client as a timed overlay built on
 * TransientOverlay<WelcomeHudPacket>. The static Show queues a main-thread task that closes any
 * open banner and opens a fresh one. The instance Show resets the timers, resolves the texts,
 * sizes the card in Layout and builds the composer in Compose. While the overlay is up,
 * ShouldRedraw throttles repaints and OnDrawContent uses GetAnimationState to slide in, hold and
 * fade the card, header and body. Layout must run before Compose and any drawing, because both the
 * card size and the wrapped subtitle lines come from it.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace zenvonix.Modules.WelcomeHud
{
    /// <summary>
    /// Client-side login welcome banner: slides in, holds for the configured time, then fades out.
    /// </summary>
    public class WelcomeHudOverlay : TransientOverlay<WelcomeHudPacket>
    {
        /// <summary>
        /// Layout always clamps the card width into this range, whatever width the text measures.
        /// </summary>
        private const float MinCardW = 380f;
        private const float MaxCardW = 560f;
        /// <summary>
        /// Horizontal margin inside the card. Text wraps and truncates at the card width minus
        /// twice this value.
        /// </summary>
        private const float SidePad = 36f;
        /// <summary>
        /// Added on every side of the card to get the dialog size, and also used as the padding of
        /// the card bounds.
        /// </summary>
        private const float SurfacePadding = 20f;
        private const float SurfaceTop = 100f;
        /// <summary>
        /// The slide-in and fade-out lengths are added to DisplaySeconds to give the total
        /// lifetime. For example, a 5 s display gives 0.9 + 5 + 0.8 = 6.7 s.
        /// </summary>
        private const float SlideInDuration = 0.9f;
        private const float FadeOutDuration = 0.8f;
        /// <summary>
        /// Minimum seconds between repaints outside the hold phase, which caps repaints at 40 per
        /// second.
        /// </summary>
        private const float RedrawInterval = 0.025f;

        private const float HeaderH = 34f;
        private const float TitleSize = 24f;
        private const float SubSize = 14f;
        private const float SubLineH = 19f;
        private const float FooterSize = 11f;

        private RGBA accentColor;
        private float totalDuration;
        /// <summary>
        /// Set once the static hold frame has been painted, so ShouldRedraw skips the rest of the
        /// hold.
        /// </summary>
        private bool holdPainted;

        private float cardW = 380f;
        private float cardH = 130f;
        /// <summary>
        /// Elapsed time of the last throttled repaint. A value of -1 means none has happened yet,
        /// which lets the first frame through.
        /// </summary>
        private float lastRedraw = -1f;
        private string headerTitle = "";
        private string headerName = "";
        private string mainTitle = "";
        private string footer = "";
        private List<string> subtitleLines = new List<string>();

        public override double DrawOrder => 1;

        protected override string OverlayName => "welcomehud-overlay";

        /// <summary>
        /// Computed in Show, so it is zero until Show has run.
        /// </summary>
        protected override float DurationSeconds => totalDuration;

        public WelcomeHudOverlay(ICoreClientAPI capi) : base(capi)
        {
        }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            // Show sets _data before calling TryOpen, so the sound path is already available here.
            PlaySound();
        }

        /// <summary>
        /// Resolves all display strings and measures them on a throwaway surface, then sizes the
        /// card and wraps the subtitle. Compose reads the cardW and cardH set here.
        /// </summary>
        private void Layout(WelcomeHudPacket data)
        {
            // The name falls back to the local player's name, and then to an empty string.
            headerName = data.PlayerName ?? capi.World.Player?.PlayerName ?? "";
            headerTitle = data.PlayerTitle ?? "";

            // For a returning player the returning-title key is tried first. If that key has no
            // translation, ResolveText falls back to baseTitle, which is the normal title or the
            // fallback title entry.
            string titleSource = data.Returning ? "zenvonix:welcome-title-returning" : data.Title;
            string baseTitle = ResolveText(data.Title, Lang.Get("zenvonix:welcome-fallback-title"), headerName);
            mainTitle = ResolveText(titleSource, baseTitle, headerName);
            string subtitle = ResolveText(data.Subtitle, "", headerName);
            // A count above 1 uses the count message; 1, 0 or a negative count uses the alone
            // message.
            footer = data.OnlineCount > 1
                ? Lang.Get("zenvonix:welcome-online", data.OnlineCount)
                : Lang.Get("zenvonix:welcome-online-alone");

            // A 1x1 surface is enough, because only text extents are read from it and nothing is
            // shown.
            using var surface = new ImageSurface(Format.Argb32, 1, 1);
            using var ctx = new Context(surface);

            float Measure(string text, double size, FontWeight weight)
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, weight);
                ctx.SetFontSize(size);
                return (float)ctx.TextExtents(text).XAdvance;
            }

            // Uses the same 16 px bold font as DrawHeader. The 8 px gap is counted here even when
            // the title or name is empty.
            float headerW = Measure(headerTitle, 16, FontWeight.Bold) + 8f + Measure(headerName, 16, FontWeight.Bold);
            float contentW = Math.Max(Math.Max(headerW, Measure(mainTitle, TitleSize, FontWeight.Bold)), Measure(subtitle, SubSize, FontWeight.Normal));
            // With 300 px of content: 300 + 72 = 372, clamped up to 380. With 600 px: 672, clamped
            // down to 560.
            cardW = Math.Clamp(contentW + SidePad * 2f, MinCardW, MaxCardW);

            subtitleLines = new List<string>();
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(SubSize);
                string line = "";
                // Greedy word wrap at the inner text width. A word is always accepted onto an
                // empty line, so a word wider than the line still gets its own line; DrawBody
                // later truncates it with Fit.
                foreach (string word in subtitle.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (ctx.TextExtents(candidate).XAdvance <= cardW - SidePad * 2f || line.Length == 0)
                    {
                        line = candidate;
                    }
                    else
                    {
                        subtitleLines.Add(line);
                        line = word;
                    }
                }
                if (line.Length > 0) subtitleLines.Add(line);
                // Only the first two wrapped lines are kept, and any further text is dropped.
                if (subtitleLines.Count > 2) subtitleLines = subtitleLines.GetRange(0, 2);
            }

            bool hasHeader = !string.IsNullOrWhiteSpace(headerName) || !string.IsNullOrWhiteSpace(headerTitle);
            // Height is the header (34, or 8 with no header) plus 40 for the title, 19 per
            // subtitle line and 30 for the footer. With a header and two lines: 34 + 40 + 38 + 30
            // = 142.
            cardH = (hasHeader ? HeaderH : 8f) + 40f + subtitleLines.Count * SubLineH + 30f;
        }

        protected override void Compose()
        {
            // With no GUI system nothing is composed, and SingleComposer keeps its previous value.
            if (capi?.Gui == null) return;

            float surfaceW = cardW + SurfacePadding * 2f;
            float surfaceH = cardH + SurfacePadding * 2f;

            // The dialog is centred horizontally at the top of the screen and pushed 100 units
            // down.
            ElementBounds dialogBounds = ElementBounds
                .Fixed(EnumDialogArea.CenterTop, 0, 0, surfaceW, surfaceH)
                .WithFixedAlignmentOffset(0, SurfaceTop);
            // The card's 20 padding inside the dialog is read back in OnDrawContent as absPaddingX
            // and absPaddingY.
            ElementBounds cardBounds = ElementBounds
                .Fixed(0, 0, cardW, cardH)
                .WithFixedPadding(SurfacePadding)
                .WithParent(dialogBounds);

            // The card is a dynamic custom draw element, so it can be repainted every frame
            // without recomposing the dialog.
            SingleComposer = capi.Gui
                .CreateCompo(OverlayName, dialogBounds)
                .AddDynamicCustomDraw(cardBounds, OnDrawInternal, DrawKey)
                .Compose();
        }

        public override void Show(WelcomeHudPacket data)
        {
            // A null packet is replaced by an empty one, so later code can read _data.
            // DisplaySeconds is then 0, and only the slide-in and fade-out play.
            _data = data ?? new WelcomeHudPacket();
            // A missing or invalid hex value falls back to the theme accent.
            accentColor = ParseColor(_data.AccentColorHex, ArcanumGuiTheme.Accent);
            totalDuration = SlideInDuration + _data.DisplaySeconds + FadeOutDuration;
            // Timers and the hold flag are reset so that a shown instance restarts from the
            // beginning.
            _elapsed = 0f;
            lastRedraw = -1f;
            holdPainted = false;
            Layout(_data);
            Compose();
            // If the overlay is already open, the new layout and composer take effect without
            // reopening it.
            if (!IsOpened()) TryOpen();
        }

        /// <summary>
        /// During slide-in and fade-out this allows at most one repaint per RedrawInterval; the
        /// hold phase gets exactly one. For example, with a 5 s display: 0.00 draws, 0.01 is
        /// skipped, 0.03 draws, and from 0.9 to 5.9 only the first check draws.
        /// </summary>
        protected override bool ShouldRedraw(float elapsed)
        {
            bool holding = elapsed >= SlideInDuration && elapsed < SlideInDuration + (_data?.DisplaySeconds ?? 0f);
            if (holding)
            {
                // The hold phase is static: paint it once.
                if (holdPainted) return false;
                holdPainted = true;
                return true;
            }

            // lastRedraw is not updated during the hold, so the first fade-out frame always passes
            // this check.
            if (lastRedraw >= 0f && elapsed - lastRedraw < RedrawInterval) return false;
            lastRedraw = elapsed;
            return true;
        }

        protected override void OnDrawContent(Context ctx, ImageSurface surface, ElementBounds currentBounds, float elapsed, WelcomeHudPacket data)
        {
            if (data == null) return;

            // The context is scaled up by the GUI scale and the bounds are divided by it, so all
            // drawing below uses unscaled units.
            float scale = (float)RuntimeEnv.GUIScale;
            ctx.Scale(scale, scale);

            float x = (float)currentBounds.absPaddingX / scale;
            float y = (float)currentBounds.absPaddingY / scale;
            float w = (float)currentBounds.InnerWidth / scale;
            float h = (float)currentBounds.InnerHeight / scale;

            GetAnimationState(out float alpha, out float cardScale, out float yOffset, out float textAlpha);
            // Frames at zero opacity are skipped, which covers the first slide-in frame and the
            // end of the fade.
            if (alpha <= 0f) return;

            // yOffset moves the whole card first. The card is then scaled about its own centre:
            // translate to the centre, scale, and translate back.
            ctx.Save();
            ctx.Translate(0, yOffset);
            ctx.Translate(x + w / 2f, y + h / 2f);
            ctx.Scale(cardScale, cardScale);
            ctx.Translate(-x - w / 2f, -y - h / 2f);

            DrawCard(ctx, x, y, w, h, alpha);
            // The body starts at the header divider, or 8 below the card top when there is no
            // header.
            float bodyTop = DrawHeader(ctx, x, y, w, alpha);
            DrawBody(ctx, x, bodyTop, w, textAlpha);

            ctx.Restore();
        }

        /// <summary>
        /// Reads _elapsed. Slide-in is an ease-out cubic: at t = 0.5, eased = 0.875, giving alpha
        /// 0.875, scale 0.9925 and the card 3 px above rest. Text alpha ramps from t = 0.3 to t =
        /// 0.8. Fade-out is quadratic: halfway, alpha is 0.75 and the card has risen 4 px. The hold
        /// phase keeps the defaults of 1, 1, 0 and 1.
        /// </summary>
        private void GetAnimationState(out float alpha, out float scale, out float yOffset, out float textAlpha)
        {
            alpha = 1f;
            scale = 1f;
            yOffset = 0f;
            textAlpha = 1f;

            float display = _data?.DisplaySeconds ?? 0f;

            if (_elapsed < SlideInDuration)
            {
                float t = _elapsed / SlideInDuration;
                float eased = 1f - (float)Math.Pow(1f - t, 3);
                alpha = eased;
                scale = 0.94f + 0.06f * eased;
                yOffset = (1f - eased) * -24f;
                textAlpha = Math.Clamp((t - 0.3f) / 0.5f, 0f, 1f);
            }
            else if (_elapsed >= SlideInDuration + display)
            {
                float t = Math.Clamp((_elapsed - SlideInDuration - display) / FadeOutDuration, 0f, 1f);
                alpha = 1f - t * t;
                textAlpha = alpha;
                yOffset = -t * t * 16f;
            }
        }

        /// <summary>
        /// Paints the layers back to front: shadow, gradient fill, inner highlight, border, top
        /// accent line and flair. Every layer's opacity is scaled by alpha.
        /// </summary>
        private void DrawCard(Context ctx, float x, float y, float w, float h, float alpha)
        {
            float radius = 8f;

            ArcanumGuiTheme.DrawSoftShadow(ctx, x, y, w, h, radius, 6, 0.35f * alpha);
            ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, x, y, w, h, radius,
                new RGBA(0.16, 0.14, 0.11, 0.94 * alpha),
                new RGBA(0.08, 0.07, 0.07, 0.94 * alpha));
            ArcanumGuiTheme.DrawInnerHighlight(ctx, x, y, w, h, radius, 0.08 * alpha);
            // The half-pixel offset lines a 1 px Cairo stroke up with whole pixels.
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1f, h - 1f, radius,
                ArcanumGuiTheme.BorderSilver.WithAlpha(0.35f * alpha), 1);

            // Accent line along the top edge, fading out toward both sides.
            using (var gradient = new LinearGradient(x, 0, x + w, 0))
            {
                gradient.AddColorStop(0, new Color(accentColor.R, accentColor.G, accentColor.B, 0));
                gradient.AddColorStop(0.5, new Color(accentColor.R, accentColor.G, accentColor.B, 0.9 * alpha));
                gradient.AddColorStop(1, new Color(accentColor.R, accentColor.G, accentColor.B, 0));
                ctx.SetSource(gradient);
                // The line is inset by the corner radius so it stays on the straight part of the
                // top edge.
                ctx.Rectangle(x + radius, y + 1f, w - radius * 2f, 2);
                ctx.Fill();
            }

            // The flair is drawn at 80% of the card's opacity.
            WelcomeHudFlairRenderer.DrawFlair(ctx, _data?.Flair, x, y, w, h, accentColor, alpha * 0.8);
        }

        /// <summary>
        /// Centres the optional title and the name on one baseline, draws a divider at HeaderH and
        /// returns where the body starts. The gap is used only when both parts have width.
        /// </summary>
        private float DrawHeader(Context ctx, float x, float y, float w, float alpha)
        {
            if (string.IsNullOrWhiteSpace(headerName) && string.IsNullOrWhiteSpace(headerTitle)) return y + 8f;

            RGBA titleColor = ParseColor(_data?.PlayerTitleColor, ArcanumGuiTheme.TextSecondary);

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(16);

            float titleW = string.IsNullOrWhiteSpace(headerTitle) ? 0f : (float)ctx.TextExtents(headerTitle).XAdvance;
            float nameW = (float)ctx.TextExtents(headerName).XAdvance;
            float gap = titleW > 0f && nameW > 0f ? 8f : 0f;
            // Example on a 400-wide card with a title of 60, a name of 90 and a gap of 8: textX =
            // x + (400 - 158) / 2 = x + 121.
            float textX = x + (w - titleW - gap - nameW) / 2f;
            float baseline = y + 23f;

            if (titleW > 0f)
            {
                ctx.SetSourceRGBA(titleColor.R, titleColor.G, titleColor.B, alpha);
                ctx.MoveTo(textX, baseline);
                ctx.ShowText(headerTitle);
                textX += titleW + gap;
            }

            ctx.SetSourceRGBA(0.96, 0.92, 0.86, alpha);
            ctx.MoveTo(textX, baseline);
            ctx.ShowText(headerName);

            ArcanumGuiTheme.DrawSilverDivider(ctx, x + SidePad, y + HeaderH, w - SidePad * 2f,
                ArcanumGuiTheme.BorderSilver.WithAlpha(0.5f * alpha));

            return y + HeaderH;
        }

        private void DrawBody(Context ctx, float x, float y, float w, float textAlpha)
        {
            if (textAlpha <= 0f) return;

            float centerX = x + w / 2f;

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(TitleSize);
            // Mixes 35% of the accent with a fixed light tone, so every channel stays at 0.5 or
            // above.
            ctx.SetSourceRGBA(accentColor.R * 0.35 + 0.62, accentColor.G * 0.35 + 0.58, accentColor.B * 0.35 + 0.5, textAlpha);
            string title = Fit(ctx, mainTitle, w - SidePad * 2f);
            ctx.MoveTo(centerX - ctx.TextExtents(title).XAdvance / 2, y + HeaderH);
            ctx.ShowText(title);

            float lineY = y + HeaderH;

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(SubSize);
            ctx.SetSourceRGBA(0.82, 0.79, 0.74, 0.92 * textAlpha);
            foreach (string line in subtitleLines)
            {
                lineY += SubLineH;
                string fitted = Fit(ctx, line, w - SidePad * 2f);
                ctx.MoveTo(centerX - ctx.TextExtents(fitted).XAdvance / 2, lineY);
                ctx.ShowText(fitted);
            }

            if (!string.IsNullOrWhiteSpace(footer))
            {
                ctx.SetFontSize(FooterSize);
                ctx.SetSourceRGBA(0.62, 0.59, 0.55, 0.85 * textAlpha);
                ctx.MoveTo(centerX - ctx.TextExtents(footer).XAdvance / 2, lineY + 21f);
                ctx.ShowText(footer);
            }
        }

        /// <summary>
        /// Returns the text unchanged if it fits. Otherwise it trims one character at a time until
        /// the text plus an ellipsis fits, stopping at one character even if that still overflows.
        /// It measures with the font already set on ctx.
        /// </summary>
        private static string Fit(Context ctx, string text, double maxW)
        {
            if (ctx.TextExtents(text).XAdvance <= maxW) return text;

            int length = text.Length;
            while (length > 1 && ctx.TextExtents(text.Substring(0, length) + "…").XAdvance > maxW) length--;
            return text.Substring(0, length) + "…";
        }

        private void PlaySound()
        {
            // An empty path means no sound. Errors from building the asset location or from
            // playback are logged, not thrown.
            if (string.IsNullOrWhiteSpace(_data?.SoundPath)) return;

            try
            {
                capi.World.PlaySoundAt(new AssetLocation(_data.SoundPath), capi.World.Player.Entity, null, false, 16f, 0.7f);
            }
            catch (Exception ex)
            {
                capi.Logger.Warning("[WelcomeHud] Failed to play sound {0}: {1}", _data.SoundPath, ex);
            }
        }

        /// <summary>
        /// Turns a packet string into display text. An empty value gives the fallback. Otherwise a
        /// real translation wins, text without a colon or with a space stays literal, and a
        /// key-like string with no translation gives the fallback. "{player}" is then replaced, so
        /// "Hi {player}" stays literal apart from the replacement.
        /// </summary>
        private static string ResolveText(string raw, string fallback, string playerName)
        {
            if (string.IsNullOrWhiteSpace(raw)) return (fallback ?? "").Replace("{player}", playerName ?? "");

            string text = raw;
            try
            {
                string translated = Lang.Get(raw);
                // A result equal to the key, ignoring case, is treated as having no translation.
                if (!string.IsNullOrWhiteSpace(translated) && !translated.Equals(raw, StringComparison.OrdinalIgnoreCase))
                {
                    text = translated;
                }
                else if (!raw.Contains(':') || raw.Contains(' '))
                {
                    // Plain text, not a lang key.
                    text = raw;
                }
                else
                {
                    // Untranslated lang key.
                    text = fallback ?? raw;
                }
            }
            catch
            {
            }
            return text.Replace("{player}", playerName ?? "");
        }

        /// <summary>
        /// A null or unparseable hex value gives the fallback.
        /// </summary>
        private static RGBA ParseColor(string hex, RGBA fallback)
        {
            if (hex != null)
            {
                RGBA? parsed = RGBA.ParseHexColor(hex);
                if (parsed.HasValue) return parsed.Value;
            }
            return fallback;
        }

        public static void Show(ICoreClientAPI capi, WelcomeHudPacket packet)
        {
            // Runs on the main thread. It closes the first open banner found before opening a new
            // instance, so a second packet replaces the banner instead of stacking on it.
            capi.Event.EnqueueMainThreadTask(() =>
            {
                var existing = capi.Gui.OpenedGuis.Find(g => g is WelcomeHudOverlay) as WelcomeHudOverlay;
                existing?.TryClose();

                var overlay = new WelcomeHudOverlay(capi);
                overlay.Show(packet);
            }, "welcomehud-overlay");
        }
    }
}
