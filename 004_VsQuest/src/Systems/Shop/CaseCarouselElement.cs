using System;
using System.Collections.Generic;
using Cairo;
using VsQuest;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsQuest.Systems.Shop;

/// <summary>
/// Custom GuiElement for scrolling item carousel during case opening
/// Renders a horizontal scrolling list of items, with the center item highlighted
/// </summary>
public class CaseCarouselElement : GuiElement
{
    private readonly string[] sequence;
    private readonly string resultItemCode;
    private readonly string resultQualityColor;
    private readonly int caseTier;
    private readonly string caseTheme;
    private readonly int resultQuantity;
    private readonly int resultIndex;
    private readonly HashSet<string> currencyCodes;
    private readonly ICoreClientAPI capi;

    private LoadedTexture? bgTexture;
    private bool bgComposed;
    private double lastWidth;
    private double lastHeight;

    // Animation state
    public float ScrollOffset { get; set; } = 0f;
    public float TotalScroll { get; set; } = 0f;  // Total distance scrolled
    public bool ShowingResult { get; set; } = false;
    public float Time { get; set; } = 0f;

    // Rendering constants - scaled with the GUI scale
    private double CardSize => scaled(97.2);
    private double IconSize => CardSize * 0.55;              // icon inside card
    private double IconSpacing => scaled(108);
    private double CardCornerRadius => scaled(8);

    // Icon cache
    private readonly Dictionary<string, ItemStack?> iconCache = new(StringComparer.OrdinalIgnoreCase);

    // Custom icon texture cache (ARC icons not in VS item registry)
    private readonly Dictionary<string, LoadedTexture> customIconCache = new(StringComparer.OrdinalIgnoreCase);

    public CaseCarouselElement(
        ICoreClientAPI capi,
        ElementBounds bounds,
        string[] sequence,
        string resultItemCode,
        string resultQualityColor,
        int caseTier,
        string caseTheme,
        int resultQuantity,
        int resultIndex = -1,
        string[]? currencyCodes = null)
        : base(capi, bounds)
    {
        this.capi = capi;
        // A null sequence becomes empty so drawing can index it without null checks, and then
        // simply draws no cards.
        this.sequence = sequence ?? Array.Empty<string>();
        this.resultItemCode = resultItemCode;
        this.resultQualityColor = resultQualityColor;
        this.caseTier = caseTier;
        this.caseTheme = caseTheme;
        this.resultQuantity = resultQuantity;
        this.resultIndex = resultIndex;
        // An empty list is treated like null, so passing no currency codes turns the currency-only
        // rule off.
        this.currencyCodes = currencyCodes is null || currencyCodes.Length == 0
            ? null
            : new HashSet<string>(currencyCodes, StringComparer.Ordinal);

        // Initialize texture
        bgTexture = new LoadedTexture(capi);
    }

    public override void ComposeElements(Context ctxStatic, ImageSurface surfaceStatic)
    {
        // Compose background on initialization
        ComposeBackground();
    }

