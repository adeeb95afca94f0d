/*
 * Shows a client-side card with a vote on skipping a temporal storm, driven by TemporalVotePacket
 * messages. HandlePacket routes by packet Type: 0 closes any open card of this kind and shows a
 * new one, 1 replaces the data on the open card, and 2 switches it to the result view. With no
 * open card, types 1 and 2 are dropped. Update and End set a dirty flag that ShouldRedraw consumes
 * once, so the card is repainted only after new data arrives. OnDrawContent draws either the live
 * view (title, countdown, instruction, yes/no bar with count badges) or the result title with
 * final counts.
 */
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace zenvonix.Modules.TemporalStormVote
{
    public class TemporalStormVoteHud : ArcanumLib.Gui.Hud.TransientOverlay<TemporalVotePacket>
    {
        /// <summary>
        /// Starts true so the first frame after Show paints the card. ShouldRedraw clears it after
        /// each repaint.
        /// </summary>
        private bool _dirty = true;

        /// <summary>
        /// Card size in unscaled units. Every use goes through scaled, so at GUI scale 1 the card
        /// is 380 by 120.
        /// </summary>
        private const double CardW = 380;
        private const double CardH = 120;
        private const string LangPrefix = "zenvonix:";

        /// <summary>
        /// Localized result line used as the title once ended. It is empty while the vote is open.
        /// </summary>
        private string _resultText = "";
        /// <summary>
        /// Selects between the live view and the result view, and also sets how long the overlay
        /// stays up.
        /// </summary>
        private bool _ended;

        // ── Schedule ──────────────────────────────────────────────────────────
        public override double DrawOrder => 0.95;
        protected override string OverlayName => "temporal-storm-vote-hud";
        protected override string DrawKey => "vote-overlay";
        /// <summary>
        /// While the vote runs the overlay has no time limit. After End it lasts 8 seconds, counted
        /// from the _elapsed reset that End performs.
        /// </summary>
        protected override float DurationSeconds => _ended ? 8f : float.MaxValue;

        // ── Packet routing ────────────────────────────────────────────────────
        private static Vintagestory.API.Client.ICoreClientAPI _capi;

        public static void SetCapi(Vintagestory.API.Client.ICoreClientAPI capi) => _capi = capi;

        public static void HandlePacket(TemporalVotePacket packet)
        {
            // Packets that arrive before any client API is known are ignored.
            if (_capi == null) return;

            if (packet.Type == 0)
            {
                // TEMPORAL_VOTE_INIT — create new HUD
                var existing = _capi.Gui?.OpenedGuis?.Find(g => g is TemporalStormVoteHud) as TemporalStormVoteHud;
                if (existing != null)
                    existing.TryClose();

                var hud = new TemporalStormVoteHud(_capi);
                hud.Show(packet);
            }
            else
            {
                // Update and end packets only act on a card that is already open.
                var hud = _capi.Gui?.OpenedGuis?.Find(g => g is TemporalStormVoteHud) as TemporalStormVoteHud;
                if (hud == null) return;

                // Types other than 0, 1 and 2 reach here and have no effect.
                if (packet.Type == 1)
                {
                    hud.Update(packet);
                }
                else if (packet.Type == 2)
                {
                    hud.End(packet);
                }
            }
        }

        // ── Constructor ──────────────────────────────────────────────────────
        public TemporalStormVoteHud(Vintagestory.API.Client.ICoreClientAPI capi) : base(capi)
        {
            _capi = capi;
        }

        // ── Update / End ──────────────────────────────────────────────────────
        public void Update(TemporalVotePacket packet)
        {
            // Clearing the result and the ended flag returns an ended card to the live view if a
            // type 1 packet still arrives.
            _data = packet;
            _resultText = "";
            _ended = false;
            _dirty = true;
        }

        public void End(TemporalVotePacket packet)
        {
            _data = packet;
            _ended = true;
            _resultText = Lang.Get(packet.Skipped ? "zenvonix:stormvote-result-skipped" : "zenvonix:stormvote-result-not-skipped");
            _dirty = true;
            _elapsed = 0; // restart 8s countdown
        }

        /// <summary>
        /// The card is redrawn once per data change, not every frame, so the countdown shown
        /// changes only when a packet brings a new TimeRemaining.
        /// </summary>
        protected override bool ShouldRedraw(float elapsed)
        {
            if (_dirty)
            {
                _dirty = false;
                return true;
            }
            return false;
        }

        // ── Drawing ──────────────────────────────────────────────────────────
        protected override void OnDrawContent(Context ctx, ImageSurface surface,
            Vintagestory.API.Client.ElementBounds currentBounds, float elapsed, TemporalVotePacket data)
        {
            if (_capi == null || data == null) return;

            var bounds   = currentBounds;
            var outer    = bounds.OuterWidth;
            // Centers the card horizontally in the overlay. For example, an outer width of 1000 at
            // scale 1 gives (1000 - 380) / 2 = 310.
            double cardX = (outer - scaled(CardW)) / 2;
            double cardY = scaled(28);
            double cardW = scaled(CardW);
            double cardH = scaled(CardH);
            // The corner radius is not scaled, unlike the other dimensions.
            double r     = 12;

            // Top-center card — same surface/accent language as Arcanum windows.
            ArcanumGuiTheme.DrawSoftShadow(ctx, cardX, cardY, cardW, cardH, r, scaled(12), 0.5);
            ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, cardX, cardY, cardW, cardH, r,
                ArcanumGuiTheme.SurfaceBase, ArcanumGuiTheme.SurfaceCard);
            // The outline is inset by half a unit and shrunk by one, so the stroke sits inside the
            // filled card's edge.
            ArcanumGuiTheme.StrokeRoundedRect(ctx, cardX + 0.5, cardY + 0.5, cardW - 1, cardH - 1, r - 0.5,
                ArcanumGuiTheme.Accent, scaled(1.5));

            // ── Title ──
            double padX = scaled(20);
            double padY = scaled(16);
            double contentX = cardX + padX;
            double contentY = cardY + padY;
            double contentW = cardW - padX * 2;

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(15));
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, 1.0);

            // If the localized text comes back blank, the English fallback below is used instead.
            string titleStr = _ended ? _resultText : Lang.Get("zenvonix:stormvote-hud-title");
            if (string.IsNullOrWhiteSpace(titleStr)) titleStr = "Skip temporal storm?";

            DrawCenteredText(ctx, contentX, contentY, contentW, titleStr);

            if (!_ended)
            {
                // ── Timer ──
                double timerY = contentY + scaled(24);
                // Splits the seconds into minutes and seconds. For example, 125 becomes 2 and 5,
                // shown as "02:05".
                int min = data.TimeRemaining / 60;
                int sec = data.TimeRemaining % 60;
                string timerStr = $"{min:D2}:{sec:D2}";
                ctx.SetSourceRGBA(ArcanumGuiTheme.Accent.R, ArcanumGuiTheme.Accent.G, ArcanumGuiTheme.Accent.B, 1.0);
                ctx.SetFontSize(scaled(26));
                DrawCenteredText(ctx, contentX, timerY, contentW, timerStr);

                // ── Instruction ──
                double instrY = timerY + scaled(34);
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 1.0);
                ctx.SetFontSize(scaled(12));
                string instrStr = Lang.Get("zenvonix:stormvote-hud-subtitle");
                if (string.IsNullOrWhiteSpace(instrStr)) instrStr = "Type /yes or /no in chat";
                DrawCenteredText(ctx, contentX, instrY, contentW, instrStr);

                // ── Progress bar ──
                double total = System.Math.Max(1, data.Yes + data.No);
                double yesPct = data.Yes / total;

                double barY = instrY + scaled(26);
                double barH = scaled(14);
                ArcanumGuiTheme.FillRoundedRect(ctx, contentX, barY, contentW, barH, 20,
                    ArcanumGuiTheme.SurfaceDeepest);

                // Yes fills from the left and no from the right. With 3 yes and 1 no on a 340-wide
                // bar, the segments are 255 and 85. When any vote exists, the two together span
                // the whole track.
                double yesW = contentW * yesPct;
                double noW = contentW * (data.No / total);
                if (data.Yes + data.No > 0)
                {
                    if (yesW > 0)
                        ArcanumGuiTheme.FillRoundedRect(ctx, contentX, barY, yesW, barH, 20, ArcanumGuiTheme.StatusComplete);
                    if (noW > 0)
                        ArcanumGuiTheme.FillRoundedRect(ctx, contentX + contentW - noW, barY, noW, barH, 20, ArcanumGuiTheme.StatusFailed);
                }

                // ── ✓ YES / ✗ NO badges ──
                // Floating pill badges that straddle the bar — completed-quest
                // green on the left, status-failed red on the right.
                double badgeH = scaled(20);
                // Centers the taller badge on the bar. At scale 1 a 20-high badge on a 14-high bar
                // overhangs 3 units above and below.
                double badgeY = barY + (barH - badgeH) / 2;
                double badgePadX = scaled(8);

                ctx.SetFontSize(scaled(11));
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                string yesTxt = $"{Lang.Get("zenvonix:stormvote-yes")} {data.Yes}";
                string noTxt  = $"{Lang.Get("zenvonix:stormvote-no")} {data.No}";
                TextExtents ye = ctx.TextExtents(yesTxt);
                TextExtents ne = ctx.TextExtents(noTxt);
                // Each badge's width follows its measured text plus 8 units of padding on each
                // side.
                double yesBadgeW = ye.Width + badgePadX * 2;
                double noBadgeW  = ne.Width + badgePadX * 2;

                // Yes badge
                double yesBadgeX = contentX - scaled(2);
                ArcanumGuiTheme.FillRoundedRect(ctx, yesBadgeX, badgeY, yesBadgeW, badgeH, 20,
                    ArcanumGuiTheme.StatusComplete);
                ArcanumGuiTheme.StrokeRoundedRect(ctx, yesBadgeX, badgeY, yesBadgeW, badgeH, 20,
                    ArcanumGuiTheme.BorderSubtle, scaled(1));
                ctx.SetSourceRGBA(ArcanumGuiTheme.SurfaceDeepest.R, ArcanumGuiTheme.SurfaceDeepest.G, ArcanumGuiTheme.SurfaceDeepest.B, 1.0);
                // DrawCenteredText takes a vertical center, so passing the badge's midpoint
                // centers the text inside the pill.
                DrawCenteredText(ctx, yesBadgeX, badgeY + badgeH / 2, yesBadgeW, yesTxt);

                // No badge
                double noBadgeX = contentX + contentW - noBadgeW + scaled(2);
                ArcanumGuiTheme.FillRoundedRect(ctx, noBadgeX, badgeY, noBadgeW, badgeH, 20,
                    ArcanumGuiTheme.StatusFailed);
                ArcanumGuiTheme.StrokeRoundedRect(ctx, noBadgeX, badgeY, noBadgeW, badgeH, 20,
                    ArcanumGuiTheme.BorderSubtle, scaled(1));
                ctx.SetSourceRGBA(ArcanumGuiTheme.SurfaceDeepest.R, ArcanumGuiTheme.SurfaceDeepest.G, ArcanumGuiTheme.SurfaceDeepest.B, 1.0);
                DrawCenteredText(ctx, noBadgeX, badgeY + badgeH / 2, noBadgeW, noTxt);
            }
            else
            {
                // Result counts below the title
                double countY = contentY + scaled(42);
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 1.0);
                ctx.SetFontSize(scaled(13));
                // Yes and No are passed as format arguments to the localized string. The plain
                // text below is used if the result is blank.
                string countStr = Lang.Get("zenvonix:stormvote-hud-result-counts", data.Yes, data.No);
                if (string.IsNullOrWhiteSpace(countStr)) countStr = $"Yes: {data.Yes}  No: {data.No}";
                DrawCenteredText(ctx, contentX, countY, contentW, countStr);
            }
        }

        /// <summary>
        /// Centers the drawn glyphs rather than the text origin. XBearing is subtracted
        /// horizontally, and YBearing (negative above the baseline) plus half the Height puts the
        /// glyphs' middle on yCenter. For example, x 20, w 340 and text width 100 give an origin at
        /// 140 minus XBearing.
        /// </summary>
        private static void DrawCenteredText(Context ctx, double x, double yCenter, double w, string text)
        {
            TextExtents ext = ctx.TextExtents(text);
            ctx.MoveTo(x + w / 2 - ext.Width / 2 - ext.XBearing, yCenter - ext.YBearing - ext.Height / 2);
            ctx.ShowText(text);
        }

        private static double scaled(double value) => Vintagestory.API.Client.GuiElement.scaled(value);
    }
}
