/*
 * Draws a season pass dialog entirely with Cairo inside one static custom-draw element. It has two
 * views: a row of season cards, and the level track of the active season with an XP bar and reward
 * rows. Each draw pass records rectangles for cards, rows and buttons, and OnMouseDown hit-tests
 * the mouse against them. Clicks either switch view and rebuild the composer, or send a claim
 * packet through the season pass system. Any ClientStateUpdated event from that system queues a
 * rebuild on the main thread, so redrawn state always comes from a fresh compose.
 */
using Cairo;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using ArcanumLib.Gui.Theme;
using ArcanumLib.Gui.Controls;

namespace VsQuest.Gui.SeasonPass
{
    public class SeasonPassGui : GuiDialog
    {
        /// <summary>
        /// Set while a rebuild task is waiting on the main thread, so that repeated requests
        /// collapse into a single Recompose.
        /// </summary>
        private bool recomposeQueued = false;
        private int viewMode = 0; // 0 = season select, 1 = level track
        private int selectedSeasonIndex = 0;
        /// <summary>
        /// Content bounds from the last Recompose; GetRelativeMouse subtracts their absolute
        /// position from mouse coordinates.
        /// </summary>
        private ElementBounds _bgBounds;
        /// <summary>
        /// Source of seasons, the active season, player state and the network channel used for
        /// claims; fetched once in the constructor.
        /// </summary>
        private SeasonPassSystem _spSystem;
        /// <summary>
        /// Returning null leaves the dialog with no toggle hotkey of its own, so it only opens when
        /// other code calls it.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        public override double DrawOrder => 0.3;
        /// <summary>
        /// Lets the player keep a free cursor while the dialog is open instead of having mouse look
        /// capture it.
        /// </summary>
        public override bool PrefersUngrabbedMouse => true;

        // Dialog sizing
        private const double DialogW = 840;
        /// <summary>
        /// Size of the fixed drawing area that every Cairo view is laid out in.
        /// </summary>
        private const double DialogH = 640;
        /// <summary>
        /// Vertical offset of the drawing area inside the content bounds, leaving room for the
        /// title bar.
        /// </summary>
        private const double TopPad = 36;

        // Season card dimensions
        private const double CardW = 240;
        /// <summary>
        /// Card sizes are used unscaled, while most text offsets and margins pass through
        /// GuiElement.scaled.
        /// </summary>
        private const double CardH = 320;
        private const double CardGap = 20;

        // Level track tier row dimensions
        private const double TierRowH = 90;
        /// <summary>
        /// Each tier row takes TierRowH + TierGap = 98 units of vertical space in the track view.
        /// </summary>
        private const double TierGap = 8;

        // Touch/hit targets for Cairo drawing
        private readonly List<SeasonCardHitbox> _cardHitboxes = new List<SeasonCardHitbox>();
        private readonly List<TierHitbox> _tierHitboxes = new List<TierHitbox>();
        /// <summary>
        /// Holds the Back button and the claim areas. OnMouseDown checks this list before any card.
        /// </summary>
        private readonly List<ClaimButtonHitbox> _claimHitboxes = new List<ClaimButtonHitbox>();

        /// <summary>
        /// A clickable card rectangle in draw coordinates, together with the list index and id of
        /// the season it shows.
        /// </summary>
        private struct SeasonCardHitbox
        {
            public double X, Y, W, H;
            public int SeasonIndex;
            public string SeasonId;
        }

        /// <summary>
        /// A tier row rectangle, tagged with the tier level it shows.
        /// </summary>
        private struct TierHitbox
        {
            public double X, Y, W, H;
            public int Level;
        }

        /// <summary>
        /// The actions a button hitbox can trigger, dispatched in HandleButtonAction.
        /// </summary>
        private enum ClaimButtonAction
        {
            Back,
            ClaimFree,
            ClaimPremium
        }

        /// <summary>
        /// A clickable button rectangle with its action. Level is only meaningful for the two claim
        /// actions.
        /// </summary>
        private struct ClaimButtonHitbox
        {
            public double X, Y, W, H;
            public ClaimButtonAction Action;
            public int Level;
        }