    /// <summary>
    /// Get background colors based on case theme (Desert, Halloween, Abyss, Default)
    /// </summary>
    private (Color bgTop, Color bgMid, Color bgBot, Color lit, Color bright, Color scan, Color accent) GetThemeColors()
    {
        // Theme matching ignores case, and a null theme uses the default palette.
        return (caseTheme ?? "").ToLowerInvariant() switch
        {
            "desert" => (
                new Color(0.18, 0.10, 0.04, 0.95),  // bgTop - dark brown
                new Color(0.08, 0.04, 0.01, 0.98),  // bgMid - darker
                new Color(0.18, 0.10, 0.04, 0.95),  // bgBot
                new Color(0.85, 0.55, 0.15, 0.20),  // lit - sandy gold
                new Color(0.85, 0.55, 0.15, 0.55),  // bright
                new Color(0.85, 0.55, 0.15, 0.04),  // scan lines
                new Color(0.70, 0.45, 0.15, 0.6)   // accent
            ),
            "halloween" => (
                new Color(0.14, 0.06, 0.02, 0.95),  // bgTop - dark brown
                new Color(0.05, 0.02, 0.01, 0.98),  // bgMid
                new Color(0.14, 0.06, 0.02, 0.95),  // bgBot
                new Color(0.95, 0.50, 0.10, 0.20),  // lit - orange
                new Color(0.95, 0.50, 0.10, 0.55),  // bright
                new Color(0.50, 0.90, 0.60, 0.05),  // scan lines - greenish
                new Color(0.80, 0.40, 0.10, 0.6)   // accent
            ),
            "abyss" => (
                new Color(0.05, 0.02, 0.08, 0.95),  // bgTop - deep dark purple
                new Color(0.02, 0.01, 0.04, 0.98),  // bgMid
                new Color(0.05, 0.02, 0.08, 0.95),  // bgBot
                new Color(0.35, 0.10, 0.60, 0.20),  // lit - purple
                new Color(0.35, 0.10, 0.60, 0.55),  // bright
                new Color(0.35, 0.10, 0.60, 0.04),  // scan lines
                new Color(0.25, 0.08, 0.45, 0.6)   // accent
            ),
            _ => (
                // Default - dark purple
                new Color(0.12, 0.06, 0.20, 0.95),  // bgTop
                new Color(0.05, 0.02, 0.12, 0.98),  // bgMid
                new Color(0.12, 0.06, 0.20, 0.95),  // bgBot
                new Color(0.55, 0.30, 0.85, 0.20),  // lit - purple accent
                new Color(0.55, 0.30, 0.85, 0.55),  // bright
                new Color(0.55, 0.30, 0.85, 0.04),  // scan lines
                new Color(0.45, 0.25, 0.70, 0.6)   // accent
            )
        };
    }

    /// <summary>
    /// Compose the background texture - dark panel with themed gradient
    /// </summary>
    private void ComposeBackground()
    {
        Bounds.CalcWorldBounds();

        // Clamped to at least 1 because a zero-sized ImageSurface cannot be created before bounds
        // are laid out.
        int w = Math.Max(1, (int)Bounds.InnerWidth);
        int h = Math.Max(1, (int)Bounds.InnerHeight);

        // Skip if size hasn't changed
        if (bgComposed && Math.Abs(lastWidth - w) < 0.5 && Math.Abs(lastHeight - h) < 0.5)
            return;

        lastWidth = w;
        lastHeight = h;

        var surface = new ImageSurface(Format.Argb32, w, h);
        var ctx = new Context(surface);

        var (bgTop, bgMid, bgBot, lit, bright, scan, accent) = GetThemeColors();

        // Dark background with vertical gradient (themed)
        using (var bgGrad = new LinearGradient(0, 0, 0, h))
        {
            bgGrad.AddColorStop(0, bgTop);
            bgGrad.AddColorStop(0.5, bgMid);
            bgGrad.AddColorStop(1, bgBot);
            ctx.SetSource(bgGrad);
            ctx.Rectangle(0, 0, w, h);
            ctx.Fill();
        }

        // Subtle glow band across the carousel center
        {
            double glowSize = scaled(120);

            double glowTop = h / 2.0 - glowSize / 2;
            using (var vGlow = new LinearGradient(0, glowTop, 0, glowTop + glowSize))
            {
                vGlow.AddColorStop(0, new Color(lit.R, lit.G, lit.B, 0));
                vGlow.AddColorStop(0.5, lit);
                vGlow.AddColorStop(1, new Color(lit.R, lit.G, lit.B, 0));
                ctx.SetSource(vGlow);
                ctx.Rectangle(0, glowTop, w, glowSize);
                ctx.Fill();
            }

            // Top and bottom edge lines
            ctx.SetSourceRGBA(bright.R, bright.G, bright.B, 0.55);
            ctx.LineWidth = scaled(1);
            ctx.MoveTo(scaled(8), glowTop);
            ctx.LineTo(w - scaled(8), glowTop);
            ctx.Stroke();
            ctx.MoveTo(scaled(8), glowTop + glowSize);
            ctx.LineTo(w - scaled(8), glowTop + glowSize);
            ctx.Stroke();
        }

        // Soft diagonal scan lines throughout (themed)
        ctx.Save();
        ctx.Rectangle(0, 0, w, h);
        ctx.Clip();
        ctx.SetSourceRGBA(scan.R, scan.G, scan.B, 0.04);
        ctx.LineWidth = scaled(2);
        // Lines run at 45 degrees (dx = h), so starting at -h and ending at w + h makes stripes
        // cover the corners as well.
        for (double x = -h; x < w + h; x += scaled(24))
        {
            ctx.MoveTo(x, 0);
            ctx.LineTo(x + h, h);
            ctx.Stroke();
        }
        ctx.Restore();

        // Outer border (themed)
        ctx.SetSourceRGBA(accent.R, accent.G, accent.B, 0.6);
        ctx.LineWidth = scaled(1.5);
        // The half-pixel offset puts the 1-pixel-wide edge on pixel centers so the border is not
        // smeared across two rows.
        ctx.Rectangle(0.5, 0.5, w - 1, h - 1);
        ctx.Stroke();

        bool ok = false;
        try
        {
            generateTexture(surface, ref bgTexture!, true);
            ok = true;
        }
        catch (Exception ex)
        {
            QuestLog.Warning("system/errors", "[CaseCarouselElement] generateTexture failed: {0}", ex);
        }

        ctx.Dispose();
        surface.Dispose();

        bgComposed = ok;
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        if (api?.Render == null) return;
        if (Bounds == null) return;
        if (bgTexture == null) return;

        // Draw background panel first
        api.Render.Render2DLoadedTexture(bgTexture, (float)Bounds.absX, (float)Bounds.absY, 50);

        // Set clipping so only the carousel area is visible
        api.Render.PushScissor(Bounds, true);

        // try/finally keeps PushScissor and PopScissor balanced even if drawing throws, so later
        // GUI rendering is not clipped.
        try
        {
            // Draw carousel items
            DrawCarousel();
        }
        finally
        {
            // Remove clipping
            api.Render.PopScissor();
        }

        // Draw center indicator - always visible outside clipping
        DrawCenterIndicator();
    }

