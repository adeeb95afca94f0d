/*
 * Draws the "fight-timer" element's text in a colour chosen by encounter phase. Between server
 * updates, Draw advances the snapshot's elapsed time and cooldown by the snapshot's age and copies
 * everything into a fresh snapshot. It then resolves text through EncounterHudTextResolver with a
 * trimmed-down element and draws each non-blank line. MeasureHeight counts lines from the
 * unadjusted snapshot. MeasureMinWidth takes the widest line across the preview snapshots from
 * TimerWidthCandidates, plus an optional elapsed sample and an icon inset.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Systems.EncounterEngine.Renderers
{
    internal sealed class FightTimerElementRenderer : IHudElementRenderer
    {
        public IReadOnlyList<string> SupportedTypes { get; } = new[] { "fight-timer" };

        public double Draw(HudElementRenderArgs args)
        {
            var snap = EncounterRendererHelpers.Snap(args);
            if (snap == null) return 0;

            var ctx = args.Context;
            var rc = args.RenderContext;
            var layout = args.Layout;
            var el = EncounterRendererHelpers.El(args);
            var def = EncounterRendererHelpers.Def(args);

            // The default colour is textPrimary. A Failed phase switches to danger and a Passed
            // phase to accent.
            var color = rc.ResolveTextColor(el, "textPrimary").WithAlpha(0.95);
            if (snap.status == (int)EncounterPhase.Failed)
                color = rc.ResolveTextColor(el, "danger").WithAlpha(0.9);
            else if (snap.status == (int)EncounterPhase.Passed)
                color = rc.ResolveTextColor(el, "accent").WithAlpha(0.95);

            long age = 0;
            // Age is computed only when a receive time was recorded and the client API is
            // available; otherwise the snapshot's values are shown unchanged.
            if (rc.SnapshotReceivedMs > 0 && rc.Api != null)
            {
                var nowMs = rc.Api.World.ElapsedMilliseconds;
                var delta = nowMs - rc.SnapshotReceivedMs;
                // Only deltas between 0 and 5000 ms count, so a stale snapshot does not keep
                // running on. For example, receiving it 1200 ms ago adds 1200 to elapsed.
                if (delta > 0 && delta < 5000) age = delta;
            }

            var cooldown = snap.cooldownRemainingMs;
            // The cooldown counts down by the same age, clamped at zero. With age 1200, 3000
            // becomes 1800 and 500 becomes 0.
            if (cooldown > 0 && age > 0) cooldown = Math.Max(0, cooldown - age);

            // A new snapshot keeps the received one unmodified. A field left out of this
            // initializer reaches the resolver with its default value.
            var interpolated = new EncounterHudSnapshot
            {
                encounterId = snap.encounterId,
                status = snap.status,
                currentWave = snap.currentWave,
                totalWaves = snap.totalWaves,
                difficultyId = snap.difficultyId,
                elapsedMs = snap.elapsedMs + age,
                timeLimitMs = snap.timeLimitMs,
                aliveMobCount = snap.aliveMobCount,
                totalMobCount = snap.totalMobCount,
                killedMobCount = snap.killedMobCount,
                bossWave = snap.bossWave,
                bossHealthPercent = snap.bossHealthPercent,
                bossName = snap.bossName,
                aliveParticipants = snap.aliveParticipants,
                totalParticipants = snap.totalParticipants,
                passive = snap.passive,
                cooldownRemainingMs = cooldown,
                bestWave = snap.bestWave,
                survivalMs = snap.survivalMs,
                remove = snap.remove,
                stormIntensity = snap.stormIntensity,
                secondaryBossWave = snap.secondaryBossWave,
                secondaryBossHealthPercent = snap.secondaryBossHealthPercent,
                secondaryBossName = snap.secondaryBossName,
                playerEntries = snap.playerEntries,
                resultHoldMs = snap.resultHoldMs,
                speedkillLimitMs = snap.speedkillLimitMs,
                challenges = snap.challenges,
                modifierName = snap.modifierName
            };

            // The copy carries only type, showLimit and the soft-reset keys. Every other element
            // setting takes the value of a freshly constructed element during text resolution.
            var elCopy = new EncounterHudElement
            {
                type = "fight-timer",
                showLimit = el.showLimit,
                softResetKey = el.softResetKey,
                softResetFallback = el.softResetFallback
            };

            var text = EncounterHudTextResolver.ResolveElementText(elCopy, interpolated, def);
            // Null text becomes empty, and multi-line text is split so each line advances by
            // timerLineHeight.
            var lines = (text ?? "").Split('\n');

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(rc.ThemeFont("timer")));

            double yOff = 0;
            foreach (var line in lines)
            {
                // Blank lines are neither drawn nor counted toward the height.
                if (string.IsNullOrWhiteSpace(line)) continue;
                rc.DrawText(ctx, line, args.X, args.Y + yOff + GuiElement.scaled(12), color);
                yOff += GuiElement.scaled(layout.timerLineHeight ?? 22);
            }

            // The height is drawn lines times timerLineHeight plus timerGap. With the defaults,
            // two lines give 2 × 22 + 2 = 46 before scaling.
            return yOff + GuiElement.scaled(layout.timerGap ?? 2);
        }

        public double MeasureHeight(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null) return 0;
            var el = EncounterRendererHelpers.ElM(args);
            var def = EncounterRendererHelpers.DefM(args);
            var text = EncounterHudTextResolver.ResolveElementText(el, snap, def);
            if (string.IsNullOrWhiteSpace(text)) return 0;
            // This uses the same formula unscaled, but with the original element and snapshot
            // rather than the age-adjusted copies Draw uses.
            return EncounterHudPanel.CountLines(text) * (args.Layout.timerLineHeight ?? 22) + (args.Layout.timerGap ?? 2);
        }

        public double MeasureMinWidth(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null) return 0;
            var el = EncounterRendererHelpers.ElM(args);
            var def = EncounterRendererHelpers.DefM(args);

            var theme = args.Theme as EncounterHudTheme;
            var ctx = args.Context;

            // The icon inset is reserved when the element names an icon or when the panel reports
            // that the "fight-timer" type has one.
            double iconInset = (!string.IsNullOrWhiteSpace(el.icon) ||
                EncounterHudPanel.TypeHasIcon("fight-timer"))
                ? args.IconSize + args.IconGap + 2
                : 0;

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            // The theme's timer font size is used unscaled, falling back to 14.
            ctx.SetFontSize(theme?.fonts?.timer ?? 14);
            double maxLineW = 0;
            // Measuring every candidate snapshot and keeping the widest line keeps the width from
            // changing as the digits change.
            foreach (var preview in EncounterHudPanel.TimerWidthCandidates())
            {
                var tl = EncounterHudTextResolver.ResolveElementText(el, preview, def);
                if (string.IsNullOrEmpty(tl)) continue;
                var tlLines = tl.Split('\n');
                foreach (var line in tlLines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var ext = ctx.TextExtents(line.Trim());
                    maxLineW = Math.Max(maxLineW, ext.XBearing + ext.Width);
                }
            }

            double elapsedW = 0;
            if (el.showElapsed)
            {
                // 35,999,000 ms is 9:59:59, a long sample duration to size the elapsed text.
                var sampleText = EncounterHudPanel.FormatTimeMs(35999000, el.elapsedFormat);
                var elapsedLabel = !string.IsNullOrWhiteSpace(el.elapsedTextKey)
                    ? LocalizationUtils.GetSafeMatching(el.elapsedTextKey, "")
                    : "";
                var elapsedTextFull = string.IsNullOrWhiteSpace(elapsedLabel)
                    ? sampleText
                    : elapsedLabel + ": " + sampleText;
                var elapsedExt = ctx.TextExtents(elapsedTextFull);
                elapsedW = elapsedExt.XBearing + elapsedExt.Width;
            }

            // The base is 52 with the bar shown or 8 without, plus the elapsed width and 6 px of
            // padding. A shown bar with a 60 px elapsed label gives 118.
            double barW = el.showBar ? 52 + elapsedW + 6 : 8 + elapsedW + 6;

            return iconInset + maxLineW + barW;
        }
    }
}
