/*
 * Draws a row of clickable game-mode cards into one cached texture and reports the chosen card's
 * id. ModeOption carries the data for each card. GetCardLayout sizes and centres the cards to fit
 * the element bounds, and GetHoveredIndex hit-tests the mouse against that same layout, so what is
 * drawn and what is clickable always line up. Each frame RenderInteractiveElements refreshes the
 * hover index and calls RegenerateIfNeeded, which repaints every card through DrawCard only when
 * the selection, hover or size key changes. The mouse handlers update selectedIndex or
 * hoveredIndex and clear that key to force a repaint; a click also calls onSelect. The static
 * emblem drawers paint four symbols with Cairo, each scaled to a radius r, using one gold palette.
 */
using System;
using System.Collections.Generic;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using ArcanumLib.Gui.Theme; // RGBA

namespace VsQuest.Gui.Theme
{
    /// <summary>
    /// Descriptor de un modo de juego para el selector.
    /// </summary>
    public class ModeOption
    {
        /// <summary>
        /// SelectedId returns this value, and a click on this card passes it to onSelect.
        /// </summary>
        public string id;
        public string displayName;
        public string descKey;
        public bool isEndless;
        public bool isActive;
        public bool isOnCooldown;
        public ModeSymbolType symbol;
    }

    /// <summary>
    /// Selector de modo de juego con cards que tienen emblemas estilizados.
    /// </summary>
    public partial class GuiElementModeSelector : GuiElement
    {
        /// <summary>
        /// Never null after construction, because a null list passed to the constructor is replaced
        /// by an empty one. Index positions in this list are the card indices used by selection,
        /// hover and layout.
        /// </summary>
        private readonly List<ModeOption> options;
        /// <summary>
        /// May be null, in which case clicks still change the selection but notify nobody.
        /// </summary>
        private readonly Action<string>? onSelect;

        /// <summary>
        /// Not clamped. If it is outside the list, SelectedId returns an empty string and no card
        /// is drawn as selected.
        /// </summary>
        private int selectedIndex;
        /// <summary>
        /// Holds the last painted bitmap of all cards. It is replaced with a new object when
        /// painting throws, and released in Dispose.
        /// </summary>
        private LoadedTexture? cachedTexture;
        /// <summary>
        /// Encodes the selection, hover and size that the texture was painted for. Setting it to
        /// null forces the next frame to repaint.
        /// </summary>
        private string? cacheKey;

        // ── Dimensiones ─────────────────────────────────────────────────────
        private const double MaxCardW = 130.0;
        /// <summary>
        /// Upper limits in unscaled GUI units. GetCardLayout only ever shrinks these, by one common
        /// factor.
        /// </summary>
        private const double MaxCardH = 130.0;
        private const double MaxGap    = 10.0;
        /// <summary>
        /// Example at a GUI scale of 1 with 3 cards: the full row needs 3·130 + 2·10 = 410. With a
        /// width of 500 the factor stays 1 and the row is centred at xOffset 45. With a width of
        /// 300 the factor is about 0.732, giving cards about 95.1 wide, gaps about 7.3, and xOffset
        /// 0.
        /// </summary>
        private void GetCardLayout(out double cardW, out double cardH, out double gap, out double xOffset, out double yOffset)
        {
            // An empty list is treated as one card, so the gap count n − 1 never goes negative.
            int n = Math.Max(1, options?.Count ?? 0);
            double availW = Bounds?.OuterWidth ?? 1;
            double availH = Bounds?.OuterHeight ?? 1;

            double maxCardW = GuiElement.scaled(MaxCardW);
            double maxCardH = GuiElement.scaled(MaxCardH);
            double maxGap   = GuiElement.scaled(MaxGap);

            double totalMaxW = n * maxCardW + (n - 1) * maxGap;
            // Min with 1.0 means cards shrink to fit a narrow element but never grow past their
            // maximum size in a wide one.
            double scaleFactor = totalMaxW > 0 ? Math.Min(1.0, availW / totalMaxW) : 1.0;

            cardW = maxCardW * scaleFactor;
            gap   = maxGap   * scaleFactor;
            // Splits the unused width equally on both sides, which centres the row.
            xOffset = (availW - (n * cardW + (n - 1) * gap)) / 2.0;

            yOffset = 0;

            double vertScaledH = maxCardH * scaleFactor;
            // Height is capped by the available height on its own, so a short element gets cards
            // shorter than they are wide. For example, a height of 100 at factor 1 gives cardH 100
            // and yOffset 0, and a height of 160 gives cardH 130 and yOffset 15.
            cardH   = Math.Min(maxCardH, Math.Min(availH, vertScaledH));
            yOffset = (availH - cardH) / 2.0;

            // Fallbacks for zero or negative bounds. They run after xOffset is already computed,
            // so they only fix the sizes.
            if (cardW <= 0) cardW = maxCardW;
            if (cardH <= 0) cardH = maxCardH;
            if (gap < 0) gap = 0;
        }