    private void DrawCarousel()
    {
        if (api?.Render == null) return;
        if (Bounds == null) return;
        if (sequence == null || sequence.Length == 0) return;

        // Calculate center position
        double centerX = Bounds.absX + Bounds.InnerWidth / 2;
        double centerY = Bounds.absY + Bounds.InnerHeight / 2;

        // Item spacing and sizes
        double iconSize = IconSize;
        double spacing = IconSpacing;
        double cardSize = CardSize;

        // Starting item index based on scroll
        int startIdx = (int)Math.Floor(ScrollOffset);
        float fraction = ScrollOffset - startIdx;

        // Render the 7 items around the current scroll position
        double viewStart = Bounds.absX;
        double viewEnd = Bounds.absX + Bounds.InnerWidth;
        double viewTop = Bounds.absY;
        double viewBottom = Bounds.absY + Bounds.InnerHeight;

        for (int relativeOffset = -3; relativeOffset <= 3; relativeOffset++)
        {
            // The +2 shifts which sequence entries sit in the seven slots, so the card under the
            // center marker is sequence[floor(ScrollOffset) + 2], not sequence[ScrollOffset]. The
            // caller's scroll target must include this offset or the wrong card stops in the
            // middle.
            int seqIdx = startIdx + relativeOffset + 2;
            if (seqIdx < 0 || seqIdx >= sequence.Length) continue;

            string code = sequence[seqIdx];
            if (string.IsNullOrWhiteSpace(code)) continue;

            // Calculate position with scroll offset
            double offsetX = relativeOffset - fraction;
            double itemX = centerX + offsetX * spacing;

            // Centered item is rendered largest;
            // items shrink toward the edges.
            double distFromCenter = Math.Abs(itemX - centerX);
            // fadeFactor falls from 1 at the center to 0 two spacings away. Example: 1.5 spacings
            // off center gives 1 - 0.75 = 0.25, so scale = 0.78 + 0.22 * 0.25 = 0.835.
            double fadeFactor = Math.Max(0, 1.0 - (distFromCenter / spacing / 2.0));
            double scale = 0.78 + 0.22 * fadeFactor;
            double drawSize = cardSize * scale;
            double drawIconSize = iconSize * scale;
            double halfDraw = drawSize / 2;

            // Skip cards that don't fit fully inside the view
            if (itemX - halfDraw < viewStart || itemX + halfDraw > viewEnd) continue;
            if (centerY - halfDraw < viewTop || centerY + halfDraw > viewBottom) continue;

            // Check if this is the center/highlighted item
            bool isHighlighted = Math.Abs(relativeOffset - fraction) < 0.5 && ShowingResult;

            // The result icon carries the actual result amount;
            // other icons show decoy amounts.
            int displayQty = GetDisplayQuantity(seqIdx, isHighlighted, code);

            // Draw item card background
            DrawCard(itemX, centerY, drawSize, isHighlighted);

            // Render the icon (item / gear / block sprite)
            RenderIconAt(code, itemX, centerY, (float)drawIconSize, isHighlighted, displayQty);
        }
    }