        /// <summary>
        /// Subscribes to the system's state event before queuing the first compose, so later
        /// updates also trigger rebuilds. GetModSystem is passed true, so the lookup is made by the
        /// exact type.
        /// </summary>
        public SeasonPassGui(ICoreClientAPI capi) : base(capi)
        {
            _spSystem = capi.ModLoader.GetModSystem<SeasonPassSystem>(true);
            _spSystem.ClientStateUpdated += OnStateUpdated;
            RequestRecompose();
        }

        public override void Dispose()
        {
            // Unhooks the handler so the system stops calling back into a disposed dialog.
            if (_spSystem != null) _spSystem.ClientStateUpdated -= OnStateUpdated;
            base.Dispose();
        }

        private void OnStateUpdated() => RequestRecompose();

        /// <summary>
        /// Coalesces rebuild requests. The first call queues a main-thread task and later calls
        /// return early until it runs. The flag is cleared before Recompose, so a request raised
        /// during or after the rebuild queues a fresh task.
        /// </summary>
        private void RequestRecompose()
        {
            if (recomposeQueued) return;
            recomposeQueued = true;
            capi.Event.EnqueueMainThreadTask(() =>
            {
                recomposeQueued = false;
                Recompose();
            }, "brinevan-seasonpass-recompose");
        }

        /// <summary>
        /// Throws away the current composer and builds a new one. Season data and player state are
        /// read here and captured by the draw callback, so the drawn content reflects the moment of
        /// this compose.
        /// </summary>
        private void Recompose()
        {
            // The old composer is disposed and its key removed so the new compose under the same
            // "seasonpass" key starts clean.
            if (SingleComposer != null)
            {
                SingleComposer.Dispose();
                Composers.Remove("seasonpass");
            }

            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds ctrlContent = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            // Content bounds size to their children, so the dialog grows to fit the fixed drawing
            // area plus padding.
            ctrlContent.BothSizing = ElementSizing.FitToChildren;

            ElementBounds drawBounds = ElementBounds.Fixed(0, TopPad, DialogW, DialogH);
            drawBounds.WithParent(ctrlContent);

            // If the system is missing, an empty season list and null season and state are drawn
            // instead.
            var seasons = _spSystem?.AllSeasons ?? new List<SeasonPassSeasonConfig>();
            var activeSeason = _spSystem?.ActiveSeason;
            var clientState = _spSystem?.ClientState;

            SingleComposer = capi.Gui.CreateCompo("seasonpass", dialogBounds)
                .AddArcanumDialogBackground(ctrlContent, true, true)
                .AddDialogTitleBar(LocalizationUtils.GetSafe("brinevan:seasonpass-title"), () => TryClose())
                .BeginChildElements(ctrlContent)
                .AddStaticCustomDraw(drawBounds, (Context ctx, ImageSurface surface, ElementBounds b) =>
                {
                    DrawContent(ctx, b, seasons, activeSeason, clientState);
                })
                .EndChildElements()
                .Compose();

            // Saved after composing so mouse handling can turn screen coordinates into offsets
            // from these bounds.
            _bgBounds = ctrlContent;
        }

        /// <summary>
        /// Clears all three hitbox lists and then draws exactly one view. The lists therefore only
        /// ever hold the rectangles of the view drawn last, which OnMouseDown relies on.
        /// </summary>
        private void DrawContent(Context ctx, ElementBounds b, IReadOnlyList<SeasonPassSeasonConfig> seasons,
            SeasonPassSeasonConfig activeSeason, SeasonPassClientState clientState)
        {
            _cardHitboxes.Clear();
            _tierHitboxes.Clear();
            _claimHitboxes.Clear();

            double dx = b.drawX;
            double dy = b.drawY;
            double w = b.OuterWidth;
            double h = b.OuterHeight;

            // viewMode 0 shows the card list and any other value shows the track of the active
            // season.
            if (viewMode == 0)
            {
                DrawSeasonSelect(ctx, dx, dy, w, h, seasons, activeSeason);
            }
            else
            {
                DrawLevelTrack(ctx, dx, dy, w, h, activeSeason, clientState);
            }
        }

        // ── Season Select View ────────────────────────────────────────────