        // ── API pública ──────────────────────────────────────────────────────

        public string SelectedId => selectedIndex >= 0 && selectedIndex < options.Count
            ? options[selectedIndex].id : "";

        /// <summary>
        /// −1 means the mouse is over no card, including the gaps between cards.
        /// </summary>
        private int hoveredIndex = -1;

        public GuiElementModeSelector(
            ICoreClientAPI capi, ElementBounds bounds,
            List<ModeOption> options,
            int initialIndex,
            Action<string>? onSelect)
            : base(capi, bounds)
        {
            this.options    = options ?? new List<ModeOption>();
            this.onSelect   = onSelect;
            selectedIndex   = initialIndex;
            // Created up front so that the null check in RegenerateIfNeeded passes on the first
            // frame.
            cachedTexture   = new LoadedTexture(capi);
        }

        // ── GuiElement ───────────────────────────────────────────────────────

        public override void ComposeElements(Context ctxStatic, ImageSurface surfaceStatic) { /* cached via RegenerateIfNeeded */ }

        /// <summary>
        /// Polls the hover state every frame as well as in OnMouseMove, so the highlight follows
        /// the cards even when the element moves under a still mouse.
        /// </summary>
        public override void RenderInteractiveElements(float deltaTime)
        {
            // Skips drawing until the bounds have a parent, since the absolute position used below
            // depends on it.
            if (Bounds?.ParentBounds == null) return;
            int newHover = GetHoveredIndex();
            // Because this also updates hoveredIndex, the hover sound in OnMouseMove only plays if
            // that handler sees the change before the next frame does.
            if (newHover != hoveredIndex) { hoveredIndex = newHover; cacheKey = null; }
            RegenerateIfNeeded();
            // Drawing is skipped until a texture has actually been generated. The final argument
            // 50 is the z depth.
            if (cachedTexture?.TextureId > 0)
                api.Render.Render2DLoadedTexture(cachedTexture, (float)Bounds.absX, (float)Bounds.absY, 50f);
        }

        /// <summary>
        /// Converts the absolute mouse position into element-local coordinates by subtracting absX
        /// and absY, then tests each card's rectangle with inclusive edges. At factor 1 with
        /// xOffset 45, a local x of 180 falls in card 1, whose span is 185–315 (45 + 1·140), so it
        /// misses card 0 (45–175) and returns −1.
        /// </summary>
        private int GetHoveredIndex()
        {
            if (options.Count == 0) return -1;
            GetCardLayout(out double cardW, out double cardH, out double gap, out double xOffset, out double yOffset);
            double mx = api.Input.MouseX - Bounds.absX;
            double my = api.Input.MouseY - Bounds.absY;
            for (int i = 0; i < options.Count; i++)
            {
                double cx = xOffset + i * (cardW + gap);
                if (mx >= cx && mx <= cx + cardW && my >= yOffset && my <= yOffset + cardH)
                    return i;
            }
            return -1;
        }

