/*
 * Shows the local player's rune abilities as a row of round icons to the left of the hotbar, with
 * cooldown rings, charge counts and a mouse-over tooltip. Packets arrive through UpdateFromPacket,
 * which drops abilities the player has hidden, hands the remaining entries to the base HUD as
 * _lastPacket, and rebuilds the dialog when the entry count changes, because the width depends on
 * it. ComposeHud sizes and places the dialog, and OnDrawHud paints each entry through DrawIcon.
 * Every frame, OnRenderGUI recomposes after a frame-width change, hit-tests the mouse, then
 * refreshes and renders the tooltip. Layout, drawing and hit-testing all derive sizes from the
 * same constants times GetResolutionScale, so they must change together.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// The packet in _lastPacket, the _composed and _userHidden flags and EnsureComposed come from
    /// PacketIconHud; this class supplies filtering, layout, drawing and the tooltip.
    /// </summary>
    public class AbilityHud : PacketIconHud<AbilityHudPacket, AbilityHudEntry>
    {
        /// <summary>
        /// Index into _lastPacket.Entries under the mouse, or -1 for none; it is recomputed each
        /// frame and reset by HideTooltip.
        /// </summary>
        private int _hoveredIconIndex = -1;
        /// <summary>
        /// Created on first hover by EnsureTooltipElem and reused for every icon.
        /// </summary>
        private GuiElementHoverText? _tooltipElem;
        /// <summary>
        /// Text last pushed to the tooltip, so SetNewText runs only when the text differs; null
        /// forces the next push.
        /// </summary>
        private string? _lastTooltipText;
        /// <summary>
        /// Unfiltered packet as received, kept so Refresh can re-run the hidden-ability filter
        /// without a new packet.
        /// </summary>
        private AbilityHudPacket? _lastOriginalPacket;

        /// <summary>
        /// FrameWidth at the last compose; OnRenderGUI compares the current width against it to
        /// detect a resize.
        /// </summary>
        private float _lastFrameWidth;
        /// <summary>
        /// Base sizes in logical units at a 1920-pixel-wide frame; each is multiplied by
        /// GetResolutionScale before use.
        /// </summary>
        private const float BaseIconSize = 75.2f;
        private const float IconGap = 20f;
        private const float HudPadding = 20f;
        private const float TooltipMaxWidth = 380f;

        // Vintage Story hotbar reference values.
        private const float VanillaHotbarWidth = 850f;
        private const float VanillaHotbarHeight = 80f;
        private const float VanillaHotbarOffsetY = 5f;
        private const float VanillaHotbarOffhandX = 10f;
        private const float RuneHotbarGap = 10f;
        private const float RuneHudLowerBy = 75f;
        private const float RuneHudRightShift = 0f;
        /// <summary>
        /// Frame width at which GetResolutionScale returns exactly 1.
        /// </summary>
        private const float ReferenceScreenWidth = 1920f;
        /// <summary>
        /// Smallest left edge the HUD may have, scaled by resolution.
        /// </summary>
        private const float LeftScreenPadding = 10f;

        /// <summary>
        /// Passed to CreateCompo as the composer key.
        /// </summary>
        protected override string HudName => "runeabilityhud";

        public AbilityHud(ICoreClientAPI capi) : base(capi)
        {
        }

        /// <summary>
        /// Scales the layout with window width relative to 1920, clamped to 0.5–2.5. A 2560 frame
        /// gives 1.33, 3840 gives 2.0, and 800 gives 0.42, which clamps to 0.5. Without a render
        /// API it falls back to 1920, giving 1.
        /// </summary>
        private float GetResolutionScale()
        {
            float screenWidth = capi?.Render?.FrameWidth ?? ReferenceScreenWidth;
            float scale = screenWidth / ReferenceScreenWidth;
            return Math.Max(0.5f, Math.Min(2.5f, scale));
        }

        /// <summary>
        /// Keeps the raw packet, filters it, and forwards only the visible entries to the base
        /// class. A packet that is empty or has every entry hidden closes the HUD instead and
        /// leaves _lastPacket as it was.
        /// </summary>
        public override void UpdateFromPacket(AbilityHudPacket? packet)
        {
            _lastOriginalPacket = packet;

            var visibleEntries = GetVisibleEntries(packet);
            if (visibleEntries == null || visibleEntries.Length == 0)
            {
                TryClose();
                return;
            }

            // -1 marks that no packet has been applied yet, so the first packet never triggers a
            // rebuild here.
            int prevCount = _lastPacket?.Entries?.Length ?? -1;
            // A new packet is built rather than changing the received one, so _lastOriginalPacket
            // keeps the unfiltered entries for Refresh.
            base.UpdateFromPacket(new AbilityHudPacket
            {
                Entries = visibleEntries,
                CooldownsDisabled = packet?.CooldownsDisabled ?? false
            });
            // The dialog width is fixed at compose time from the entry count, so going from 3
            // entries to 2 needs a full Recompose; an equal count only needs a redraw.
            if (prevCount >= 0 && prevCount != visibleEntries.Length)
            {
                Recompose();
            }
        }

        /// <summary>
        /// Re-applies the last received packet, so a change to the hidden-ability settings shows
        /// without waiting for a new packet.
        /// </summary>
        public void Refresh()
        {
            if (_lastOriginalPacket != null) UpdateFromPacket(_lastOriginalPacket);
        }

        /// <summary>
        /// Returns a new array of the non-null entries whose AbilityId the settings system does not
        /// mark hidden. Without that system, the original array is returned unfiltered, including
        /// any null entries.
        /// </summary>
        private AbilityHudEntry[] GetVisibleEntries(AbilityHudPacket? packet)
        {
            if (packet?.Entries == null || packet.Entries.Length == 0)
                return Array.Empty<AbilityHudEntry>();

            var hidden = capi.ModLoader.GetModSystem<ClientHudSettingsSystem>(true);
            if (hidden == null)
                return packet.Entries;

            var result = new List<AbilityHudEntry>(packet.Entries.Length);
            foreach (var entry in packet.Entries)
            {
                if (entry == null || hidden.IsRuneAbilityHidden(entry.AbilityId)) continue;
                result.Add(entry);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Builds the dialog once the player's data is available, after the base class has handled
        /// it.
        /// </summary>
        public override void OnOwnPlayerDataReceived()
        {
            base.OnOwnPlayerDataReceived();
            EnsureComposed();
        }

        /// <summary>
        /// Uses the same width formula as ComposeHud but reserves one icon slot when there are no
        /// entries. Three entries at scale 1 give 3×75.2 + 2×20 + 2×20 = 305.6 wide and 75.2 + 40 =
        /// 115.2 high; zero entries give 115.2 × 115.2.
        /// </summary>
        protected override (float width, float height) MeasureHudBounds()
        {
            float resScale = GetResolutionScale();
            int cnt = _lastPacket?.Entries?.Length ?? 0;
            float iconSize = BaseIconSize * resScale;
            float gap = IconGap * resScale;
            float padding = HudPadding * resScale;
            float totalWidth = Math.Max(1, cnt) * iconSize + Math.Max(0, cnt - 1) * gap + padding * 2f;
            float height = iconSize + padding * 2f;
            return (totalWidth, height);
        }

        /// <summary>
        /// Builds the dialog at a fixed size for the current entry count. With no entries, it marks
        /// itself composed without creating a composer.
        /// </summary>
        protected override void ComposeHud()
        {
            if (capi?.Gui == null) return;
            if (_lastPacket?.Entries == null || _lastPacket.Entries.Length == 0)
            {
                _composed = true;
                return;
            }

            // GUIScale converts between pixels and the logical units the layout uses; the position
            // maths divides the frame width by it.
            float dataScale = (float)RuntimeEnv.GUIScale;
            float resScale = GetResolutionScale();
            int count = _lastPacket.Entries.Length;
            float iconSize = BaseIconSize * resScale;
            float gap = IconGap * resScale;
            float padding = HudPadding * resScale;
            // Count is at least 1 here, so the (count - 1) gap term is never negative.
            float totalWidth = count * iconSize + (count - 1) * gap + padding * 2f;
            float height = iconSize + padding * 2f;

            // The hotbar is centered at the bottom of the screen; place the
            // rune HUD to the left of it.
            float framePx = capi.Render.FrameWidth;
            // Worked example at 1920 pixels, GUIScale 1 and scale 1 with three icons: the centre
            // is 960 and screenLeftPx = 960 - (425 - 10 + 10) = 535. The HUD's right edge
            // therefore sits at 535 and its left edge at 535 - 305.6 = 229.4.
            float screenWidth = framePx / dataScale;
            float screenCenterX = screenWidth / 2f;
            float screenLeftPx = screenCenterX - (VanillaHotbarWidth / 2f - VanillaHotbarOffhandX + 10f * resScale);
            float xSlotCenterX = screenLeftPx - totalWidth;

            // If the row is too wide to fit left of the hotbar, its left edge is pinned at 10 ×
            // scale instead of going off screen, and the row then extends past screenLeftPx.
            float minOriginX = LeftScreenPadding * resScale;
            if (xSlotCenterX < minOriginX) xSlotCenterX = minOriginX;

            // The bounds are anchored at CenterBottom, so X is the offset of the HUD's centre from
            // the screen centre: 229.4 + 152.8 - 960 = -577.8 in the example above.
            float absoluteX = xSlotCenterX + totalWidth / 2f - screenCenterX + RuneHudRightShift * resScale;
            float absoluteY = HudPadding * resScale;

            // The outer bounds place the dialog. The inner bounds cover the whole dialog, so
            // OnDrawHud paints every icon on one custom-draw surface.
            ElementBounds bounds = ElementBounds.FixedOffseted(EnumDialogArea.CenterBottom, absoluteX, absoluteY, totalWidth, height);
            ElementBounds innerBounds = ElementBounds.Fixed(0, 0, totalWidth, height);

            SingleComposer = capi.Gui
                .CreateCompo(HudName, bounds)
                .AddDynamicCustomDraw(innerBounds, OnDrawHud, "background")
                .Compose();

            // Recorded so OnRenderGUI can detect a resize and recompose.
            _lastFrameWidth = capi.Render.FrameWidth;
            _composed = true;
        }

        /// <summary>
        /// Tears the dialog down and builds it again with the same entries. It reopens only if
        /// there are entries and the player has not hidden the HUD.
        /// </summary>
        public override void Recompose()
        {
            // Captured before TryClose and written back after it, so the rebuild uses these
            // entries whatever the close path does to _lastPacket.
            AbilityHudPacket? savedPacket = _lastPacket;
            // Clearing the flag makes EnsureComposed build the layout again instead of keeping the
            // old one.
            _composed = false;
            TryClose();

            _lastPacket = savedPacket;

            EnsureComposed();
            if (_lastPacket?.Entries != null && _lastPacket.Entries.Length > 0 && !_userHidden)
                TryOpen();
        }

        /// <summary>
        /// Loads the entry's image ahead of drawing; an entry without IconAsset passes null
        /// through.
        /// </summary>
        protected override void PreloadIcon(AbilityHudEntry entry) =>
            ImageIconCache.Preload(entry?.IconAsset);

        /// <summary>
        /// Paints the row left to right. Icon i starts at padding + i × (iconSize + gap), so at
        /// scale 1 the third icon starts at 20 + 2 × 95.2 = 210.4 logical units.
        /// </summary>
        protected override void OnDrawHud(Context ctx, ImageSurface surface, ElementBounds currentBounds)
        {
            if (_lastPacket?.Entries == null || _lastPacket.Entries.Length == 0) return;

            float dataScale = (float)RuntimeEnv.GUIScale;
            float resScale = GetResolutionScale();
            int count = _lastPacket.Entries.Length;
            float iconSize = BaseIconSize * resScale;
            float gap = IconGap * resScale;
            float padding = HudPadding * resScale;

            // All coordinates below are logical units. This scale turns them into surface pixels,
            // matching the dataScale factor UpdateHoveredIcon applies to its hit boxes.
            ctx.Scale(dataScale, dataScale);

            float logicalX = padding;
            float logicalY = padding;

            for (int i = 0; i < count; i++)
            {
                float x = logicalX + i * (iconSize + gap);
                DrawIcon(ctx, x, logicalY, _lastPacket.Entries[i], iconSize);
            }
        }

        /// <summary>
        /// Draws one entry as a filled disc, then an outline or cooldown ring, the icon, and either
        /// a charge count or the remaining cooldown seconds.
        /// </summary>
        private void DrawIcon(Context ctx, float x, float y, AbilityHudEntry entry, float iconSize)
        {
            float cx = x + iconSize / 2f;
            float cy = y + iconSize / 2f;
            // The disc radius sits 1 unit inside the slot and the ring 2 units outside the disc,
            // so the 3-unit cooldown stroke spills slightly past the slot edge.
            float r = iconSize / 2f - 1f;
            float outerR = r + 2f;

            // Charges of 0 means the ability has no charge pool. With charges, the icon counts as
            // on cooldown only when every charge is spent and a cooldown is running, so recharging
            // with 1 of 3 charges left still draws at full opacity. Without charges, any remaining
            // cooldown counts.
            bool hasCharges = entry.Charges > 0;
            bool chargeDepleted = hasCharges && entry.CurrentCharges <= 0;
            bool onCooldown = hasCharges
                ? chargeDepleted && entry.CooldownRemainingSec > 0
                : entry.CooldownRemainingSec > 0;
            // A cooling-down icon is drawn at half opacity for the disc and the icon tint.
            float alpha = onCooldown ? 0.5f : 1.0f;

            var (colorR, colorG, colorB) = ParseColorRgb(entry.ParticleColor);

            // Background circle — darker purple tint
            ctx.SetSourceRGBA(0.10, 0.08, 0.12, 0.8 * alpha);
            CirclePath(ctx, cx, cy, r);
            ctx.Fill();

            // The CooldownSeconds > 0 guard keeps the fraction from dividing by zero; without a
            // total, the plain outline is drawn.
            if (onCooldown && entry.CooldownSeconds > 0)
            {
                // Fraction of the cooldown left, capped at 1 if the remaining time exceeds the
                // total. For example, 6 of 12 seconds gives 0.5, a half ring that shrinks as time
                // runs out.
                float pct = Math.Min(1f, (float)entry.CooldownRemainingSec / entry.CooldownSeconds);

                // A faint full circle is drawn first as the track, then the coloured arc for the
                // remaining fraction over it.
                ctx.SetSourceRGBA(1, 1, 1, 0.1);
                ctx.LineWidth = 2.5;
                CirclePath(ctx, cx, cy, outerR);
                ctx.Stroke();

                ctx.SetSourceRGBA(colorR, colorG, colorB, 0.9);
                ctx.LineWidth = 3;
                DrawCircleSweep(ctx, cx, cy, outerR, pct);
                ctx.Stroke();
            }
            else
            {
                ctx.SetSourceRGBA(colorR, colorG, colorB, 0.6);
                ctx.LineWidth = 1.5;
                CirclePath(ctx, cx, cy, r);
                ctx.Stroke();
            }

            // The icon tint is the particle colour brightened by 15% (so 0.6 becomes 0.69) and
            // dimmed with the same cooldown opacity.
            var iconColor = new RGBA(colorR * 1.15, colorG * 1.15, colorB * 1.15, 0.95 * alpha);
            ctx.SetSourceRGBA(iconColor.R, iconColor.G, iconColor.B, iconColor.A);
            DrawAbilityIcon(ctx, entry, iconColor, cx, cy, r);

            // With a charge pool, the charge count takes precedence: the cooldown number is not
            // shown even while cooling down, though the ring still is.
            if (hasCharges)
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(16);
                var chString = entry.CurrentCharges.ToString();
                TextExtents chExt = ctx.TextExtents(chString);
                // Right-aligns the count inside the top-right of the disc, 2 units from its edge;
                // the black copy 1 unit down and right gives a drop shadow.
                float chX = cx + r - (float)chExt.Width - 2f;
                float chY = cy - r + (float)chExt.Height + 2f;
                ctx.SetSourceRGBA(0, 0, 0, 0.7);
                ctx.MoveTo(chX + 1, chY + 1);
                ctx.ShowText(chString);
                ctx.SetSourceRGBA(1.0, 0.9, 0.3, 0.95);
                ctx.MoveTo(chX, chY);
                ctx.ShowText(chString);
            }
            else if (onCooldown && entry.CooldownRemainingSec > 0)
            {
                // Reached only for abilities without charges, since the branch above takes every
                // entry that has a charge pool.
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(22);
                var text = entry.CooldownRemainingSec.ToString("0");
                TextExtents ext = ctx.TextExtents(text);
                // Subtracting XBearing centres the visible digits rather than their advance box.
                // Placing the baseline half the text height below centre centres them vertically.
                float tx = cx - (float)ext.Width / 2f - (float)ext.XBearing;
                float ty = cy + (float)ext.Height / 2f;
                ctx.SetSourceRGBA(0, 0, 0, 0.7);
                ctx.MoveTo(tx + 1, ty + 1);
                ctx.ShowText(text);
                ctx.SetSourceRGBA(1, 1, 1, 0.95);
                ctx.MoveTo(tx, ty);
                ctx.ShowText(text);
            }
        }

        private static (float x, float y) DiamondVertex(float cx, float cy, float r, int index)
        {
            float angle = (float)(-Math.PI / 2 + index * (Math.PI / 2));
            return (cx + (float)Math.Cos(angle) * r, cy + (float)Math.Sin(angle) * r);
        }

        private static void DiamondPath(Context ctx, float cx, float cy, float r)
        {
            var (x0, y0) = DiamondVertex(cx, cy, r, 0);
            var (x1, y1) = DiamondVertex(cx, cy, r, 1);
            var (x2, y2) = DiamondVertex(cx, cy, r, 2);
            var (x3, y3) = DiamondVertex(cx, cy, r, 3);
            ctx.MoveTo(x0, y0);
            ctx.LineTo(x1, y1);
            ctx.LineTo(x2, y2);
            ctx.LineTo(x3, y3);
            ctx.ClosePath();
        }

        private static void DrawDiamondSweep(Context ctx, float cx, float cy, float r, float pct)
        {
            var (x0, y0) = DiamondVertex(cx, cy, r, 0);
            var (x1, y1) = DiamondVertex(cx, cy, r, 1);
            var (x2, y2) = DiamondVertex(cx, cy, r, 2);
            var (x3, y3) = DiamondVertex(cx, cy, r, 3);

            float edgePct = 0.25f;
            ctx.MoveTo(x0, y0);
            if (pct <= edgePct)
            {
                float t = pct / edgePct;
                ctx.LineTo(x0 + (x1 - x0) * t, y0 + (y1 - y0) * t);
            }
            else
            {
                ctx.LineTo(x1, y1);
                if (pct <= 2 * edgePct)
                {
                    float t = (pct - edgePct) / edgePct;
                    ctx.LineTo(x1 + (x2 - x1) * t, y1 + (y2 - y1) * t);
                }
                else
                {
                    ctx.LineTo(x2, y2);
                    if (pct <= 3 * edgePct)
                    {
                        float t = (pct - 2 * edgePct) / edgePct;
                        ctx.LineTo(x2 + (x3 - x2) * t, y2 + (y3 - y2) * t);
                    }
                    else
                    {
                        ctx.LineTo(x3, y3);
                        float t = (pct - 3 * edgePct) / edgePct;
                        ctx.LineTo(x3 + (x0 - x3) * t, y3 + (y0 - y3) * t);
                    }
                }
            }
        }

        /// <summary>
        /// ClosePath joins the arc's two ends, so a stroked circle has no cap at its start point.
        /// </summary>
        private static void CirclePath(Context ctx, float cx, float cy, float r)
        {
            ctx.Arc(cx, cy, r, 0, 2 * (float)Math.PI);
            ctx.ClosePath();
        }

        /// <summary>
        /// Starts at -π/2, the top of the circle, and sweeps clockwise on Cairo's y-down surface by
        /// pct of a full turn; pct 0.25 ends at the right-hand side.
        /// </summary>
        private static void DrawCircleSweep(Context ctx, float cx, float cy, float r, float pct)
        {
            float startAngle = (float)(-Math.PI / 2);
            float endAngle = startAngle + pct * (float)(2 * Math.PI);
            ctx.Arc(cx, cy, r, startAngle, endAngle);
        }

        /// <summary>
        /// Reads "r,g,b" as 0–255 integers, so "255,128,0" gives (1.0, 0.502, 0.0). Empty input,
        /// fewer than three parts, or any of the first three failing to parse yields the default
        /// (0.6, 0.5, 0.9). Parts after the third are ignored.
        /// </summary>
        private static (double r, double g, double b) ParseColorRgb(string? colorStr)
        {
            double r = 0.6, g = 0.5, b = 0.9;
            if (string.IsNullOrWhiteSpace(colorStr)) return (r, g, b);
            var parts = colorStr.Split(',');
            if (parts.Length >= 3
                && int.TryParse(parts[0], out int ir)
                && int.TryParse(parts[1], out int ig)
                && int.TryParse(parts[2], out int ib))
            {
                r = ir / 255.0;
                g = ig / 255.0;
                b = ib / 255.0;
            }
            return (r, g, b);
        }

        /// <summary>
        /// size is the disc radius, so the icon spans 94% of it. A cached image is tried first; if
        /// there is no asset or it can't be drawn, the vector glyph for AbilityType is stroked
        /// instead.
        /// </summary>
        private void DrawAbilityIcon(Context ctx, AbilityHudEntry? entry, RGBA iconColor, float cx, float cy, float size)
        {
            float iconSize = size * 0.94f;
            if (!string.IsNullOrWhiteSpace(entry?.IconAsset)
                && ImageIconCache.TryDrawIcon(ctx, entry.IconAsset, cx, cy, iconSize, iconColor, IconFit.FillCover))
                return;
            // These stroke settings are set here because the glyph renderer strokes with whatever
            // the context currently holds.
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;
            ctx.LineWidth = 4.5;
            RuneAbilityIconRenderer.DrawIcon(ctx, entry?.AbilityType, cx, cy, iconSize);
        }

        /// <summary>
        /// Each frame: hide the tooltip when nothing is shown, and recompose after a frame-width
        /// change of more than half a pixel. Hit-testing runs before the tooltip update, because
        /// UpdateTooltip reads the index that UpdateHoveredIcon sets.
        /// </summary>
        public override void OnRenderGUI(float deltaTime)
        {
            base.OnRenderGUI(deltaTime);
            if (_userHidden || _lastPacket?.Entries == null || _lastPacket.Entries.Length == 0)
            {
                HideTooltip();
                return;
            }
            float currentWidth = capi?.Render?.FrameWidth ?? _lastFrameWidth;
            if (currentWidth > 0 && Math.Abs(currentWidth - _lastFrameWidth) > 0.5f)
            {
                Recompose();
            }
            UpdateHoveredIcon();
            UpdateTooltip();
            RenderTooltip(deltaTime);
        }

        /// <summary>
        /// Hides the tooltip first so it does not linger after the HUD closes.
        /// </summary>
        public override bool TryClose()
        {
            HideTooltip();
            return base.TryClose();
        }

        /// <summary>
        /// Hit-tests in screen pixels, so every logical size is multiplied by both scales. At
        /// GUIScale 1, scale 1 and absX 100, icon 1 spans x 215.2 to 290.4, widened by 3 pixels on
        /// each side. The first icon matched wins.
        /// </summary>
        private void UpdateHoveredIcon()
        {
            _hoveredIconIndex = -1;
            if (_lastPacket?.Entries == null || _lastPacket.Entries.Length == 0) return;
            if (SingleComposer?.Bounds == null) return;

            ElementBounds bounds = SingleComposer.Bounds;
            // Refreshes absX and absY from the current layout before they are read.
            bounds.CalcWorldBounds();

            float dataScale = (float)RuntimeEnv.GUIScale;
            float resScale = GetResolutionScale();
            int count = _lastPacket.Entries.Length;
            int mx = capi.Input.MouseX;
            int my = capi.Input.MouseY;

            float startX = (float)bounds.absX + HudPadding * resScale * dataScale;
            float startY = (float)bounds.absY + HudPadding * resScale * dataScale;
            float iconSize = BaseIconSize * resScale * dataScale;
            float gap = IconGap * resScale * dataScale;
            float hitPadding = 3f * dataScale;

            for (int i = 0; i < count; i++)
            {
                float ix = startX + i * (iconSize + gap);
                if (mx >= ix - hitPadding && mx <= ix + iconSize + hitPadding &&
                    my >= startY - hitPadding && my <= startY + iconSize + hitPadding)
                {
                    _hoveredIconIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// OnRenderGUI only calls this with a non-empty packet, which is why the null-forgiving
        /// accesses hold.
        /// </summary>
        private void UpdateTooltip()
        {
            if (_hoveredIconIndex < 0 || _hoveredIconIndex >= _lastPacket!.Entries!.Length)
            {
                HideTooltip();
                return;
            }

            EnsureTooltipElem();

            var entry = _lastPacket.Entries[_hoveredIconIndex];
            var text = BuildTooltipText(entry);
            // The text depends only on the entry, so it changes only when a new packet arrives or
            // a different icon is hovered; otherwise no new text is pushed.
            if (!string.Equals(_lastTooltipText, text, StringComparison.Ordinal))
            {
                _lastTooltipText = text;
                try { _tooltipElem!.SetNewText(text); }
                catch (Exception ex) { capi?.Logger?.Warning("[AbilityHud] SetNewText failed: {0}", ex); }
            }
            _tooltipElem!.SetVisible(true);
        }

        // Scissoring is switched off while rendering so the tooltip can extend
        // beyond the panel bounds.
        private void RenderTooltip(float deltaTime)
        {
            // Scissoring is re-enabled only if a scissor was active before, so a frame without one
            // is left as it was.
            if (_tooltipElem == null) return;
            bool hadScissor = capi.Render.ScissorStack.Count > 0;
            if (hadScissor) capi.Render.GlScissorFlag(false);
            try { _tooltipElem.RenderInteractiveElements(deltaTime); }
            catch (Exception ex) { capi?.Logger?.Warning("[AbilityHud] RenderTooltip failed: {0}", ex); }
            if (hadScissor) capi.Render.GlScissorFlag(true);
        }

        /// <summary>
        /// Creates the single tooltip element on first hover. Auto display is off, so only
        /// UpdateTooltip and HideTooltip decide its visibility; it is also set to follow the mouse.
        /// </summary>
        private void EnsureTooltipElem()
        {
            if (_tooltipElem != null) return;

            ElementBounds bounds = ElementBounds.Fixed(0, 0, 1, 1);
            bounds.ParentBounds = ElementBounds.Empty;

            _tooltipElem = new GuiElementHoverText(capi, "", CairoFont.WhiteSmallText(), (int)TooltipMaxWidth, bounds, null);
            _tooltipElem.SetAutoDisplay(false);
            _tooltipElem.SetAutoWidth(true);
            _tooltipElem.SetFollowMouse(true);
            _tooltipElem.SetVisible(false);
            _tooltipElem.fillBounds = true;
            _tooltipElem.RenderAsPremultipliedAlpha = false;
            _tooltipElem.ZPosition = VanillaHotbarHeight;
        }

        /// <summary>
        /// Clearing _lastTooltipText makes the next UpdateTooltip push its text again.
        /// </summary>
        private void HideTooltip()
        {
            _lastTooltipText = null;
            _hoveredIconIndex = -1;
            if (_tooltipElem != null)
            {
                try { _tooltipElem.SetVisible(false); }
                catch (Exception ex) { capi?.Logger?.Warning("[AbilityHud] HideTooltip failed: {0}", ex); }
            }
        }

        /// <summary>
        /// Builds VTML markup: a bold name, then optional lines for the description, charges as
        /// current/max, cooldown, cast time and ability parameters. A null entry gives null.
        /// </summary>
        private string? BuildTooltipText(AbilityHudEntry? entry)
        {
            if (entry == null) return null;

            // The name falls back from NameLangKey to AbilityId, then to the literal "Ability".
            string name = LocalizationUtils.GetSafe(entry.NameLangKey ?? entry.AbilityId ?? "Ability");
            string text = $"<font color=\"#D8B4FE\" weight=\"bold\">{name}</font>";

            var desc = LocalizationUtils.GetSafe(entry.DescriptionLangKey);
            if (!string.IsNullOrWhiteSpace(desc))
            {
                text += $"\n<font color=\"#A3A3A3\">{desc}</font>";
            }

            if (entry.Charges > 0)
            {
                var chargesLabel = LocalizationUtils.GetSafe("brinevan:rune-tooltip-charges", "Charges");
                text += $"\n<font color=\"#FBBF24\">{chargesLabel}: {entry.CurrentCharges}/{entry.Charges}</font>";
            }

            var unitSec = LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");
            // A running cooldown shows the remaining seconds in amber; otherwise the full duration
            // shows in grey, e.g. "CD: 12s" with the fallback labels.
            if (entry.CooldownSeconds > 0)
            {
                var cdLabel = LocalizationUtils.GetSafe("brinevan:rune-tooltip-cd", "CD");
                if (entry.CooldownRemainingSec > 0)
                {
                    text += $"\n<font color=\"#F59E0B\">{cdLabel}: {entry.CooldownRemainingSec}{unitSec}</font>";
                }
                else
                {
                    text += $"\n<font color=\"#9CA3AF\">{cdLabel}: {entry.CooldownSeconds}{unitSec}</font>";
                }
            }

            if (entry.CastTimeSec > 0f)
            {
                var castLabel = LocalizationUtils.GetSafe("brinevan:rune-tooltip-cast", "Cast");
                // Cast time is shown to one decimal place, so 2 becomes "2.0".
                text += $"\n<font color=\"#C4B5FD\">{castLabel}: {entry.CastTimeSec:F1}{unitSec}</font>";
            }

            // A null result from FormatHudAbilityParamsHtml appends nothing.
            text += FormatHudAbilityParamsHtml(entry);

            return text;
        }

        /// <summary>
        /// Pairs ParamKeys with ParamValues by index, up to the shorter array, into a
        /// case-insensitive map. For example, keys "Damage" and "damage" with values 5 and 8 become
        /// one entry of 8, the later value winning.
        /// </summary>
        private string? FormatHudAbilityParamsHtml(AbilityHudEntry? entry)
        {
            if (entry?.ParamKeys == null || entry.ParamValues == null || entry.ParamKeys.Length == 0) return null;

            var dict = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < entry.ParamKeys.Length && i < entry.ParamValues.Length; i++)
                dict[entry.ParamKeys[i]] = entry.ParamValues[i];
            return RuneTooltipHelper.FormatAbilityParams(dict);
        }

    }

    /// <summary>
    /// The ProtoMember numbers identify fields on the wire, so they must stay stable between sender
    /// and receiver.
    /// </summary>
    [ProtoContract]
    public class AbilityHudPacket : IHudPacket<AbilityHudEntry>
    {
        [ProtoMember(1)] public AbilityHudEntry[]? Entries { get; set; }
        [ProtoMember(2)] public bool CooldownsDisabled { get; set; }
    }

    /// <summary>
    /// One ability slot. Charges of 0 means no charge pool, cooldown values are whole seconds, and
    /// ParticleColor is an "r,g,b" string of 0–255 integers read by ParseColorRgb.
    /// </summary>
    [ProtoContract]
    public class AbilityHudEntry
    {
        [ProtoMember(1)] public string? AbilityId { get; set; }
        [ProtoMember(2)] public string? AbilityType { get; set; }
        [ProtoMember(3)] public string? NameLangKey { get; set; }
        [ProtoMember(4)] public int CooldownSeconds { get; set; }
        [ProtoMember(5)] public int CooldownRemainingSec { get; set; }
        [ProtoMember(6)] public float CastTimeSec { get; set; }
        [ProtoMember(7)] public string? ParticleColor { get; set; }
        [ProtoMember(8)] public string? CastStyle { get; set; }
        /// <summary>
        /// Parallel arrays: ParamKeys[i] names ParamValues[i].
        /// </summary>
        [ProtoMember(9)] public string[]? ParamKeys { get; set; }
        [ProtoMember(10)] public float[]? ParamValues { get; set; }
        [ProtoMember(11)] public int Charges { get; set; }
        [ProtoMember(12)] public int CurrentCharges { get; set; }
        [ProtoMember(13)] public string? IconAsset { get; set; }
        [ProtoMember(14)] public string? DescriptionLangKey { get; set; }
    }
}