        private void DrawSeasonSelect(Context ctx, double dx, double dy, double w, double h,
            IReadOnlyList<SeasonPassSeasonConfig> seasons, SeasonPassSeasonConfig activeSeason)
        {
            // Header
            ctx.SetFontSize(GuiElement.scaled(24f));
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G,
                ArcanumGuiTheme.TextPrimary.B, 1.0);
            string title = LocalizationUtils.GetSafe("brinevan:seasonpass-select-title");
            ctx.MoveTo(dx + GuiElement.scaled(24f), dy + GuiElement.scaled(50f));
            ctx.ShowText(title);

            ctx.SetFontSize(GuiElement.scaled(14f));
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G,
                ArcanumGuiTheme.TextSecondary.B, 0.8);
            string subtitle = LocalizationUtils.GetSafe("brinevan:seasonpass-select-subtitle");
            ctx.MoveTo(dx + GuiElement.scaled(24f), dy + GuiElement.scaled(76f));
            ctx.ShowText(subtitle);

            // Season cards
            double startY = dy + GuiElement.scaled(100f);
            // Centres the whole run of cards horizontally. For example, with w = 840 and three
            // cards: 3 × 260 − 20 = 740 units, so the left edge is dx + 50. With four cards the
            // run is 1020 units, which is wider than the area, so the clamp below pins it to the
            // left margin.
            double seasonX = dx + (w - seasons.Count * (CardW + CardGap) + CardGap) / 2f;
            if (seasonX < dx + GuiElement.scaled(24f)) seasonX = dx + GuiElement.scaled(24f);

