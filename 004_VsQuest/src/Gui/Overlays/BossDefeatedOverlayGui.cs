/*
 * Shows a card announcing a defeated boss, with its name, the fight duration and a per-player
 * damage table. Show queues work on the main thread that closes any open instance and opens a new
 * one with the packet. The base overlay then calls OnDrawContent with the elapsed time. The card
 * slides in, holds, then fades out, for 11.4 seconds in all. The static LayoutConfig and
 * BossDefeatedSound are shared by every instance, so changes apply to the next draw or open.
 * Sounds play once, when the GUI opens.
 */
using System;
using Cairo;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using VsQuest.Systems.Combat;

namespace VsQuest.Gui.Overlays
{
    public class BossDefeatedOverlayGui : TransientOverlay<BossDefeatedPacket>
    {
        private const float CardSlideDuration = 0.8f;
        private const float HoldDuration = 10f;
        private const float FadeOutDuration = 0.6f;
        private const float CardW = 480f;
        private const float RowH = 32f;

        /// <summary>
        /// Static and shared; a null config behaves like the defaults, with the built-in title and
        /// both the duration line and the table shown.
        /// </summary>
        public static BossDefeatedLayoutConfig LayoutConfig = new();

        /// <summary>
        /// An empty or whitespace value means no extra sound beyond the two fixed ones.
        /// </summary>
        public static string BossDefeatedSound = "";

        /// <summary>
        /// The overlay is purely visual: it takes no mouse input and does not ask for the mouse to
        /// be released.
        /// </summary>
        public override double DrawOrder => 1.0;
        public override bool PrefersUngrabbedMouse => false;
        public override bool ShouldReceiveMouseEvents() => false;

        protected override string OverlayName => "bossdefeated-overlay";
        protected override string DrawKey => "overlay";
        protected override float DurationSeconds => CardSlideDuration + HoldDuration + FadeOutDuration;

        /// <summary>
        /// Falls back to an empty packet so callers never see null.
        /// </summary>
        private BossDefeatedPacket Data => _data ?? new BossDefeatedPacket();

        public BossDefeatedOverlayGui(ICoreClientAPI capi) : base(capi) { }

        public override void OnGuiOpened()
        {
            PlaySounds();
        }

        /// <summary>
        /// The card does not change during the hold phase, so it is only redrawn while it slides in
        /// or fades out.
        /// </summary>
        protected override bool ShouldRedraw(float elapsed) =>
            elapsed < CardSlideDuration || elapsed > CardSlideDuration + HoldDuration;

        protected override void OnDrawContent(Context ctx, ImageSurface surface, ElementBounds b, float elapsed, BossDefeatedPacket data)
        {
            ctx.Save();

            float w = (float)b.OuterWidth;
            float h = (float)b.OuterHeight;

            float alpha = 1f;
            float slideY = h * 0.25f;
            float targetY = slideY;

            // Slide-in uses an ease-out quintic. At elapsed 0.4, progress is 0.5 and eased is 1 -
            // 0.5^5 = 0.96875, so the card is nearly opaque and only 3.75 px above its resting
            // height.
            if (elapsed < CardSlideDuration)
            {
                float slideProgress = elapsed / CardSlideDuration;
                float eased = 1f - (float)Math.Pow(1.0 - slideProgress, 5.0);
                alpha = eased;
                targetY = slideY - (1f - eased) * 120f;
            }
            else if (elapsed > CardSlideDuration + HoldDuration)
            {
                float fadeProgress = (elapsed - CardSlideDuration - HoldDuration) / FadeOutDuration;
                float eased = 1f - (1f - fadeProgress) * (1f - fadeProgress);
                alpha = 1f - eased;
                targetY = slideY - eased * 40f;
            }

            // Save was already called, so Restore must run before returning early.
            if (alpha <= 0f)
            {
                ctx.Restore();
                return;
            }

            float baseH = 140f;
            // The card grows by one RowH per player. With 3 players it is 140 + 96 = 236 px tall,
            // and it is centred vertically on targetY.
            float playerRowH = baseH + (data?.Players?.Count ?? 0) * RowH;
            float cardX = (w - CardW) / 2f;
            float cardY = targetY - playerRowH / 2f;

            // Shadow
            float shadowPad = 12f;
            ArcanumGuiTheme.FillRoundedRect(ctx,
                cardX + 4, cardY + 8,
                CardW, playerRowH, shadowPad,
                new RGBA(0, 0, 0, 0.4 * alpha));

            // The tier colour tints both the border and the boss name line.
            RGBA tierColor = GetTierColor(data?.Tier ?? 0, data?.Source);

            ArcanumGuiTheme.DrawCardBackground(ctx,
                cardX, cardY, CardW, playerRowH, shadowPad,
                ArcanumGuiTheme.SurfaceBase.WithAlpha(alpha),
                ArcanumGuiTheme.SurfaceCard.WithAlpha(alpha),
                tierColor.WithAlpha(0.85 * alpha),
                2.0);

            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, alpha);

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(22);
            // A configured titleKey replaces the default key; the built-in key is the fallback
            // when the lookup does not resolve.
            string titleText = !string.IsNullOrWhiteSpace(LayoutConfig?.titleKey)
                ? LayoutConfig.titleKey
                : "brinevan:boss-defeated-title";
            string defeatedTitle = GetLocalized(titleText,
                Lang.Get("brinevan:boss-defeated-title"));
            var titleExt = ctx.TextExtents(defeatedTitle);
            // Subtracting XBearing centres the ink of the text rather than its origin; the same
            // centring is used for the other centred lines.
            ctx.MoveTo(cardX + CardW / 2 - titleExt.Width / 2 - titleExt.XBearing, cardY + 36);
            ctx.ShowText(defeatedTitle);

