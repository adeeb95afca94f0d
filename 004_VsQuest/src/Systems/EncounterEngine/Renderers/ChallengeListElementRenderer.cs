/*
 * Lists the encounter's challenges for the "challenge-list" element, one row each with an icon, a
 * resolved name and an optional status string coloured by status. The status string is built from
 * the status label, progress counts, a translated failure reason and the ability code.
 * MeasureMinWidth rebuilds the same string with the static resolver, so the widest measured row
 * matches what Draw prints. Draw returns the summed scaled row heights, while MeasureHeight
 * returns an unscaled count times the row height times fontScale.
 */
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using VsQuest.Systems.Combat;

namespace VsQuest.Systems.EncounterEngine.Renderers
{
    internal sealed class ChallengeListElementRenderer : IHudElementRenderer
    {
        public IReadOnlyList<string> SupportedTypes { get; } = new[] { "challenge-list" };

        public double Draw(HudElementRenderArgs args)
        {
            var snap = EncounterRendererHelpers.Snap(args);
            if (snap?.challenges == null || snap.challenges.Count == 0) return 0;

            var ctx = args.Context;
            var rc = args.RenderContext;
            var layout = args.Layout;
            var el = EncounterRendererHelpers.El(args);

            var challengeIconSz = args.IconSize;
            // Row height falls back from challengeRowHeight to lineHeight to 20. It is multiplied
            // by the element's fontScale before scaling.
            var rowH = GuiElement.scaled((layout.challengeRowHeight ?? layout.lineHeight ?? 20) * el.fontScale);
            double totalH = 0;

            for (int i = 0; i < snap.challenges.Count; i++)
            {
                var ch = snap.challenges[i];
                // Null entries are skipped without drawing and without advancing totalH.
                if (ch == null) continue;
                double rowY = args.Y + totalH;

                // An empty or blank DisplayName falls back to the challenge Key before resolution.
                var displayName = rc.ResolveText(string.IsNullOrWhiteSpace(ch.DisplayName) ? ch.Key : ch.DisplayName);
                var statusText = el.showStatus ? "— " + EncounterHudTextResolver.ResolveChallengeStatus(ch.Status, el) : "";
                if (el.showProgress && ch.ProgressMax > 0)
                    statusText += $" ({ch.ProgressCurrent}/{ch.ProgressMax})";
                if (ch.Status == ChallengeStatus.Failed && !string.IsNullOrWhiteSpace(ch.FailureReason))
                {
                    var resolvedReason = rc.ResolveText(ch.FailureReason);
                    // The failure reason is appended only when resolving it changed the string. A
                    // reason that resolves to itself is left out.
                    if (!string.Equals(resolvedReason, ch.FailureReason, StringComparison.Ordinal))
                        statusText += " (" + resolvedReason + ")";
                }
                if (el.showAbilityCode && !string.IsNullOrWhiteSpace(ch.AbilityCode))
                    statusText += "  (" + ch.AbilityCode + ")";

                // For states other than Passed, Failed and PendingEnd, the icon uses accent while
                // the status text uses textSecondary.
                var color = GetChallengeColor(rc, ch.Status, forText: false);
                DrawChallengeIcon(ctx, args.X + challengeIconSz / 2 + GuiElement.scaled(2), rowY + rowH / 2,
                    challengeIconSz, color, ch.Status);

                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(13 * el.fontScale));
                double nameX = args.X + challengeIconSz + args.IconGap + GuiElement.scaled(2);
                double nameY = rowY + rowH / 2;

                var parch = rc.ThemeRGBA("parchment");
                ctx.SetSourceRGBA(parch.R, parch.G, parch.B, parch.A);
                var nameExt = ctx.TextExtents(displayName);
                // Moving up by half the extent height and by YBearing centres the glyph box on the
                // row's midline rather than on its baseline.
                ctx.MoveTo(nameX, nameY - nameExt.Height / 2 - nameExt.YBearing);
                ctx.ShowText(displayName);

                if (!string.IsNullOrEmpty(statusText))
                {
                    var sColor = GetChallengeColor(rc, ch.Status, forText: true);
                    ctx.SetSourceRGBA(sColor.R, sColor.G, sColor.B, sColor.A);
                    var statusExt = ctx.TextExtents(statusText);
                    // The status begins 8 scaled pixels after the name's extent width, on the same
                    // centred line.
                    ctx.MoveTo(nameX + nameExt.Width + GuiElement.scaled(8),
                        nameY - statusExt.Height / 2 - statusExt.YBearing);
                    ctx.ShowText(statusText);
                }

                totalH += rowH;
            }

