/*
 * Shows a short toast card with an icon, a title and a subtitle, and remembers which notifications
 * have been displayed. The static Show queues a main-thread task that honours Suppress, replaces
 * any open notification, opens a new one and records its category and id. The base overlay calls
 * OnDrawContent with elapsed time: the card fades and slides in over 0.4 s, pulses a glow during
 * the hold, then fades out over 0.4 s. The shown-tracking lives only in a static dictionary, so it
 * is empty again on every new process.
 */
using System;
using System.Collections.Generic;
using Cairo;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest.Gui.Overlays
{
    public class NotificationModel
    {
        private const float SlideInDuration = 0.4f;
        private const float SlideOutDuration = 0.4f;

        public string Category { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Icon { get; set; } = "checkmark";
        public string SoundPath { get; set; }
        public float HoldDuration { get; set; } = 5f;
        /// <summary>
        /// Defaults give 0.4 + 5 + 0.4 = 5.8 seconds, which the overlay uses as its lifetime.
        /// </summary>
        public float TotalDuration => SlideInDuration + HoldDuration + SlideOutDuration;
    }

    public class NotificationOverlay : TransientOverlay<NotificationModel>
    {
        private const float CardW = 320f;
        private const float CardH = 72f;
        /// <summary>
        /// These match the model's private constants, so the fade-out ends exactly when the
        /// overlay's duration runs out.
        /// </summary>
        private const float SlideInDuration = 0.4f;
        private const float SlideOutDuration = 0.4f;

        /// <summary>
        /// Checked when the queued task runs, not when Show is called. A suppressed notification is
        /// also not marked as shown.
        /// </summary>
        public static bool Suppress { get; set; } = false;

        // in-memory shown-tracking
        private static readonly Dictionary<string, HashSet<string>> _shownByCategory =
            new Dictionary<string, HashSet<string>>();

        protected override string OverlayName => "notification-overlay";
        protected override string DrawKey => "card";
        protected override float DurationSeconds => _data?.TotalDuration ?? 5f;
        /// <summary>
        /// A null sound path means the card opens silently.
        /// </summary>
        protected override string OpenSound => _data?.SoundPath ?? null;

        public NotificationOverlay(ICoreClientAPI capi) : base(capi) { }

        protected override void Compose()
        {
            float shadowPad = 20f;
            // The composed area is the card plus 20 px on every side, 360 × 112, centred on
            // screen, so the glow ring fits inside it.
            ElementBounds bounds = ElementBounds.Fixed(0, 0, CardW + shadowPad * 2, CardH + shadowPad * 2)
                .WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds customDrawBounds = ElementBounds.Fixed(0, 0, CardW + shadowPad * 2, CardH + shadowPad * 2);
            SingleComposer = capi.Gui
                .CreateCompo(OverlayName, bounds)
                .AddDynamicCustomDraw(customDrawBounds, OnDrawInternal, DrawKey)
                .Compose();
        }

        // ── drawing ─────────────────────────────────────────────────

        protected override void OnDrawContent(Context ctx, ImageSurface surface,
            ElementBounds currentBounds, float elapsed, NotificationModel data)
        {
            float w = (float)currentBounds.OuterWidth;
            float h = (float)currentBounds.OuterHeight;

            // alpha & slide
            float alpha = 1f;
            float offsetY = 0f;
            if (elapsed < SlideInDuration)
            {
                float p = elapsed / SlideInDuration;
                // At half of slide-in, p = 0.5 and e = 0.75, so alpha is 0.75 and the card sits
                // 7.5 px below its final spot.
                float e = 1f - (1f - p) * (1f - p); // easeOutQuad
                alpha = e;
                offsetY = (1f - e) * 30f;
            }
            else if (elapsed > SlideInDuration + data?.HoldDuration)
            {
                // Slide-out is linear. With a hold of 5, elapsed 5.6 gives p = 0.5, alpha 0.5 and
                // a 10 px upward shift.
                float p = (elapsed - SlideInDuration - data.HoldDuration) / SlideOutDuration;
                alpha = 1f - p;
                offsetY = -p * 20f;
            }
            if (alpha <= 0) return;

            ctx.Save();
            ctx.Translate(0, offsetY);

            // card geometry — centered
            float cr = 10f;
            float padding = 16f;
            float cardX = (w - CardW) / 2f;
            float cardY = (h - CardH) / 2f;

            // glow ring
            float glowAlpha = 0f;
            // The glow only exists during the hold. |sin(t·2.5)| repeats about every 1.26 s, so
            // the alpha pulses between 0.15 and 0.25.
            if (elapsed >= SlideInDuration && elapsed <= SlideInDuration + (data?.HoldDuration ?? 5f))
            {
                float gp = elapsed - SlideInDuration;
                glowAlpha = 0.15f + 0.10f * (float)Math.Abs(Math.Sin(gp * 2.5));
            }
            if (glowAlpha > 0)
            {
                ArcanumGuiTheme.FillRoundedRect(ctx, cardX - 4, cardY - 4,
                    CardW + 8, CardH + 8, cr + 4,
                    ArcanumGuiTheme.Accent.WithAlpha(glowAlpha * alpha));
            }

            // card background
            ArcanumGuiTheme.DrawCardBackground(ctx, cardX, cardY,
                CardW, CardH, cr,
                ArcanumGuiTheme.SurfaceBase.WithAlpha(alpha),
                ArcanumGuiTheme.SurfaceCard.WithAlpha(alpha),
                ArcanumGuiTheme.Accent.WithAlpha(0.7 * alpha), 1.5);

            // icon placement
            float iconSize = 24f;
            float iconX = cardX + padding;
            float iconCY = cardY + CardH / 2f;

            // The comparison ignores case. Only "star" uses the registered icon; every other
            // value, including null, draws the checkmark.
            if (data?.Icon?.ToLowerInvariant() == "star")
            {
                CustomIconRegistry.TryDraw("vsquest:star", ctx,
                    iconX + iconSize / 2f, iconCY, iconSize,
                    ArcanumGuiTheme.AccentBright.WithAlpha(alpha));
            }
            else
            {
                DrawCheckmark(ctx, iconX, iconCY, iconSize, alpha);
            }

            // text
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, alpha);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(14);
            // Both text lines start 12 px right of the icon. The title baseline sits just above
            // the card's centre line and the subtitle baseline 14 px below it.
            ctx.MoveTo(iconX + iconSize + 12, iconCY - 2);
            ctx.ShowText(data?.Title ?? "Notification");

            ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.85f * alpha);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(11);
            ctx.MoveTo(iconX + iconSize + 12, iconCY + 14);
            ctx.ShowText(data?.Subtitle ?? "");

            ctx.Restore();
        }

        // ── icon helpers ────────────────────────────────────────────

        private void DrawCheckmark(Context ctx, float cx, float cy, float size, float alpha)
        {
            // Draws a faint filled circle whose left edge is at cx, then a three-point tick. For
            // size 24, the points are (cx+6, cy), (cx+10.8, cy+4.8) and (cx+18, cy-3.6).
            float r = size / 2f;
            ctx.Arc(cx + r, cy, r, 0, 2 * Math.PI);
            ctx.SetSourceRGBA(ArcanumGuiTheme.Accent.R, ArcanumGuiTheme.Accent.G,
                ArcanumGuiTheme.Accent.B, 0.2f * alpha);
            ctx.Fill();

            ctx.SetSourceRGBA(ArcanumGuiTheme.AccentBright.R, ArcanumGuiTheme.AccentBright.G,
                ArcanumGuiTheme.AccentBright.B, alpha);
            ctx.LineWidth = 2.5;
            ctx.LineCap = LineCap.Round;
            ctx.MoveTo(cx + size * 0.25f, cy);
            ctx.LineTo(cx + size * 0.45f, cy + size * 0.2f);
            ctx.LineTo(cx + size * 0.75f, cy - size * 0.15f);
            ctx.Stroke();
        }

        // ── statics ─────────────────────────────────────────────────

        public static bool WasShown(string category, string id)
        {
            // Blank category or id is never reported as shown.
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(id)) return false;
            return _shownByCategory.TryGetValue(category, out var hs) && hs.Contains(id);
        }

        public static void MarkShown(string category, string id)
        {
            // Blank keys are ignored, matching WasShown, so such notifications can repeat freely.
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(id)) return;
            if (!_shownByCategory.TryGetValue(category, out var hs))
            {
                hs = new HashSet<string>();
                _shownByCategory[category] = hs;
            }
            hs.Add(id);
        }

        public static void ResetShown(string category)
        {
            if (string.IsNullOrWhiteSpace(category)) return;
            // The set is emptied but the category entry stays in the dictionary.
            if (_shownByCategory.TryGetValue(category, out var hs)) hs.Clear();
        }

        public static void ResetAllShown()
        {
            _shownByCategory.Clear();
        }

        public static void Show(ICoreClientAPI capi, string category, string id,
            string title, string subtitle = null, string icon = "checkmark",
            string soundPath = null, float holdDuration = 5f)
        {
            capi.Event.EnqueueMainThreadTask(() =>
            {
                // Suppressed notifications return before anything is closed, so a visible card is
                // left alone.
                if (Suppress) return;
                var existing = capi.Gui.OpenedGuis
                    .Find(g => g is NotificationOverlay) as NotificationOverlay;
                existing?.TryClose();

                var overlay = new NotificationOverlay(capi);
                overlay.Show(new NotificationModel
                {
                    Category = category,
                    Id = id,
                    Title = title,
                    Subtitle = subtitle,
                    Icon = icon,
                    SoundPath = soundPath,
                    HoldDuration = holdDuration
                });
                // Show itself never consults WasShown; callers that want one-time notifications
                // must check it before calling.
                MarkShown(category, id);
            }, "notification-overlay");
        }
    }
}