        private void RegenerateIfNeeded()
        {
            if (api?.Render == null || cachedTexture == null) return;
            // For example, "1|-1|410|130" means card 1 is selected, nothing is hovered, and the
            // bounds are 410×130. The sizes are truncated to int, so sub-pixel resizes do not
            // trigger a repaint.
            string key = $"{selectedIndex}|{hoveredIndex}|{(int)Bounds.OuterWidth}|{(int)Bounds.OuterHeight}";
            // Also repaints when the key matches but no texture exists yet.
            if (string.Equals(cacheKey, key, StringComparison.Ordinal) && cachedTexture.TextureId > 0) return;
            cacheKey = key;

            // Cairo surfaces need a positive size, so degenerate bounds still yield a 1×1 surface.
            int w = Math.Max(1, (int)Bounds.OuterWidth);
            int h = Math.Max(1, (int)Bounds.OuterHeight);
            ImageSurface? surface = null; Context? ctx = null;
            try
            {
                surface = new ImageSurface(Format.Argb32, w, h);
                ctx = new Context(surface);
                // The background is left fully transparent; only the cards put pixels on it.
                ctx.SetSourceRGBA(0, 0, 0, 0); ctx.Paint();

                // Uses the same layout as GetHoveredIndex, so the highlighted card is the one
                // under the mouse.
                GetCardLayout(out double cardW, out double cardH, out double gap, out double xOffset, out double yOffset);

                for (int i = 0; i < options.Count; i++)
                {
                    double cx = xOffset + i * (cardW + gap);
                    bool selected = i == selectedIndex;
                    bool hovered  = i == hoveredIndex;
                    // Every card is redrawn on each regeneration, because the cards share one
                    // texture.
                    DrawCard(ctx, cx, yOffset, cardW, cardH, options[i], selected, hovered);
                }
                // Uploads the surface into cachedTexture. After this the surface and context are
                // no longer needed, which is why the finally block disposes them.
                generateTexture(surface, ref cachedTexture);
            }
            catch (Exception e)
            {
                // Clearing the key makes the next frame retry the paint. Replacing the texture
                // drops whatever partial result the old one held.
                QuestLog.Warning("system/errors", "[GuiElementModeSelector] render failed: {0}", e);
                cacheKey = null; cachedTexture?.Dispose(); cachedTexture = new LoadedTexture(api);
            }
            finally { ctx?.Dispose(); surface?.Dispose(); }
        }


        // ── Dibujo de emblemas style artefacto --------------------------
        private static void DrawEmblem(Context ctx, ModeSymbolType type, double cx, double cy, double r, RGBA color, bool selected)
        {
            // Save and Restore keep the round caps and joins, line widths and source colours from
            // leaking into the card drawing that follows the emblem.
            ctx.Save();
            ctx.LineCap = Cairo.LineCap.Round; ctx.LineJoin = Cairo.LineJoin.Round;
            // A symbol value outside these four cases draws nothing at all.
            switch (type)
            {
                case ModeSymbolType.Gate:        DrawGateEmblem(ctx, cx, cy, r, color, selected);        break;
                case ModeSymbolType.Scarab:      DrawScarabEmblem(ctx, cx, cy, r, color, selected);      break;
                case ModeSymbolType.Procession:  DrawProcessionEmblem(ctx, cx, cy, r, color, selected);  break;
                case ModeSymbolType.Retribution: DrawRetributionEmblem(ctx, cx, cy, r, color, selected); break;
            }
            ctx.Restore();
        }

        /// <summary>Emblema de Puerta: anillo con vástago y cruz.</summary>
        private static void DrawGateEmblem(Context ctx, double cx, double cy, double r,
            RGBA c, bool selected)
        {
            // Unselected emblems draw at 80% of their normal alpha; the factor is multiplied into
            // every palette colour below.
            double op = selected ? 1.0 : 0.8;

            // Fondo circular sutil
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.12);
            // Only this background disc uses the caller's colour c, at 12% alpha with radius
            // 0.85r. All the other strokes use the shared palette.
            ctx.Arc(cx, cy, r * 0.85, 0, 2 * Math.PI);
            ctx.Fill();