            ctx.SetSourceRGBA(tierColor.R, tierColor.G, tierColor.B, alpha);
            ctx.SetFontSize(18);
            string bossName = ResolveBossName(data);
            var bossExt = ctx.TextExtents(bossName);
            ctx.MoveTo(cardX + CardW / 2 - bossExt.Width / 2 - bossExt.XBearing, cardY + 64);
            ctx.ShowText(bossName);

            float infoLineY = cardY + 84;
            if (LayoutConfig?.showDuration ?? true)
            {
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, CardSlideDuration * alpha);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(12);
                // Minutes are turned into whole seconds before splitting. For example, 2.5 minutes
                // gives 150 s, shown as "2 min 30 sec".
                int fightSec = (int)Math.Round((data?.FightDurationMinutes ?? 0f) * 60f);
                string minUnit = GetLocalized("brinevan:boss-defeated-min", "min");
                string secUnit = GetLocalized("brinevan:boss-defeated-sec", "sec");
                string durationText = $"{fightSec / 60} {minUnit} {fightSec % 60} {secUnit}";
                var durExt = ctx.TextExtents(durationText);
                ctx.MoveTo(cardX + CardW / 2 - durExt.Width / 2 - durExt.XBearing, cardY + 84);
                ctx.ShowText(durationText);
                // The table starts lower when the duration line is present, otherwise directly
                // under the boss name.
                infoLineY = cardY + 100;
            }

            if ((LayoutConfig?.showDamageTable ?? true) && data?.Players != null && data.Players.Count > 0)
            {
                float tableY = infoLineY;

                ctx.SetSourceRGBA(ArcanumGuiTheme.BorderSilver.R, ArcanumGuiTheme.BorderSilver.G, ArcanumGuiTheme.BorderSilver.B, 0.4f * alpha);
                ctx.LineWidth = 1;
                ctx.MoveTo(cardX + 24, tableY);
                ctx.LineTo(cardX + CardW - 24, tableY);
                ctx.Stroke();

                // Rows begin 8 px below the separator and follow each other at RowH intervals,
                // matching the height reserved in playerRowH.
                float curY = tableY + 8;
                foreach (var pv in data.Players)
                {
                    DrawPlayerRow(ctx, cardX + 24, curY, CardW - 48, pv, alpha);
                    curY += RowH;
                }
            }