    private void DrawCard(double cx, double cy, double size, bool highlighted)
    {
        double halfSize = size / 2;
        float x = (float)(cx - halfSize);
        float y = (float)(cy - halfSize);
        float s = (float)size;
        float r = (float)CardCornerRadius;

        int bgColor = highlighted
            ? HexToBgra(resultQualityColor, Math.Max(60, Math.Min(120, (int)(180 + 50 * Math.Sin(Time * 6)) / 2)))
            : Constants.Colors.ShopCardBg;

        int borderColor = highlighted
            ? HexToBgra(resultQualityColor, 220)
            : Constants.Colors.ShopCardBorder;

        api.Render.RenderRectangle(x, y, 100, s, s, bgColor);

        float bw = (float)scaled(1.5);
        api.Render.RenderRectangle(x, y, 101, s, bw, borderColor);
        api.Render.RenderRectangle(x, y + s - bw, 101, s, bw, borderColor);
        api.Render.RenderRectangle(x, y, 101, bw, s, borderColor);
        api.Render.RenderRectangle(x + s - bw, y, 101, bw, s, borderColor);
    }

    /// <summary>
    /// Center indicator - small triangular markers at the top and bottom edges,
    /// golden for mystery slots, quality-tinted once the result shows.
    /// </summary>
    private void DrawCenterIndicator()
    {
        if (api?.Render == null) return;
        if (Bounds == null) return;

        double centerX = Bounds.absX + Bounds.InnerWidth / 2;
        double topY = Bounds.absY + scaled(10);
        double bottomY = Bounds.absY + Bounds.InnerHeight - scaled(10);

        double pulse = 0.7 + 0.3 * Math.Sin(Time * 5);
        int color = ShowingResult
            ? HexToBgra(resultQualityColor, (int)(255 * pulse))
            : ColorUtil.ColorFromRgba(255, 215, 0, (int)(220 * pulse));  // Gold for mystery slots

        float markerSize = (float)scaled(10);

        // Top marker - narrows downward toward the center
        for (int i = 0; i < markerSize; i++)
        {
            float rowWidth = (markerSize - i) * 2f;
            api.Render.RenderRectangle((float)(centerX - (markerSize - i)), (float)(topY + i), 200, rowWidth, 1, color);
        }

        // Bottom marker - narrows upward toward the center
        for (int i = 0; i < markerSize; i++)
        {
            float rowWidth = (markerSize - i) * 2f;
            api.Render.RenderRectangle((float)(centerX - (markerSize - i)), (float)(bottomY - i), 200, rowWidth, 1, color);
        }
    }