            // Dimensiones proporcionales
            double ringR = r * 0.22;
            // At r = 40: the ring is centred at cy − 14 with radius 8.8, the stem runs from cy −
            // 5.2 (the ring's bottom) to cy + 20, the crossbar sits at cy − 3.2 with a half-width
            // of 15.2, and the two stem lines sit at cx ± 2.
            double tipOff = cy - r * 0.35;
            double stemTop = tipOff + ringR;  // base del anillo
            double stemBot = cy + r * 0.5;    // base de la punta
            double crossY = cy - r * 0.08;
            double crossHalfW = r * 0.38;
            double stemX = cx;
            double stemHalfW = r * 0.1;

            // ── Anillo (cast) - 3 trazos separados usando NewSubPath ──
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * op);
            ctx.LineWidth = r * 0.07;

            // Círculo completo como subpath separado
            ctx.NewSubPath();
            ctx.Arc(cx, tipOff, ringR, 0, 2 * Math.PI);
            ctx.Stroke();

            // Trazo izquierdo (vertical)
            ctx.NewSubPath();
            // Two thin parallel lines, 0.05r either side of the centre, outline the stem instead
            // of one thick line.
            ctx.MoveTo(stemX - stemHalfW / 2, stemTop);
            ctx.LineTo(stemX - stemHalfW / 2, stemBot);
            ctx.Stroke();

            // Trazo derecho (vertical)
            ctx.NewSubPath();
            ctx.MoveTo(stemX + stemHalfW / 2, stemTop);
            ctx.LineTo(stemX + stemHalfW / 2, stemBot);
            ctx.Stroke();

            // Cruz - como subpath separado
            ctx.NewSubPath();
            ctx.MoveTo(cx - crossHalfW, crossY);
            ctx.LineTo(cx + crossHalfW, crossY);
            ctx.Stroke();

