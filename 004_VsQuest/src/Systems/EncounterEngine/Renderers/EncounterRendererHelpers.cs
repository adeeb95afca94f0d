/*
 * Three HUD element renderers draw the encounter panel from an EncounterHudSnapshot: modifier
 * lines with diamond bullets, a difficulty tier label, and the boss name with an optional fight
 * timer. Each renderer is matched to an element type by its SupportedTypes string. Its Draw method
 * paints at args.X/Y with Cairo and returns the vertical space it used. Its MeasureHeight and
 * MeasureMinWidth methods size the element for layout. All three draw nothing and return 0 when
 * the snapshot is missing or the text field they show is blank. Draw works in pixels scaled by
 * GuiElement.scaled, while the measure methods use unscaled layout values and font sizes.
 */
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Systems.EncounterEngine.Renderers
{
    internal static class EncounterRendererHelpers
    {
        internal static EncounterHudSnapshot Snap(HudElementRenderArgs args) => args.Snapshot as EncounterHudSnapshot;
        /// <summary>
        /// A missing or foreign element becomes a fresh EncounterHudElement, so callers can read
        /// its fields without a null check. The snapshot and definition casts can still return
        /// null.
        /// </summary>
        internal static EncounterHudElement El(HudElementRenderArgs args) => args.Element as EncounterHudElement ?? new EncounterHudElement();
        internal static EncounterDefinition Def(HudElementRenderArgs args) => args.Definition as EncounterDefinition;
        internal static EncounterHudSnapshot SnapM(HudElementMeasureArgs args) => args.Snapshot as EncounterHudSnapshot;
        internal static EncounterHudElement ElM(HudElementMeasureArgs args) => args.Element as EncounterHudElement ?? new EncounterHudElement();
        internal static EncounterDefinition DefM(HudElementMeasureArgs args) => args.Definition as EncounterDefinition;
    }

    internal sealed class ModifierElementRenderer : IHudElementRenderer
    {
        public double Draw(HudElementRenderArgs args)
        {
            var snap = EncounterRendererHelpers.Snap(args);
            if (snap == null || string.IsNullOrWhiteSpace(snap.modifierName)) return 0;
            var ctx = args.Context;
            var render = args.RenderContext;
            var layout = args.Layout;
            var element = EncounterRendererHelpers.El(args);
            // Bullets and text share one accent color at 0.9 alpha, taken from the element or
            // theme key "accentSecondary".
            var accent = render.ResolveTextColor(element, "accentSecondary").WithAlpha(0.9);
            double diamondSize = GuiElement.scaled(10);
            double diamondX = args.X + diamondSize / 2;
            double textX = args.X + diamondSize + GuiElement.scaled(layout.iconGap ?? 6);
            double rowH = GuiElement.scaled(layout.modifierHeight ?? 17);
            // Blank or whitespace-only lines are skipped and do not advance drawn, so they leave
            // no empty row.
            var lines = snap.modifierName.Split('\n');
            int drawn = 0;
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(13));
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i]?.Trim();
                if (string.IsNullOrWhiteSpace(line)) continue;
                // The baseline of each drawn row steps by rowH. At scale 1 with modifierHeight 17,
                // the third non-blank line sits at Y+10+2*17 = Y+44.
                double textY = args.Y + GuiElement.scaled(10) + drawn * rowH;
                ctx.SetSourceRGBA(accent.R, accent.G, accent.B, accent.A);
                // The four points (top, right, bottom, left) form a diamond of width diamondSize,
                // centred at diamondX and 4 scaled pixels above the text baseline.
                ctx.MoveTo(diamondX, textY - GuiElement.scaled(4) - diamondSize / 2);
                ctx.LineTo(diamondX + diamondSize / 2, textY - GuiElement.scaled(4));
                ctx.LineTo(diamondX, textY - GuiElement.scaled(4) + diamondSize / 2);
                ctx.LineTo(diamondX - diamondSize / 2, textY - GuiElement.scaled(4));
                ctx.ClosePath();
                ctx.Fill();
                render.DrawText(ctx, render.ResolveText(line), textX, textY, accent);
                drawn++;
            }
            // The height used is the drawn rows plus one trailing gap. For two lines at scale 1
            // with the defaults, that is 2*17+4 = 38.
            return drawn * rowH + GuiElement.scaled(layout.modifierGap ?? 4);
        }
        public double MeasureHeight(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null || string.IsNullOrWhiteSpace(snap.modifierName)) return 0;
            // This is unscaled, unlike the value Draw returns.
            return EncounterHudPanel.CountLines(snap.modifierName) * (args.Layout.modifierHeight ?? 17) + (args.Layout.modifierGap ?? 4);
        }
        public double MeasureMinWidth(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null || string.IsNullOrWhiteSpace(snap.modifierName)) return 0;
            var ctx = args.Context;
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(13);
            double maxW = 0;
            foreach (var line in snap.modifierName.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Width is measured on the resolved text, not on the raw line, so localization
                // keys are sized by what they display.
                var ext = ctx.TextExtents(EncounterHudPanel.ResolveHudTextStatic(line.Trim()));
                maxW = System.Math.Max(maxW, ext.XBearing + ext.Width);
            }
            // The 10 matches the unscaled diamond width, followed by the icon gap, the widest line
            // and 6 of padding. With iconGap 6 and a widest line of 80, the result is 102.
            return 10 + (args.Layout.iconGap ?? 6) + maxW + 6;
        }

        public System.Collections.Generic.IReadOnlyList<string> SupportedTypes { get; } = new[] { "modifier" };
    }

    internal sealed class TierLabelElementRenderer : IHudElementRenderer
    {
        public double Draw(HudElementRenderArgs args)
        {
            var snap = EncounterRendererHelpers.Snap(args);
            if (snap == null || string.IsNullOrWhiteSpace(snap.difficultyId)) return 0;
            var ctx = args.Context;
            var render = args.RenderContext;
            var layout = args.Layout;
            var element = EncounterRendererHelpers.El(args);
            // Ids containing a colon are looked up as localization keys; any other id is shown as
            // written.
            var name = snap.difficultyId.Contains(":") ? LocalizationUtils.GetSafe(snap.difficultyId) : snap.difficultyId;
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(13));
            render.DrawText(ctx, name, args.X, args.Y + GuiElement.scaled(12), render.ResolveTextColor(element, "textSecondary").WithAlpha(0.9));
            // The height is fixed by the layout, not by the text. At scale 1 with the defaults it
            // is 16+4 = 20.
            return GuiElement.scaled((layout.tierLabelHeight ?? 16) + (layout.tierLabelGap ?? 4));
        }
        public double MeasureHeight(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null || string.IsNullOrWhiteSpace(snap.difficultyId)) return 0;
            return (args.Layout.tierLabelHeight ?? 16) + (args.Layout.tierLabelGap ?? 4);
        }
        public double MeasureMinWidth(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null || string.IsNullOrWhiteSpace(snap.difficultyId)) return 0;
            var ctx = args.Context;
            var name = snap.difficultyId.Contains(":") ? LocalizationUtils.GetSafe(snap.difficultyId) : snap.difficultyId;
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(13);
            var ext = ctx.TextExtents(name);
            return ext.XBearing + ext.Width + 6;
        }

        public System.Collections.Generic.IReadOnlyList<string> SupportedTypes { get; } = new[] { "tier-label" };
    }

    internal sealed class BossNameElementRenderer : IHudElementRenderer
    {
        public double Draw(HudElementRenderArgs args)
        {
            var snap = EncounterRendererHelpers.Snap(args);
            if (snap == null || string.IsNullOrWhiteSpace(snap.bossName)) return 0;
            var ctx = args.Context;
            var render = args.RenderContext;
            var layout = args.Layout;
            var element = EncounterRendererHelpers.El(args);
            var slant = element.italic ? FontSlant.Italic : FontSlant.Normal;
            ctx.SelectFontFace("Sans", slant, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(render.ThemeFont("title")));
            var color = render.ResolveTextColor(element, "title").WithAlpha(0.95);
            var iconKey = element.icon?.ToLowerInvariant() ?? "";
            double iconSize = args.IconSize;
            double textX = args.X;
            // The text shifts right past the icon only when DrawIcon reports success. With no icon
            // key, or a failed draw, the name starts at args.X.
            if (!string.IsNullOrWhiteSpace(iconKey) && render.DrawIcon(ctx, iconKey, args.X + iconSize / 2 + GuiElement.scaled(2), args.Y + GuiElement.scaled(12) - GuiElement.scaled(4), iconSize, color, color))
            {
                textX = args.X + iconSize + args.IconGap + GuiElement.scaled(2);
            }
            double yOffset = 0;
            // Each non-blank line advances yOffset by titleLineHeight. The icon and the timer are
            // both drawn on the first line's baseline.
            foreach (var line in snap.bossName.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                render.DrawText(ctx, render.ResolveText(line.Trim()), textX, args.Y + yOffset + GuiElement.scaled(12), color);
                yOffset += GuiElement.scaled(layout.titleLineHeight ?? 16);
            }

            // The timer appears only for status 1 or 3. Status 3 switches its color to the accent
            // color.
            if (element.showTimer && (snap.status == 1 || snap.status == 3))
            {
                long liveElapsed = 0;
                // For status 1, the time since the snapshot arrived is added, so the clock keeps
                // moving between snapshots. If that gap is 5000 ms or more, or not positive,
                // nothing is added and the clock holds at the snapshot value.
                if (snap.status == 1 && render.SnapshotReceivedMs > 0 && render.Api != null)
                {
                    long sinceSnapshot = render.Api.World.ElapsedMilliseconds - render.SnapshotReceivedMs;
                    if (sinceSnapshot > 0 && sinceSnapshot < 5000)
                        liveElapsed = sinceSnapshot;
                }
                long displayMs = snap.elapsedMs + liveElapsed;
                // For example, 125400 ms gives min 2 and sec 5, shown as "2:05". Minutes are not
                // capped, so long fights show three or more digits.
                int min = (int)(displayMs / 60000);
                int sec = (int)((displayMs % 60000) / 1000);
                var timerText = $"{min}:{sec:D2}";
                var timerColor = render.ResolveTextColor(element, "textPrimary").WithAlpha(0.95);
                if (snap.status == 3)
                    timerColor = render.ResolveTextColor(element, "accent").WithAlpha(0.95);
                double cs = EncounterHudPanel.PlayerDamageColumnCenter(ctx, args.X, args.W, snap);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(GuiElement.scaled(render.ThemeFont("timer")));
                var timerExt = ctx.TextExtents(timerText);
                // The timer is centred on the player damage column centre. Subtracting XBearing
                // centres the visible glyphs rather than the text origin.
                double tx = cs - timerExt.Width / 2 - timerExt.XBearing;
                render.DrawText(ctx, timerText, tx, args.Y + GuiElement.scaled(12), timerColor);
            }
            // Only the name lines and the title gap count toward the height; the timer adds none.
            return yOffset + GuiElement.scaled(layout.titleGap ?? 4);
        }
        public double MeasureHeight(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null || string.IsNullOrWhiteSpace(snap.bossName)) return 0;
            return EncounterHudPanel.CountLines(snap.bossName) * (args.Layout.titleLineHeight ?? 16) + (args.Layout.titleGap ?? 4);
        }
        public double MeasureMinWidth(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null || string.IsNullOrWhiteSpace(snap.bossName)) return 0;
            var ctx = args.Context;
            var theme = args.Theme as EncounterHudTheme;
            var element = EncounterRendererHelpers.ElM(args);
            // Measurement always uses italic bold at the theme title size, falling back to 14,
            // whatever element.italic says.
            ctx.SelectFontFace("Sans", FontSlant.Italic, FontWeight.Bold);
            ctx.SetFontSize(theme?.fonts?.title ?? 14);
            double maxW = 0;
            foreach (var line in snap.bossName.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var ext = ctx.TextExtents(line.Trim());
                maxW = System.Math.Max(maxW, ext.XBearing + ext.Width);
            }
            // Icon space is reserved even when the element has no icon.
            double w = args.IconSize + args.IconGap + maxW + 6;
            if (element.showTimer)
            {
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(theme?.fonts?.timer ?? 14);
                // "99:99" stands for the widest expected timer. The result is the larger of the
                // name width and the timer width plus 24.
                var timerExt = ctx.TextExtents("99:99");
                w = System.Math.Max(w, timerExt.XBearing + timerExt.Width + 24);
            }
            return w;
        }

        public System.Collections.Generic.IReadOnlyList<string> SupportedTypes { get; } = new[] { "boss-name" };
    }
}