    /// <summary>
    /// Quantity to show on a carousel icon. The result icon shows the actual
    /// amount the player wins; other icons roll a random amount purely as
    /// spectacle. When currency codes are given, only currency icons get a
    /// random amount and all other icons show 1.
    /// </summary>
    private int GetDisplayQuantity(int seqIdx, bool isResultSlot, string code)
    {
        // The result slot always shows at least 1, even for a zero or negative resultQuantity.
        // seqIdx == resultIndex also catches the result card before ShowingResult is set.
        if (isResultSlot || seqIdx == resultIndex) return Math.Max(1, resultQuantity);

        // A null currencyCodes (none given or empty) means every non-result card gets a random
        // amount. A non-empty set limits decoy amounts to the listed codes, matched
        // case-sensitively.
        if (currencyCodes is not null && !currencyCodes.Contains(code))
            return 1;

        // Deterministic pseudo-random per (position, item) so icons don't flicker between frames,
        // but still differ from the real result amount.
        int maxQty = Math.Max(resultQuantity + 5, 10);
        // Hash of position plus result code and theme gives the same decoy amount on every frame,
        // so counts stay steady as a card moves. unchecked lets the multiply wrap instead of
        // throwing.
        int seed = unchecked(seqIdx * 16777619 + (resultItemCode?.GetHashCode() ?? 0) + (caseTheme?.GetHashCode() ?? 0));
        // Range is 1 to maxQty-1. Example: resultQuantity 3 gives maxQty 10, so decoys are 1..9.
        // Math.Abs of int.MinValue would throw, so the seed mix matters.
        int rand = 1 + (Math.Abs(seed) % (maxQty - 1));
        // Don't accidentally match the result count (would read as bad UX).
        if (rand == resultQuantity) rand = (rand % maxQty) + 1;
        return rand;
    }

    /// <summary>
    /// Render item icon at specific position with custom size. When quantity > 1,
    /// the ItemStack stack count drives the built-in stack-size overlay.
    /// </summary>
    private void RenderIconAt(string code, double x, double y, float size, bool isResultSlot, int quantity)
    {
        if (api?.Render == null) return;
        if (string.IsNullOrWhiteSpace(code)) return;

        ItemStack? stack = GetIconStack(code, quantity);
        if (stack is not null)
        {
            var slot = new DummySlot(stack);
            // Render item/block into the carousel card. RenderItemstackToGui paints the
            // stack-size overlay in the corner automatically when stack.StackSize > 1.
            try
            {
                api.Render.RenderItemstackToGui(slot, x, y, 500d, size, -1, true, false, false);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[CaseCarouselElement] RenderIconAt failed: {0}", ex);
            }
            return;
        }

        // Fall back to a custom ARC icon from the registry.
        if (ArcanumLib.Gui.Icons.CustomIconRegistry.TryGet(code, out var renderer))
        {
            RenderCustomIconAt(code, renderer, x, y, size, quantity);
            return;
        }

        // Unknown code: show gear placeholder so the slot never looks empty.
        var fallback = GetIconStack("game:gear-temporal", quantity);
        if (fallback is not null)
        {
            var slot = new DummySlot(fallback);
            try { api.Render.RenderItemstackToGui(slot, x, y, 500d, size, -1, true, false, false); } catch (Exception ex) { QuestLog.Warning("system/errors", "[CaseCarouselElement] RenderIconAt fallback failed: {0}", ex); }
        }
    }

