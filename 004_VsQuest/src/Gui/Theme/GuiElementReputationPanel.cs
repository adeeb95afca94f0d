using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsQuest.Gui.Theme
{
    /// <summary>
    /// Native Cairo (non-HTML) faction reputation panel. Renders a header card
    /// (rank name + counter + progress bar to the next rank) and a vertical
    /// list of clickable reward rows. Per-row interactivity uses Y-hit detection
    /// against the panel bounds — no nested LoadedHtmlElements for clickability.
    /// </summary>
    public class GuiElementReputationPanel : GuiElement
    {
        // ---------------------------------------------------------------------
        // Geometry constants — scaled() values, computed at draw time.
        // ---------------------------------------------------------------------
        private double HeaderHeight => scaled(72f);
        private double HeaderGap => scaled(10f);
        private double RowHeight => scaled(58f);
        private double RowSpacing => scaled(5f);
        private double IconSize => scaled(22f);
        private double IconCircleR => scaled(22f);
        private double IconCenterX => scaled(34f);
        private double TextStartX => scaled(60f);
        private double PillW => scaled(82f);
        private double PillH => scaled(20f);
        private double PillPadRight => scaled(10f);

        // ---------------------------------------------------------------------
        // State
        // ---------------------------------------------------------------------
        private List<ReputationRewardCard> rewards;
        private readonly Action<string> onRewardClicked;

        /// <summary>Cached cairo→GL texture of the entire bg + non-interactive content.</summary>
        private LoadedTexture cardsTexture;

        /// <summary>
        /// Cached hover-highlight texture drawn over the hovered row.
        /// Regenerated only when the row size changes, never on every frame.
        /// </summary>
        private LoadedTexture _hoverOverlayTexture;
        private int _hoverOverlayW;
        private int _hoverOverlayH;

        /// <summary>
        /// Cached absolute origin of this panel, computed once per layout via EnsureBounds().
        /// </summary>
        private double _absX;
        private double _absY;
        private double _innerH;
        private bool _boundsCached;

        private void EnsureBounds()
        {
            // The absolute origin and inner height stay frozen until _boundsCached is reset.
            // SetData and ComposeElements reset it; anything else that moves the panel must do the
            // same or hit-testing and icons will drift.
            if (_boundsCached) return;
            Bounds.CalcWorldBounds();
            _absX = Bounds.absX;
            _absY = Bounds.absY;
            _innerH = Bounds.InnerHeight;
            _boundsCached = true;
        }
        private string rankName;
        private int repValue;
        private int curRankMin;
        private int nextRankMin;
        private string nextRankName;

        // Hover state — Id of the row under the mouse, or null.
        private string hoveredId;

        // Scroll state — vertical pixel offset applied to row positions and clamped
        // so the user can never scroll past the bottom of the content.
        private double scrollY;
        private double maxScrollY;

        // ---------------------------------------------------------------------
        // Open-animation accumulator: rises from 0 to 1 over 0.25s after the
        // panel first appears.
        // ---------------------------------------------------------------------
        private float openAccum;

        // ---------------------------------------------------------------------
        // Tooltip elements, cached per tooltip text.
        // ---------------------------------------------------------------------
        private GuiElementHoverText activeTooltipElem;
        private string lastTooltipText;

        // Static background style for tooltips.
        private static readonly TextBackground TooltipBg = new TextBackground()
        {
            Padding   = 5,
            Radius    = 1.0,
            FillColor   = GuiStyle.DialogStrongBgColor,
            BorderColor = GuiStyle.DialogBorderColor,
            BorderWidth = 3.0,
            Shade     = false
        };

        public GuiElementReputationPanel(ICoreClientAPI capi,
                                         ElementBounds bounds,
                                         Action<string> onRewardClicked) : base(capi, bounds)
        {
            this.onRewardClicked = onRewardClicked;
            this.rewards = new List<ReputationRewardCard>();
            cardsTexture = new LoadedTexture(capi);
        }

        // Icon-stack cache — per-frame icon rendering only does a dict lookup
        // (and only falls back to actually-resolve on the first miss).
        private readonly Dictionary<string, ItemStack> iconStacks = new Dictionary<string, ItemStack>(StringComparer.OrdinalIgnoreCase);

        // Per-icon DummySlot wrapper used by api.Render.RenderItemstackToGui, cached so
        // no slot is allocated per visible icon per frame.
        private readonly Dictionary<string, DummySlot> _slotCache = new Dictionary<string, DummySlot>(StringComparer.OrdinalIgnoreCase);

        // Tooltip elements keyed by their rich text.
        private readonly Dictionary<string, GuiElementHoverText> tooltipCache = new Dictionary<string, GuiElementHoverText>(StringComparer.Ordinal);

        /// <summary>
        /// Sets the panel content.
        /// </summary>
        public void SetData(string rankName,
                            int repValue,
                            int curRankMin,
                            int nextRankMin,
                            string nextRankName,
                            List<ReputationRewardCard> rewards)
        {
            this.rankName = rankName ?? "";
            this.repValue = repValue;
            this.curRankMin = curRankMin;
            this.nextRankMin = nextRankMin;
            this.nextRankName = nextRankName ?? "";
            this.rewards = rewards ?? new List<ReputationRewardCard>();
            // Bust all caches that depend on the data:
            //   • iconStacks  — resolved item stacks per item-code.
            //   • _slotCache  — wraps the per-icon ItemStack across renders.
            //   • tooltipCache — tooltip elements per tooltip text.
            //   • _boundsCached — layout flag; redraws recompute Bounds.
            iconStacks.Clear();
            _slotCache.Clear();
            ClearTooltipCache();
            // scrollY is reset before UpdateScrollLimits, so new content always opens at the top.
            // WarmCaches runs before RegenerateTexture so the first frame finds tooltip elements
            // and icon stacks already built.
            _boundsCached = false;
            scrollY = 0;
            UpdateScrollLimits();
            WarmCaches();
            RegenerateTexture();
        }

        /// <summary>Top of the scrollable rows area (in panel-local space).</summary>
        private double ListAreaTop => HeaderHeight + HeaderGap;
        /// <summary>Height of the scrollable rows area (everything below the header).</summary>
        private double ListAreaHeight => Math.Max(0, (Bounds.InnerHeight) - ListAreaTop);

        /// <summary>Total height required for all rows + their padding (without top gap).</summary>
        private double RowsTotalHeight()
        {
            double h = scaled(4);
            // Each row adds a trailing RowSpacing, including the last one. The total is therefore
            // 4 + n × (RowHeight + RowSpacing); with the unscaled values and 3 rows that is 4 + 3
            // × 63 = 193.
            for (int i = 0; i < rewards.Count; i++) h += RowHeight + RowSpacing;
            return h;
        }

        /// <summary>Recompute scroll bounds and clamp the current scroll value.</summary>
        private void UpdateScrollLimits()
        {
            double total = RowsTotalHeight();
            // Zero whenever all rows fit in the list area, so short lists never scroll.
            // ListAreaHeight reads Bounds.InnerHeight, so this has to run again after bounds
            // change, as ComposeElements does.
            maxScrollY = Math.Max(0, total - ListAreaHeight);
            if (scrollY > maxScrollY) scrollY = maxScrollY;
            if (scrollY < 0) scrollY = 0;
        }

        // ---------------------------------------------------------------------
        // GuiElement API
        // ---------------------------------------------------------------------
        public override void ComposeElements(Context ctxStatic, ImageSurface surfaceStatic)
        {
            // Runs again on every compose, so a resized dialog gets new scroll limits and a
            // texture matching the new InnerWidth and InnerHeight.
            _boundsCached = false; // re-measure on next draw with the new bounds
            UpdateScrollLimits();
            RegenerateTexture();
        }

        // Scroll-handler regen — queued once via EnqueueMainThreadTask.
        private bool _scrollRegenQueued;

        public override void RenderInteractiveElements(float deltaTime)
        {
            // Without ParentBounds the world position cannot be computed, so the panel renders
            // nothing until it is parented.
            if (cardsTexture == null || Bounds?.ParentBounds == null) return;

            EnsureBounds();

            // Open-animation accumulator.
            if (openAccum < 1f) openAccum = Math.Min(1f, openAccum + deltaTime * 4f);

            // Hover detection — mouse position → row id.
            string newHover = null;
            try
            {
                // Hover is only resolved while the mouse is inside the panel. Moving the cursor
                // out clears hoveredId on this frame.
                if (Bounds.PointInside((double)api.Input.MouseX, (double)api.Input.MouseY))
                    newHover = GetRowIdAt(api.Input.MouseY);
            }
            catch (Exception _e)
            {
                QuestLog.Warning("system/errors", "[GuiElementReputationPanel] non-critical GUI operation failed: {0}", _e);
            }

            if (!string.Equals(newHover, hoveredId, StringComparison.Ordinal))
            {
                hoveredId = newHover;
            }

            double ax = _absX, ay = _absY;
            // One cached GL texture holds the static background/content; icons are
            // drawn separately via api.Render.RenderItemstackToGui.
            api.Render.Render2DLoadedTexture(cardsTexture, (float)ax, (float)ay, 50f);

            if (!string.IsNullOrWhiteSpace(hoveredId))
            {
                int hIdx = rewards.FindIndex(r => string.Equals(r?.Id, hoveredId, StringComparison.Ordinal));
                if (hIdx >= 0)
                {
                    ReputationRewardCard hr = rewards[hIdx];
                    if (hr != null)
                    {
                        EnsureHoverOverlayTexture();
                        // Same row pitch as GetRowIdAt and DrawRewardRows: the 4-unit top inset
                        // plus index × (RowHeight + RowSpacing). With the unscaled values 58 + 5,
                        // row 2 starts at 4 + 2 × 63 = 130 below ListAreaTop, before scrollY is
                        // subtracted. If the layouts diverge, the overlay lands on the wrong card.
                        double rowY = ListAreaTop + scaled(4) + hIdx * (RowHeight + RowSpacing) - scrollY;
                        // Rows scrolled above the list area or below the panel are skipped. A
                        // partly visible row still gets the full-height overlay.
                        if (rowY + RowHeight >= ListAreaTop && rowY < _innerH)
                        {
                            api.Render.Render2DLoadedTexture(_hoverOverlayTexture, (float)ax, (float)(ay + rowY), 50f);
                        }
                    }
                }
            }

            // Draw reward icons on top of the panel cache, respecting scroll offsets.
            RenderRewardIcons();
            
            RenderTooltip(deltaTime);
        }

        /// <summary>
        /// Drives the rich tooltip for the currently hovered row. Tooltip elements
        /// come from the per-text cache. Scissoring is switched off while the
        /// tooltip renders so it can draw outside the panel rect.
        /// </summary>
        private void RenderTooltip(float deltaTime)
        {
            ReputationRewardCard hoveredCard = null;
            if (!string.IsNullOrWhiteSpace(hoveredId))
            {
                hoveredCard = rewards.Find(r => string.Equals(r?.Id, hoveredId, StringComparison.Ordinal));
            }

            string text = hoveredCard?.TooltipRichText;
            if (string.IsNullOrWhiteSpace(text))
            {
                // Hiding the previous element matters because tooltips are cached and shared. If a
                // stale one stayed visible, it would keep drawing for a row no longer hovered.
                activeTooltipElem?.SetVisible(false);
                activeTooltipElem = null;
                lastTooltipText = null;
                return;
            }

            // Swap the visible tooltip element only when target text changed.
            if (!string.Equals(lastTooltipText, text, StringComparison.Ordinal))
            {
                activeTooltipElem?.SetVisible(false);
                lastTooltipText = text;
                activeTooltipElem = GetTooltipElem(text);
            }

            if (activeTooltipElem == null) return;
            activeTooltipElem.SetVisible(true);

            // Scissoring is only toggled when a scissor is active, and it is turned back on even
            // if the tooltip render throws, because that exception is caught in between.
            bool insideScissor = api.Render.ScissorStack.Count > 0;
            if (insideScissor) api.Render.GlScissorFlag(false);
            try { activeTooltipElem.RenderInteractiveElements(deltaTime); }
            catch (Exception _e) { QuestLog.Warning("system/errors", "[GuiElementReputationPanel] non-critical GUI operation failed: {0}", _e); }
            if (insideScissor) api.Render.GlScissorFlag(true);
        }

        private GuiElementHoverText GetTooltipElem(string text)
        {
            // The cache is keyed by the exact rich text with ordinal comparison. Rewards with
            // identical tooltip text share one element.
            if (tooltipCache.TryGetValue(text, out var e)) return e;

            ElementBounds childBounds = ElementBounds.Fixed(0, 0, 1, 1);
            // The bounds are a 1×1 placeholder under ElementBounds.Empty. Position comes from
            // SetFollowMouse and width from SetAutoWidth, capped by the 360 max width passed in.
            childBounds.ParentBounds = ElementBounds.Empty;

            e = new GuiElementHoverText(api, text,
                Vintagestory.API.Client.CairoFont.WhiteSmallText(),
                360, childBounds, TooltipBg);
            e.SetAutoDisplay(false);
            e.SetAutoWidth(true);
            e.SetFollowMouse(true);
            e.SetVisible(false);

            tooltipCache[text] = e;
            return e;
        }

        /// <summary>Disposes and clears every cached tooltip element.</summary>
        private void ClearTooltipCache()
        {
            foreach (var te in tooltipCache.Values)
            {
                te?.Dispose();
            }
            tooltipCache.Clear();
            // The active element was disposed along with the cache, so the references are dropped.
            // The next frame then rebuilds through GetTooltipElem instead of rendering a disposed
            // element.
            activeTooltipElem = null;
            lastTooltipText = null;
        }

        /// <summary>
        /// Warms the per-row caches up front: tooltip elements, icon ItemStacks
        /// and their DummySlots.
        /// </summary>
        private void WarmCaches()
        {
            if (rewards == null) return;
            foreach (ReputationRewardCard r in rewards)
            {
                if (r == null) continue;

                if (!string.IsNullOrWhiteSpace(r.TooltipRichText))
                {
                    try { GetTooltipElem(r.TooltipRichText); }
                    catch (Exception _e) { QuestLog.Warning("system/errors", "[GuiElementReputationPanel] non-critical GUI operation failed: {0}", _e); }
                }

                if (!string.IsNullOrWhiteSpace(r.IconItemCode))
                {
                    try
                    {
                        ItemStack stack = GetIconStack(r.IconItemCode);
                        // Slots are only created for stacks that resolved. Codes that resolve to
                        // nothing stay out of both caches and are retried on each lookup.
                        if (stack != null && !_slotCache.ContainsKey(r.IconItemCode))
                        {
                            _slotCache[r.IconItemCode] = new DummySlot(stack);
                        }
                    }
                    catch (Exception _e) { QuestLog.Warning("system/errors", "[GuiElementReputationPanel] non-critical GUI operation failed: {0}", _e); }
                }
            }
        }

        /// <summary>
        /// Renders reward item icons directly on top of the panel cache, respecting scroll offsets.
        /// Uses <c>api.Render.RenderItemstackToGui</c>, centred vertically on each row.
        /// DummySlot wrappers are cached per item-code so we don't allocate per icon per frame.
        /// </summary>
        private void RenderRewardIcons()
        {
            if (rewards == null || rewards.Count == 0) return;

            EnsureBounds();
            double iconW = IconSize;

            // This is the running offset for the row top, starting at the same 4-unit inset as the
            // other row layouts. It is not a gap size.
            double rowSpacing = scaled(4);
            double cx = _absX;
            double cy = _absY;
            double ih = _innerH;

            for (int i = 0; i < rewards.Count; i++)
            {
                ReputationRewardCard rw = rewards[i];
                // Scroll offset applied to absolute row top.
                double rowTop = ListAreaTop + rowSpacing - scrollY;
                rowSpacing += RowHeight + RowSpacing;

                // Skip rows fully outside visible list area.
                if (rowTop + RowHeight < ListAreaTop || rowTop > ih) continue;

                // Skip icon if row is mostly outside the visible area (avoids drawing floating icons outside the panel container)
                double rowCenterY = cy + rowTop + RowHeight / 2d;
                // The icon is drawn only if the row's vertical centre is inside the list area. A
                // half-scrolled row can show its card with no icon, which keeps icons from
                // floating over the header.
                if (rowCenterY < cy + ListAreaTop || rowCenterY > cy + ih) continue;

                if (string.IsNullOrWhiteSpace(rw?.IconItemCode)) continue;

                ItemStack stack = GetIconStack(rw.IconItemCode);
                if (stack == null) continue;

                // The icon is positioned at IconCenterX inside the row and vertically on the row's
                // centre line, matching the tinted circle DrawRewardRow puts at the same X.
                double left = cx + IconCenterX;
                double cyMid = cy + rowTop + RowHeight / 2d;
                DummySlot slot;
                // Lazily fills _slotCache for stacks resolved after WarmCaches, so a DummySlot is
                // allocated at most once per item code until SetData clears the cache.
                if (!_slotCache.TryGetValue(rw.IconItemCode, out slot))
                {
                    slot = new DummySlot(stack);
                    _slotCache[rw.IconItemCode] = slot;
                }
                api.Render.RenderItemstackToGui(slot,
                    left, cyMid,
                    500.0, (float)iconW, -1,
                    /*shading*/ true, /*rotate/scissor*/ false, /*tex-filtering*/ false);
            }
        }

        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (Bounds?.ParentBounds == null) return;
            if (!Bounds.PointInside(args.X, args.Y)) return;

            string row = GetRowIdAt(args.Y);
            // Clicks that fall in the header, between rows or below the last row are passed to the
            // base handler, so a spacing gap never reports a reward.
            if (!string.IsNullOrWhiteSpace(row))
            {
                onRewardClicked?.Invoke(row);
                args.Handled = true;
                return;
            }
            base.OnMouseUpOnElement(api, args);
        }

        public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
        {
            if (Bounds == null || !Bounds.PointInside(api.Input.MouseX, api.Input.MouseY)) return;

            double stepPx = RowHeight + RowSpacing;
            // args.deltaPrecise is subtracted, so a positive wheel delta moves the content toward
            // the top. Each notch moves one full row pitch, and the result is clamped to
            // 0..maxScrollY.
            scrollY = Math.Max(0, Math.Min(maxScrollY, scrollY - args.deltaPrecise * stepPx));
            args.SetHandled();

            // Queue a single main-thread regen tick — collapses bursty wheel deltas
            // into one regenerate.
            if (_scrollRegenQueued) return;
            _scrollRegenQueued = true;
            api.Event.EnqueueMainThreadTask(() =>
            {
                _scrollRegenQueued = false;
                RegenerateTexture();
            }, "brinevan-reputation-scroll-regen");
        }

        // ---------------------------------------------------------------------
        // Hit detection — translate Y into a row index then map to reward id.
        // No nested children — clickability derived from panel bounds.
        // ---------------------------------------------------------------------
        private string GetRowIdAt(int mouseY)
        {
            if (rewards == null || rewards.Count == 0) return null;
            EnsureBounds();
            // Translate mouse Y from screen space back down through scroll offset
            // to figure out which row is actually under the cursor.
            if (mouseY - _absY < ListAreaTop) return null;
            double localY = mouseY - _absY - ListAreaTop + scrollY - scaled(4);
            if (localY < 0) return null;
            double pitch = RowHeight + RowSpacing;
            int idx = (int)(localY / pitch);
            if (idx < 0 || idx >= rewards.Count) return null;
            // Within row strip?
            double intraRow = localY - (idx * pitch);
            // Points in the RowSpacing strip between two cards map to no row, so clicks and hovers
            // there select nothing.
            if (intraRow > RowHeight) return null; // caught in spacing-only gap
            return rewards[idx]?.Id;
        }

        // ---------------------------------------------------------------------
        // Cairo render
        // ---------------------------------------------------------------------
        private void RegenerateTexture()
        {
            Bounds.CalcWorldBounds();

            // Clamped to at least 1 px because ImageSurface needs a positive size before the panel
            // has been laid out.
            int width = Math.Max(1, (int)Bounds.InnerWidth);
            int height = Math.Max(1, (int)Bounds.InnerHeight);

            using (var surface = new ImageSurface(Format.Argb32, width, height))
            using (var ctx = new Context(surface))
            {
                ctx.SetSourceRGBA(0, 0, 0, 0);
                ctx.Paint();

                DrawHeader(ctx, width);
                DrawRewardRows(ctx, width, height);

                // Without the render API the surface is still drawn but thrown away. The return
                // inside the using blocks still disposes the surface and context.
                if (api?.Render == null) return;
                try
                {
                    generateTexture(surface, ref cardsTexture, true);
                }
                catch
                {
                    cardsTexture?.Dispose();
                    cardsTexture = new LoadedTexture(api);
                }
            }
        }

        /// <summary>
        /// Creates / re-creates the cached hover-highlight texture: a single-row
        /// translucent rounded rect with a silver outline, drawn over the hovered
        /// row. No-op while the cached texture already matches the row size.
        /// </summary>
        private void EnsureHoverOverlayTexture()
        {
            int width = Math.Max(1, (int)Bounds.InnerWidth);
            int height = Math.Max(1, (int)RowHeight);

            // The overlay is only rebuilt when the panel width or the scaled row height changes.
            // Hover moves themselves never regenerate it.
            if (_hoverOverlayTexture != null && _hoverOverlayW == width && _hoverOverlayH == height) return;

            _hoverOverlayTexture?.Dispose();
            _hoverOverlayTexture = new LoadedTexture(api);
            _hoverOverlayW = width;
            _hoverOverlayH = height;

            using (var surface = new ImageSurface(Format.Argb32, width, height))
            using (var ctx = new Context(surface))
            {
                ctx.SetSourceRGBA(0, 0, 0, 0);
                ctx.Paint();

                // Highlight rect around the row.
                double localPad = scaled(2);
                double localW = width - scaled(4);
                double radius = scaled(8);
                ArcanumGuiTheme.FillRoundedRect(ctx, localPad, 0, localW, height, radius,
                    ArcanumGuiTheme.SurfaceCardHover.WithAlpha(0.6));
                ArcanumGuiTheme.StrokeRoundedRect(ctx, localPad + 0.5, 0.5, localW - 1.0, height - 1.0, radius,
                    ArcanumGuiTheme.BorderSilver.WithAlpha(0.6), scaled(1));

                try
                {
                    generateTexture(surface, ref _hoverOverlayTexture, true);
                }
                catch
                {
                    _hoverOverlayTexture?.Dispose();
                    _hoverOverlayTexture = new LoadedTexture(api);
                }
            }
        }

        /// <summary>
        /// Header (rank + counter) + progress bar, all in one area.
        /// </summary>
        private void DrawHeader(Context ctx, int width)
        {
            double radius = scaled(8);
            double margin = scaled(2);
            double px = margin, py = 0;
            double rectW = width - scaled(4);
            double rectH = HeaderHeight;

            // Header container in the Arcanum silver/high-depth style.
            ArcanumGuiTheme.DrawCardBackground(ctx, margin, py, rectW, rectH, radius, ArcanumGuiTheme.SurfaceCard, ArcanumGuiTheme.SurfaceElevated, ArcanumGuiTheme.BorderShadow.WithAlpha(0.65), scaled(1), ArcanumGuiTheme.BorderSilver.WithAlpha(0.55), scaled(1));

            // Rank title.
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, 1);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(18));
            string title = string.IsNullOrWhiteSpace(rankName) ? Lang.Get("brinevan:reputation-default-title") : rankName;
            ctx.MoveTo(px + scaled(18), py + scaled(28));
            ctx.ShowText(title);

            // Counter (right aligned at top).
            ctx.SetSourceRGBA(ArcanumGuiTheme.Accent.R, ArcanumGuiTheme.Accent.G, ArcanumGuiTheme.Accent.B, 1);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(20));
            string counter = repValue.ToString();
            TextExtents counterExt = ctx.TextExtents(counter);
            ctx.MoveTo(px + rectW - scaled(18) - counterExt.Width, py + scaled(30));
            ctx.ShowText(counter);

            // Progress bar to next rank.
            double barY = py + scaled(44);
            double barW = rectW - scaled(36);
            double barH = scaled(10);
            double barX = px + scaled(18);

            // Track.
            ArcanumGuiTheme.FillRoundedRect(ctx, barX, barY, barW, barH, barH / 2.0, ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.7));
            ArcanumGuiTheme.StrokeRoundedRect(ctx, barX + 0.5, barY + 0.5, barW - 1.0, barH - 1.0, barH / 2.0, ArcanumGuiTheme.BorderShadow.WithAlpha(0.6), 1);

            // Fill — clamp 0..1.
            double fillFraction;
            // Equal or inverted thresholds mean there is no next rank. The bar shows full, and
            // that case also switches the right label to the max-rank text.
            if (nextRankMin > curRankMin)
            {
                // Progress inside the current band. For example, repValue 150 with bounds 100 and
                // 300 gives (150 − 100) / 200 = 0.25, and values outside the band clamp to 0 or 1.
                fillFraction = (repValue - curRankMin) / (double)(nextRankMin - curRankMin);
                if (fillFraction < 0) fillFraction = 0;
                if (fillFraction > 1) fillFraction = 1;
            }
            else
            {
                fillFraction = 1.0; // already at cap
            }

            double fillW = fillFraction * 1.0;
            // The fill is never narrower than barH, so at 0 % it still shows a round cap the
            // height of the bar.
            double fillWidth = Math.Max(barH, barW * fillW);
            ArcanumGuiTheme.FillRoundedRectHorizontalGradient(ctx, barX, barY, fillWidth, barH, barH / 2.0,
                ArcanumGuiTheme.AccentDim.WithAlpha(0.95), ArcanumGuiTheme.Accent.WithAlpha(0.95));

            // Range markers below bar.
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 1);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(scaled(11));
            ctx.MoveTo(barX, barY + barH + scaled(13));
            ctx.ShowText(curRankMin.ToString());
            string rightLabel = (nextRankMin > curRankMin)
                ? (string.IsNullOrWhiteSpace(nextRankName) ? nextRankMin.ToString() : $"{nextRankName} ({nextRankMin})")
                : Lang.Get("brinevan:reputation-rank-max");
            TextExtents rightExt = ctx.TextExtents(rightLabel);
            ctx.MoveTo(barX + barW - rightExt.Width, barY + barH + scaled(13));
            ctx.ShowText(rightLabel);
        }

        /// <summary>
        /// Reward rows — vertically stacked clickable cards with a status-tinted
        /// icon circle, title, subtitle and status pill. Item icons are drawn
        /// separately on top of the cached texture.
        /// </summary>
        private void DrawRewardRows(Context ctx, int width, int height)
        {
            if (rewards == null) return;

            ctx.Save();
            // Clip to the scrollable lower area only — the header card stays put.
            ctx.Rectangle(0, ListAreaTop, width, Math.Max(0, height - ListAreaTop));
            ctx.Clip();

            // Apply vertical scroll by offsetting each row's Y position.
            double rowTopAcc = scaled(4);
            for (int i = 0; i < rewards.Count; i++)
            {
                ReputationRewardCard rw = rewards[i];
                double rowTop = ListAreaTop + rowTopAcc - scrollY;
                rowTopAcc += RowHeight + RowSpacing;

                // Skip rows entirely outside the visible list area.
                if (rowTop + RowHeight < ListAreaTop || rowTop > height) continue;
                if (rw == null) continue;

                // Hover state is no longer a structural visual change — the cached
                // cardsTexture stays valid; the hover row is overlaid separately.
                DrawRewardRow(ctx, width, rowTop, rw, false, 1.0);
            }
            ctx.Restore();
        }

        private void DrawRewardRow(Context ctx, int width, double rowTop, ReputationRewardCard rw, bool hovered, double a)
        {
            double radius = scaled(8);
            double pad = scaled(2);
            double rectW = width - scaled(4);

            RGBA cardColour = hovered ? ArcanumGuiTheme.SurfaceCardHover : ArcanumGuiTheme.SurfaceCard;
            cardColour = cardColour.WithAlpha(cardColour.A * a);
            ArcanumGuiTheme.DrawCardBackground(ctx, pad, rowTop, rectW, RowHeight, radius,
                cardColour,
                cardColour.Lerp(ArcanumGuiTheme.SurfaceBase, 0.35),
                ArcanumGuiTheme.BorderShadow.WithAlpha(0.6 * a), scaled(1),
                ArcanumGuiTheme.BorderSilver.WithAlpha(((hovered ? 0.8 : 0.45)) * a), scaled(1));

            // ----- Status-tinted icon area (left strip) -----
            RGBA statusColour = StatusToColor(rw.Status);
            double cy = rowTop + RowHeight / 2.0;
            double iconCx = IconCenterX;

            // Tint circle behind the icon, sized to the icon area.
            ArcanumGuiTheme.FillCircle(ctx, iconCx, cy, IconCircleR, statusColour.WithAlpha(0.18 * a));
            ArcanumGuiTheme.StrokeCircle(ctx, iconCx, cy, IconCircleR, statusColour.WithAlpha(0.55 * a), scaled(1.2));

            // Draw a registered custom icon when the reward has a CustomIconKey;
            // otherwise only the tinted circle is shown.
            if (!string.IsNullOrWhiteSpace(rw.CustomIconKey) && CustomIconRegistry.TryGet(rw.CustomIconKey, out ICustomIconRenderer icon))
            {
                icon.Draw(ctx, iconCx, cy, IconCircleR * 0.85);
            }

            // ----- Title text -----
            double textX = TextStartX;
            // The text column is what remains after the icon strip, the status pill, its right
            // padding and an 8-unit gap. Titles and subtitles are measured against this width.
            double textColW = rectW - TextStartX - PillW - PillPadRight - scaled(8);

            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, a);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(13.5));

            // Word-wrap the title onto up to 2 lines; the rest of the card stays compact.
            List<string> wrappedTitle = WrapTextToWidth(ctx, rw.Title ?? "", textColW, 2);
            double titleLineH = scaled(15);
            // A two-line title starts higher, at 18, so both lines fit. The subtitle then moves
            // down to 50 instead of 42.
            double titleBaseY = wrappedTitle.Count > 1 ? rowTop + scaled(18) : rowTop + scaled(24);
            for (int li = 0; li < wrappedTitle.Count; li++)
            {
                ctx.MoveTo(textX, titleBaseY + (li * titleLineH));
                ctx.ShowText(wrappedTitle[li]);
            }

            // ----- Subtitle (description / uses text) -----
            if (!string.IsNullOrWhiteSpace(rw.Subtitle))
            {
                double subY = wrappedTitle.Count > 1 ? rowTop + scaled(50) : rowTop + scaled(42);
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.85 * a);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(scaled(11));

                string subText = TruncateToWidth(ctx, rw.Subtitle, textColW);
                ctx.MoveTo(textX, subY);
                ctx.ShowText(subText);
            }

            // ----- Status pill on the right -----
            DrawStatusPill(ctx, pad + rectW - PillPadRight - PillW, rowTop + (RowHeight - PillH) / 2.0, PillW, PillH, rw.Status, a);
        }

        private void DrawStatusPill(Context ctx, double x, double y, double w, double h, ReputationRewardCardStatus status, double a)
        {
            RGBA colour = StatusToColor(status);

            // Pill background.
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, h / 2.0, colour.WithAlpha(0.18 * a));
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x, y, w, h, h / 2.0, colour.WithAlpha(0.7 * a), scaled(1));

            // Pill text (centered).
            ctx.SetSourceRGBA(colour.R, colour.G, colour.B, 0.95 * a);
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(11));
            string label = StatusLabel(status);
            TextExtents ext = ctx.TextExtents(label);
            ctx.MoveTo(x + (w - ext.Width) / 2.0, y + h / 2.0 + ext.Height / 2.0 - scaled(1));
            ctx.ShowText(label);
        }

        // ---------------------------------------------------------------------
        // Status helpers
        // ---------------------------------------------------------------------
        private static RGBA StatusToColor(ReputationRewardCardStatus status) => status switch
        {
            ReputationRewardCardStatus.Locked => ArcanumGuiTheme.StatusLocked,
            ReputationRewardCardStatus.Available => ArcanumGuiTheme.AccentBright,
            ReputationRewardCardStatus.Claimed => ArcanumGuiTheme.StatusComplete,
            _ => ArcanumGuiTheme.StatusLocked
        };

        private static string StatusLabel(ReputationRewardCardStatus status) => status switch
        {
            ReputationRewardCardStatus.Locked => Lang.Get("brinevan:status-locked"),
            ReputationRewardCardStatus.Available => Lang.Get("brinevan:reputation-available"),
            ReputationRewardCardStatus.Claimed => Lang.Get("brinevan:reputation-received"),
            _ => Lang.Get("brinevan:status-locked")
        };

        // ---------------------------------------------------------------------
        // Cairo text helpers
        // ---------------------------------------------------------------------
        private static string TruncateToWidth(Context ctx, string text, double maxWidth)
        {
            // Empty text or a non-positive width comes back unchanged. The loop removes one
            // character at a time, so its cost grows with the length of the overflow.
            if (string.IsNullOrEmpty(text) || maxWidth <= 0) return text;
            TextExtents te = ctx.TextExtents(text);
            if (te.Width <= maxWidth) return text;

            string ellipsis = "...";
            string candidate = text;
            while (candidate.Length > 1)
            {
                candidate = candidate.Substring(0, candidate.Length - 1);
                TextExtents te2 = ctx.TextExtents(candidate + ellipsis);
                if (te2.Width <= maxWidth) return candidate + ellipsis;
            }
            // Reached when even a single character plus the ellipsis is too wide, so the result is
            // the bare ellipsis.
            return ellipsis;
        }

        /// <summary>
        /// Word-wraps <paramref name="text"/> into up to <paramref name="maxLines"/> lines that
        /// each fit within <paramref name="maxWidth"/>. Last line is ellipsised if content
        /// still overflows. The caller is responsible for setting the font on the context
        /// before calling — extent measurement uses the current font state.
        /// </summary>
        private static List<string> WrapTextToWidth(Context ctx, string text, double maxWidth, int maxLines)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text) || maxWidth <= 0)
            {
                lines.Add(text ?? "");
                return lines;
            }

            TextExtents full = ctx.TextExtents(text);
            if (full.Width <= maxWidth)
            {
                lines.Add(text);
                return lines;
            }

            // Splitting only on single spaces means repeated spaces produce empty words, which are
            // measured like any other word.
            string[] words = text.Split(' ');
            string current = "";
            int lineCount = 0;

            for (int wi = 0; wi < words.Length; wi++)
            {
                string candidate = string.IsNullOrEmpty(current) ? words[wi] : current + " " + words[wi];
                TextExtents ext = ctx.TextExtents(candidate);
                if (ext.Width <= maxWidth)
                {
                    current = candidate;
                    continue;
                }

                if (!string.IsNullOrEmpty(current))
                {
                    lines.Add(current);
                    lineCount++;
                    // Once one line is left, every remaining word goes into that last line and is
                    // truncated. With maxLines 2, the second line holds the truncated tail.
                    if (lineCount >= maxLines - 1)
                    {
                        // Last available line — ellipsise the remaining content into it.
                        string remaining = words[wi];
                        for (int rj = wi + 1; rj < words.Length; rj++) remaining += " " + words[rj];
                        lines.Add(TruncateToWidth(ctx, remaining, maxWidth));
                        return lines;
                    }
                    current = words[wi];
                }
                else
                {
                    // Single word wider than max — truncate it and move on.
                    lines.Add(TruncateToWidth(ctx, words[wi], maxWidth));
                    lineCount++;
                    // Each over-wide word uses up a whole line by itself, so a long single word
                    // can hit maxLines with no ellipsis on the final line.
                    if (lineCount >= maxLines) return lines;
                    current = "";
                }
            }

            if (!string.IsNullOrEmpty(current)) lines.Add(current);
            return lines;
        }

        /// <summary>
        /// Resolve a catalogue ItemCode to an <see cref="ItemStack"/>.
        /// Looks up item first, then block, then the code mapped in the action-item
        /// registry. Returns null on miss.
        /// </summary>
        private ItemStack GetIconStack(string itemCode)
        {
            if (string.IsNullOrWhiteSpace(itemCode)) return null;
            // Only successful lookups are cached. Unknown codes are resolved again on every call,
            // including the per-frame icon pass.
            if (iconStacks.TryGetValue(itemCode, out ItemStack cached)) return cached;

            ItemStack stack = null;
            try
            {
                AssetLocation loc = new AssetLocation(itemCode);
                Item item = api.World.GetItem(loc);
                if (item != null)
                {
                    stack = new ItemStack(item, 1);
                }
                else
                {
                    Block block = api.World.GetBlock(loc);
                    if (block != null)
                    {
                        stack = new ItemStack(block, 1);
                    }
                    else
                    {
                        // The fallback goes through the ActionItemRegistry mapping, keyed by the
                        // original string, and then tries item first, then block for the mapped
                        // code.
                        ItemSystem itemSystem = api.ModLoader.GetModSystem<ItemSystem>(true);
                        if (itemSystem?.ActionItemRegistry != null && itemSystem.ActionItemRegistry.TryGetValue(itemCode, out ActionItem mappedItem) && !string.IsNullOrWhiteSpace(mappedItem?.itemCode))
                        {
                            AssetLocation mappedLoc = new AssetLocation(mappedItem.itemCode);
                            Item mappedItemEnt = api.World.GetItem(mappedLoc);
                            if (mappedItemEnt != null)
                            {
                                stack = new ItemStack(mappedItemEnt, 1);
                            }
                            else
                            {
                                Block mappedBlock = api.World.GetBlock(mappedLoc);
                                if (mappedBlock != null)
                                {
                                    stack = new ItemStack(mappedBlock, 1);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception _e)
            {
                QuestLog.Warning("system/errors", "[GuiElementReputationPanel] non-critical GUI operation failed: {0}", _e);
            }

            if (stack != null)
                iconStacks[itemCode] = stack;
            return stack;
        }

        // ---------------------------------------------------------------------
        // Dispose — release the GL textures + any leftover tooltip elems.
        // ---------------------------------------------------------------------
        public override void Dispose()
        {
            cardsTexture?.Dispose();
            cardsTexture = null;
            _hoverOverlayTexture?.Dispose();
            _hoverOverlayTexture = null;
            ClearTooltipCache();
            base.Dispose();
        }
    }
}
