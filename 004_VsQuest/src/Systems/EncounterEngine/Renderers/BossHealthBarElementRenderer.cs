/*
 * Draws one or two boss health bars from the encounter snapshot for the "boss-health-bar" HUD
 * element. Draw, MeasureHeight and MeasureMinWidth all apply the same gate and return zero when it
 * fails: there is no snapshot, the element wants a boss wave and none is active, or the primary
 * health is not positive. Draw puts the primary bar at the top and stacks a secondary bar one
 * block below it when a secondary boss wave has positive health. It returns the scaled height
 * used, while both measure methods work in unscaled units.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Systems.EncounterEngine.Renderers
{
    internal sealed class BossHealthBarElementRenderer : IHudElementRenderer
    {
        public IReadOnlyList<string> SupportedTypes { get; } = new[] { "boss-health-bar" };

        public double Draw(HudElementRenderArgs args)
        {
            var snap = EncounterRendererHelpers.Snap(args);
            if (snap == null) return 0;

            var el = EncounterRendererHelpers.El(args);
            // The same gate is repeated in both measure methods, so layout space is reserved only
            // when something will actually be drawn.
            if (el.showOnlyDuringBossWave && !snap.bossWave) return 0;
            if (snap.bossHealthPercent <= 0) return 0;

            DrawBossBar(args, snap.bossName, snap.bossHealthPercent, 0);

            // One bar block is a name line, the bar and a 4 px gap. With the defaults this is 20 +
            // 12 + 4 = 36 before scaling.
            double contentH = GuiElement.scaled(args.Layout.lineHeight ?? 20)
                + GuiElement.scaled(args.Layout.barHeight ?? 12) + GuiElement.scaled(4);

            if (snap.secondaryBossWave && snap.secondaryBossHealthPercent > 0)
            {
                // Passing contentH as the vertical offset places the secondary bar directly
                // beneath the primary block.
                DrawBossBar(args, snap.secondaryBossName, snap.secondaryBossHealthPercent, contentH);
                contentH += GuiElement.scaled(args.Layout.lineHeight ?? 20) + GuiElement.scaled(args.Layout.barHeight ?? 12) + GuiElement.scaled(4);
            }

            return contentH;
        }

        public double MeasureHeight(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null) return 0;

            var el = EncounterRendererHelpers.ElM(args);
            if (el.showOnlyDuringBossWave && !snap.bossWave) return 0;
            if (snap.bossHealthPercent <= 0) return 0;

            // Unlike Draw, these values are not scaled. With the defaults, one boss gives 36 and
            // two bosses give 72.
            double lineH = args.Layout.lineHeight ?? 20;
            double barH = args.Layout.barHeight ?? 12;
            double h = lineH + barH + 4;
            if (snap.secondaryBossWave && snap.secondaryBossHealthPercent > 0)
                h += lineH + barH + 4;
            return h;
        }

        public double MeasureMinWidth(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null) return 0;

            var el = EncounterRendererHelpers.ElM(args);
            if (el.showOnlyDuringBossWave && !snap.bossWave) return 0;
            if (snap.bossHealthPercent <= 0) return 0;

            var ctx = args.Context;
            // The raw name is measured without text resolution, using the same "Boss" fallback as
            // DrawBossBar.
            var bossName = !string.IsNullOrWhiteSpace(snap.bossName) ? snap.bossName : "Boss";
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(13);
            var nameExt = ctx.TextExtents(bossName);
            double nameW = nameExt.XBearing + nameExt.Width;

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(11);
            // "100%" stands in as the widest percentage label that can be shown.
            var pctExt = ctx.TextExtents("100%");
            double pctW = pctExt.XBearing + pctExt.Width;

            double barW = args.Layout.barWidth ?? 180;
            // This is the 2 px inset, the bar, a 6 px gap, the label and 6 px of padding. With a
            // 180 bar and a 30 px label: 2 + 180 + 6 + 30 + 6 = 224.
            double barStrip = 2 + barW + 6 + pctW + 6;
            // The name row needs room for the icon, the gap, the bold name and a label-width
            // margin. The wider of the two strips wins.
            double nameStrip = args.IconSize + args.IconGap + nameW + pctW + 6;

            return Math.Max(barStrip, nameStrip);
        }

        private static void DrawBossBar(HudElementRenderArgs args, string bossName, float healthPct, double yOff = 0)
        {
            var ctx = args.Context;
            var rc = args.RenderContext;
            var layout = args.Layout;
            var el = EncounterRendererHelpers.El(args);
            var theme = args.Theme as EncounterHudTheme;

            // This returns early only when health is non-positive and the name is also empty.
            // Callers already filter out non-positive health.
            if (healthPct <= 0 && string.IsNullOrEmpty(bossName)) return;

            var displayName = !string.IsNullOrWhiteSpace(bossName) ? rc.ResolveText(bossName) : "Boss";
            var accentColor = rc.ThemeRGBA("accent");
            var accentSecondary = rc.ThemeRGBA("accentSecondary");
            var parchment = rc.ThemeRGBA("parchment");
            // The icon code is the element's icon, else the theme's frame symbol, else "ankh",
            // always lowercased before lookup.
            string bossIconCode = (el.icon ?? theme?.frameSymbol ?? "ankh").ToLowerInvariant();
            double bossIconSz = args.IconSize;
            // DrawIcon reports whether it drew anything. The name is pushed past the icon only in
            // that case; otherwise it starts at args.X.
            double nameX = rc.DrawIcon(ctx, bossIconCode,
                args.X + bossIconSz / 2 + GuiElement.scaled(2), args.Y + yOff + GuiElement.scaled(12), bossIconSz / 2,
                accentColor, accentColor)
                ? args.X + bossIconSz + args.IconGap + GuiElement.scaled(2)
                : args.X;

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(13));
            ctx.SetSourceRGBA(accentColor.R, accentColor.G, accentColor.B, accentColor.A);
            ctx.MoveTo(nameX, args.Y + yOff + GuiElement.scaled(12) - GuiElement.scaled(5));
            ctx.ShowText(displayName);

            double barX = args.X + GuiElement.scaled(2);
            double barY = args.Y + yOff + GuiElement.scaled(20);
            // The bar is capped at the available width minus the 2 px inset on each side, so a
            // narrow panel shrinks it.
            double barW = Math.Min(GuiElement.scaled(layout.barWidth ?? 180), args.W - GuiElement.scaled(4));
            double barH = GuiElement.scaled(layout.barHeight ?? 12);
            double radius = GuiElement.scaled(3);

            var barBg = rc.ThemeRGBA("barBg");
            ArcanumGuiTheme.FillRoundedRect(ctx, barX, barY, barW, barH, radius, barBg);
            // The outline is inset by half a pixel and shrunk by one, so the one-pixel stroke lies
            // inside the filled shape.
            ArcanumGuiTheme.StrokeRoundedRect(ctx, barX + 0.5, barY + 0.5, barW - 1, barH - 1, radius,
                accentSecondary.WithAlpha(0.7), GuiElement.scaled(1));

            // healthPct is a fraction, so 0.25 on a 180 px bar fills 45 px.
            double fillW = barW * healthPct;
            if (fillW > 0)
            {
                // The colour blends from success toward danger by the missing health. At 0.25
                // health the blend factor is 0.75, mostly danger.
                var barFill = rc.ThemeRGBA("success").Lerp(rc.ThemeRGBA("danger"), 1.0 - healthPct);
                ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, barX, barY, fillW, barH, radius,
                    barFill, barFill.WithAlpha(0.7));
            }

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(11));
            // The cast truncates, so 0.999 shows as 99%.
            var pct = $"{(int)(healthPct * 100)}%";
            ctx.SetSourceRGBA(parchment.R, parchment.G, parchment.B, parchment.A);
            var pctExt = ctx.TextExtents(pct);
            // Subtracting the text's YBearing after centring its height places the label's glyph
            // box in the middle of the bar.
            ctx.MoveTo(barX + barW + GuiElement.scaled(6), barY + (barH - pctExt.Height) / 2 - pctExt.YBearing);
            ctx.ShowText(pct);
        }
    }
}