    /// <summary>
    /// Render a custom ARC icon via CustomIconRegistry, compositing the quantity
    /// count as a badge when quantity > 1.
    /// </summary>
    private void RenderCustomIconAt(string code, ArcanumLib.Gui.Icons.ICustomIconRenderer renderer, double x, double y, float size, int quantity)
    {
        if (capi == null || renderer is null) return;

        // The count is baked into the texture, so every quantity needs its own cache entry. A
        // plain code key holds the single-item version.
        string cacheKey = quantity > 1 ? $"{code}:qty{quantity}" : code;
        if (!customIconCache.TryGetValue(cacheKey, out LoadedTexture? tex) || tex == null)
        {
            int texSize = 64;
            var surface = new ImageSurface(Format.Argb32, texSize, texSize);
            var ctx = new Context(surface);
            // Source operator with a transparent color clears the surface to full transparency
            // before drawing. Over is then restored so later drawing blends normally.
            ctx.SetSourceRGBA(0, 0, 0, 0);
            ctx.Operator = Operator.Source;
            ctx.Paint();
            ctx.Operator = Operator.Over;
            renderer.Draw(ctx, texSize / 2.0, texSize / 2.0, texSize * 0.38);

            if (quantity > 1)
            {
                string countText = quantity.ToString();
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(texSize * 0.30);
                TextExtents ext = ctx.TextExtents(countText);
                // The badge sits in the top-right corner, 6 px from the right edge, inside a 64 px
                // texture.
                double cx = texSize - ext.Width - 6;
                double cy = ext.Height + 5;
                ctx.SetSourceRGBA(0, 0, 0, 0.75);
                ctx.Arc(cx + ext.Width / 2.0, cy - ext.Height / 2.0, ext.Width / 2.0 + 4, 0, 2 * Math.PI);
                ctx.Fill();
                ctx.SetSourceRGBA(1, 1, 1, 1);
                ctx.MoveTo(cx, cy);
                ctx.ShowText(countText);
            }

            tex = new LoadedTexture(capi);
            capi.Gui.LoadOrUpdateCairoTexture(surface, true, ref tex);
            surface.Dispose();
            ctx.Dispose();
            customIconCache[cacheKey] = tex;
        }

        if (tex == null) return;
        float half = size / 2f;
        api.Render.Render2DTexture(tex.TextureId, (float)(x - half), (float)(y - half),
            size, size, 500, null);
    }

    /// <summary>
    /// Get ItemStack for rendering, with caching. When quantity > 1 we embed the
    /// count in the cache key so different quantities get distinct stacks.
    /// </summary>
    private ItemStack? GetIconStack(string itemCode, int quantity)
    {
        if (string.IsNullOrWhiteSpace(itemCode)) return null;
        if (api?.World == null) return null;
        quantity = Math.Max(1, quantity);

        // Cache full key includes quantity so icons with different counts each get their own stack
        string cacheKey = quantity > 1 ? $"{itemCode}:x{quantity}" : itemCode;
        if (iconCache.TryGetValue(cacheKey, out ItemStack? cached))
            return cached;

        try
        {
            // Codes without a domain default to the "game" domain. Items are tried before blocks.
            AssetLocation loc = itemCode.Contains(":") ? new AssetLocation(itemCode) : AssetLocation.Create(itemCode, "game");
            CollectibleObject? collectible = api.World.GetItem(loc);
            if (collectible == null)
            {
                // Try as block
                collectible = api.World.GetBlock(loc);
            }

            if (collectible != null)
            {
                var stack = new ItemStack(collectible, quantity);
                iconCache[cacheKey] = stack;
                return stack;
            }
        }
        catch (Exception ex)
        {
            // Icon lookup failure falls back to placeholder
            QuestLog.Warning("system/errors", "[CaseCarouselElement] GetIconStack failed for '{0}': {1}", itemCode, ex);
        }

        return null;
    }

    /// <summary>
    /// Convert hex color string to BGRA int
    /// </summary>
    private int HexToBgra(string hex, int alpha)
    {
        if (string.IsNullOrWhiteSpace(hex)) return ColorUtil.ColorFromRgba(255, 255, 255, alpha);

        // Only six-digit RRGGBB is accepted, with an optional '#'. Any other length, or bad hex
        // digits, falls back to white with the requested alpha.
        if (hex.StartsWith("#")) hex = hex.Substring(1);
        if (hex.Length != 6) return ColorUtil.ColorFromRgba(255, 255, 255, alpha);

        try
        {
            int r = Convert.ToInt32(hex.Substring(0, 2), 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            return ColorUtil.ColorFromRgba(r, g, b, alpha);
        }
        catch (Exception ex)
        {
            QuestLog.Warning("system/errors", "[CaseCarouselElement] HexToBgra failed for hex='{0}': {1}", hex, ex);
            return ColorUtil.ColorFromRgba(255, 255, 255, alpha);
        }
    }

    public override void Dispose()
    {
        bgTexture?.Dispose();
        bgTexture = null;
        // Every cached custom icon texture belongs to this element and is released here along with
        // the background.
        foreach (var tex in customIconCache.Values) tex?.Dispose();
        customIconCache.Clear();
        base.Dispose();
    }
}