            // ── Punta ──
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * 0.6 * op);
            ctx.LineWidth = r * 0.02;
            ctx.NewSubPath();
            // The tip extends 0.08r below the stem's base in a darker, thinner line.
            ctx.MoveTo(cx, stemBot);
            ctx.LineTo(cx, stemBot + r * 0.08);
            ctx.Stroke();

            // ── Decoraciones internas (líneas de conexión) ──
            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * 0.4 * op);
            ctx.LineWidth = r * 0.015;
            for (int i = 0; i < 3; i++)
            {
                // Places the three rungs at 30%, 50% and 70% of the stem length. At r = 40 they
                // fall at cy + 2.36, cy + 7.4 and cy + 12.44.
                double decoY = stemTop + (stemBot - stemTop) * (0.3 + i * 0.2);
                ctx.NewSubPath();
                ctx.MoveTo(stemX - stemHalfW / 2 - r * 0.03, decoY);
                ctx.LineTo(stemX + stemHalfW / 2 + r * 0.03, decoY);
                ctx.Stroke();
            }
        }
        /// <summary>Emblema de Escarabajo: cuerpo con cabeza circular.</summary>
        private static void DrawScarabEmblem(Context ctx, double cx, double cy, double r,
            RGBA c, bool selected)
        {
            double op = selected ? 1.0 : 0.8;

            // Fondo circular sutil
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.12);
            ctx.Arc(cx, cy, r * 0.85, 0, 2 * Math.PI);
            ctx.Fill();

            // Cuerpo (arco cerrado)
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * op);
            ctx.LineWidth = r * 0.04;

            ctx.NewSubPath();
            // In Cairo angles grow toward +y, which points down on screen, so the arc from 0.15π
            // to 0.85π is the lower part of the circle. ClosePath joins its ends with a chord at
            // about cy + 0.195r, which makes a bowl shape.
            ctx.Arc(cx, cy + r * 0.05, r * 0.32, Math.PI * 0.15, Math.PI * 0.85);
            ctx.ClosePath();
            // FillPreserve keeps the path so that Stroke can outline the same bowl afterwards.
            ctx.FillPreserve();
            ctx.Stroke();

            // Segmentos del cuerpo (líneas horizontales = artefacto)
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * op);
            ctx.LineWidth = r * 0.025;
            for (int seg = 1; seg <= 2; seg++)
            {
                // Segment lines sit at cy − 0.05r and cy − 0.15r, each 0.56r wide.
                double segY = cy + r * 0.05 - (r * 0.1) * seg;
                ctx.NewSubPath();
                ctx.MoveTo(cx - r * 0.28, segY);
                ctx.LineTo(cx + r * 0.28, segY);
                ctx.Stroke();
            }

            // Cabeza circular (dorada arriba)
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * op);
            // The head spans cy − 0.42r to cy − 0.14r, and the centre line drawn last starts at
            // its lower edge.
            ctx.Arc(cx, cy - r * 0.28, r * 0.14, 0, 2 * Math.PI);
            ctx.Fill();

            // Patas (líneas cruzadas)
            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * op);
            ctx.LineWidth = r * 0.03;
            for (int side = -1; side <= 1; side += 2)
            {
                for (int leg = 0; leg < 3; leg++)
                {
                    // Legs start at cy − 0.15r, cy + 0.03r and cy + 0.21r. The tip offset (leg −
                    // 1)·0.12r tilts the front pair up and the back pair down, mirrored on both
                    // sides, for six legs in all.
                    double legY = cy - r * 0.15 + leg * r * 0.18;
                    double footX = cx + side * r * 0.28;
                    double tipX = cx + side * r * 0.5;
                    double tipY = legY + (leg - 1) * r * 0.12;
                    ctx.NewSubPath();
                    ctx.MoveTo(footX, legY);
                    ctx.LineTo(tipX, tipY);
                    ctx.Stroke();
                }
            }

            // Línea central vertical (detalle artefacto)
            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * 0.6 * op);
            ctx.LineWidth = r * 0.02;
            ctx.NewSubPath();
            ctx.MoveTo(cx, cy - r * 0.14);
            ctx.LineTo(cx, cy + r * 0.35);
            ctx.Stroke();
        }

        /// <summary>
        /// Emblema de Procesión: reloj de arena con tapas y anillo exterior.
        /// </summary>
        internal static void DrawProcessionEmblem(Context ctx, double cx, double cy, double r,
            RGBA c, bool selected)
        {
            double op = selected ? 1.0 : 0.8;

            // Fondo circular sutil
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.12);
            ctx.Arc(cx, cy, r * 0.85, 0, 2 * Math.PI);
            ctx.Fill();

            // Dimensiones proporcionales
            double topY = cy - r * 0.38;
            double midY = cy;
            double botY = cy + r * 0.38;
            double halfW = r * 0.4;

            // ── Ampollas superior e inferior ──
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.85 * op);
            // Both bulbs are built as separate closed subpaths and painted together by the single
            // Fill.
            ctx.NewSubPath();
            ctx.MoveTo(cx - halfW, topY);
            ctx.CurveTo(cx - halfW * 0.6, topY - r * 0.07, cx + halfW * 0.6, topY - r * 0.07, cx + halfW, topY);
            ctx.CurveTo(cx + halfW * 0.85, topY + r * 0.18, cx + halfW * 0.35, midY - r * 0.07, cx, midY);
            ctx.CurveTo(cx - halfW * 0.35, midY - r * 0.07, cx - halfW * 0.85, topY + r * 0.18, cx - halfW, topY);
            ctx.ClosePath();
            ctx.NewSubPath();
            ctx.MoveTo(cx - halfW, botY);
            ctx.CurveTo(cx - halfW * 0.85, botY - r * 0.18, cx - halfW * 0.35, midY + r * 0.07, cx, midY);
            ctx.CurveTo(cx + halfW * 0.35, midY + r * 0.07, cx + halfW * 0.85, botY - r * 0.18, cx + halfW, botY);
            ctx.CurveTo(cx + halfW * 0.6, botY + r * 0.07, cx - halfW * 0.6, botY + r * 0.07, cx - halfW, botY);
            ctx.ClosePath();
            ctx.Fill();

            // ── Arena ──
            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * 0.9 * op);
            ctx.NewSubPath();
            // The top sand pile reaches down to 0.1r above the neck, and the bottom pile rises
            // 0.24r from the base.
            ctx.MoveTo(cx - halfW * 0.22, topY + r * 0.05);
            ctx.CurveTo(cx - halfW * 0.3, topY + r * 0.15, cx - halfW * 0.08, midY - r * 0.1, cx, midY - r * 0.1);
            ctx.CurveTo(cx + halfW * 0.08, midY - r * 0.1, cx + halfW * 0.3, topY + r * 0.15, cx + halfW * 0.22, topY + r * 0.05);
            ctx.ClosePath();
            ctx.Fill();
            ctx.NewSubPath();
            ctx.MoveTo(cx - halfW * 0.3, botY - r * 0.02);
            ctx.CurveTo(cx - halfW * 0.38, botY - r * 0.12, cx - halfW * 0.08, botY - r * 0.24, cx, botY - r * 0.24);
            ctx.CurveTo(cx + halfW * 0.08, botY - r * 0.24, cx + halfW * 0.38, botY - r * 0.12, cx + halfW * 0.3, botY - r * 0.02);
            ctx.ClosePath();
            ctx.Fill();

            // ── Contorno ──
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * 0.9 * op);
            ctx.LineWidth = r * 0.03;
            ctx.NewSubPath();
            // Retraces the bulb curves without ClosePath. This covers the top lip and right flank
            // of the upper bulb and the whole lower bulb.
            ctx.MoveTo(cx - halfW, topY);
            ctx.CurveTo(cx - halfW * 0.6, topY - r * 0.07, cx + halfW * 0.6, topY - r * 0.07, cx + halfW, topY);
            ctx.CurveTo(cx + halfW * 0.85, topY + r * 0.18, cx + halfW * 0.35, midY - r * 0.07, cx, midY);
            ctx.Stroke();
            ctx.NewSubPath();
            ctx.MoveTo(cx - halfW, botY);
            ctx.CurveTo(cx - halfW * 0.85, botY - r * 0.18, cx - halfW * 0.35, midY + r * 0.07, cx, midY);
            ctx.CurveTo(cx + halfW * 0.35, midY + r * 0.07, cx + halfW * 0.85, botY - r * 0.18, cx + halfW, botY);
            ctx.CurveTo(cx + halfW * 0.6, botY + r * 0.07, cx - halfW * 0.6, botY + r * 0.07, cx - halfW, botY);
            ctx.Stroke();

            // ── Granos cayendo ──
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.7 * op);
            for (int i = 0; i < 3; i++)
            {
                // Three dots of radius 0.01r sit at midY − 0.06r, + 0.03r and + 0.12r, and zig-zag
                // 0.01r left and right of centre.
                double grainY = midY - r * 0.06 + i * r * 0.09;
                ctx.Arc(cx + r * 0.01 * (i % 2 == 0 ? 1 : -1), grainY, r * 0.01, 0, 2 * Math.PI);
                ctx.Fill();
            }

            // ── Tapas ──
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * op);
            ctx.LineWidth = r * 0.035;
            ctx.NewSubPath();
            // The caps are 1.4·halfW = 0.56r wide and sit exactly on the bulb tops.
            ctx.MoveTo(cx - halfW * 0.7, topY);
            ctx.LineTo(cx + halfW * 0.7, topY);
            ctx.Stroke();
            ctx.NewSubPath();
            ctx.MoveTo(cx - halfW * 0.7, botY);
            ctx.LineTo(cx + halfW * 0.7, botY);
            ctx.Stroke();

            // Anillo exterior
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * op);
            ctx.LineWidth = r * 0.05;
            // This ring at 0.62r lies inside the 0.85r background disc.
            ctx.Arc(cx, cy, r * 0.62, 0, 2 * Math.PI);
            ctx.Stroke();
        }

        /// <summary>Emblema de Retribución: amuleto con ojos y anillo exterior.</summary>
        private static void DrawRetributionEmblem(Context ctx, double cx, double cy, double r,
            RGBA c, bool selected)
        {
            double op = selected ? 1.0 : 0.8;

            // Fondo circular
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.12);
            ctx.Arc(cx, cy, r * 0.85, 0, 2 * Math.PI);
            ctx.Fill();

            // The arms rise from the body top at cy − 0.12r to tips at cx ∓ 0.30r, cy − 0.52r. The
            // body narrows to a flat base 0.16r wide at cy + 0.42r.
            double bodyTopY = cy - r * 0.12;
            double bodyBotY = cy + r * 0.42;
            double leftArmX = cx - r * 0.12;
            double rightArmX = cx + r * 0.12;
            double armTopY = cy - r * 0.52;

            // ── Cuerpo del amuleto ──
            ctx.SetSourceRGBA(GoldMid.R, GoldMid.G, GoldMid.B, GoldMid.A * op);

            // Brazos
            ctx.NewSubPath();
            // One continuous outline goes left arm, top edge, right arm, right flank, base, left
            // flank, and back to the start, so a single Fill paints both arms and the body.
            ctx.MoveTo(leftArmX - r * 0.06, bodyTopY);
            ctx.LineTo(leftArmX - r * 0.18, armTopY);
            ctx.LineTo(leftArmX + r * 0.06, bodyTopY);

            ctx.LineTo(rightArmX - r * 0.06, bodyTopY);
            ctx.LineTo(rightArmX + r * 0.18, armTopY);
            ctx.LineTo(rightArmX + r * 0.06, bodyTopY);

            // Curva ovalada del cuerpo
            ctx.CurveTo(cx + r * 0.35, cy + r * 0.05,
                        cx + r * 0.22, cy + r * 0.25,
                        cx + r * 0.08, bodyBotY);
            ctx.LineTo(cx - r * 0.08, bodyBotY);
            ctx.CurveTo(cx - r * 0.22, cy + r * 0.25,
                        cx - r * 0.35, cy + r * 0.05,
                        leftArmX - r * 0.06, bodyTopY);
            ctx.ClosePath();
            ctx.Fill();

            // Borde dorado
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.9 * op);
            ctx.LineWidth = r * 0.035;

            // Rebuilds the identical outline so that it can be stroked in a brighter gold over the
            // fill.
            ctx.NewSubPath();
            ctx.MoveTo(leftArmX - r * 0.06, bodyTopY);
            ctx.LineTo(leftArmX - r * 0.18, armTopY);
            ctx.LineTo(leftArmX + r * 0.06, bodyTopY);

            ctx.LineTo(rightArmX - r * 0.06, bodyTopY);
            ctx.LineTo(rightArmX + r * 0.18, armTopY);
            ctx.LineTo(rightArmX + r * 0.06, bodyTopY);

            ctx.CurveTo(cx + r * 0.35, cy + r * 0.05,
                        cx + r * 0.22, cy + r * 0.25,
                        cx + r * 0.08, bodyBotY);
            ctx.LineTo(cx - r * 0.08, bodyBotY);
            ctx.CurveTo(cx - r * 0.22, cy + r * 0.25,
                        cx - r * 0.35, cy + r * 0.05,
                        leftArmX - r * 0.06, bodyTopY);
            ctx.ClosePath();
            ctx.Stroke();

            // Núcleos internos (ojos)
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * op);
            // The eyes sit at cx ± 0.11r. The highlights below are shifted up by 0.02r, which puts
            // a near-white spot in the upper part of each eye.
            ctx.Arc(cx - r * 0.11, cy + r * 0.05, r * 0.045, 0, 2 * Math.PI);
            ctx.Fill();
            ctx.Arc(cx + r * 0.11, cy + r * 0.05, r * 0.045, 0, 2 * Math.PI);
            ctx.Fill();

            // Highlight en pupilas (detalle 3D)
            ctx.SetSourceRGBA(1, 1, 0.95, 0.9 * op);
            ctx.Arc(cx - r * 0.11, cy + r * 0.03, r * 0.018, 0, 2 * Math.PI);
            ctx.Fill();
            ctx.Arc(cx + r * 0.11, cy + r * 0.03, r * 0.018, 0, 2 * Math.PI);
            ctx.Fill();

            // Línea central
            ctx.SetSourceRGBA(GoldBright.R, GoldBright.G, GoldBright.B, GoldBright.A * 0.7 * op);
            ctx.LineWidth = r * 0.02;
            ctx.NewSubPath();
            // The line runs from just below the eyes down to 0.06r above the base.
            ctx.MoveTo(cx, cy + r * 0.08);
            ctx.LineTo(cx, bodyBotY - r * 0.06);
            ctx.Stroke();

            // Pequeños puntos de unión
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * 0.85 * op);
            ctx.Arc(cx - r * 0.04, bodyBotY - r * 0.03, r * 0.012, 0, 2 * Math.PI);
            ctx.Fill();
            ctx.Arc(cx + r * 0.04, bodyBotY - r * 0.03, r * 0.012, 0, 2 * Math.PI);
            ctx.Fill();

            // Anillo exterior
            ctx.SetSourceRGBA(GoldDeep.R, GoldDeep.G, GoldDeep.B, GoldDeep.A * op);
            ctx.LineWidth = r * 0.05;
            ctx.Arc(cx, cy, r * 0.62, 0, 2 * Math.PI);
            ctx.Stroke();
        }



        // ── Clicks ───────────────────────────────────────────────────────────

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            // Hit-tests the current mouse position rather than the event coordinates, using the
            // same layout as drawing.
            int idx = GetHoveredIndex();
            // Clicks on gaps or outside the cards are not marked handled, so they remain available
            // to other handlers.
            if (idx < 0) return;
            selectedIndex = idx;
            cacheKey = null;
            // The selection and repaint flag are set before the sound and the callback. A failing
            // sound is logged and does not block the callback.
            args.Handled = true;
            try { api.Gui.PlaySound("menubutton_press", false, 0.25f); }
            catch (Exception __e) { QuestLog.Swallow(__e, "system/errors", "[GuiElementModeSelector]", api); }
            // Fires even when the card that was clicked is already selected.
            onSelect?.Invoke(options[idx].id);
        }

        // ── Hover detection ──────────────────────────────────────────────────

        public override void OnMouseMove(ICoreClientAPI api, MouseEvent args)
        {
            // The sound plays only when the mouse enters a card, not when it leaves to a gap or
            // the outside.
            int newHover = GetHoveredIndex();
            if (newHover != hoveredIndex)
            {
                if (newHover >= 0)
                    try { api.Gui.PlaySound("menubutton", false, 0.12f); }
                    catch (Exception __e) { QuestLog.Swallow(__e, "system/errors", "[GuiElementModeSelector]", api); }
                hoveredIndex = newHover;
                cacheKey = null;   // invalidate cache to repaint hover state correctly
            }
        }

        // ── Cleanup ──────────────────────────────────────────────────────────

        public override void Dispose()
        {
            // The GPU texture is released before the base element is disposed.
            cachedTexture?.Dispose();
            base.Dispose();
        }

        // Palette — usar RGBA.From() para evitar decimales ambiguos
        private static readonly RGBA GoldDim    = RGBA.From(197, 137,  72, 0.45);
        /// <summary>
        /// These shared palette colours are used by all four emblem drawers. Each drawer multiplies
        /// the alpha by the selection opacity, and often by a further fade.
        /// </summary>
        private static readonly RGBA GoldMid    = RGBA.From(212, 157,  90, 0.85);
        private static readonly RGBA GoldBright = RGBA.From(227, 184, 106, 1.0);
        private static readonly RGBA GoldDeep   = RGBA.From(168, 110,  60, 0.95);
    }
}