            ctx.Restore();
        }

        /// <summary>
        /// Draws one table row. It has a dimmed background, a damage bar proportional to Percent,
        /// the name on the left, raw damage, and the percentage right-aligned.
        /// </summary>
        private void DrawPlayerRow(Context ctx, float x, float y, float w, PlayerDamageEntry p, float alpha)
        {
            // Each row is 24 px tall, leaving an 8 px gap inside its 32 px slot.
            float rowH = RowH - 8;

            ArcanumGuiTheme.FillRoundedRect(ctx,
                x, y, w, rowH, 4,
                ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.5 * alpha));

            // Proportional damage bar
            float barMaxW = w * 0.55f;
            // Percent is on a 0–100 scale. The bar can use at most 55% of the row width: with w =
            // 432 and Percent 40, it is 237.6 × 0.4 ≈ 95 px.
            float barW = barMaxW * (p.Percent / 100f);
            // Bars of 2 px or less are skipped, because the inset rounded rectangle would be
            // degenerate.
            if (barW > 2)
            {
                ArcanumGuiTheme.FillRoundedRect(ctx,
                    x + 2, y + 2,
                    barW, rowH - 4, 3,
                    ArcanumGuiTheme.Accent.WithAlpha(0.35 * alpha));
            }

            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, alpha);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(12);
            ctx.MoveTo(x + 8, y + rowH / 2 + 4);
            ctx.ShowText(p.PlayerName);

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.85f * alpha);
            string dmgStr = $"{p.DamageDealt:F0}";
            var dmgExt = ctx.TextExtents(dmgStr);
            // The damage value ends 40 px left of the right padding, leaving room for the
            // percentage drawn after it.
            ctx.MoveTo(x + w - 8 - dmgExt.Width - 40, y + rowH / 2 + 4);
            ctx.ShowText(dmgStr);

            ctx.SetSourceRGBA(ArcanumGuiTheme.AccentBright.R, ArcanumGuiTheme.AccentBright.G, ArcanumGuiTheme.AccentBright.B, alpha);
            string pctStr = $"{p.Percent:F0}%";
            var pctExt = ctx.TextExtents(pctStr);
            ctx.MoveTo(x + w - 8 - pctExt.Width, y + rowH / 2 + 4);
            ctx.ShowText(pctStr);
        }

        /// <summary>
        /// A lookup result is treated as unresolved if it is blank or still begins with the key's
        /// domain prefix. For "brinevan:boss-defeated-min", a result starting with "brinevan:"
        /// yields the fallback "min".
        /// </summary>
        private static string GetLocalized(string key, string fallback)
        {
            string val = Lang.Get(key);
            if (string.IsNullOrWhiteSpace(val) || val.StartsWith(key.Split(':')[0] + ":", StringComparison.OrdinalIgnoreCase))
                return fallback;
            return val;
        }

        private static string ResolveBossName(BossDefeatedPacket data)
        {
            if (!string.IsNullOrWhiteSpace(data?.BossNameLangKey))
            {
                // The name is accepted only if it is non-blank and differs from the key itself,
                // which is what an unresolved lookup looks like here.
                string resolved = LocalizationUtils.GetFromNested(data.BossNameLangKey) ?? Lang.Get(data.BossNameLangKey);
                if (!string.IsNullOrWhiteSpace(resolved) && !string.Equals(resolved, data.BossNameLangKey, StringComparison.OrdinalIgnoreCase))
                {
                    // Only tiers 1–3 get a Roman numeral suffix; any other tier, including 4,
                    // shows the plain name.
                    string tierSuffix = data.Tier switch
                    {
                        1 => " I",
                        2 => " II",
                        3 => " III",
                        _ => ""
                    };
                    return resolved + tierSuffix;
                }
            }
            // Uses the raw BossName, or the literal "Boss" when the name is blank or the packet is
            // null.
            return string.IsNullOrWhiteSpace(data?.BossName) ? "Boss" : data.BossName;
        }

        private RGBA GetTierColor(int tier, string source)
        {
            // A "bosshunt" source takes precedence over the tier and always gets the gold tint.
            if (source == "bosshunt")
                return new RGBA(0.95, 0.82, 0.45, 1.0);
            return tier switch
            {
                1 => new RGBA(0.35, 0.75, 0.95, 1.0),
                2 => new RGBA(0.55, 0.35, 0.95, 1.0),
                3 => new RGBA(0.95, 0.75, 0.25, 1.0),
                4 => new RGBA(0.95, 0.25, 0.35, 1.0),
                _ => ArcanumGuiTheme.Accent
            };
        }

        /// <summary>
        /// Each sound has its own try block, so a failure in one still lets the later ones play.
        /// The optional configured sound uses range 32 and volume 0.5, while the fixed ones use 16
        /// and 1.
        /// </summary>
        private void PlaySounds()
        {
            try
            {
                capi.World.PlaySoundAt(new AssetLocation("game:sounds/player/coin1"), capi.World.Player.Entity, null, false, 16f, 1f);
            }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[BossDefeatedOverlayGui] non-critical GUI operation failed: {0}", new object[] { ex }); }
            try
            {
                capi.World.PlaySoundAt(new AssetLocation("game:sounds/effect/hammer-hit1"), capi.World.Player.Entity, null, false, 16f, 1f);
            }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[BossDefeatedOverlayGui] non-critical GUI operation failed: {0}", new object[] { ex }); }
            if (!string.IsNullOrWhiteSpace(BossDefeatedSound))
            {
                try
                {
                    capi.World.PlaySoundAt(new AssetLocation(BossDefeatedSound), capi.World.Player.Entity, null, false, 32f, 0.5f);
                }
                catch (Exception ex) { QuestLog.Warning("system/errors", "[BossDefeatedOverlayGui] non-critical GUI operation failed: {0}", new object[] { ex }); }
            }
        }

        public static void Show(BossDefeatedPacket packet, ICoreClientAPI capi)
        {
            // Opening GUIs has to happen on the main thread, so the work is queued from wherever
            // the packet arrives.
            capi.Event.EnqueueMainThreadTask(() =>
            {
                // Any open instance found is closed first, so a new defeat replaces the visible
                // card instead of stacking on it.
                var existing = capi.Gui.OpenedGuis.Find(g => g is BossDefeatedOverlayGui) as BossDefeatedOverlayGui;
                existing?.TryClose();

                QuestLog.Important("quests/quest-events", "[BossDefeatedOverlay] Show: {0} players, boss={1}, duration={2:F1}min",
                    new object[] { packet.Players?.Count ?? 0, packet.BossName, packet.FightDurationMinutes });

                var overlay = new BossDefeatedOverlayGui(capi);
                overlay.Show(packet);
            }, "bossdefeated-overlay");
        }
    }
}