            return totalH;
        }

        public double MeasureHeight(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            int count = snap?.challenges?.Count ?? 0;
            if (count == 0) return 0;
            var el = EncounterRendererHelpers.ElM(args);
            // For example, 3 challenges with row height 20 and fontScale 1.2 give 3 × 20 × 1.2 =
            // 72 unscaled.
            double rowH = args.Layout.challengeRowHeight ?? args.Layout.lineHeight ?? 20;
            return count * rowH * el.fontScale;
        }

        public double MeasureMinWidth(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap?.challenges == null || snap.challenges.Count == 0) return 0;
            var ctx = args.Context;
            var el = EncounterRendererHelpers.ElM(args);
            var def = EncounterRendererHelpers.DefM(args);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            // The font size is unscaled here, matching the unscaled height measurement.
            ctx.SetFontSize(13 * el.fontScale);
            double maxW = 0;
            foreach (var ch in snap.challenges)
            {
                if (ch == null) continue;
                // The name and status assembly mirrors Draw step by step. Any change to the status
                // format has to be made in both places or widths will be wrong.
                var displayName = EncounterHudPanel.ResolveHudTextStatic(
                    string.IsNullOrWhiteSpace(ch.DisplayName) ? ch.Key : ch.DisplayName);
                var statusText = el.showStatus ? "— " + EncounterHudTextResolver.ResolveChallengeStatus(ch.Status, el) : "";
                if (el.showProgress && ch.ProgressMax > 0)
                    statusText += $" ({ch.ProgressCurrent}/{ch.ProgressMax})";
                if (ch.Status == ChallengeStatus.Failed && !string.IsNullOrWhiteSpace(ch.FailureReason))
                {
                    var resolvedReason = EncounterHudPanel.ResolveHudTextStatic(ch.FailureReason);
                    if (!string.Equals(resolvedReason, ch.FailureReason, StringComparison.Ordinal))
                        statusText += " (" + resolvedReason + ")";
                }
                if (el.showAbilityCode && !string.IsNullOrWhiteSpace(ch.AbilityCode))
                    statusText += "  (" + ch.AbilityCode + ")";
                var nameExt = ctx.TextExtents(displayName ?? "");
                double w = nameExt.XBearing + nameExt.Width;
                if (!string.IsNullOrEmpty(statusText))
                {
                    var sExt = ctx.TextExtents(statusText);
                    // The 8 matches the scaled 8-pixel gap Draw leaves between name and status.
                    w += 8 + sExt.XBearing + sExt.Width;
                }
                maxW = Math.Max(maxW, w);
            }
            // The result is icon size, gap, the widest row and 6 px of trailing padding.
            return args.IconSize + args.IconGap + maxW + 6;
        }

        private static RGBA GetChallengeColor(IHudRenderContext rc, ChallengeStatus status, bool forText)
        {
            // Passed maps to success, Failed to danger and PendingEnd to pending. Any other status
            // uses textSecondary for text and accent for the icon.
            return status switch
            {
                ChallengeStatus.Passed => rc.ThemeRGBA("success"),
                ChallengeStatus.Failed => rc.ThemeRGBA("danger"),
                ChallengeStatus.PendingEnd => rc.ThemeRGBA("pending"),
                _ => forText ? rc.ThemeRGBA("textSecondary") : rc.ThemeRGBA("accent")
            };
        }

        private static void DrawChallengeIcon(Context ctx, double cx, double cy, double sz, RGBA color, ChallengeStatus status)
        {
            // Failed challenges get their own icon code. TryDraw's result is ignored, so an
            // unregistered code just leaves blank space.
            string code = status == ChallengeStatus.Failed ? "vsquest:challenge-failed" : "vsquest:challenge";
            CustomIconRegistry.TryDraw(code, ctx, cx, cy, sz, color);
        }
    }
}
