/*
 * Draws a row of clickable difficulty cards and reports which one the player picks. Each frame,
 * RenderInteractiveElements works out which card is under the mouse with GetHoveredIndex. It then
 * calls RegenerateIfNeeded, which redraws every card with Cairo into one cached texture, but only
 * when the selection, the hover or the size has changed. DrawCard paints each card's frame, its
 * emblem (through the DrawEmblem switch and the shared scarab, flame and ankh helpers) and its
 * two-line name. GetCardLayout is the single source of card geometry, so hit testing and drawing
 * always agree. Mouse handlers update the selection or hover, clear the cache key to force a
 * redraw, and pass the chosen id to the callback.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Theme
{
    /// <summary>
    /// Interactive GuiElement for difficulty card selection.
    /// Extends base GuiElement (baked texture via generateTexture).
    ///
    /// Uses inline Cairo rendering into a cached texture that is only
    /// regenerated when the selection, hover state or size changes.
    ///
    /// Coordinate contract:
    ///   - Mouse coordinates: ABSOLUTE (api.Input.MouseX/Y)
    ///   - Element position: ABSOLUTE (Bounds.absX/absY)
    ///   - Local offset for hit testing: MouseX - Bounds.absX
    /// </summary>
    public class GuiElementDifficultySelector : GuiElement, IDisposable
    {
        /// <summary>
        /// Never null after construction, because a null list is replaced by an empty one. Its
        /// order fixes the card order from left to right, and indexes into it are what
        /// selectedIndex and hoveredIndex hold.
        /// </summary>
        private readonly List<DifficultyOption> options;
        /// <summary>
        /// May be null; the click handler invokes it with a null-conditional call, so a missing
        /// callback only means nobody is told about the selection.
        /// </summary>
        private readonly Action<string> onSelect;
        /// <summary>
        /// Not range-checked anywhere. A value of -1 or one past the end simply highlights no card,
        /// and SelectedId and GetSelectedDescKey then return an empty string.
        /// </summary>
        private int selectedIndex;

        // 缓存贴图，只在悬停状态变化时重绘
        private LoadedTexture? cachedTexture;

        // 当前缓存贴图对应的状态，用于避免每帧重绘
        private string? cacheKey;

        // 上限方形控件尺寸（居中；比例不同时为保持方形则添加填充边距）
        private const double MaxCardW = 100;
        /// <summary>
        /// These caps are in unscaled GUI units and go through GuiElement.scaled before use, so a
        /// 100-unit card grows or shrinks with the GUI scale setting.
        /// </summary>
        private const double MaxCardH = 100;
        /// <summary>
        /// The gap shrinks by the same factor as the cards, so the row keeps its proportions when
        /// it has to be squeezed.
        /// </summary>
        private const double MaxGap = 10;

        /// <summary>
        /// Every caller gets its geometry here: the hit test and the renderer both call it, so a
        /// card is clickable exactly where it is drawn. At GUI scale 1 with three cards and a width
        /// of 250, the ideal row is 3*100 + 2*10 = 320, so fitScale = 250/320 = 0.78125. That gives
        /// cardW 78.125, gap 7.8125 and xOffset 0. With a width of 400, fitScale stays 1 and
        /// xOffset = (400 - 320) / 2 = 40.
        /// </summary>
        private void GetCardLayout(out double cardW, out double cardH,
            out double gap, out double xOffset, out double yOffset)
        {
            // The count is floored at 1, so an empty option list still yields a valid one-card
            // layout and (count - 1) never goes negative in the width sums.
            int count = Math.Max(1, options?.Count ?? 0);
            double availW = Bounds?.OuterWidth ?? 1;
            double availH = Bounds?.OuterHeight ?? 1;
            double maxCardW = GuiElement.scaled(MaxCardW);
            double maxCardH = GuiElement.scaled(MaxCardH);
            double maxGap = GuiElement.scaled(MaxGap);

            // totalIdealW is the row width at full size; fitScale only ever shrinks, capped at
            // 1.0, so cards never grow past the maximum on a wide element.
            double totalIdealW = count * maxCardW + (count - 1) * maxGap;
            double fitScale = totalIdealW > 0 ? Math.Min(1.0, availW / totalIdealW) : 1.0;

            cardW = maxCardW * fitScale;
            gap = maxGap * fitScale;

            // Whatever width the scaled row does not use is split evenly on both sides, which
            // centres the row horizontally.
            xOffset = (availW - (count * cardW + (count - 1) * gap)) / 2.0;

            // 贴近上限尺寸；可用高度较小时按比例缩放（strict cover）
            double sqCap = maxCardH * fitScale;
            // The height is capped three ways: by the maximum, by the available height, and by
            // maxCardH * fitScale. The last cap keeps a card square whenever the height allows.
            // For example, with fitScale 0.78125 and availH 120, cardH = min(100, min(120,
            // 78.125)) = 78.125.
            cardH = Math.Min(maxCardH, Math.Min(availH, sqCap));

            // The spare height is split the same way, centring the cards vertically. From the
            // example above, (120 - 78.125) / 2 = 20.9375.
            yOffset = (availH - cardH) / 2.0;

            // These guards only take effect for zero or negative bounds. They fall back to the
            // full card size and a zero gap, so later divisions and path sizes stay positive.
            if (cardW <= 0) cardW = maxCardW;
            if (cardH <= 0) cardH = maxCardH;
            if (gap < 0) gap = 0;
        }

        /// <summary>
        /// Returns an empty string when the stored index is out of range, so callers do not need to
        /// check the index themselves.
        /// </summary>
        public string SelectedId => selectedIndex >= 0 && selectedIndex < options.Count
            ? options[selectedIndex].id
            : "";

        /// <summary>
        /// 获取当前选中难度的详细描述键
        /// </summary>
        public string GetSelectedDescKey() =>
            selectedIndex >= 0 && selectedIndex < options.Count
                ? (options[selectedIndex].descKey ?? "")
                : "";

        /// <summary>
        /// -1 means the pointer is over no card. Any change to this value clears cacheKey so that
        /// the hover highlight is repainted.
        /// </summary>
        private int hoveredIndex = -1;

        /// <summary>
        /// The list reference is kept as given, not copied. initialIndex is stored without any
        /// bounds check, so a caller can start with no card selected by passing -1.
        /// </summary>
        public GuiElementDifficultySelector(ICoreClientAPI capi,
            ElementBounds bounds,
            List<DifficultyOption> options,
            int initialIndex,
            Action<string> onSelect) : base(capi, bounds)
        {
            this.options = options ?? new List<DifficultyOption>();
            this.onSelect = onSelect;
            this.selectedIndex = initialIndex;

            // An empty texture object is created up front, so RegenerateIfNeeded and Render always
            // have a texture to test. Its TextureId stays 0 until the first successful draw.
            cachedTexture = new LoadedTexture(capi);
        }

        /// <summary>
        /// Deliberately empty: nothing goes onto the static layer, and all card pixels come from
        /// the cached texture drawn in RenderInteractiveElements.
        /// </summary>
        public override void ComposeElements(Cairo.Context ctxStatic, Cairo.ImageSurface surfaceStatic)
        {
            // 所有内容都在 Interactive 层动态渲染
        }

        /// <summary>
        /// Runs every frame. Hover is re-checked here as well as in OnMouseMove, so the highlight
        /// also follows changes that arrive without a mouse-move event. This path plays no sound.
        /// </summary>
        public override void RenderInteractiveElements(float deltaTime)
        {
            // Until the bounds have a parent there is no placement to draw at, so the element does
            // nothing at all, not even hit testing.
            if (Bounds?.ParentBounds == null) return;

            // Clearing cacheKey is enough to make the next RegenerateIfNeeded call repaint. The
            // hover index is also part of the key, so the two mechanisms agree.
            int newHover = GetHoveredIndex();
            if (newHover != hoveredIndex)
            {
                hoveredIndex = newHover;
                cacheKey = null; // 强制重绘
            }

            // Redrawing, if it happens, comes before the blit, so a hover change shows up in the
            // same frame it was detected.
            RegenerateIfNeeded();

            // A TextureId of 0 means nothing has been uploaded yet, or the last draw failed and
            // the texture was replaced. In either case the blit is skipped instead of drawing an
            // empty texture.
            if (cachedTexture?.TextureId > 0)
            {
                api.Render.Render2DLoadedTexture(cachedTexture, (float)Bounds.absX, (float)Bounds.absY, 50);
            }
        }

        /// <summary>
        /// Get index of card under the mouse cursor.
        /// </summary>
        private int GetHoveredIndex()
        {
            // With no options, no card can be hit. GetCardLayout would still describe one phantom
            // card, so this early return keeps that card from being reported.
            if (options.Count == 0) return -1;

            // Uses the same layout as RegenerateIfNeeded, so the clickable rectangles match the
            // drawn cards exactly.
            GetCardLayout(out double cardW, out double cardH, out double gap,
                out double xOffset, out double yOffset);

            // Convert absolute mouse coordinates to element-local coordinates
            // Use absolute coordinates for consistency with other GUI elements
            var mx = api.Input.MouseX - Bounds.absX;
            // Both the mouse and Bounds.absX/absY are absolute screen coordinates, so subtracting
            // gives a position inside the element, in the same space as xOffset and yOffset.
            var my = api.Input.MouseY - Bounds.absY;

            for (int i = 0; i < options.Count; i++)
            {
                var cardX = xOffset + i * (cardW + gap);
                // The edges are inclusive on all four sides. When the gap is zero, a point on a
                // shared edge matches the lower index first, because the loop runs left to right.
                if (mx >= cardX && mx <= cardX + cardW &&
                    my >= yOffset && my <= yOffset + cardH)
                    return i;
            }
            // The point lies in a gap, in the margins, or above or below the card band.
            return -1;
        }

        /// <summary>
        /// 只在选中索引或悬停索引变化时重绘 Cairo 层
        /// </summary>
        private void RegenerateIfNeeded()
        {
            // There is nothing to draw into without the render API or a texture object, so the
            // method returns without touching cacheKey.
            if (api?.Render == null || cachedTexture == null) return;

            // 状态缓存键
            var key = $"{selectedIndex}|{hoveredIndex}|{(int)Bounds.OuterWidth}|{(int)Bounds.OuterHeight}";

            // 状态没有变化才跳过重绘
            if (string.Equals(cacheKey, key, StringComparison.Ordinal) &&
                cachedTexture.TextureId > 0)
            {
                return;
            }

            // The key is stored before drawing. If drawing throws, the catch block nulls it again,
            // so the next frame tries once more instead of treating the failed state as cached.
            cacheKey = key;

            // 创建临时 surface 和 context 进行渲染
            int surfaceW = Math.Max(1, (int)Bounds.OuterWidth);
            // The surface size is floored at 1 pixel, because Cairo cannot create a zero-sized
            // image surface while the bounds are still unsized.
            int surfaceH = Math.Max(1, (int)Bounds.OuterHeight);

            ImageSurface? surface = null;
            Context? ctx = null;

            try
            {
                // Argb32 gives a surface with an alpha channel, so the transparent corners around
                // the rounded cards stay see-through when the texture is blitted.
                surface = new ImageSurface(Format.Argb32, surfaceW, surfaceH);
                ctx = new Context(surface);

                // 清除背景
                ctx.SetSourceRGBA(0, 0, 0, 0);
                // Paints fully transparent pixels over the whole surface, so only the card shapes
                // drawn next end up opaque in the texture.
                ctx.Paint();

                // 绘制所有卡片
                GetCardLayout(out double cardW, out double cardH, out double gap,
                    out double xOffset, out double yOffset);

                // Each card's x position is xOffset + i * (cardW + gap), the same formula as the
                // hit test. The selected and hovered flags are worked out per card, so at most one
                // card gets each look.
                for (int i = 0; i < options.Count; i++)
                {
                    var cardX = xOffset + i * (cardW + gap);
                    bool isSelected = (i == selectedIndex);
                    bool isHovered = (i == hoveredIndex);

                    DrawCard(ctx, cardX, yOffset, cardW, cardH, options[i], isSelected, isHovered);
                }

                // 生成纹理
                generateTexture(surface, ref cachedTexture, true);
            }
            catch (Exception ex)
            {
                // A failed draw is logged and the element carries on. The texture is discarded and
                // replaced with an empty one, whose TextureId of 0 keeps Render from blitting a
                // half-drawn image.
                QuestLog.Warning("system/errors", "[GuiElementDifficultySelector] render failed: {0}", ex);
                // Clearing the key makes the next frame try the draw again.
                cacheKey = null;
                cachedTexture?.Dispose();
                cachedTexture = new LoadedTexture(api);
            }
            finally
            {
                // The Cairo context and surface are always released, including after an error. The
                // context is disposed before the surface it draws on.
                ctx?.Dispose();
                surface?.Dispose();
            }
        }

        /// <summary>
        /// Draws one card in three states, with selected taking priority over hovered. The layers
        /// go in order: rounded fill, outer border, an inner ring when selected, the emblem near
        /// the top, and the name along the bottom.
        /// </summary>
        private void DrawCard(Context ctx, double x, double y, double w, double h,
          DifficultyOption opt, bool selected, bool hovered)
        {
            // The corner radius scales with the GUI. The inner ring of a selected card reuses it,
            // reduced by its 3-unit inset.
            double radius = GuiElement.scaled(8);

            // Background colors per state
            RGBA bg, border, symbolColor, textColor;

            // The selected state uses the accent border and the bright emblem colour. The idle
            // state further down fades the emblem with WithAlpha(0.7) and uses secondary text
            // colour, so a resting card reads weaker than a hovered one.
            if (selected)
            {
                bg = ArcanumGuiTheme.SurfaceCardActive;
                border = ArcanumGuiTheme.Accent.WithAlpha(0.95);
                symbolColor = GetSymbolColor(opt.symbol, true);
                textColor = ArcanumGuiTheme.TextPrimary;
            }
            else if (hovered)
            {
                bg = ArcanumGuiTheme.SurfaceCardHover;
                border = ArcanumGuiTheme.BorderStrong;
                symbolColor = GetSymbolColor(opt.symbol, false);
                textColor = ArcanumGuiTheme.TextPrimary;
            }
            else
            {
                bg = ArcanumGuiTheme.SurfaceCard;
                border = ArcanumGuiTheme.BorderDefault;
                symbolColor = GetSymbolColor(opt.symbol, false).WithAlpha(0.7);
                textColor = ArcanumGuiTheme.TextSecondary;
            }

            // Card fill
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, radius, bg);

            // Card border
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1,
                radius, border, GuiElement.scaled(1.5));

            // The inner ring sits 3 scaled units inside each edge, so its width and height shrink
            // by 6. Its radius drops by the same 3 units but never below 1, so the corners stay
            // rounded on tiny cards.
            if (selected)
            {
                double innerRadSelected = Math.Max(1, radius - GuiElement.scaled(3));
                ArcanumGuiTheme.StrokeRoundedRect(ctx,
                    x + GuiElement.scaled(3), y + GuiElement.scaled(3),
                    w - GuiElement.scaled(6), h - GuiElement.scaled(6),
                    innerRadSelected, ArcanumGuiTheme.BorderSilver.WithAlpha(0.5),
                    GuiElement.scaled(1));
            }

            // Symbol/Icon
            double centerX = x + w / 2;
            // The emblem centre is placed 36% of the way down the card, which leaves the lower
            // part of the card for the name.
            double symbolY = y + h * 0.36;
            // The emblem radius is capped both absolutely and relative to card width. At scale 1
            // with a 100-wide card, min(38, 30) = 30, so a 30-unit emblem frames the shapes scaled
            // from it.
            double symbolR = Math.Min(GuiElement.scaled(38), w * 0.3);
            DrawEmblem(ctx, opt.symbol, centerX, symbolY, symbolR, symbolColor, selected);

            // Text
            ctx.SetSourceRGBA(textColor.R, textColor.G, textColor.B, textColor.A);
            // The font has to be selected and sized before SplitTextIntoLines runs, because that
            // method measures widths with the context's current font.
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            // The font size tracks card width. At w = 100 and scale 1 it is min(13, 12) = 12, so
            // narrow cards get smaller text rather than overflowing.
            double fontSize = Math.Min(GuiElement.scaled(13), w * 0.12);
            ctx.SetFontSize(fontSize);

            // Gives 12 scaled units of side padding in total, and allows at most two lines.
            var lines = SplitTextIntoLines(opt.displayName, ctx, w - GuiElement.scaled(12), 2);
            double lineHeight = fontSize * 1.25;
            // The block of lines is anchored from the bottom. With two lines of 12-point text,
            // lineHeight = 15, so the first baseline sits at y + h - 29 and the second at y + h -
            // 14.
            double baseY = y + h - GuiElement.scaled(14) - (lines.Count - 1) * lineHeight;

            for (int j = 0; j < lines.Count; j++)
            {
                var ext = ctx.TextExtents(lines[j]);
                // Subtracting XBearing centres the line's visible ink rather than its advance box,
                // so glyphs with a left bearing are not pushed off centre.
                ctx.MoveTo(x + (w - ext.Width) / 2 - ext.XBearing, baseY + j * lineHeight);
                ctx.ShowText(lines[j]);
            }
        }

        /// <summary>
        /// Only five symbol types have their own case here. Every other type, Flame and Pyre among
        /// them, uses the default gold pair. Curse and ScarabPyre are the only ones that get the
        /// purple palette, and idle Ash is the only case that uses the faint GoldDim.
        /// </summary>
        private static RGBA GetSymbolColor(DifficultySymbolType type, bool selected)
        {
            return type switch
            {
                DifficultySymbolType.Sand          => selected ? GoldBright  : GoldMid,
                DifficultySymbolType.Curse         => selected ? MagicBright : MagicMid,
                DifficultySymbolType.ScarabPyre    => selected ? MagicBright : MagicMid,
                DifficultySymbolType.Ash           => selected ? GoldBright  : GoldDim,
                DifficultySymbolType.Spark         => selected ? GoldBright  : GoldMid,
                _                                  => selected ? GoldBright  : GoldMid
            };
        }

        /// <summary>
        /// 绘制难度标志（宗教主题）
        /// </summary>
        private static void DrawEmblem(Context ctx, DifficultySymbolType type, double cx, double cy, double r,
            RGBA color, bool selected)
        {
            // Save and Restore bracket the whole emblem. The round caps and joins set here, and
            // any state changes the emblem routines leave behind, therefore never leak into the
            // card text drawn afterwards.
            ctx.Save();
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;

            // Symbol types with no case here draw no emblem; the card keeps only its frame and
            // name.
            switch (type)
            {
                case DifficultySymbolType.Sand:
                    DrawSandEmblem(ctx, cx, cy, r, color, selected);
                    break;
                case DifficultySymbolType.Flame:
                    DrawFlameEmblem(ctx, cx, cy, r, color, selected);
                    break;
                case DifficultySymbolType.Curse:
                    DrawCurseEmblem(ctx, cx, cy, r, color, selected);
                    break;
                case DifficultySymbolType.Pyre:
                    DrawPyreEmblem(ctx, cx, cy, r, color, selected);
                    break;
                case DifficultySymbolType.Swarm:
                    DrawSwarmEmblem(ctx, cx, cy, r, color, selected, false);
                    break;
                case DifficultySymbolType.ScarabPyre:
                    DrawScarabPyreEmblem(ctx, cx, cy, r, color, selected);
                    break;
                case DifficultySymbolType.Endless:
                    DrawEndlessEmblem(ctx, cx, cy, r, color, selected);
                    break;
                case DifficultySymbolType.Burial:
                    DrawBurialEmblem(ctx, cx, cy, r, color, selected);
                    break;
                case DifficultySymbolType.ProcessionEndless:
                    DrawProcessionEndlessEmblem(ctx, cx, cy, r, color, selected);
                    break;
                case DifficultySymbolType.ProcessionBurial:
                    DrawProcessionBurialEmblem(ctx, cx, cy, r, color, selected);
                    break;
                case DifficultySymbolType.Ash:
                    DrawAshEmblem(ctx, cx, cy, r, color, selected);
                    break;
                case DifficultySymbolType.Spark:
                    DrawSparkEmblem(ctx, cx, cy, r, color, selected);
                    break;
            }

            // Restores the line cap and join, and any unreleased clip, to what DrawCard had before
            // the emblem was drawn.
            ctx.Restore();
        }

        /// <summary>
        /// 沙丘（Sand）：沙丘轮廓 + 阴影 + 散落沙粒
        /// </summary>
        private static void DrawSandEmblem(Context ctx, double cx, double cy, double r, RGBA c, bool selected)
        {
            // Unselected emblems are multiplied down to 80% alpha. Every emblem routine below uses
            // the same 1.0 / 0.8 rule, so all cards dim equally.
            double alpha = selected ? 1.0 : 0.8;

            // Passing drawDune: false keeps only the halo and the 0.62r ring from the base. This
            // routine draws its own taller dune inside the ring.
            DrawEmblemBase(ctx, cx, cy, r, c, selected, drawDune: false);

            // Clipping to 0.61r, just inside the 0.62r ring, trims the dune shape, which extends
            // to 0.65r at the bottom, to the disc. The ring stroked later then covers the clipped
            // edge.
            ctx.Save();
            ctx.NewSubPath();
            ctx.Arc(cx, cy, r * 0.61, 0, Math.PI * 2);
            ctx.Clip();

            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * alpha);
            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.58, cy + r * 0.62);
            ctx.CurveTo(cx - r * 0.32, cy + r * 0.28,
                        cx - r * 0.05, cy - r * 0.05,
                        cx,            cy - r * 0.05);
            ctx.CurveTo(cx + r * 0.05, cy - r * 0.05,
                        cx + r * 0.32, cy + r * 0.28,
                        cx + r * 0.58, cy + r * 0.62);
            // The two curves form a symmetric ridge peaking at cy - 0.05r. These lines drop to
            // below the clip and run back across the bottom, so the fill covers the whole lower
            // part of the disc.
            ctx.LineTo(cx + r * 0.58, cy + r * 0.65);
            ctx.LineTo(cx - r * 0.58, cy + r * 0.65);
            ctx.ClosePath();
            ctx.Fill();

            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.85 * alpha);
            ctx.LineWidth = r * 0.035;
            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.58, cy + r * 0.62);
            ctx.CurveTo(cx - r * 0.32, cy + r * 0.28,
                        cx - r * 0.05, cy - r * 0.05,
                        cx,            cy - r * 0.05);
            ctx.CurveTo(cx + r * 0.05, cy - r * 0.05,
                        cx + r * 0.32, cy + r * 0.28,
                        cx + r * 0.58, cy + r * 0.62);
            ctx.Stroke();

            // GoldBright colour with half of GoldMid's alpha adds a lighter patch on the right
            // slope, between 0.05r and 0.32r.
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldMid.A * 0.5 * alpha);
            ctx.NewSubPath();
            ctx.MoveTo(cx + r * 0.05, cy + r * 0.62);
            ctx.CurveTo(cx + r * 0.12, cy + r * 0.45,
                        cx + r * 0.18, cy + r * 0.32,
                        cx + r * 0.32, cy + r * 0.62);
            ctx.LineTo(cx + r * 0.32, cy + r * 0.65);
            ctx.LineTo(cx + r * 0.05, cy + r * 0.65);
            ctx.ClosePath();
            ctx.Fill();

            // Sand grains
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.7 * alpha);
            // Each Fill clears the path and leaves no current point, so every Arc starts a fresh
            // circle without a connecting line from the previous grain.
            ctx.Arc(cx + r * 0.32, cy + r * 0.08, r * 0.02, 0, Math.PI * 2); ctx.Fill();
            ctx.Arc(cx - r * 0.28, cy + r * 0.12, r * 0.015, 0, Math.PI * 2); ctx.Fill();
            ctx.Arc(cx + r * 0.10, cy + r * 0.24, r * 0.018, 0, Math.PI * 2); ctx.Fill();

            // The clip is dropped before the ring is drawn, so the ring's full line width shows
            // instead of being cut in half at 0.61r.
            ctx.Restore();

            // Inner border ring
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * alpha);
            ctx.LineWidth = r * 0.05;
            ctx.Arc(cx, cy, r * 0.62, 0, Math.PI * 2);
            ctx.Stroke();
        }

        /// <summary>
        /// 火焰（Flame）：六道光芒环绕的火核 + 三颗火星
        /// </summary>
        private static void DrawFlameEmblem(Context ctx, double cx, double cy, double r, RGBA c, bool selected)
        {
            // Draws the flame symbol as a radiant core: rays, a two-tone centre and three small
            // sparks, all sized from r.
            double alpha = selected ? 1.0 : 0.8;

            DrawEmblemBase(ctx, cx, cy, r, c, selected, drawDune: false);

            // Rays (6-point)
            ctx.LineCap = LineCap.Round;
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * alpha);
            ctx.LineWidth = r * 0.035;
            double inner = r * 0.12;
            double outer = r * 0.40;
            // Six rays, one every π/3 radians (60°), run from 0.12r to 0.40r. The core filled
            // afterwards has radius 0.12r, so each ray appears to grow from the core's edge.
            for (int i = 0; i < 6; i++)
            {
                double angle = i * Math.PI / 3;
                var x1 = cx + Math.Cos(angle) * inner;
                var y1 = cy + Math.Sin(angle) * inner;
                var x2 = cx + Math.Cos(angle) * outer;
                var y2 = cy + Math.Sin(angle) * outer;
                ctx.NewSubPath();
                ctx.MoveTo(x1, y1);
                ctx.LineTo(x2, y2);
                ctx.Stroke();
            }

            // Core
            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * alpha);
            // These are two concentric fills: a 0.12r GoldMid disc with a 0.07r brighter disc on
            // top.
            ctx.Arc(cx, cy, r * 0.12, 0, Math.PI * 2);
            ctx.Fill();
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.9 * alpha);
            ctx.Arc(cx, cy, r * 0.07, 0, Math.PI * 2);
            ctx.Fill();

            // The three sparks are placed asymmetrically around the core, each with its own
            // radius.
            DrawSpark(cx - r * 0.28, cy - r * 0.18, r * 0.04);
            DrawSpark(cx + r * 0.30, cy + r * 0.10, r * 0.032);
            DrawSpark(cx + r * 0.08, cy - r * 0.35, r * 0.025);

            // This local function captures ctx, alpha and the emblem radius r. Its cross line
            // width therefore follows the emblem size, not sparkR, while the cross arms reach 1.8
            // times sparkR on each side.
            void DrawSpark(double sx, double sy, double sparkR)
            {
                ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * alpha);
                ctx.Arc(sx, sy, sparkR, 0, Math.PI * 2);
                ctx.Fill();

                // Cross glint
                ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * 0.7 * alpha);
                ctx.LineWidth = r * 0.02;
                ctx.NewSubPath();
                ctx.MoveTo(sx - sparkR * 1.8, sy);
                ctx.LineTo(sx + sparkR * 1.8, sy);
                ctx.Stroke();
                ctx.NewSubPath();
                ctx.MoveTo(sx, sy - sparkR * 1.8);
                ctx.LineTo(sx, sy + sparkR * 1.8);
                ctx.Stroke();

                // A near-white centre at half the spark radius gives each spark a hot centre.
                ctx.SetSourceRGBA(1, 1, 0.9, 0.6 * alpha);
                ctx.Arc(sx, sy, sparkR * 0.5, 0, Math.PI * 2);
                ctx.Fill();
            }
        }

        /// <summary>
        /// 诅咒（Curse）：双环包围的魔眼 + 四颗环绕宝珠
        /// </summary>
        private static void DrawCurseEmblem(Context ctx, double cx, double cy, double r, RGBA c, bool selected)
        {
            // Draws a circular ward with its own halo and rings instead of calling DrawEmblemBase.
            // Every part is tinted with the passed colour c, which GetSymbolColor makes purple for
            // Curse.
            double alpha = selected ? 1.0 : 0.8;

            // Outer halo glow
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.12);
            // The halo's strength comes only from c's alpha, with no selection factor, so it
            // differs between states only through the colour DrawCard passes in.
            ctx.Arc(cx, cy, r * 0.85, 0, Math.PI * 2);
            ctx.Fill();

            // Outer ring
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.7 * alpha);
            ctx.LineWidth = r * 0.04;
            ctx.Arc(cx, cy, r * 0.62, 0, Math.PI * 2);
            ctx.Stroke();

            // Inner ring
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.45 * alpha);
            ctx.LineWidth = r * 0.02;
            ctx.Arc(cx, cy, r * 0.48, 0, Math.PI * 2);
            ctx.Stroke();

            // Central orb
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.9 * alpha);
            ctx.Arc(cx, cy, r * 0.22, 0, Math.PI * 2);
            ctx.Fill();

            // Highlight
            ctx.SetSourceRGBA(1, 1, 1, 0.85 * alpha);
            ctx.Arc(cx - r * 0.06, cy - r * 0.06, r * 0.07, 0, Math.PI * 2);
            ctx.Fill();

            // Orbiting beads (diagonals)
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * alpha);
            // Four beads sit on the diagonals: π/4 plus multiples of π/2, that is 45°, 135°, 225°
            // and 315°. They lie at 0.45r, just inside the 0.48r inner ring.
            for (int i = 0; i < 4; i++)
            {
                double angle = i * Math.PI / 2 + Math.PI / 4;
                var bx = cx + Math.Cos(angle) * r * 0.45;
                var by = cy + Math.Sin(angle) * r * 0.45;
                ctx.Arc(bx, by, r * 0.045, 0, Math.PI * 2);
                ctx.Fill();
            }

            // Small glints
            ctx.SetSourceRGBA(1, 1, 1, 0.6 * alpha);
            ctx.Arc(cx + r * 0.28, cy + r * 0.28, r * 0.025, 0, Math.PI * 2); ctx.Fill();
            ctx.Arc(cx - r * 0.32, cy + r * 0.18, r * 0.02, 0, Math.PI * 2); ctx.Fill();
        }

        // Gold palette (copper-gold: inner #c58948 → mid #d49d5a → bright #e3b86a → deep #a86e3c)
        private static readonly RGBA GoldDim    = RGBA.From(197, 137, 72,  0.45);
        /// <summary>
        /// These gold tones are used by every emblem in this file, regardless of the colour passed
        /// in. Only the halo and a few accents use the per-card colour c.
        /// </summary>
        private static readonly RGBA GoldMid    = RGBA.From(212, 157, 90,  0.85);
        private static readonly RGBA GoldBright = RGBA.From(227, 184, 106, 1.00);
        private static readonly RGBA GoldDeep   = RGBA.From(168, 110, 60,  0.95);

        // Magic palette (purple: inner #60458a → mid #8a6ac5 → bright #b89ee6 → deep #5e3f8c)
        private static readonly RGBA MagicDim    = RGBA.From(96,  69,  138, 0.45);
        private static readonly RGBA MagicMid    = RGBA.From(138, 106, 197, 0.85);
        private static readonly RGBA MagicBright = RGBA.From(184, 158, 230, 1.00);
        private static readonly RGBA MagicDeep   = RGBA.From(94,  63,  140, 0.95);

        // --- Base helpers (Ash/Spark below still use these) ---

        private static void DrawEmblemBase(Context ctx, double cx, double cy, double r,
            RGBA c, bool selected, bool drawDune = true)
        {
            // This shared base provides the 0.85r halo and the 0.62r GoldDeep ring. The ring is
            // drawn last so that it outlines the optional dune. Callers that add detail afterwards
            // paint over the ring.
            double alpha = selected ? 1.0 : 0.8;

            // Outer halo glow
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.12);
            // The halo fill uses only c's alpha scaled by 0.12, with no selection factor.
            ctx.Arc(cx, cy, r * 0.85, 0, Math.PI * 2);
            ctx.Fill();

            // Set circular clip for emblem interior (裁切内部)
            if (drawDune)
            {
                // When drawDune is true, the dune is clipped to a 0.6r disc inside Save/Restore.
                // The clip ends before the ring is stroked, so the ring is drawn in full.
                ctx.Save();
                ctx.NewSubPath();
                ctx.Arc(cx, cy, r * 0.6, 0, Math.PI * 2);
                ctx.Clip();

                // Original dune
                ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * alpha);
                ctx.MoveTo(cx - r * 0.50, cy + r * 0.22);
                ctx.CurveTo(cx - r * 0.25, cy - r * 0.05,
                            cx + r * 0.10, cy + r * 0.35,
                            cx + r * 0.48, cy + r * 0.08);
                ctx.LineTo(cx + r * 0.48, cy + r * 0.45);
                ctx.LineTo(cx - r * 0.50, cy + r * 0.45);
                ctx.ClosePath();
                ctx.Fill();

                ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * alpha);
                ctx.LineWidth = r * 0.035;
                ctx.MoveTo(cx - r * 0.50, cy + r * 0.22);
                ctx.CurveTo(cx - r * 0.25, cy - r * 0.05,
                            cx + r * 0.10, cy + r * 0.35,
                            cx + r * 0.48, cy + r * 0.08);
                ctx.Stroke();

                ctx.Restore();
            }

            // Inner border ring (last)
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * alpha);
            // Drawn after the dune, so the ring sits on top and hides where the clip cuts the
            // dune.
            ctx.LineWidth = r * 0.05;
            ctx.Arc(cx, cy, r * 0.62, 0, Math.PI * 2);
            ctx.Stroke();
        }

        // --- Shared Scarab primitives ---

        /// <summary>
        /// 甲虫鞘翅（Scarab: Elytra）外殻路径
        /// </summary>
        private static void BuildScarabShieldPath(Context ctx, double cx, double cy, double r)
        {
            // Builds the shell outline from three cubic curves that are symmetric about cx. The
            // path starts and ends at the top point (cx, cy - 0.25r) and swells to its widest near
            // cy + 0.05r. Callers fill or stroke it.
            ctx.NewSubPath();
            ctx.MoveTo(cx, cy - r * 0.25);
            ctx.CurveTo(cx - r * 0.25, cy - r * 0.25, cx - r * 0.40, cy + r * 0.05, cx - r * 0.15, cy + r * 0.32);
            ctx.CurveTo(cx - r * 0.08, cy + r * 0.45, cx + r * 0.08, cy + r * 0.45, cx + r * 0.15, cy + r * 0.32);
            ctx.CurveTo(cx + r * 0.40, cy + r * 0.05, cx + r * 0.25, cy - r * 0.25, cx, cy - r * 0.25);
            ctx.ClosePath();
        }

        /// <summary>
        /// 绘制甲虫鞘翅外壳及中脊线（Elytra）
        /// </summary>
        private static void DrawScarabElytra(Context ctx, double cx, double cy, double r,
            double alpha, bool magic = false)
        {
            // The magic flag swaps all three tones for the purple palette, so one body of code
            // draws both the gold and the purple beetles.
            var mid = magic ? MagicMid : GoldMid;
            var bright = magic ? MagicBright : GoldBright;
            var deep = magic ? MagicDeep : GoldDeep;

            BuildScarabShieldPath(ctx, cx, cy, r);
            ctx.SetSourceRGBA(mid.R, mid.G, mid.B, mid.A * alpha);
            // FillPreserve keeps the shield path, so the following Stroke outlines the same shape
            // without rebuilding it.
            ctx.FillPreserve();
            ctx.SetSourceRGBA(bright.R, bright.G, bright.B, bright.A * alpha);
            ctx.LineWidth = r * 0.035;
            ctx.Stroke();

            // 中脊及两侧翅脉
            ctx.SetSourceRGBA(deep.R, deep.G, deep.B, deep.A * alpha);
            ctx.LineWidth = r * 0.03;
            ctx.NewSubPath();
            ctx.MoveTo(cx, cy - r * 0.18);
            ctx.LineTo(cx, cy + r * 0.35);
            ctx.Stroke();

            ctx.NewSubPath();
            ctx.MoveTo(cx, cy - r * 0.12);
            ctx.CurveTo(cx - r*0.15, cy + r*0.05, cx - r*0.12, cy + r*0.20, cx - r*0.05, cy + r*0.30);
            ctx.Stroke();

            ctx.NewSubPath();
            ctx.MoveTo(cx, cy - r * 0.12);
            ctx.CurveTo(cx + r*0.15, cy + r*0.05, cx + r*0.12, cy + r*0.20, cx + r*0.05, cy + r*0.30);
            ctx.Stroke();
        }

        /// <summary>
        /// 绘制甲虫头部（Head Chitin / Antennae）
        /// </summary>
        private static void DrawScarabHead(Context ctx, double cx, double cy, double r,
            double alpha, bool drawAntennae, bool magic = false)
        {
            // The head circle is centred on the shell's top point (cy - 0.25r) with radius 0.10r.
            // It is filled, and the same circle is then stroked again in the deep tone.
            var bright = magic ? MagicBright : GoldBright;
            var deep = magic ? MagicDeep : GoldDeep;

            // Head chitin
            ctx.SetSourceRGBA(bright.R, bright.G, bright.B, bright.A * alpha);
            ctx.NewSubPath();
            // NewSubPath before each Arc keeps Cairo from drawing a line from any leftover current
            // point to the start of the circle.
            ctx.Arc(cx, cy - r * 0.25, r * 0.10, 0, Math.PI * 2);
            ctx.Fill();
            ctx.SetSourceRGBA(deep.R, deep.G, deep.B, deep.A * alpha);
            ctx.LineWidth = r * 0.025;
            ctx.NewSubPath();
            ctx.Arc(cx, cy - r * 0.25, r * 0.10, 0, Math.PI * 2);
            ctx.Stroke();

            // Distinct antennae
            if (drawAntennae)
            {
                ctx.SetSourceRGBA(bright.R, bright.G, bright.B, bright.A * alpha);
                ctx.LineWidth = r * 0.025;
                ctx.NewSubPath();
                ctx.MoveTo(cx - r * 0.06, cy - r * 0.32);
                ctx.CurveTo(cx - r * 0.12, cy - r * 0.42, cx - r * 0.08, cy - r * 0.48, cx - r * 0.02, cy - r * 0.52);
                ctx.Stroke();

                ctx.NewSubPath();
                ctx.MoveTo(cx + r * 0.06, cy - r * 0.32);
                ctx.CurveTo(cx + r * 0.12, cy - r * 0.42, cx + r * 0.08, cy - r * 0.48, cx + r * 0.02, cy - r * 0.52);
                ctx.Stroke();
            }
        }

        /// <summary>
        /// 绘制甲虫腿部（Legs: 三对）
        /// </summary>
        private static void DrawScarabLegs(Context ctx, double cx, double cy, double r,
            double alpha, bool magic = false)
        {
            // Three leg pairs sit at cy - 0.12r, cy and cy + 0.12r. Each leg starts at ±0.18r,
            // inside the shell's width, and curves out to ±0.45r.
            var bright = magic ? MagicBright : GoldBright;
            ctx.SetSourceRGBA(bright.R, bright.G, bright.B, bright.A * alpha);
            ctx.LineWidth = r * 0.03;

            // Each pair is stroked as two separate subpaths, so the left and right legs never join
            // across the body.
            for (int i = -1; i <= 1; i++)
            {
                var legY = cy + i * r * 0.12;

                ctx.NewSubPath();
                ctx.MoveTo(cx - r*0.18, legY);
                ctx.CurveTo(cx - r*0.3, legY - r*0.02, cx - r*0.38, legY + r*0.04, cx - r*0.45, legY + r*0.02);
                ctx.Stroke();

                ctx.NewSubPath();
                ctx.MoveTo(cx + r*0.18, legY);
                ctx.CurveTo(cx + r*0.3, legY - r*0.02, cx + r*0.38, legY + r*0.04, cx + r*0.45, legY + r*0.02);
                ctx.Stroke();
            }
        }

        /// <summary>
        /// 绘制完整甲虫结构块（Scarab body）
        /// </summary>
        private static void DrawScarabBody(Context ctx, double cx, double cy, double r,
            bool selected, bool drawLegs = true, bool drawAntennae = true, bool magic = false)
        {
            // Drawing order matters: legs first, then the shell over their inner ends, then the
            // head on top. Swapping the calls would show leg roots across the shell.
            double alpha = selected ? 1.0 : 0.8;
            if (drawLegs)
                DrawScarabLegs(ctx, cx, cy, r, alpha, magic);
            DrawScarabElytra(ctx, cx, cy, r, alpha, magic);
            DrawScarabHead(ctx, cx, cy, r, alpha, drawAntennae, magic);
        }

        // --- Fire and Ankh primitives ---

        /// <summary>
        /// 绘制火焰结构块（Flame）
        /// </summary>
        private static void DrawFlame(Context ctx, double cx, double baseY, double h, double alpha)
        {
            // Draws a three-layer flame standing on baseY with height h, tip at baseY - h. Every
            // width derives from fCenter = 0.38h. For h = 50, fCenter is 19 and the outer flame's
            // base spans 17.1.
            double tipY = baseY - h;
            double fCenter = h * 0.38;

            // 外火焰：深色描边
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * 0.9 * alpha);
            ctx.LineWidth = h * 0.035;
            ctx.NewSubPath();
            ctx.MoveTo(cx - fCenter * 0.45, baseY);
            ctx.CurveTo(cx - fCenter*0.85, baseY - h*0.28, cx - fCenter*0.50, baseY - h*0.52, cx - fCenter*0.12, baseY - h*0.68);
            ctx.CurveTo(cx - fCenter*0.04, baseY - h*0.80, cx + fCenter*0.04, baseY - h*0.80, cx, tipY);
            ctx.CurveTo(cx + fCenter*0.04, baseY - h*0.80, cx + fCenter*0.12, baseY - h*0.68, cx + fCenter*0.50, baseY - h*0.52);
            ctx.CurveTo(cx + fCenter*0.85, baseY - h*0.28, cx + fCenter*0.45, baseY, cx + fCenter*0.45, baseY);
            ctx.ClosePath();
            // The outer flame is filled and then stroked along the same preserved path, using the
            // same deep colour, which thickens its edge.
            ctx.FillPreserve();
            ctx.Stroke();

            // 中焰：净化金（Purification Gold）
            double mCenter = fCenter * 0.62;
            double tipM = baseY - h*0.82;
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.92 * alpha);
            ctx.NewSubPath();
            ctx.MoveTo(cx - mCenter*0.35, baseY - h*0.02);
            ctx.CurveTo(cx - mCenter*0.70, baseY - h*0.25, cx - mCenter*0.38, baseY - h*0.48, cx - mCenter*0.08, baseY - h*0.62);
            ctx.CurveTo(cx - mCenter*0.02, baseY - h*0.72, cx + mCenter*0.02, baseY - h*0.72, cx, tipM);
            ctx.CurveTo(cx + mCenter*0.02, baseY - h*0.72, cx + mCenter*0.08, baseY - h*0.62, cx + mCenter*0.38, baseY - h*0.48);
            ctx.CurveTo(cx + mCenter*0.70, baseY - h*0.25, cx + mCenter*0.35, baseY - h*0.02, cx + mCenter*0.35, baseY - h*0.02);
            ctx.ClosePath();
            ctx.Fill();

            // 内焰：高光白（Blaze White）
            double iCenter = fCenter * 0.32;
            double tipI = baseY - h*0.72;
            ctx.SetSourceRGBA(1.0, 0.96, 0.72, 0.88 * alpha);
            ctx.NewSubPath();
            ctx.MoveTo(cx - iCenter*0.30, baseY - h*0.06);
            ctx.CurveTo(cx - iCenter*0.55, baseY - h*0.22, cx - iCenter*0.28, baseY - h*0.40, cx, tipI);
            ctx.CurveTo(cx + iCenter*0.28, baseY - h*0.40, cx + iCenter*0.55, baseY - h*0.22, cx + iCenter*0.30, baseY - h*0.06);
            ctx.ClosePath();
            ctx.Fill();

            // 白色核心
            ctx.SetSourceRGBA(1, 1, 0.9, 0.85 * alpha);
            // The small white core sits at 62% of the height. That is between the inner flame's
            // tip at 0.72h and its base, so it shows inside the pale layer.
            ctx.Arc(cx, baseY - h * 0.62, h * 0.055, 0, Math.PI * 2);
            ctx.Fill();

            // 底座横线
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * 0.8 * alpha);
            ctx.LineWidth = h * 0.025;
            ctx.NewSubPath();
            ctx.MoveTo(cx - fCenter*0.20, baseY);
            ctx.LineTo(cx + fCenter*0.20, baseY);
            ctx.Stroke();
        }

        /// <summary>
        /// 绘制安卡结构块（Ankh）
        /// </summary>
        private static void DrawAnkh(Context ctx, double cx, double cy, double r, bool selected)
        {
            // Draws the ankh symbol from a filled and outlined loop, a cross bar, a stem and a
            // chevron foot, all sized from r.
            double alpha = selected ? 1.0 : 0.8;
            // The loop is centred at cy - 0.14r with radius 0.13r, so its bottom lands at cy -
            // 0.01r. That is exactly where the stem starts, so the loop and stem meet without a
            // gap.
            double loopY = cy - r * 0.14;
            double loopR = r * 0.13;

            // Loop
            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * alpha);
            ctx.NewSubPath();
            ctx.Arc(cx, loopY, loopR, 0, Math.PI * 2);
            ctx.Fill();
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * alpha);
            ctx.LineWidth = r * 0.045;
            ctx.NewSubPath();
            ctx.Arc(cx, loopY, loopR, 0, Math.PI * 2);
            ctx.Stroke();

            // Cross bar
            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.22, cy);
            ctx.LineTo(cx + r * 0.22, cy);
            ctx.Stroke();

            // Vertical stem
            ctx.NewSubPath();
            ctx.MoveTo(cx, cy - r * 0.01);
            ctx.LineTo(cx, cy + r * 0.32);
            ctx.Stroke();

            // Foot curve
            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.08, cy + r * 0.32);
            ctx.LineTo(cx, cy + r * 0.40);
            ctx.LineTo(cx + r * 0.08, cy + r * 0.32);
            ctx.Stroke();
        }

        // --- Emblems ---

        /// <summary>
        /// 甲虫群（Swarm）：中央大甲虫 + 两侧小甲虫 + 散落金属尘
        /// </summary>
        private static void DrawSwarmEmblem(Context ctx, double cx, double cy, double r, RGBA color, bool selected, bool magic = false)
        {
            // The centre beetle is drawn at half the emblem radius and slightly low, with legs.
            // The two flanking beetles are drawn after it at 0.28r scale without legs, so they
            // overlap the main beetle's upper corners.
            double alpha = selected ? 1.0 : 0.8;
            DrawEmblemBase(ctx, cx, cy, r, color, selected, drawDune: false);

            // Center main scarab
            DrawScarabBody(ctx, cx, cy + r * 0.05, r * 0.50, selected, drawLegs: true, drawAntennae: true, magic);

            // Give swarm others mid color
            var m = magic ? MagicMid : GoldMid;
            ctx.SetSourceRGBA(m.R, m.G, m.B, m.A * 0.7 * alpha);
            // DrawScarabBody sets its own colours, so the flanking beetles take the same full
            // palette as the centre one; only their size and position differ.
            DrawScarabBody(ctx, cx - r * 0.32, cy - r * 0.18, r * 0.28, selected, drawLegs: false, drawAntennae: true, magic);
            DrawScarabBody(ctx, cx + r * 0.32, cy - r * 0.18, r * 0.28, selected, drawLegs: false, drawAntennae: true, magic);

            // Silver dust (metallic dust)
            var b = magic ? MagicBright : GoldBright;
            ctx.SetSourceRGBA(b.R, b.G, b.B, b.A * 0.5 * alpha);
            ctx.Arc(cx - r * 0.42, cy + r * 0.25, r * 0.018, 0, Math.PI * 2); ctx.Fill();
            ctx.Arc(cx + r * 0.40, cy + r * 0.28, r * 0.015, 0, Math.PI * 2); ctx.Fill();
            ctx.Arc(cx, cy + r * 0.38, r * 0.012, 0, Math.PI * 2); ctx.Fill();
        }

        /// <summary>
        /// 甲虫火堆（ScarabPyre）：魔法配色的甲虫群
        /// </summary>
        private static void DrawScarabPyreEmblem(Context ctx, double cx, double cy, double r, RGBA color, bool selected)
        {
            // Reuses the swarm layout with magic: true, which switches every beetle part to the
            // purple tones.
            DrawSwarmEmblem(ctx, cx, cy, r, color, selected, magic: true);
        }

        /// <summary>
        /// 无尽（Endless）：无沙丘底座上的安卡
        /// </summary>
        private static void DrawEndlessEmblem(Context ctx, double cx, double cy, double r, RGBA color, bool selected)
        {
            // Clean base (no dune)
            DrawEmblemBase(ctx, cx, cy, r, color, selected, drawDune: false);

            // Draw Ankh prominently at center
            DrawAnkh(ctx, cx, cy, r, selected);
        }

        /// <summary>
        /// Draws a burial symbol: a flattened portal, a trapezoid gate above it, a lid line, and a
        /// small circle on top. Everything uses the gold tones, and the shared base supplies the
        /// halo and ring.
        /// </summary>
        private static void DrawBurialEmblem(Context ctx, double cx, double cy, double r, RGBA color, bool selected)
        {
            double alpha = selected ? 1.0 : 0.8;

            // Use the shared emblem base
            DrawEmblemBase(ctx, cx, cy, r, color, selected, drawDune: false);

            // --- Symbol Core (Tomb Portal) ---
            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * alpha);

            // Elliptical base portal
            ctx.Save();
            // The translate and scale only shape the path. Cairo keeps an already-built path
            // across Restore, so the ellipse (0.30r wide, 0.18r tall) survives. The stroke after
            // Restore then uses an undistorted line width.
            ctx.Translate(cx, cy + r * 0.08);  // slightly lower center
            ctx.Scale(1.0, 0.6);               // flatten to an ellipse
            ctx.NewSubPath();
            ctx.Arc(0, 0, r * 0.30, 0, Math.PI * 2);
            ctx.ClosePath();
            ctx.Restore();

            // FillPreserve keeps the ellipse path so it can be outlined with the brighter gold
            // right after.
            ctx.FillPreserve();
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * alpha);
            ctx.LineWidth = r * 0.035;
            ctx.Stroke();

            // Tomb trapezoid gate
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * alpha);
            ctx.LineWidth = r * 0.035;
            ctx.NewSubPath();
            ctx.MoveTo(cx - r*0.10, cy - r*0.03);
            ctx.LineTo(cx - r*0.08, cy - r*0.22);
            ctx.LineTo(cx + r*0.08, cy - r*0.22);
            ctx.LineTo(cx + r*0.10, cy - r*0.03);
            ctx.ClosePath();
            ctx.FillPreserve();
            ctx.Stroke();

            // Sarcophagus lid lines
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * alpha);
            ctx.LineWidth = r * 0.05;
            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.18, cy - r * 0.22);
            ctx.LineTo(cx + r * 0.18, cy - r * 0.22);
            ctx.Stroke();

            // Small circle on top
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * alpha);
            ctx.LineWidth = r * 0.03;
            ctx.NewSubPath();
            ctx.Arc(cx, cy - r * 0.27, r * 0.05, 0, Math.PI * 2);
            ctx.FillPreserve();
            ctx.Stroke();
        }

        /// <summary>
        /// Draws an ankh variant whose loop is a half disc at cy - 0.25r, with a soft glow and
        /// eight short rays around it. The shared base ring is stroked a second time at the end so
        /// it sits above these parts.
        /// </summary>
        private static void DrawProcessionEndlessEmblem(Context ctx, double cx, double cy, double r, RGBA color, bool selected)
        {
            double alpha = selected ? 1.0 : 0.8;
            DrawEmblemBase(ctx, cx, cy, r, color, selected, drawDune: false);

            // Soft outer glow behind the Ankh - golden light radiating
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.15 * alpha);
            // The glow and the rays are both centred on the loop position, not on the emblem
            // centre, so the light radiates from the top of the ankh.
            ctx.Arc(cx, cy - r * 0.25, r * 0.2, 0, Math.PI * 2);
            ctx.Fill();

            // Golden aura rays around the Ankh
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.7 * alpha);
            ctx.LineWidth = r * 0.02;
            ctx.LineCap = LineCap.Round;
            // Eight rays spaced π/4 (45°) apart run from 0.24r to 0.35r around the loop centre,
            // clear of the 0.1r loop itself.
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4;
                double inner = r * 0.24;
                double outer = r * 0.35;
                var x1 = cx + Math.Cos(angle) * inner;
                var y1 = (cy - r * 0.25) + Math.Sin(angle) * inner;
                var x2 = cx + Math.Cos(angle) * outer;
                var y2 = (cy - r * 0.25) + Math.Sin(angle) * outer;
                ctx.NewSubPath();
                ctx.MoveTo(x1, y1);
                ctx.LineTo(x2, y2);
                ctx.Stroke();
            }

            // Ankh: cross bar, stem and half loop
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * alpha);
            ctx.LineWidth = r * 0.05;
            ctx.LineCap = LineCap.Round;
            double loopY = cy - r * 0.25;
            double stemBottomY = cy + r * 0.35;
            double barY = cy + r * 0.02;

            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.16, barY);
            ctx.LineTo(cx + r * 0.16, barY);
            ctx.Stroke();

            ctx.NewSubPath();
            ctx.MoveTo(cx, loopY + r * 0.05);
            ctx.LineTo(cx, stemBottomY);
            ctx.Stroke();

            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * alpha);
            ctx.NewSubPath();
            // An arc from 0 to π in Cairo's y-down space sweeps the lower half of the circle.
            // ClosePath adds the flat chord on top, and the stem starts 0.05r below that chord.
            ctx.Arc(cx, loopY, r * 0.1, 0, Math.PI);
            ctx.ClosePath();
            ctx.FillPreserve();
            ctx.Stroke();

            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * alpha);
            ctx.NewSubPath();
            ctx.Arc(cx, loopY + r * 0.02, r * 0.04, 0, Math.PI * 2);
            ctx.Fill();

            // Inner border ring
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * alpha);
            ctx.LineWidth = r * 0.05;
            ctx.Arc(cx, cy, r * 0.62, 0, Math.PI * 2);
            ctx.Stroke();
        }

        /// <summary>
        /// Draws a sealed tablet: a rounded body with a lid band, a round seal on top, side seams,
        /// a small cross and a half orb. The base ring is redrawn at the end so the tablet does not
        /// cover it.
        /// </summary>
        private static void DrawProcessionBurialEmblem(Context ctx, double cx, double cy, double r, RGBA color, bool selected)
        {
            double alpha = selected ? 1.0 : 0.8;
            DrawEmblemBase(ctx, cx, cy, r, color, selected, drawDune: false);

            // Sealed golden sarcophagus: rounded tablet shape with cross
            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * 0.85 * alpha);
            // The tablet runs from cy - 0.32r to about cy + 0.42r. It is filled first and then
            // stroked along the same path, since Fill here is followed by the Stroke on the
            // retained shape only because no new path is begun.
            ctx.NewSubPath();
            // Sealed tablet outer shape
            ctx.MoveTo(cx - r * 0.08, cy - r * 0.32);
            ctx.CurveTo(cx - r * 0.30, cy - r * 0.18, cx - r * 0.32, cy + r * 0.12, cx - r * 0.18, cy + r * 0.35);
            ctx.CurveTo(cx - r * 0.10, cy + r * 0.42, cx + r * 0.10, cy + r * 0.42, cx + r * 0.18, cy + r * 0.35);
            ctx.CurveTo(cx + r * 0.32, cy + r * 0.12, cx + r * 0.30, cy - r * 0.18, cx + r * 0.08, cy - r * 0.32);
            ctx.ClosePath();
            ctx.Fill();
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.9 * alpha);
            ctx.LineWidth = r * 0.035;
            ctx.Stroke();

            // Sarcophagus lid band (top)
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.8 * alpha);
            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.08, cy - r * 0.32);
            ctx.LineTo(cx - r * 0.08, cy - r * 0.45);
            ctx.LineTo(cx + r * 0.08, cy - r * 0.45);
            ctx.LineTo(cx + r * 0.08, cy - r * 0.32);
            ctx.ClosePath();
            ctx.Fill();

            // Gold round seal on top
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * alpha);
            // The seal is centred at cy - 0.48r, just above the lid band's top edge at cy - 0.45r,
            // so it reads as sitting on the lid.
            ctx.Arc(cx, cy - r * 0.48, r * 0.08, 0, Math.PI * 2);
            ctx.Fill();

            // Side panel junctions
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * 0.8 * alpha);
            ctx.LineWidth = r * 0.02;
            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.24, cy - r * 0.10);
            ctx.CurveTo(cx - r * 0.28, cy - r * 0.10, cx - r * 0.28, cy + r * 0.10, cx - r * 0.18, cy + r * 0.10);
            ctx.Stroke();
            ctx.NewSubPath();
            ctx.MoveTo(cx + r * 0.24, cy - r * 0.10);
            ctx.CurveTo(cx + r * 0.28, cy - r * 0.10, cx + r * 0.28, cy + r * 0.10, cx + r * 0.18, cy + r * 0.10);
            ctx.Stroke();

            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * 0.7 * alpha);
            ctx.LineWidth = r * 0.02;
            ctx.NewSubPath();
            ctx.MoveTo(cx, cy - r * 0.05); ctx.LineTo(cx, cy + r * 0.12);
            ctx.Stroke();
            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.08, cy + r * 0.04); ctx.LineTo(cx + r * 0.08, cy + r * 0.04);
            ctx.Stroke();

            // Half orb sealed inside
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.8 * alpha);
            ctx.NewSubPath();
            // As in the procession ankh, 0 to π fills the lower half circle, closed by its chord.
            ctx.Arc(cx, cy - r * 0.10, r * 0.05, 0, Math.PI);
            ctx.ClosePath();
            ctx.Fill();

            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * alpha);
            ctx.LineWidth = r * 0.05;
            ctx.Arc(cx, cy, r * 0.62, 0, Math.PI * 2);
            ctx.Stroke();
        }

        /// <summary>
        /// 灰烬（Ash）：暗色沙丘 + 余烬与散落火星，冷却、消退
        /// </summary>
        private static void DrawAshEmblem(Context ctx, double cx, double cy, double r, RGBA c, bool selected)
        {
            // Follows the same dune layout as the sand emblem, but darker. It uses GoldDim for the
            // fill, a slightly higher peak at cy - 0.08r, a weaker highlight patch and an ember,
            // to read as cooled ashes.
            double alpha = selected ? 1.0 : 0.8;

            DrawEmblemBase(ctx, cx, cy, r, c, selected, drawDune: false);

            // 暗色底座，使用 GoldDim
            ctx.Save();
            // The clip radius again sits just inside the 0.62r ring, so the ring stroked after
            // Restore hides the clipped dune edge.
            ctx.NewSubPath();
            ctx.Arc(cx, cy, r * 0.61, 0, Math.PI * 2);
            ctx.Clip();

            // GoldDim already carries a low alpha, and here it is scaled down again. An unselected
            // card therefore gets about 0.45 * 0.95 * 0.8, which is roughly 0.34.
            ctx.SetSourceRGBA(GoldDim.R, GoldDim.G, GoldDim.B, GoldDim.A * 0.95 * alpha);
            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.58, cy + r * 0.62);
            ctx.CurveTo(cx - r * 0.32, cy + r * 0.28,
                        cx - r * 0.05, cy - r * 0.08,
                        cx,            cy - r * 0.08);
            ctx.CurveTo(cx + r * 0.05, cy - r * 0.08,
                        cx + r * 0.32, cy + r * 0.28,
                        cx + r * 0.58, cy + r * 0.62);
            ctx.LineTo(cx + r * 0.58, cy + r * 0.65);
            ctx.LineTo(cx - r * 0.58, cy + r * 0.65);
            ctx.ClosePath();
            ctx.Fill();

            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * 0.7 * alpha);
            ctx.LineWidth = r * 0.035;
            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.58, cy + r * 0.62);
            ctx.CurveTo(cx - r * 0.32, cy + r * 0.28,
                        cx - r * 0.05, cy - r * 0.08,
                        cx,            cy - r * 0.08);
            ctx.CurveTo(cx + r * 0.05, cy - r * 0.08,
                        cx + r * 0.32, cy + r * 0.28,
                        cx + r * 0.58, cy + r * 0.62);
            ctx.Stroke();

            // This patch mixes colour and alpha on purpose: GoldBright colour with GoldMid's alpha
            // at 35%, fainter than the matching patch on the sand dune.
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldMid.A * 0.35 * alpha);
            ctx.NewSubPath();
            ctx.MoveTo(cx + r * 0.05, cy + r * 0.62);
            ctx.CurveTo(cx + r * 0.12, cy + r * 0.45,
                        cx + r * 0.18, cy + r * 0.30,
                        cx + r * 0.32, cy + r * 0.62);
            ctx.LineTo(cx + r * 0.32, cy + r * 0.65);
            ctx.LineTo(cx + r * 0.05, cy + r * 0.65);
            ctx.ClosePath();
            ctx.Fill();

            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * 0.8 * alpha);
            // The ember is two discs of radius 0.045r and 0.025r, the smaller and lighter one on
            // top.
            ctx.Arc(cx + r * 0.08, cy + r * 0.10, r * 0.045, 0, Math.PI * 2);
            ctx.Fill();
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.5 * alpha);
            ctx.Arc(cx + r * 0.08, cy + r * 0.10, r * 0.025, 0, Math.PI * 2);
            ctx.Fill();

            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * 0.5 * alpha);
            ctx.Arc(cx - r * 0.25, cy + r * 0.28, r * 0.010, 0, Math.PI * 2); ctx.Fill();
            ctx.Arc(cx + r * 0.30, cy + r * 0.30, r * 0.008, 0, Math.PI * 2); ctx.Fill();
            ctx.Arc(cx - r * 0.10, cy + r * 0.38, r * 0.007, 0, Math.PI * 2); ctx.Fill();

            // The clip is removed before the ring, so the ring is stroked at full width.
            ctx.Restore();

            // Inner border ring
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * alpha);
            ctx.LineWidth = r * 0.05;
            ctx.Arc(cx, cy, r * 0.62, 0, Math.PI * 2);
            ctx.Stroke();
        }

        /// <summary>
        /// 火星（Spark）：八芒星光芒
        /// </summary>
        private static void DrawSparkEmblem(Context ctx, double cx, double cy, double r, RGBA c, bool selected)
        {
            // Draws an eight-pointed burst: rays, a filled centre, a pale core and four scattered
            // specks.
            double alpha = selected ? 1.0 : 0.8;

            DrawEmblemBase(ctx, cx, cy, r, c, selected, drawDune: false);

            // Star rays (8-point star)
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.85 * alpha);
            ctx.LineWidth = r * 0.03;
            ctx.LineCap = LineCap.Round;
            // Eight rays spaced π/4 apart run from 0.12r to 0.44r. The 0.16r centre disc drawn
            // afterwards covers their inner ends.
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4;
                double inner = r * 0.12;
                double outer = r * 0.44;
                var x1 = cx + Math.Cos(angle) * inner;
                var y1 = cy + Math.Sin(angle) * inner;
                var x2 = cx + Math.Cos(angle) * outer;
                var y2 = cy + Math.Sin(angle) * outer;
                ctx.NewSubPath();
                ctx.MoveTo(x1, y1);
                ctx.LineTo(x2, y2);
                ctx.Stroke();
            }

            // Central star (filled)
            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * alpha);
            // The two concentric discs, 0.16r in GoldMid and 0.10r near-white, make the centre
            // brighter toward the middle.
            ctx.Arc(cx, cy, r * 0.16, 0, Math.PI * 2);
            ctx.Fill();

            // Bright core
            ctx.SetSourceRGBA(1, 1, 0.9, 0.95 * alpha);
            ctx.Arc(cx, cy, r * 0.10, 0, Math.PI * 2);
            ctx.Fill();

            // Small sparks scattered
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.8 * alpha);
            ctx.Arc(cx - r*0.30, cy - r*0.08, r * 0.018, 0, Math.PI * 2); ctx.Fill();
            ctx.Arc(cx + r*0.32, cy + r*0.10, r * 0.015, 0, Math.PI * 2); ctx.Fill();
            ctx.Arc(cx - r*0.10, cy + r*0.36, r * 0.012, 0, Math.PI * 2); ctx.Fill();
            ctx.Arc(cx + r*0.14, cy - r*0.34, r * 0.014, 0, Math.PI * 2); ctx.Fill();
        }

        /// <summary>
        /// Selects the card under the pointer, not the card at the event's own coordinates, by
        /// reusing GetHoveredIndex. Clicks in gaps or margins are left unhandled.
        /// </summary>
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            int clickedIndex = GetHoveredIndex();
            if (clickedIndex >= 0)
            {
                // Clicking the card that is already selected still runs through here, so onSelect
                // fires again with the same id.
                selectedIndex = clickedIndex;
                cacheKey = null; // force redraw on next frame
                // Marking the event handled keeps elements behind this one from also reacting to
                // the click.
                args.Handled = true;

                // A failing sound call is logged and swallowed, so the selection callback below
                // still runs.
                try { api.Gui.PlaySound("menubutton_press", false, 0.25f); }
                catch (Exception ex) { QuestLog.Swallow(ex, "system/errors", "[GuiElementDifficultySelector]", api); }

                // The callback receives the option's id, not its index, which is the same value
                // SelectedId reports afterwards.
                onSelect?.Invoke(options[clickedIndex].id);
            }
        }

        /// <summary>
        /// Plays a soft sound only when the pointer enters a card, because newHover is at least 0
        /// then. Moving into a gap or off the element updates the hover silently.
        /// </summary>
        public override void OnMouseMove(ICoreClientAPI api, MouseEvent args)
        {
            int newHover = GetHoveredIndex();
            if (newHover != hoveredIndex)
            {
                if (newHover >= 0)
                {
                    try { api.Gui.PlaySound("menubutton", false, 0.12f); }
                    catch (Exception ex) { QuestLog.Swallow(ex, "system/errors", "[GuiElementDifficultySelector]", api); }
                }
                // Clearing the key makes the next frame repaint with the new highlight, or without
                // one.
                hoveredIndex = newHover;
                cacheKey = null; // triggers redraw
            }
        }

        /// <summary>
        /// 将文本智能切分为多行，确保每行宽度不超过 maxWidth
        /// </summary>
        private static List<string> SplitTextIntoLines(string text, Context ctx, double maxWidth, int maxLines)
        {
            // The result always holds one or two lines, never more, even if maxLines is larger.
            // Widths are measured with the context's current font.
            var lines = new List<string>();
            // Null or empty text gives a single empty line. DrawCard can then still compute a
            // baseline and draw nothing visible.
            if (string.IsNullOrEmpty(text)) { lines.Add(""); return lines; }

            var extents = ctx.TextExtents(text);
            // Text that already fits, or a limit of one line, is returned unchanged. Text that is
            // too wide with maxLines 1 is returned whole and may overflow.
            if (extents.Width <= maxWidth || maxLines <= 1)
            {
                lines.Add(text);
                return lines;
            }

            // 两行布局：寻找最佳平衡断点（左右重量平均最接近）
            int bestBreakIndex = -1;
            double bestDiff = double.MaxValue;

            // Index 0 is skipped, so a space or hyphen at the very start is never a break point.
            // Spaces, hyphens and no-break spaces all count as break points.
            for (int i = 1; i < text.Length; i++)
            {
                char c = text[i];
                // 任意连字符或空格均为合法断点
                if (c != ' ' && c != '-' && c != '\u00A0') continue;

                // The break falls after the separator, so a hyphen stays at the end of the first
                // line. A separator that is the last character is ignored because nothing would
                // follow it.
                var spacePos = i + 1;
                if (spacePos < text.Length)
                {
                    var leftText = text.Substring(0, spacePos);
                    var rightText = text.Substring(spacePos);
                    var leftExt = ctx.TextExtents(leftText);
                    var rightExt = ctx.TextExtents(rightText);

                    // The left width is measured with its trailing space still attached. Among all
                    // breaks where both halves fit, the one whose halves are closest in width
                    // wins. For "Very Hard Mode", the break after "Very " is weighed against the
                    // break after "Very Hard ".
                    double diff = Math.Abs(leftExt.Width - rightExt.Width);
                    if (diff < bestDiff && leftExt.Width <= maxWidth && rightExt.Width <= maxWidth)
                    {
                        bestDiff = diff;
                        bestBreakIndex = spacePos;
                    }
                }
            }

            // If no break leaves both halves within maxWidth, bestBreakIndex stays -1 and the
            // whole text is kept on one line.
            if (bestBreakIndex > 0 && bestBreakIndex < text.Length)
            {
                // Trimming removes the separator space from the end of the first line and any
                // leading space from the second, so each line centres on its visible text.
                lines.Add(text.Substring(0, bestBreakIndex).TrimEnd());
                lines.Add(text.Substring(bestBreakIndex).TrimStart());
            }
            else
            {
                // 找不到合适的分割点，直接返回单行
                lines.Add(text);
            }

            return lines;
        }

        /// <summary>
        /// 火堆（Pyre）：沙丘底座上的柴堆与火焰
        /// </summary>
        private static void DrawPyreEmblem(Context ctx, double cx, double cy, double r, RGBA c, bool selected)
        {
            // Draws a pyre inside its own halo, without DrawEmblemBase. The dune is drawn
            // unclipped, then the ring, then three log strokes and a two-layer flame drawn over
            // the ring.
            double alpha = selected ? 1.0 : 0.8;

            // As elsewhere, the halo uses only c's alpha at 12%, without the selection factor.
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.12);
            ctx.Arc(cx, cy, r * 0.85, 0, Math.PI * 2);
            ctx.Fill();

            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * alpha);
            ctx.MoveTo(cx - r * 0.50, cy + r * 0.22);
            ctx.CurveTo(cx - r * 0.25, cy - r * 0.05,
                        cx + r * 0.10, cy + r * 0.35,
                        cx + r * 0.48, cy + r * 0.08);
            ctx.LineTo(cx + r * 0.48, cy + r * 0.45);
            ctx.LineTo(cx - r * 0.50, cy + r * 0.45);
            ctx.ClosePath();
            ctx.Fill();

            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * alpha);
            ctx.LineWidth = r * 0.035;
            ctx.MoveTo(cx - r * 0.50, cy + r * 0.22);
            ctx.CurveTo(cx - r * 0.25, cy - r * 0.05,
                        cx + r * 0.10, cy + r * 0.35,
                        cx + r * 0.48, cy + r * 0.08);
            ctx.Stroke();

            // The ring is stroked before the logs and flame, so they sit on top of it. The flame
            // top at cy - 0.55r stays inside the ring at 0.62r.
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * alpha);
            ctx.LineWidth = r * 0.05;
            ctx.Arc(cx, cy, r * 0.62, 0, Math.PI * 2);
            ctx.Stroke();

            // The logs are two slanted strokes meeting above bottomY and one upright stroke. Each
            // Stroke clears the path, so MoveTo begins the next log without a joining line.
            double bottomY = cy + r * 0.35;
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * alpha);
            ctx.LineWidth = r * 0.06;
            ctx.MoveTo(cx - r * 0.30, bottomY);
            ctx.LineTo(cx - r * 0.22, cy + r * 0.10); ctx.Stroke();
            ctx.MoveTo(cx + r * 0.30, bottomY);
            ctx.LineTo(cx + r * 0.22, cy + r * 0.10); ctx.Stroke();
            ctx.MoveTo(cx, bottomY + r * 0.02);
            ctx.LineTo(cx, cy + r * 0.05); ctx.Stroke();

            // The flame spans from cy + 0.08r up to cy - 0.55r, so its base overlaps the top of
            // the logs.
            double flameBottomY = cy + r * 0.08;
            double flameTopY = cy - r * 0.55;

            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.95 * alpha);
            ctx.LineWidth = r * 0.05;

            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.18, flameBottomY);
            ctx.CurveTo(cx - r * 0.30, cy - r * 0.15,
                        cx - r * 0.20, cy - r * 0.35,
                        cx,            flameTopY);
            ctx.CurveTo(cx + r * 0.20, cy - r * 0.35,
                        cx + r * 0.30, cy - r * 0.15,
                        cx + r * 0.18, flameBottomY);
            ctx.ClosePath();
            ctx.FillPreserve();
            ctx.Stroke();

            // The inner flame outline is stroked only, not filled, in the deep tone, so it shows
            // as a darker line inside the bright flame.
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * 0.85 * alpha);
            ctx.LineWidth = r * 0.035;
            ctx.NewSubPath();
            ctx.MoveTo(cx - r * 0.08, flameBottomY - r * 0.02);
            ctx.CurveTo(cx - r * 0.14, cy - r * 0.20,
                        cx - r * 0.08, cy - r * 0.38,
                        cx,            cy - r * 0.45);
            ctx.CurveTo(cx + r * 0.08, cy - r * 0.38,
                        cx + r * 0.14, cy - r * 0.20,
                        cx + r * 0.08, flameBottomY - r * 0.02);
            ctx.ClosePath();
            ctx.Stroke();

            // A faint disc at cy - 0.25r, inside the inner outline, adds a glow to the flame's
            // centre.
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.5 * alpha);
            ctx.Arc(cx, cy - r * 0.25, r * 0.06, 0, Math.PI * 2);
            ctx.Fill();
        }

        /// <summary>
        /// Releases the cached texture before the base element's own cleanup.
        /// </summary>
        public override void Dispose()
        {
            cachedTexture?.Dispose();
            base.Dispose();
        }
    }
}