            for (int i = 0; i < seasons.Count; i++)
            {
                var season = seasons[i];
                double cardX = seasonX + i * (CardW + CardGap);
                // A season counts as active only when its id equals the system's active season id.
                // Past and future status come from its parsed dates compared with the current UTC
                // time.
                bool isActive = activeSeason?.SeasonId == season.SeasonId;
                bool isPast = season.ParsedEnd.HasValue && DateTime.UtcNow > season.ParsedEnd.Value;
                bool isFuture = season.ParsedStart.HasValue && DateTime.UtcNow < season.ParsedStart.Value;

                DrawSeasonCard(ctx, cardX, startY, CardW, CardH, season, isActive, isPast, isFuture);
                // Each card's rectangle is stored with its list index, so a click can be mapped
                // back to the season.
                _cardHitboxes.Add(new SeasonCardHitbox
                {
                    X = cardX, Y = startY, W = CardW, H = CardH,
                    SeasonIndex = i, SeasonId = season.SeasonId
                });
            }
        }

        /// <summary>
        /// Paints one season card: tinted background, outline, an accent strip when active, then
        /// name, date range, status, tier count and a click hint.
        /// </summary>
        private void DrawSeasonCard(Context ctx, double x, double y, double w, double h,
            SeasonPassSeasonConfig season, bool isActive, bool isPast, bool isFuture)
        {
            double r = GuiElement.scaled(12f);

            // Card background
            var cardColor = ArcanumGuiTheme.SurfaceCard;
            // A hex colour from the season config replaces the theme card colour. An unparsable
            // value is logged and the theme default is kept.
            if (!string.IsNullOrWhiteSpace(season.CardColorHex))
            {
                try
                {
                    var parsed = RGBA.ParseHexColor(season.CardColorHex);
                    if (parsed.HasValue) cardColor = parsed.Value;
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[SeasonPassGui] non-critical GUI operation failed: {0}", ex);
                    // invalid color, use default
                }
            }
            // The fill is drawn at 35% alpha whatever colour was chosen. The outline below is
            // inset by half a unit and one unit smaller so it stays within the fill.
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, r, cardColor.WithAlpha(0.35));
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r,
                isActive ? ArcanumGuiTheme.AccentBright.WithAlpha(0.8) : ArcanumGuiTheme.BorderShadow.WithAlpha(0.5),
                GuiElement.scaled(1.5f));

            // Active badge
            if (isActive)
            {
                // The active strip starts and ends one corner radius in from the sides, so it runs
                // along the straight part of the top edge.
                ctx.Rectangle(x + r, y, w - r * 2, GuiElement.scaled(4f));
                ctx.SetSourceRGBA(
                    ArcanumGuiTheme.AccentBright.R, ArcanumGuiTheme.AccentBright.G,
                    ArcanumGuiTheme.AccentBright.B, 0.9);
                ctx.Fill();
            }

            // Season name
            ctx.SetFontSize(GuiElement.scaled(18f));
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G,
                ArcanumGuiTheme.TextPrimary.B, 1.0);
            // If no name key is configured, the season id itself is passed as the localization
            // key.
            string name = LocalizationUtils.GetSafe(season.NameLangKey ?? season.SeasonId);
            ctx.MoveTo(x + GuiElement.scaled(16f), y + GuiElement.scaled(36f));
            ctx.ShowText(name);

            // Date range
            ctx.SetFontSize(GuiElement.scaled(11f));
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G,
                ArcanumGuiTheme.TextMuted.B, 0.9);
            // A missing start or end date string is shown as "?".
            string dates = (season.StartDate ?? "?") + " - " + (season.EndDate ?? "?");
            ctx.MoveTo(x + GuiElement.scaled(16f), y + GuiElement.scaled(56f));
            ctx.ShowText(dates);

            // Status label
            string status = isActive ? "Active" : isPast ? "Ended" : "Upcoming";
            var statusColor = isActive ? ArcanumGuiTheme.StatusComplete :
                isPast ? ArcanumGuiTheme.TextMuted : ArcanumGuiTheme.StatusActive;
            ctx.SetFontSize(GuiElement.scaled(11f));
            ctx.SetSourceRGBA(statusColor.R, statusColor.G, statusColor.B, 0.95);
            ctx.MoveTo(x + GuiElement.scaled(16f), y + GuiElement.scaled(76f));
            ctx.ShowText(status);

            // Tier count
            ctx.SetFontSize(GuiElement.scaled(12f));
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G,
                ArcanumGuiTheme.TextSecondary.B, 0.8);
            // A null tier list counts as 0 tiers.
            string tiersText = $"{(season.Tiers?.Count ?? 0)} tiers";
            ctx.MoveTo(x + GuiElement.scaled(16f), y + h - GuiElement.scaled(44f));
            ctx.ShowText(tiersText);

            // "Enter" hint
            if (isActive)
            {
                ctx.SetFontSize(GuiElement.scaled(12f));
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                ctx.SetSourceRGBA(ArcanumGuiTheme.AccentBright.R, ArcanumGuiTheme.AccentBright.G,
                    ArcanumGuiTheme.AccentBright.B, 0.9);
                ctx.MoveTo(x + GuiElement.scaled(16f), y + h - GuiElement.scaled(20f));
                ctx.ShowText("Click to view track");
            }
        }

        // ── Level Track View ──────────────────────────────────────────────

        private void DrawLevelTrack(Context ctx, double dx, double dy, double w, double h,
            SeasonPassSeasonConfig season, SeasonPassClientState state)
        {
            // With no active season nothing is drawn, so no hitboxes are recorded for this view,
            // not even Back.
            if (season == null) return;

            double backBtnW = GuiElement.scaled(80f);
            double backBtnH = GuiElement.scaled(32f);
            double headerH = GuiElement.scaled(60f);

            // Back button
            double backX = dx + GuiElement.scaled(16f);
            double backY = dy + GuiElement.scaled(12f);
            DrawBackButton(ctx, backX, backY, backBtnW, backBtnH);
            // The Back hitbox matches the drawn button exactly.
            _claimHitboxes.Add(new ClaimButtonHitbox
            {
                X = backX, Y = backY, W = backBtnW, H = backBtnH,
                Action = ClaimButtonAction.Back
            });

            // Season name
            ctx.SetFontSize(GuiElement.scaled(22f));
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G,
                ArcanumGuiTheme.TextPrimary.B, 1.0);
            string name = LocalizationUtils.GetSafe(season.NameLangKey ?? season.SeasonId);
            ctx.MoveTo(dx + GuiElement.scaled(110f), dy + GuiElement.scaled(38f));
            ctx.ShowText(name);

            // Player level & XP bar
            int level = state?.Level ?? 0;
            int xp = state?.Xp ?? 0;
            int xpNeeded = state?.TotalXpForLevel ?? 100;
            bool hasPremium = state?.HasPremium ?? false;

            double xpBarX = dx + GuiElement.scaled(110f);
            double xpBarY = dy + GuiElement.scaled(48f);
            double xpBarW = w - GuiElement.scaled(260f);
            double xpBarH = GuiElement.scaled(14f);

            ctx.SetFontSize(GuiElement.scaled(14f));
            ctx.SetSourceRGBA(ArcanumGuiTheme.AccentBright.R, ArcanumGuiTheme.AccentBright.G,
                ArcanumGuiTheme.AccentBright.B, 1.0);
            ctx.MoveTo(xpBarX, xpBarY - GuiElement.scaled(4f));
            ctx.ShowText($"Level {level}");

            // XP progress bar track
            ArcanumGuiTheme.FillRoundedRect(ctx, xpBarX, xpBarY, xpBarW, xpBarH, xpBarH / 2f,
                ArcanumGuiTheme.SurfaceCard.WithAlpha(0.6));

            // XP progress fill
            double xpPct = xpNeeded > 0 ? Math.Min(1.0, (double)xp / xpNeeded) : 0;
            if (xpPct > 0)
            {
                ArcanumGuiTheme.FillRoundedRect(ctx, xpBarX, xpBarY, xpBarW * xpPct, xpBarH, xpBarH / 2f,
                    ArcanumGuiTheme.AccentBright.WithAlpha(0.85));
            }

            ctx.SetFontSize(GuiElement.scaled(10f));
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G,
                ArcanumGuiTheme.TextSecondary.B, 0.9);
            ctx.MoveTo(xpBarX + xpBarW + GuiElement.scaled(8f), xpBarY + xpBarH / 2f + GuiElement.scaled(3f));
            // The raw values are printed next to the bar without clamping, so overflow stays
            // visible as text.
            ctx.ShowText($"{xp}/{xpNeeded} XP");

            // Tier rows
            double tierListY = dy + headerH + GuiElement.scaled(12f);
            // The list area starts below the header and leaves a small margin at the bottom. Rows
            // are clipped to this area.
            double tierListH = h - headerH - GuiElement.scaled(24f);

            // Running top edge of the next row. It starts at the list top and never moves up, so
            // the first test in the skip check below is never true.
            double scrollY = tierListY;

            // Clip region for tier rows
            ctx.Save();
            ctx.Rectangle(dx + GuiElement.scaled(12f), tierListY, w - GuiElement.scaled(24f), tierListH);
            ctx.Clip();

            foreach (var tier in season.Tiers)
            {
                // Rows that start below the list area are neither drawn nor given hitboxes, but
                // the position still advances. For example, if the area were 556 units tall, rows
                // would start at offsets 0, 98, …, 490, and the seventh row at 588 would be
                // skipped.
                if (scrollY + TierRowH < tierListY || scrollY > tierListY + tierListH)
                {
                    scrollY += TierRowH + TierGap;
                    continue;
                }

                // A tier is unlocked when the player's level is at least the tier level.
                bool isUnlocked = level >= tier.Level;
                // Claimed rewards are matched by the strings "level:False" for free and
                // "level:True" for premium, so tier 5 checks "5:False" and "5:True". If either set
                // is missing, that reward counts as unclaimed.
                bool freeClaimed = state?.ClaimedFreeRewards?.Contains($"{tier.Level}:False") ?? false;
                bool premiumClaimed = state?.ClaimedPremiumRewards?.Contains($"{tier.Level}:True") ?? false;

                DrawTierRow(ctx, dx + GuiElement.scaled(12f), scrollY,
                    w - GuiElement.scaled(24f), TierRowH,
                    tier, isUnlocked, hasPremium, freeClaimed, premiumClaimed);

                _tierHitboxes.Add(new TierHitbox
                {
                    X = dx + GuiElement.scaled(12f), Y = scrollY,
                    W = w - GuiElement.scaled(24f), H = TierRowH,
                    Level = tier.Level
                });

                // Claim buttons (drawn over the row)
                if (isUnlocked && !freeClaimed && tier.FreeReward != null)
                {
                    double claimBtnW = GuiElement.scaled(64f);
                    double claimBtnH = GuiElement.scaled(24f);
                    // The claim rectangle is placed 280 scaled units into the row and centred
                    // vertically, independently of where DrawRewardSlot paints its Claim pill.
                    double claimBtnX = dx + GuiElement.scaled(12f) + GuiElement.scaled(280f);
                    double claimBtnY = scrollY + (TierRowH - claimBtnH) / 2f;
                    _claimHitboxes.Add(new ClaimButtonHitbox
                    {
                        X = claimBtnX, Y = claimBtnY, W = claimBtnW, H = claimBtnH,
                        Action = ClaimButtonAction.ClaimFree, Level = tier.Level
                    });
                }

                // A premium claim also requires premium access, matching the availability flag
                // passed to the premium slot.
                if (isUnlocked && hasPremium && !premiumClaimed && tier.PremiumReward != null)
                {
                    double claimBtnW = GuiElement.scaled(64f);
                    double claimBtnH = GuiElement.scaled(24f);
                    double claimBtnX = dx + GuiElement.scaled(12f) + GuiElement.scaled(400f);
                    double claimBtnY = scrollY + (TierRowH - claimBtnH) / 2f;
                    _claimHitboxes.Add(new ClaimButtonHitbox
                    {
                        X = claimBtnX, Y = claimBtnY, W = claimBtnW, H = claimBtnH,
                        Action = ClaimButtonAction.ClaimPremium, Level = tier.Level
                    });
                }

                // Advances by row height plus gap. Skipped rows do the same above, so later rows
                // keep their positions.
                scrollY += TierRowH + TierGap;
            }

            ctx.Restore();
        }

        /// <summary>
        /// Paints one tier row: a background and outline dimmed when locked, the level and XP
        /// requirement on the left, then the free slot and, if present, the premium slot.
        /// </summary>
        private void DrawTierRow(Context ctx, double x, double y, double w, double h,
            SeasonPassTierConfig tier, bool isUnlocked, bool hasPremium,
            bool freeClaimed, bool premiumClaimed)
        {
            double r = GuiElement.scaled(8f);

            // Row background
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, r,
                isUnlocked ? ArcanumGuiTheme.SurfaceCard.WithAlpha(0.4) : ArcanumGuiTheme.SurfaceCard.WithAlpha(0.15));
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r,
                isUnlocked ? ArcanumGuiTheme.BorderSilver.WithAlpha(0.4) : ArcanumGuiTheme.BorderShadow.WithAlpha(0.3),
                GuiElement.scaled(1f));

            // Level badge
            ctx.SetFontSize(GuiElement.scaled(16f));
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetSourceRGBA(
                isUnlocked ? ArcanumGuiTheme.AccentBright.R : ArcanumGuiTheme.TextMuted.R,
                isUnlocked ? ArcanumGuiTheme.AccentBright.G : ArcanumGuiTheme.TextMuted.G,
                isUnlocked ? ArcanumGuiTheme.AccentBright.B : ArcanumGuiTheme.TextMuted.B,
                1.0);
            ctx.MoveTo(x + GuiElement.scaled(12f), y + h / 2f + GuiElement.scaled(6f));
            ctx.ShowText($"Lv.{tier.Level}");

            // XP requirement
            ctx.SetFontSize(GuiElement.scaled(10f));
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G,
                ArcanumGuiTheme.TextMuted.B, 0.7);
            ctx.MoveTo(x + GuiElement.scaled(12f), y + h - GuiElement.scaled(8f));
            ctx.ShowText($"{tier.XpRequired} XP");

            // Free reward slot
            double freeRewardX = x + GuiElement.scaled(80f);
            // The free slot is always drawn, even when the tier has no free reward; DrawRewardSlot
            // then shows a dash.
            DrawRewardSlot(ctx, freeRewardX, y + GuiElement.scaled(8f), GuiElement.scaled(200f), h - GuiElement.scaled(16f),
                tier.FreeReward, isUnlocked, freeClaimed, false);

            // Premium reward slot
            if (tier.PremiumReward != null)
            {
                double premiumRewardX = x + GuiElement.scaled(300f);
                // Premium content counts as available only when the tier is unlocked and the
                // player has premium access.
                DrawRewardSlot(ctx, premiumRewardX, y + GuiElement.scaled(8f), GuiElement.scaled(200f), h - GuiElement.scaled(16f),
                    tier.PremiumReward, isUnlocked && hasPremium, premiumClaimed, true);
            }
        }

        /// <summary>
        /// Draws a reward box in one of four states: a dash when there is no reward, "Claimed", the
        /// name greyed when unavailable, or the name with a Claim pill when it can be claimed.
        /// Premium boxes get an accent tint and outline.
        /// </summary>
        private void DrawRewardSlot(Context ctx, double x, double y, double w, double h,
            SeasonPassRewardConfig reward, bool isAvailable, bool isClaimed, bool isPremium)
        {
            double r = GuiElement.scaled(6f);

            // Slot background
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, r,
                isPremium ? ArcanumGuiTheme.AccentBright.WithAlpha(0.08) :
                ArcanumGuiTheme.SurfaceCard.WithAlpha(0.3));
            if (isPremium)
            {
                ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r,
                    ArcanumGuiTheme.AccentBright.WithAlpha(0.3), GuiElement.scaled(1f));
            }

            if (reward == null)
            {
                ctx.SetFontSize(GuiElement.scaled(11f));
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G,
                    ArcanumGuiTheme.TextMuted.B, 0.5);
                ctx.MoveTo(x + GuiElement.scaled(8f), y + h / 2f + GuiElement.scaled(4f));
                ctx.ShowText("—");
            }
            else
            {
                ctx.SetFontSize(GuiElement.scaled(12f));
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);

                // Claimed state
                if (isClaimed)
                {
                    ctx.SetSourceRGBA(ArcanumGuiTheme.StatusComplete.R, ArcanumGuiTheme.StatusComplete.G,
                        ArcanumGuiTheme.StatusComplete.B, 0.9);
                    ctx.MoveTo(x + GuiElement.scaled(8f), y + h / 2f + GuiElement.scaled(4f));
                    ctx.ShowText("Claimed");
                }
                else if (!isAvailable)
                {
                    ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G,
                        ArcanumGuiTheme.TextMuted.B, 0.5);
                    ctx.MoveTo(x + GuiElement.scaled(8f), y + h / 2f + GuiElement.scaled(4f));
                    string label = GetRewardDisplayName(reward);
                    ctx.ShowText(label);
                }
                else
                {
                    ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G,
                        ArcanumGuiTheme.TextPrimary.B, 0.95);
                    ctx.MoveTo(x + GuiElement.scaled(8f), y + h / 2f + GuiElement.scaled(4f));
                    string label = GetRewardDisplayName(reward);
                    ctx.ShowText(label);

                    // Claim button
                    double btnW = GuiElement.scaled(56f);
                    double btnH = GuiElement.scaled(22f);
                    // The pill sits against the right edge of the slot with an 8-unit margin and
                    // is vertically centred.
                    double btnX = x + w - btnW - GuiElement.scaled(8f);
                    double btnY = y + (h - btnH) / 2f;
                    ArcanumGuiTheme.FillRoundedRect(ctx, btnX, btnY, btnW, btnH, btnH / 2f,
                        isPremium ? ArcanumGuiTheme.AccentBright.WithAlpha(0.75) : ArcanumGuiTheme.StatusActive.WithAlpha(0.75));
                    ctx.SetFontSize(GuiElement.scaled(10f));
                    ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                    ctx.SetSourceRGBA(0, 0, 0, 0.9);
                    // The label is centred using its measured text extents. Half the text height
                    // is added to the centre line, with a small upward nudge, to place the
                    // baseline.
                    var te = ctx.TextExtents("Claim");
                    ctx.MoveTo(btnX + (btnW - te.Width) / 2f, btnY + btnH / 2f + te.Height / 2f - GuiElement.scaled(2f));
                    ctx.ShowText("Claim");
                }
            }
        }

        /// <summary>
        /// Draws a pill-shaped button with a centred "Back" label. The radius is half the height,
        /// so the ends are fully round.
        /// </summary>
        private void DrawBackButton(Context ctx, double x, double y, double w, double h)
        {
            double r = h / 2f;
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, r, ArcanumGuiTheme.SurfaceCard.WithAlpha(0.5));
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r,
                ArcanumGuiTheme.BorderSilver.WithAlpha(0.5), GuiElement.scaled(1f));

            ctx.SetFontSize(GuiElement.scaled(12f));
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G,
                ArcanumGuiTheme.TextPrimary.B, 0.9);
            var te = ctx.TextExtents("Back");
            ctx.MoveTo(x + (w - te.Width) / 2f, y + h / 2f + te.Height / 2f - GuiElement.scaled(2f));
            ctx.ShowText("Back");
        }

        /// <summary>
        /// A configured localization key always wins. Otherwise the label depends on Type, compared
        /// case-insensitively, and a null or unknown type gives "Reward".
        /// </summary>
        private string GetRewardDisplayName(SeasonPassRewardConfig reward)
        {
            if (!string.IsNullOrWhiteSpace(reward.LocalizationKey))
                return LocalizationUtils.GetSafe(reward.LocalizationKey);
            switch (reward.Type?.ToLowerInvariant())
            {
                // For example, Amount 3 gives "3x " followed by the item code.
                case "item": return $"{reward.Amount}x {reward.ItemCode}";
                // The title id is passed as an argument to the localized title string.
                case "title": return LocalizationUtils.GetSafe("brinevan:seasonpass-reward-title", reward.TitleId);
                case "currency": return $"{reward.CurrencyAmount} {reward.CurrencyKey}";
                default: return "Reward";
            }
        }

        /// <summary>
        /// Hit-tests the click against the rectangles from the last draw pass. Buttons come first
        /// and the first match wins, then cards, but only in the season select view. Clicks that
        /// hit nothing do nothing here.
        /// </summary>
        public override void OnMouseDown(MouseEvent e)
        {
            base.OnMouseDown(e);
            // Mouse events reaching a closed dialog are ignored after the base handler has run.
            if (!IsOpened()) return;

            var (relX, relY) = GetRelativeMouse(e.X, e.Y);

            foreach (var btn in _claimHitboxes)
            {
                if (relX >= btn.X && relX <= btn.X + btn.W &&
                    relY >= btn.Y && relY <= btn.Y + btn.H)
                {
                    HandleButtonAction(btn);
                    return;
                }
            }

            if (viewMode == 0)
            {
                // Season select → click a card to enter the track
                foreach (var card in _cardHitboxes)
                {
                    if (relX >= card.X && relX <= card.X + card.W &&
                        relY >= card.Y && relY <= card.Y + card.H)
                    {
                        // The clicked card's index is stored and the view switches to the track.
                        // The rebuild then redraws and replaces the hitboxes.
                        selectedSeasonIndex = card.SeasonIndex;
                        viewMode = 1;
                        RequestRecompose();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Back switches to the card view and rebuilds. The claim actions only send a packet with
        /// the level and premium flag; the view changes when the system later raises
        /// ClientStateUpdated.
        /// </summary>
        private void HandleButtonAction(ClaimButtonHitbox btn)
        {
            switch (btn.Action)
            {
                case ClaimButtonAction.Back:
                    viewMode = 0;
                    RequestRecompose();
                    break;
                case ClaimButtonAction.ClaimFree:
                    // If the system or its channel is absent, the null-conditional calls skip the
                    // send.
                    _spSystem?.ClientCh?.SendPacket(new SeasonPassClaimMessage { Level = btn.Level, IsPremium = false });
                    break;
                case ClaimButtonAction.ClaimPremium:
                    _spSystem?.ClientCh?.SendPacket(new SeasonPassClaimMessage { Level = btn.Level, IsPremium = true });
                    break;
            }
        }

        /// <summary>
        /// Converts screen mouse coordinates into offsets from the stored content bounds. Before
        /// the first compose it returns (0, 0).
        /// </summary>
        private (double relX, double relY) GetRelativeMouse(double absX, double absY)
        {
            if (_bgBounds == null) return (0, 0);
            return (absX - _bgBounds.absX, absY - _bgBounds.absY);
        }
    }
}
