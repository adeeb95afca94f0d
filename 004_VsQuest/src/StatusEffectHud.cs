/*
 * Draws a column of up to four round status-effect icons from the latest server packet, with a
 * hover tooltip that shows a localized name, description, stack count and remaining time.
 * UpdateFromPacket stores the packet, syncs the client-side fade timers, preloads icon images and
 * opens or closes the HUD. OnRenderGUI counts the fade timers down and polls the mouse for the
 * tooltip every frame. It redraws the icon texture at most every 200 ms through OnDrawHud,
 * DrawIcon and DrawAbilityIcon. The tooltip text comes from a chain of language lookups with
 * generated fallbacks, and the user-hidden flag gates drawing, opening and the tooltip.
 */
using ArcanumLib.Gui;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsQuest
{
    /// <summary>
    /// 簡潔的狀態效果 HUD（ArcanumLib Cairo 實作）
    /// </summary>
    public class StatusEffectHud : HudElement
    {
        /// <summary>
        /// Caps the rows both when drawing and when hit-testing the mouse. With 80-unit rows the
        /// composed height is 4*80+16 = 336.
        /// </summary>
        private const int MaxVisibleRows = 4;
        private const float HudPadding = 8f;
        private const float RowExtraSpacing = 10f;
        private const float TooltipMaxWidth = 420f;
        /// <summary>
        /// Client-side fade-out countdowns in seconds, keyed by entry Id without regard to case.
        /// SyncFadeTimers fills them, OnRenderGUI counts them down each frame and GetFadeAlpha
        /// reads them.
        /// </summary>
        private readonly Dictionary<string, float> _fadeTimers = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Divisor that turns a countdown into alpha: 0.5 s left gives 0.5, and anything at or
        /// above 1 s stays fully opaque.
        /// </summary>
        private const float FadeOutSeconds = 1f;

        /// <summary>
        /// Prepended to the tooltip template keys and to the first slug lookup in
        /// LocalizeDebuffPart. While it is empty that first lookup is skipped, but the stack and
        /// time templates are still requested with the bare suffix.
        /// </summary>
        public static string LocalizationPrefix = "";
        /// <summary>
        /// Most recent packet, read by every drawing, hit-test and tooltip path. The overridden
        /// TryClose sets it back to null.
        /// </summary>
        private StatusEffectPacket _lastPacket;
        /// <summary>
        /// Game-clock milliseconds of the last redraw. Because it starts at zero, the first
        /// rendered frame redraws at once.
        /// </summary>
        private long _lastUpdateMs;
        private const int UpdateIntervalMs = 200;  // 每 0.2 秒重繪一次（降低閃爍）

        // 布局常數
        private const float IconSize = 70f;
        private const float IconGap = 12f;
        private bool _composed;
        /// <summary>
        /// Set by SetVisible. While it is true, packets are still stored, but the HUD stays closed
        /// and nothing is drawn.
        /// </summary>
        private bool _userHidden;
        /// <summary>
        /// Standalone hover element created on first use and not added to SingleComposer, so
        /// OnRenderGUI updates and renders it by hand.
        /// </summary>
        private GuiElementHoverText _tooltipElem;
        /// <summary>
        /// Last text pushed to the tooltip, cached so SetNewText runs only when the content
        /// changes. It is cleared on hide so that the next show always pushes text.
        /// </summary>
        private string _lastTooltipText;

        /// <summary>
        /// No hotkey toggles this HUD; only packets and SetVisible control whether it is shown.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        /// <summary>滑鼠事件直接 fall through，不攔截移動/攻擊/技能輸入。</summary>
        public override bool ShouldReceiveMouseEvents() => false;

        public override bool ShouldReceiveKeyboardEvents() => false;

        public StatusEffectHud(ICoreClientAPI capi) : base(capi)
        {
        }

        /// <summary>
        /// Composes once the player's data arrives, so the dialog already exists when packets try
        /// to open it.
        /// </summary>
        public override void OnOwnPlayerDataReceived()
        {
            base.OnOwnPlayerDataReceived();
            EnsureComposed();
        }

        /// <summary>
        /// The size does not depend on the entry count: 140 wide and 336 tall, placed 10 from the
        /// left and 260 from the top. The single dynamic draw is registered under the "background"
        /// key, which OnRenderGUI uses to trigger redraws.
        /// </summary>
        private void ComposeHud()
        {
            float width = 140f;
            float rowHeight = 80f;
            float height = Math.Max(MaxVisibleRows * rowHeight + 16f, 1f);
            ElementBounds dialogBounds = ElementBounds.Fixed(10, 260, width, height);
            ElementBounds hudBounds = ElementBounds.Fixed(0, 0, width, height);

            SingleComposer = capi.Gui
                .CreateCompo("StatusEffectHud", dialogBounds)
                .AddDynamicCustomDraw(hudBounds, OnDrawHud, "background")
                .Compose();
            _composed = true;
        }

        /// <summary>
        /// Composes only on first use or when the composer is gone. It is called from the
        /// player-data, packet and SetVisible paths.
        /// </summary>
        private void EnsureComposed()
        {
            if (_composed && SingleComposer != null)
            {
                return;
            }

            ComposeHud();
        }

        /// <summary>
        /// Fade timers are synced first so alpha is correct on the next redraw. An empty entry list
        /// closes the HUD and drops the stored packet; a non-empty one reopens the HUD unless the
        /// user has hidden it.
        /// </summary>
        public void UpdateFromPacket(StatusEffectPacket packet)
        {
            _lastPacket = packet;
            SyncFadeTimers(packet);

            // 🚀 PRELOAD: Sync preload active icons
            if (packet?.Entries != null)
            {
                // Preloading follows the same order as DrawAbilityIcon: an asset path on the entry
                // wins, otherwise the per-ability registered asset is used, so the first draw
                // finds the image already cached.
                foreach (var entry in packet.Entries)
                {
                    if (IsIconAsset(entry?.IconSymbol))
                    {
                        ImageIconCache.Preload(entry?.IconSymbol);
                    }
                    else
                    {
                        ImageIconCache.Preload(StatusEffectIconConfig.GetIconAsset(entry?.AbilityCode));
                    }
                }
            }
            EnsureComposed();

            // An empty array counts the same as no effects. TryClose here is the override, so
            // _lastPacket also becomes null.
            if (packet.Entries == null || packet.Entries.Length == 0)
            {
                TryClose();
            }
            else
            {
                // Hidden by the user: the packet is kept for a later SetVisible(true), but the HUD
                // is not opened.
                if (_userHidden)
                {
                    return;
                }

                if (!IsOpened())
                {
                    TryOpen();
                }
            }
            // ⚠️ 不要在這裡立即呼叫 Redraw()！
            // OnRenderGUI() 會根據計時器定時重繪（每 0.2 秒），
            // 立即重繪會導致多餘的 GPU 操作和閃爍
        }

        /// <summary>
        /// After ctx.Scale, all coordinates are in unscaled units, so the layout constants can be
        /// used directly. Entries are drawn in packet order from top to bottom, and the loop stops
        /// at four rows or when the next icon would pass the bottom. With height 336, rows start at
        /// y 8, 88, 168 and 248, and the last ends at 318.
        /// </summary>
        private void OnDrawHud(Context ctx, ImageSurface surface, ElementBounds currentBounds)
        {
            if (_lastPacket?.Entries == null || _lastPacket.Entries.Length == 0 || _userHidden) return;

            // GUIScale 補償縮放
            float scale = (float)RuntimeEnv.GUIScale;
            ctx.Scale(scale, scale);

            // Dividing by the scale puts the available height in the same units as the scaled
            // context.
            float totalHeight = (float)currentBounds.InnerHeight / scale;

            float hudPad = HudPadding;
            float xPos = hudPad;       // Icon X
            float yPos = HudPadding;   // Icon Y
            float rowHeight = IconSize + RowExtraSpacing;

            // 依序排列顯示，過多時優先顯示最重要的前幾個，並在可用高度內繪製
            for (int i = 0; i < _lastPacket.Entries.Length && i < MaxVisibleRows &&
                            yPos + IconSize <= totalHeight; i++)
            {
                var entry = _lastPacket.Entries[i];
                DrawIcon(ctx, xPos, yPos, entry);
                yPos += rowHeight;
            }
        }

        /// <summary>判斷 IconSymbol 是不是帶有命名空間的資產路徑（asset:source/path/to/icon.svg）</summary>
        private static bool IsIconAsset(string s)
            => !string.IsNullOrWhiteSpace(s) && s.Contains(":") && s.Contains("/");

        /// <summary>
        /// Renders one entry into a 70-unit box at (x, y). Entries with a custom icon get only the
        /// icon and a seconds label. Entries without one get a dark disc, a countdown ring and a
        /// colored outline beneath the icon. Every alpha is multiplied by the fade factor so that a
        /// fading entry dims as a whole.
        /// </summary>
        private void DrawIcon(Context ctx, float x, float y, StatusEffectEntry entry)
        {
            Color color = HexToColor(entry.ColorHex);
            float centerX = x + IconSize / 2f;
            float centerY = y + IconSize / 2f;
            // The radius is 34 for the 70-unit box. The ring at 37 plus half its line width
            // reaches about 39 from the center, which lies inside the 8-unit padding and the
            // 10-unit row gap.
            float radius = IconSize / 2f - 1f;
            float fade = GetFadeAlpha(entry);

            float ringRadius = radius + 3f;
            // An icon counts as custom when either a registered per-ability asset or an asset path
            // on the entry exists. This flag decides which of the decorative layers below are
            // drawn.
            bool hasCustomIcon = StatusEffectIconConfig.HasIcon(entry.AbilityCode) || IsIconAsset(entry.IconSymbol);
            if (!hasCustomIcon)
            {
                // 實心圓（圖示沒載入成功時的退路，大小 = radius）
                ctx.SetSourceRGBA(0.1, 0.08, 0.12, 0.85 * fade);
                ctx.Arc(centerX, centerY, radius, 0, 2 * Math.PI);
                ctx.Fill();
            }

            // 倒數光環
            if (!hasCustomIcon && entry.MaxDurationSec > 0)
            {
                // Fraction of time left, capped at 1: 15 s of 60 gives 0.25. A remaining time of
                // zero or less skips both ring layers.
                float progress = Math.Min(1f, entry.RemainingSec / entry.MaxDurationSec);
                if (progress > 0f)
                {
                    ctx.LineCap = LineCap.Round;
                    ctx.SetSourceRGBA(1, 1, 1, 0.16 * fade);
                    ctx.LineWidth = 3.5;
                    ctx.Arc(centerX, centerY, ringRadius, 0, 2 * Math.PI);
                    ctx.Stroke();

                    // The arc starts at the top, and Cairo's positive angle runs clockwise on
                    // screen, so 0.25 draws a quarter arc from twelve to three o'clock.
                    float arcStart = -(float)Math.PI / 2f;
                    float arcEnd = arcStart + (float)(2 * Math.PI * progress);
                    ctx.SetSourceRGBA(color.R, color.G, color.B, 0.95f * fade);
                    ctx.LineWidth = 4.5;
                    ctx.Arc(centerX, centerY, ringRadius, arcStart, arcEnd);
                    ctx.Stroke();
                }
            }

            // 描邊（custom icon 已有自己的輪廓層次，跳過原本的外圈描邊）
            if (!hasCustomIcon)
            {
                float strokeAlpha = 0.7f;
                // With under three seconds left the outline pulses: sin(ms/200) swings alpha
                // between 0.4 and 1.0 about every 1.26 s. Fade is applied only to the pulse value.
                if (entry.RemainingSec > 0 && entry.RemainingSec < 3)
                {
                    double pulse = Math.Sin(capi.World.ElapsedMilliseconds / 200.0) * 0.3 + 0.7;
                    strokeAlpha = (float)pulse * fade;
                }
                else
                {
                    strokeAlpha *= fade;
                }
                ctx.SetSourceRGBA(color.R, color.G, color.B, strokeAlpha);
                ctx.LineWidth = 2;
                ctx.Arc(centerX, centerY, radius, 0, 2 * Math.PI);
                ctx.Stroke();
            }

            // 文字或符號
            // icon color：跟 VS 狀態列一致的白色交織 — 原本繪製或客製圖示
            RGBA iconColor = new RGBA(1, 1, 1, 0.95f * fade);
            // The source color is set here as well as passed on, because the text and vector
            // fallbacks in DrawSymbolFallback draw with the current source rather than the
            // argument.
            ctx.SetSourceRGBA(iconColor.R, iconColor.G, iconColor.B, iconColor.A);

            // The icon area is slightly larger than the disc: 34*1.05 = 35.7 units are passed as
            // size.
            DrawAbilityIcon(ctx, entry.AbilityCode, entry.IconSymbol, iconColor,
                            centerX, centerY, radius * 1.05f);

            // 疊加數量右上角
            if (entry.StackCount > 0)
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(13);
                // Stacks appear as Roman numerals up to 20 (3 becomes III) and as plain digits
                // above that.
                string stackStr = ToRomanNumeral(entry.StackCount);
                var stackExt = ctx.TextExtents(stackStr);
                ctx.SetSourceRGBA(1, 1, 1, 0.95f * fade);

                // Shadow
                ctx.SetSourceRGBA(0, 0, 0, 0.7f * fade);
                // The shadow is offset one unit right and down from the text drawn next. Both are
                // right-aligned against the icon's top-right corner.
                ctx.MoveTo(x + IconSize - stackExt.Width - 1, y + stackExt.Height + 3);
                ctx.ShowText(stackStr);

                // Text
                ctx.SetSourceRGBA(1, 1, 1, 0.95f * fade);
                ctx.MoveTo(x + IconSize - stackExt.Width - 2, y + stackExt.Height + 2);
                ctx.ShowText(stackStr);
            }
            
            // 疊加剩餘秒數左上角
            if (entry.RemainingSec > 0 &&
                (hasCustomIcon || string.Equals(entry.AbilityCode,"guardianward",StringComparison.OrdinalIgnoreCase) || string.Equals(entry.AbilityCode,"bossenragewarning",StringComparison.OrdinalIgnoreCase)))
            {
                // Custom-icon entries have no countdown ring, so their time appears as text
                // instead. The two named codes get the label whether or not they have a custom
                // icon.
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(16);
                // Rounded up so the label never reads 0 while time remains: 2.1 shows 3.
                string remSecStr = Math.Ceiling(entry.RemainingSec).ToString("0");
                var remExt = ctx.TextExtents(remSecStr);

                float textX = x + 3;
                float textY = y + (float)remExt.Height + 2;

                // Shadow
                ctx.SetSourceRGBA(0, 0, 0, 0.7f * fade);
                ctx.MoveTo(textX + 1, textY + 1);
                ctx.ShowText(remSecStr);

                // Text
                ctx.SetSourceRGBA(1, 1, 1, 0.95f * fade);
                ctx.MoveTo(textX, textY);
                ctx.ShowText(remSecStr);
            }
        }

        /// <summary>
        /// Expects "#RRGGBB", and the first character is skipped without being checked. Null, short
        /// or non-hex input throws inside the try and yields a fixed light-purple color. For
        /// example, "#FF8000" gives (1, 0.502, 0).
        /// </summary>
        private Color HexToColor(string hex)
        {
            try
            {
                int r = int.Parse(hex.Substring(1, 2), NumberStyles.HexNumber);
                int g = int.Parse(hex.Substring(3, 2), NumberStyles.HexNumber);
                int b = int.Parse(hex.Substring(5, 2), NumberStyles.HexNumber);
                return new Color(r / 255.0, g / 255.0, b / 255.0);
            }
            catch
            {
                return new Color(0.65, 0.55, 0.98);
            }
        }

        /// <summary>
        /// Tries four sources in turn. First comes the asset path on the entry or, failing that,
        /// the per-ability registered asset. Next is a vector drawing from CustomIconRegistry, and
        /// last is text or a drawn glyph. Each image step returns only when TryDrawIcon reports
        /// success, so a failed load falls through to the next option instead of leaving a blank.
        /// </summary>
        private void DrawAbilityIcon(Context ctx, string abilityCode, string iconSymbol, RGBA iconColor,
                                     float cx, float cy, float size)
        {
            // Lowercased once, so the registry lookups and the prefix test below ignore the case
            // of the ability code; a null code becomes empty.
            string code = abilityCode?.ToLowerInvariant() ?? string.Empty;

            // First preference: explicit asset path on the entry, then the per-ability icon registry.
            if (IsIconAsset(iconSymbol))
            {
                if (ImageIconCache.TryDrawIcon(ctx, iconSymbol, cx, cy, size, iconColor, IconFit.FitSize))
                    return;
            }
            else
            {
                string assetPath = StatusEffectIconConfig.GetIconAsset(code);
                if (!string.IsNullOrWhiteSpace(assetPath) &&
                    ImageIconCache.TryDrawIcon(ctx, assetPath, cx, cy, size, iconColor, IconFit.FitSize))
                    return;
            }

            // Stroke settings for the vector fallbacks, set only after the image attempts have
            // failed.
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;
            ctx.LineWidth = 2.5;

            // Every "helddebuff:" variant shares one registry drawing. Other codes are looked up
            // under the "vsquest:" domain, so "bossgrab" becomes "vsquest:bossgrab".
            string lookupCode = code.StartsWith("helddebuff:", StringComparison.Ordinal) ? "vsquest:helddebuff" : "vsquest:" + code;

            if (CustomIconRegistry.TryDraw(lookupCode, ctx, cx, cy, size, iconColor))
                return;

            DrawSymbolFallback(ctx, iconSymbol, cx, cy, size);
        }

        /// <summary>
        /// A symbol made only of printable ASCII (codes 32 to 126) is printed, centered, at 1.05
        /// times size. Otherwise an outlined triangle with a short bar and a dot inside is drawn.
        /// Both use the source color that DrawIcon set.
        /// </summary>
        private void DrawSymbolFallback(Context ctx, string iconSymbol, float cx, float cy, float size)
        {
            if (!string.IsNullOrWhiteSpace(iconSymbol)
                && iconSymbol.All(c => c >= 32 && c <= 126))
            {
                ctx.SelectFontFace("Sans-Serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(size * 1.05f);
                var text = iconSymbol;
                var ext = ctx.TextExtents(text);
                // Subtracting the bearings centers the glyph's ink on (cx, cy), not its text
                // origin.
                ctx.MoveTo(
                    cx - ext.Width / 2 - ext.XBearing,
                    cy + ext.Height / 2 - ext.YBearing);
                ctx.ShowText(text);
                return;
            }

            // The triangle's apex sits 0.28×size above the center and its base 0.2×size below,
            // with a width of 0.52×size.
            ctx.MoveTo(cx, cy - size * 0.28f);
            ctx.LineTo(cx + size * 0.26f, cy + size * 0.2f);
            ctx.LineTo(cx - size * 0.26f, cy + size * 0.2f);
            ctx.ClosePath();
            ctx.Stroke();
            ctx.Arc(cx, cy + size * 0.1f, size * 0.045f, 0, 2 * Math.PI);
            ctx.Fill();
            ctx.MoveTo(cx, cy - size * 0.08f);
            ctx.LineTo(cx, cy + size * 0.02f);
            ctx.Stroke();
        }

        /// <summary>
        /// The tooltip follows the mouse every frame, but the icon texture is redrawn only every
        /// 200 ms. As a result, fade alpha and the pulse advance in steps of that size.
        /// </summary>
        public override void OnRenderGUI(float deltaTime)
        {
            base.OnRenderGUI(deltaTime);
            // With nothing to show, the tooltip is hidden, and both the fade countdown and the
            // redraws pause.
            if (_lastPacket?.Entries == null || _lastPacket.Entries.Length == 0 || _userHidden)
            {
                HideTooltip();
                return;
            }

            if (_fadeTimers.Count > 0 && deltaTime > 0f)
            {
                var removeKeys = new List<string>();
                // Iterates over a snapshot of the keys so that values can be written during the
                // loop. Removals wait for the second loop.
                foreach (var key in _fadeTimers.Keys.ToList())
                {
                    _fadeTimers[key] = Math.Max(0f, _fadeTimers[key] - deltaTime);
                    if (_fadeTimers[key] <= 0f)
                    {
                        removeKeys.Add(key);
                    }
                }

                foreach (var key in removeKeys)
                {
                    _fadeTimers.Remove(key);
                }
            }

            // Runs every frame without throttling, so the tooltip tracks the cursor smoothly.
            UpdateTooltip();
            RenderTooltip(deltaTime);

            // ⚠️ 不要每幀重繪！改為每 0.2 秒重繪一次
            // 減少 GPU 操作次數，降低閃爍
            long now = capi.World.ElapsedMilliseconds;
            // The interval must be strictly greater than 200 ms, measured on the game clock.
            if (now - _lastUpdateMs > UpdateIntervalMs)
            {
                _lastUpdateMs = now;
                SingleComposer?.GetCustomDraw("background")?.Redraw();
            }
        }

        /// <summary>
        /// Because the packet is cleared, a later SetVisible(true) cannot reopen the HUD until a
        /// new packet arrives.
        /// </summary>
        public override bool TryClose()
        {
            _lastPacket = null;
            HideTooltip();
            return base.TryClose();
        }

        /// <summary>
        /// Hiding calls base.TryClose directly and skips the override, so the last packet survives
        /// and showing again can reopen the HUD at once. Showing reopens only when that packet
        /// still has entries.
        /// </summary>
        public void SetVisible(bool visible)
        {
            _userHidden = !visible;

            if (!visible)
            {
                HideTooltip();
                base.TryClose();
                return;
            }

            if (_lastPacket?.Entries != null && _lastPacket.Entries.Length > 0)
            {
                EnsureComposed();
                if (!IsOpened())
                {
                    TryOpen();
                }
            }
        }

        #region Tooltip

        /// <summary>
        /// Looks up which icon, if any, lies under the cursor and shows or hides the tooltip to
        /// match.
        /// </summary>
        private void UpdateTooltip()
        {
            StatusEffectEntry hovered = GetHoveredEntry();
            if (hovered == null)
            {
                HideTooltip();
                return;
            }

            EnsureTooltipElem();
            string newText = BuildTooltipText(hovered);
            // Ordinal comparison avoids re-rendering the tooltip texture while the same entry
            // stays hovered. The remaining-seconds line still changes the text about once a
            // second.
            if (!string.Equals(_lastTooltipText, newText, StringComparison.Ordinal))
            {
                _lastTooltipText = newText;
                try
                {
                    // A failure is logged, and the tooltip is still made visible with its previous
                    // text.
                    _tooltipElem.SetNewText(newText);
                }
                catch (Exception ex)
                {
                    capi?.Logger?.Warning("[StatusEffectHud] SetNewText failed: {0}", ex);
                }
            }
            _tooltipElem.SetVisible(true);
        }

        /// <summary>
        /// If another GUI has an active scissor region, clipping is turned off so the tooltip can
        /// render outside it, then turned back on. Render exceptions are caught inside, so the flag
        /// is always restored.
        /// </summary>
        private void RenderTooltip(float deltaTime)
        {
            if (_tooltipElem == null) return;
            bool scissorWasEnabled = capi.Render.ScissorStack.Count > 0;
            if (scissorWasEnabled) capi.Render.GlScissorFlag(false);
            try
            {
                _tooltipElem.RenderInteractiveElements(deltaTime);
            }
            catch (Exception ex)
            {
                capi?.Logger?.Warning("[StatusEffectHud] RenderTooltip failed: {0}", ex);
            }
            if (scissorWasEnabled) capi.Render.GlScissorFlag(true);
        }

        /// <summary>
        /// The tooltip follows the mouse, so its 1×1 bounds with an empty parent only anchor the
        /// element. With auto-display off, only UpdateTooltip and HideTooltip control visibility,
        /// and the width grows with the content up to 420.
        /// </summary>
        private void EnsureTooltipElem()
        {
            if (_tooltipElem != null) return;
            var bounds = ElementBounds.Fixed(0, 0, 1, 1);
            bounds.ParentBounds = ElementBounds.Empty;
            _tooltipElem = new GuiElementHoverText(
                capi,
                "",
                CairoFont.WhiteSmallText(),
                (int)TooltipMaxWidth,
                bounds);
            _tooltipElem.SetAutoDisplay(false);
            _tooltipElem.SetAutoWidth(true);
            _tooltipElem.SetFollowMouse(true);
            _tooltipElem.SetVisible(false);
            _tooltipElem.fillBounds = true;
            _tooltipElem.RenderAsPremultipliedAlpha = false;
            _tooltipElem.ZPosition = 80f;
        }

        /// <summary>
        /// Works before the element exists. Clearing the cached text makes the next UpdateTooltip
        /// push its text again.
        /// </summary>
        private void HideTooltip()
        {
            _lastTooltipText = null;
            if (_tooltipElem != null)
            {
                try
                {
                    _tooltipElem.SetVisible(false);
                }
                catch (Exception ex)
                {
                    capi?.Logger?.Warning("[StatusEffectHud] HideTooltip failed: {0}", ex);
                }
            }
        }

        /// <summary>
        /// A fading entry starts a countdown from FadeOutRemainingSec, or from 1 s when that value
        /// is not positive. A later packet replaces a running timer only with a larger value: at
        /// 0.4 s left, 0.6 restarts it but 0.3 is ignored. Non-fading entries and ids missing from
        /// the packet lose their timers, and a null list clears all of them. Entries with a null or
        /// blank Id are skipped.
        /// </summary>
        private void SyncFadeTimers(StatusEffectPacket packet)
        {
            if (packet?.Entries == null)
            {
                _fadeTimers.Clear();
                return;
            }

            var liveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in packet.Entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Id)) continue;
                liveIds.Add(entry.Id);
                if (entry.IsFadingOut)
                {
                    float initial = entry.FadeOutRemainingSec > 0f ? entry.FadeOutRemainingSec : FadeOutSeconds;
                    if (!_fadeTimers.TryGetValue(entry.Id, out float existing) || initial > existing)
                    {
                        _fadeTimers[entry.Id] = initial;
                    }
                }
                else
                {
                    _fadeTimers.Remove(entry.Id);
                }
            }

            var staleKeys = new List<string>();
            foreach (var key in _fadeTimers.Keys)
            {
                if (!liveIds.Contains(key)) staleKeys.Add(key);
            }
            foreach (var key in staleKeys)
            {
                _fadeTimers.Remove(key);
            }
        }

        /// <summary>
        /// Returns alpha in [0, 1], and 1 for non-fading entries. It prefers the local timer, which
        /// keeps counting between packets, and falls back to the packet's value. For example, 0.25
        /// s left gives 0.25.
        /// </summary>
        private float GetFadeAlpha(StatusEffectEntry entry)
        {
            if (entry == null) return 1f;
            if (!entry.IsFadingOut) return 1f;
            if (entry.Id != null && _fadeTimers.TryGetValue(entry.Id, out float remaining))
            {
                return Math.Max(0f, Math.Min(1f, remaining / FadeOutSeconds));
            }
            return Math.Max(0f, Math.Min(1f, entry.FadeOutRemainingSec / FadeOutSeconds));
        }

        /// <summary>
        /// Mirrors the OnDrawHud layout in screen pixels by multiplying each offset by GUIScale
        /// from the composer's absolute position. Each box is widened by 3 scaled units on every
        /// side. At scale 1, row 1 covers absY+85 to absY+161. The 10-unit row gap is larger than
        /// the two margins, so boxes never overlap and the first match is the only one.
        /// </summary>
        private StatusEffectEntry GetHoveredEntry()
        {
            if (_lastPacket?.Entries == null || _lastPacket.Entries.Length == 0) return null;
            if (SingleComposer?.Bounds == null) return null;

            ElementBounds bounds = SingleComposer.Bounds;
            // Refreshes absX and absY before they are read below.
            bounds.CalcWorldBounds();

            float scale = (float)RuntimeEnv.GUIScale;
            int mouseX = capi.Input.MouseX;
            int mouseY = capi.Input.MouseY;

            float rowHeightPx = (IconSize + RowExtraSpacing) * scale;
            float xLeftPx = (float)bounds.absX + HudPadding * scale;
            float yTopPx = (float)bounds.absY + HudPadding * scale;
            float boxSize = IconSize * scale;

            for (int i = 0; i < _lastPacket.Entries.Length && i < MaxVisibleRows; i++)
            {
                float yLinePx = yTopPx + i * rowHeightPx;
                float yBoxBottomPx = yLinePx + boxSize;
                float xBoxRightPx = xLeftPx + boxSize;

                bool inside = mouseX >= xLeftPx - 3 * scale &&
                              mouseX <= xBoxRightPx + 3 * scale &&
                              mouseY >= yLinePx - 3 * scale &&
                              mouseY <= yBoxBottomPx + 3 * scale;
                if (inside)
                {
                    return _lastPacket.Entries[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Builds lines for a bold colored name, an optional description and the stack count. It
        /// then adds either a fading-out notice or the whole seconds left, and both appear only
        /// when the entry has a max duration. A Description containing ':' is treated as a language
        /// key and replaced by the generated description when the lookup only returns the key.
        /// </summary>
        private string BuildTooltipText(StatusEffectEntry entry)
        {
            if (entry == null) return null;
            string name = GetDebuffName(entry);
            string description;
            if (string.IsNullOrWhiteSpace(entry.Description))
            {
                description = GetDebuffDescription(entry);
            }
            else if (entry.Description.Contains(":"))
            {
                string locDesc = LocalizeIfKey(entry.Description);
                // If localization failed or fell back to key, use our constructed fallback
                description = !locDesc.Equals(entry.Description, StringComparison.OrdinalIgnoreCase) ? locDesc : GetDebuffDescription(entry);
            }
            else
            {
                description = entry.Description;
            }
            // Default color for the name text only. The icon's own fallback color comes from
            // HexToColor.
            string colorHex = string.IsNullOrWhiteSpace(entry.ColorHex) ? "#D8B4FE" : entry.ColorHex;

            string text = $"<font color=\"{colorHex}\" weight=\"bold\">{name}</font>";
            if (!string.IsNullOrWhiteSpace(description))
            {
                text += "\n<font color=\"#E5E7EB\">" + description + "</font>";
            }
            if (entry.StackCount > 0)
            {
                text += "\n<font color=\"#C4B5FD\">" + LocalizationUtils.GetSafe(LocalizationPrefix + "-stacks-template", entry.StackCount) + "</font>";
            }
            if (entry.MaxDurationSec > 0)
            {
                if (entry.IsFadingOut)
                {
                    text += "\n<font color=\"#F59E0B\">" + LocalizationUtils.GetSafe(LocalizationPrefix + "-fading-out") + "</font>";
                }
                else
                {
                    // Clamped and rounded up: -0.5 shows 0 and 4.2 shows 5.
                    int remainingSec = (int)Math.Ceiling(Math.Max(0f, entry.RemainingSec));
                    text += "\n<font color=\"#9CA3AF\">" + LocalizationUtils.GetSafe(LocalizationPrefix + "-remaining-template", remainingSec) + "</font>";
                }
            }
            return text;
        }

        /// <summary>
        /// For a namespaced DisplayName, "&lt;DisplayName&gt;-name" is tried first, then
        /// DisplayName itself, then the slug-based lookups. The fallback passed on is the localized
        /// DisplayName, otherwise the title-cased slug, the raw ability code or "Debuff". With
        /// AbilityCode "bossgroundslam", no DisplayName and no translations, the result is "Ground
        /// Slam".
        /// </summary>
        private string GetDebuffName(StatusEffectEntry entry)
        {
            if (!string.IsNullOrWhiteSpace(entry?.DisplayName) && entry.DisplayName.Contains(":"))
            {
                string customKey = entry.DisplayName + "-name";
                string customLoc = LocalizeIfKey(customKey);
                if (!customLoc.Equals(customKey, StringComparison.OrdinalIgnoreCase)) return customLoc;

                customLoc = LocalizeIfKey(entry.DisplayName);
                if (!customLoc.Equals(entry.DisplayName, StringComparison.OrdinalIgnoreCase)) return customLoc;
            }

            string slug = GetDebuffLocalizationSlug(entry?.AbilityCode);
            string fallbackName = ToTitleCaseFromKebab(slug);
            string sourceFallback = string.IsNullOrWhiteSpace(entry?.DisplayName)
                ? (string.IsNullOrWhiteSpace(fallbackName) ? (entry?.AbilityCode ?? "Debuff") : fallbackName)
                : LocalizeIfKey(entry.DisplayName);
            return LocalizeDebuffPart(slug, "name", sourceFallback);
        }

        /// <summary>
        /// Same order as the name lookup but with "-desc", and the bare DisplayName is never tried.
        /// The generated fallback is "&lt;Title&gt; effect", or empty for unmapped codes, in which
        /// case BuildTooltipText omits the line.
        /// </summary>
        private string GetDebuffDescription(StatusEffectEntry entry)
        {
            if (!string.IsNullOrWhiteSpace(entry?.DisplayName) && entry.DisplayName.Contains(":"))
            {
                string customKey = entry.DisplayName + "-desc";
                string customLoc = LocalizeIfKey(customKey);
                if (!customLoc.Equals(customKey, StringComparison.OrdinalIgnoreCase)) return customLoc;
            }

            string slug = GetDebuffLocalizationSlug(entry?.AbilityCode);
            string fallbackName = ToTitleCaseFromKebab(slug);
            string sourceFallback = !string.IsNullOrWhiteSpace(fallbackName) ? (fallbackName + " effect") : string.Empty;
            return LocalizeDebuffPart(slug, "desc", sourceFallback);
        }

        /// <summary>
        /// Lang.Get returns the key itself when no translation exists, so a result that starts with
        /// the key's domain and a colon counts as a miss. The prefix-based key is tried first, then
        /// the fixed global key, then the fallback. A null slug from an unmapped code skips both
        /// lookups.
        /// </summary>
        private string LocalizeDebuffPart(string slug, string suffix, string fallback)
        {
            if (string.IsNullOrWhiteSpace(slug)) return fallback;

            // Priority 1: Local prefix (e.g. "vsquest:desert-troll" -> "vsquest:desert-troll-name")
            if (!string.IsNullOrWhiteSpace(LocalizationPrefix))
            {
                // For example, prefix "vsquest:bossdebuff" with slug "blind" and suffix "name"
                // gives "vsquest:bossdebuff-blind-name", and the miss test checks for a result
                // beginning with "vsquest:".
                string localKey = $"{LocalizationPrefix}-{slug}-{suffix}";
                string localized = Lang.Get(localKey, Array.Empty<object>());
                if (!string.IsNullOrWhiteSpace(localized) && !localized.StartsWith(localKey.Split(':')[0] + ":", StringComparison.OrdinalIgnoreCase))
                    return localized;
            }

            // Priority 2: Global fallback (e.g. "brinevan:bossdebuff-blind-name")
            string globalKey = "brinevan:bossdebuff-" + slug + "-" + suffix;
            string globalLoc = Lang.Get(globalKey, Array.Empty<object>());
            if (!string.IsNullOrWhiteSpace(globalLoc) && !globalLoc.StartsWith("brinevan:", StringComparison.OrdinalIgnoreCase))
                return globalLoc;

            return fallback;
        }

        /// <summary>
        /// Only strings containing ':' are looked up. A blank result, or one equal to the input
        /// ignoring case, counts as a miss and returns the input unchanged. Callers detect success
        /// by comparing the return value with what they passed in.
        /// </summary>
        private string LocalizeIfKey(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            if (text.Contains(":"))
            {
                string localized = Lang.Get(text, Array.Empty<object>());
                if (!string.IsNullOrWhiteSpace(localized) && !localized.Equals(text, StringComparison.OrdinalIgnoreCase))
                    return localized;
            }
            return text;
        }

        /// <summary>
        /// "sand-anchor" becomes "Sand Anchor". The invariant culture keeps the result independent
        /// of the player's locale.
        /// </summary>
        private static string ToTitleCaseFromKebab(string slug)
        {
            if (string.IsNullOrWhiteSpace(slug)) return slug;
            TextInfo textInfo = CultureInfo.InvariantCulture.TextInfo;
            return textInfo.ToTitleCase(slug.Replace('-', ' '));
        }

        /// <summary>
        /// Maps the lowercased ability code to the kebab-case slug shared by language keys and
        /// generated titles. Some codes with a ':' suffix have their own slugs. Unknown codes
        /// return null, which makes LocalizeDebuffPart return its fallback and ToTitleCaseFromKebab
        /// return null.
        /// </summary>
        private string GetDebuffLocalizationSlug(string abilityCode)
        {
            string code = abilityCode?.ToLowerInvariant() ?? string.Empty;
            
            string mappedCode = code switch
            {
                "bossdebuff:blind" => "blind",
            "bossdebuff:disarm" => "disarm",
            "bossdebuff:silence" => "silence",
            "bosscursestack" => "curse-stack",
            "bosscursestack:stun" => "stun",
            "bosscursestack:slow" => "slow",
            "bosscursestack:teleport" => "teleport",
            "bosscursemark" => "curse-mark",
            "bosssoulchain" => "soul-chain",
            "bossenrage" => "enrage",
            "bossenragewarning" => "enrage-timer",
            "bossexecute" => "execute",
            "bossgroundslam" => "ground-slam",
            "bosstelegraph" => "telegraph",
            "bossvulnerabilitywindow" => "vulnerability-window",
            "bossshieldphase" => "shield-phase",
            "bossmimicattack" => "mimic-attack",
            "bossretaliation" => "retaliation",
            "bossintoxaura" => "intoxication-aura",
            "bossoxygendrainaura" => "oxygen-drain-aura",
            "bosslifedrainnova" => "life-drain-nova",
            "bossfalsevisage" => "false-visage",
            "bossashfloor" => "ash-floor",
            "bossrepulsestun" => "repulse-stun",
            "bossgrab" => "grab",
            "bosshazardzone" => "hazard-zone",
            "bosspushback" => "pushback",
            "bosshuntarenasuppression" => "arena-suppression",
            "bosspotionsuppression" => "potion-suppression",
            "abyssshard" => "abyss-shard",
            "guardianward" => "guardian-ward",
            "sandanchor" => "sand-anchor",
            "bossintermissiondispel" => "intermission-dispel",
            "bossdash" => "dash",
            "bossmummification" => "mummification",
            "bosssandtelekinesis" => "sand-telekinesis",
            "bossdesertwindgust" => "desert-wind-gust",
            "bosssandwhirlpool" => "sandwhirlpool",
            "bosssoulsiphon" => "soulsiphon",
            "bosscorpseexplosion" => "corpse-explosion",
            "bosssummonritual" => "ritual-summon",
            "bossmaatscales" => "maatscales",
            "bossdevouringmaw" => "devouring-maw",
            "bosssolarjudgment" => "solar-judgment",
            "bosssolarsweep" => "solar-sweep",
            "bosssolarprism" => "solar-prism",
            "bossscalesbeam" => "scales-beam",
            "bossnekharphalanx" => "nekhar-phalanx",
            "bossdunevigil" => "dune-vigil",
            "bossbonespikes" => "bone-spikes",
            "bossdesertwall" => "desert-wall",
            "bossembalmingfog" => "embalming-fog",
            "bosscursesong" => "curse-song",
            "bossscorpionvenomspray" => "scorpion-venom-spray",
            "bosswhirlwind" => "whirlwind",
            "bosssolarbeam" => "solar-beam",
            "secondchance" => "second-chance",
            "secondchanceregen" => "second-chance-regen",
            "bossabsorb" => "absorb",
            "bossandstormveil" => "sandstorm-veil",
            "bossanticheese" => "anti-cheese",
            "bossarena" => "arena",
            "bossbloodprice" => "blood-price",
            "bossdamageshield" => "damage-shield",
            "bossdebuff" => "debuff",
            "bossgravity" => "gravity",
            "bossgrowthritual" => "growth-ritual",
            "bosshook" => "hook",
            "bossmindcontrol" => "mind-control",
            "bossmirrorimage" => "mirror-image",
            "bossmodelswap" => "form-swap",
            "bossniletorrent" => "nile-torrent",
            "bossphalanx" => "phalanx",
            "bossparasiteleech" => "parasite",
            "bossperiodicspawn" => "periodic-spawn",
            "bossphaseshift" => "phase-shift",
            "bossplayerclone" => "player-clone",
            "bossprojectile" => "projectile",
            "bossrandomlightning" => "random-lightning",
            "bossrebirth2" => "rebirth",
            "bossrequiemchains" => "requiem-chains",
            "bossstillnessmark" => "stillness-mark",
            "bosssurroundedresponse" => "surrounded-response",
            "bossteleport" => "boss-teleport",
            "bosstrail" => "trail",
            "bosstrapclone" => "trap-clone",
            "bossvoidzone" => "void-zone",
            "bosswoundedmark" => "wounded-mark",
            "bossmummification:stun" => "mummified",
            "bosspridehunt" => "pride-hunt",
            "helddebuff:generic" => "held-debuff",
                _ => null
            };

            return mappedCode;
        }

        /// <summary>
        /// Greedy subtraction over X, IX, V, IV and I: 14 takes X, then IV, giving "XIV". Zero or
        /// negative input gives an empty string, and values above 20 are returned as digits.
        /// </summary>
        private string ToRomanNumeral(int number)
        {
            if (number <= 0) return string.Empty;
            if (number > 20) return number.ToString(); // Fallback for large numbers

            int[] values = { 10, 9, 5, 4, 1 };
            string[] numerals = { "X", "IX", "V", "IV", "I" };
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                while (number >= values[i])
                {
                    sb.Append(numerals[i]);
                    number -= values[i];
                }
            }
            return sb.ToString();
        }

        #endregion
    }
}
