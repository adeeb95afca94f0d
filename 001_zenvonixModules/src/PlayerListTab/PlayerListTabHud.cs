/*
 * Draws a player list panel that fades in while a configured hotkey is held and fades out after
 * release. UpdateFromPacket keeps the latest packet and rebuilds the GuiComposer only when the
 * entry count changes, because the panel size depends on that count. Each frame, OnRenderGUI moves
 * _currentAlpha toward 1 or 0 from the key state, keeps the composer registered and repaints its
 * custom-draw element. OnDrawHud then paints everything with Cairo from _lastPacket and
 * _currentAlpha. The element takes no mouse or keyboard input and cannot be closed or toggled like
 * a dialog, so whether it shows rests only on the fade alpha.
 */
using Cairo;
using System;
using System.Linq;
using Vintagestory.API.Client;

namespace zenvonix.Modules.PlayerListTab
{
    public class PlayerListTabHud : HudElement
    {
        /// <summary>
        /// Holds the latest server data and is read every time the panel is painted, so a new
        /// packet shows on the next repaint; the composer is rebuilt only if the entry count
        /// changed.
        /// </summary>
        private PlayerListTabPacket? _lastPacket;
        /// <summary>
        /// Fade level from 0 to 1, multiplied into the alpha of every drawn colour; while it is
        /// above 0.01 the panel keeps asking for render events.
        /// </summary>
        private float _currentAlpha = 0f;
        private bool _isComposed = false;
        private string? _selfPlayerUid;
        /// <summary>
        /// Entry count the current composer was sized for; it starts at -1 so the first
        /// EnsureComposed call never matches.
        /// </summary>
        private int _lastComposedEntryCount = -1;

        /// <summary>
        /// Owned composer; ComposeHud disposes and replaces it on every call and also stores it in
        /// Composers under "playerlisttab".
        /// </summary>
        private GuiComposer? _composer = null;

        /// <summary>
        /// No toggle hotkey; together with the no-op Toggle and a TryClose that returns false, the
        /// panel cannot be closed or toggled as a dialog and shows only through the fade.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        public override bool ShouldReceiveMouseEvents() => false;
        public override bool ShouldReceiveKeyboardEvents() => false;

        public override void OnKeyDown(KeyEvent args) { }
        public override void OnKeyUp(KeyEvent args) { }
        public override bool OnEscapePressed() => false;
        public override bool TryClose() => false;
        public override void Toggle() { }

        /// <summary>
        /// Height of one player row in unscaled units; ComposeHud and OnDrawHud both use it, so the
        /// panel height and the row positions stay matched.
        /// </summary>
        private const float RowHeight = 30f;
        private const float ServerNameHeight = 22f;
        private const float TitleHeight = 16f;
        private const float PaddingX = 18f;
        private const float PaddingY = 10f;
        private const float FooterHeight = 16f;
        private const float TagWidth = 52f;
        private const float PoliticalWidth = 20f;
        private const float PingWidth = 56f;
        private const float ShadowSpread = 16f;
        private const float CornerSize = 10f;
        private const float InnerInset = 3f;

        /// <summary>
        /// Domain prefix for the language keys looked up here.
        /// </summary>
        private const string LangPrefix = "zenvonix:";

        public override double InputOrder => 1.0999;

        public override double DrawOrder => 0.8899;

        public override float ZSize => 200f;

        public PlayerListTabHud(ICoreClientAPI capi) : base(capi)
        {
        }

        public override bool TryOpen()
        {
            return base.TryOpen();
        }

        /// <summary>
        /// Stores the own player's uid (empty when no player is present) and composes an empty
        /// 0-entry panel, so a composer exists before the first packet arrives.
        /// </summary>
        public override void OnOwnPlayerDataReceived()
        {
            base.OnOwnPlayerDataReceived();
            _selfPlayerUid = capi.World.Player?.PlayerUID ?? "";
            ComposeHud(0);
        }

        /// <summary>
        /// Called with each new list; a null packet or null Entries counts as 0 entries.
        /// </summary>
        public void UpdateFromPacket(PlayerListTabPacket packet)
        {
            _lastPacket = packet;
            EnsureComposed(packet?.Entries?.Count ?? 0);
        }

        /// <summary>
        /// Rebuilds only when nothing is composed yet or the count differs; going from 12 to 14
        /// entries recomposes even though both counts use one column.
        /// </summary>
        private void EnsureComposed(int entryCount)
        {
            if (_isComposed && _composer != null && _lastComposedEntryCount == entryCount) return;
            ComposeHud(entryCount);
        }

        /// <summary>
        /// Up to 15 entries fit one column, 16 to 30 take two, and 31 or more take three; OnDrawHud
        /// calls this too, so the layout and the panel size agree.
        /// </summary>
        private static int GetColumnCount(int entryCount)
        {
            if (entryCount <= 15) return 1;
            if (entryCount <= 30) return 2;
            return 3;
        }

        /// <summary>
        /// Fixed panel width for each column count; any count other than 1 or 2 gets the
        /// three-column width.
        /// </summary>
        private static float GetPanelWidth(int columns) => columns switch
        {
            1 => 420f,
            2 => 580f,
            _ => 820f
        };

        /// <summary>
        /// Negative counts are clamped to 0. Example: 20 entries give 2 columns and ceil(20/2) = 10
        /// rows, so the height is 80 + 10 * 30 = 380 and the width is 580.
        /// </summary>
        private void ComposeHud(int entryCount)
        {
            entryCount = Math.Max(0, entryCount);

            var (currentColumns, _) = (
                GetColumnCount(entryCount),
                (entryCount + GetColumnCount(entryCount) - 1) / GetColumnCount(entryCount)
            );

            // Header space above the rows plus the footer; the 58 must match contentTop in
            // OnDrawHud, where the first row is drawn.
            var headerAndFooter = 58f + 16f + 6f;
            // Rows per column are rounded up, so 21 entries in two columns still get 11 rows.
            var contentHeight = ((entryCount + currentColumns - 1) / currentColumns) * RowHeight;
            var panelHeight = headerAndFooter + contentHeight;
            var panelWidth = GetPanelWidth(currentColumns);

            // The old composer is disposed before the new one takes the same key, so only one
            // instance is live at a time.
            _composer?.Dispose();
            _composer = null;

            // Centred on screen and shifted 60 units up, with a fixed size taken from the entry
            // count.
            var bounds = new ElementBounds()
            {
                Alignment = EnumDialogArea.CenterMiddle,
                BothSizing = ElementSizing.Fixed,
                fixedWidth = panelWidth,
                fixedHeight = panelHeight,
                fixedOffsetY = -60
            };

            var childBounds = ElementBounds.Fixed(0, 0, panelWidth, panelHeight);

            // The whole panel is one dynamic custom draw named "background"; OnRenderGUI looks it
            // up by that name to trigger repaints.
            _composer = capi.Gui
                .CreateCompo("playerlisttab", bounds)
                .AddDynamicCustomDraw(childBounds, OnDrawHud, "background")
                .Compose(true);

            // Registering the composer in the HUD's composer map lets base.OnRenderGUI render it.
            if (Composers != null)
            {
                Composers["playerlisttab"] = _composer;
            }

            _isComposed = true;
            _lastComposedEntryCount = entryCount;
        }

        /// <summary>
        /// Reads the current mapping of the "cyterexplayerlisttab" hotkey, falls back to its
        /// default mapping, and returns false if neither exists.
        /// </summary>
        private bool IsTabKeyPressed()
        {
            var hotKey = capi.Input.GetHotKeyByCode("cyterexplayerlisttab");
            var keyCombo = hotKey?.CurrentMapping ?? hotKey?.DefaultMapping;
            if (keyCombo == null) return false;

            // Modifier state must match the mapping exactly: with a plain key mapping, holding
            // Shift as well keeps the panel hidden.
            return capi.Input.KeyboardKeyState[keyCombo.KeyCode] &&
                   IsAltDown() == keyCombo.Alt &&
                   IsCtrlDown() == keyCombo.Ctrl &&
                   IsShiftDown() == keyCombo.Shift;
        }

        /// <summary>
        /// Keeps render calls coming while a fade-out is still visible or while the key is held;
        /// otherwise it reports no need for render events.
        /// </summary>
        public override bool ShouldReceiveRenderEvents()
        {
            if (_currentAlpha > 0.01f) return true;
            return IsTabKeyPressed();
        }

        private bool IsAltDown()
        {
            return capi.Input.KeyboardKeyState[(int)Vintagestory.API.Client.GlKeys.AltLeft] ||
                   capi.Input.KeyboardKeyState[(int)Vintagestory.API.Client.GlKeys.AltRight] ||
                   capi.Input.KeyboardKeyState[(int)Vintagestory.API.Client.GlKeys.AltLeft];
        }

        private bool IsCtrlDown()
        {
            return capi.Input.KeyboardKeyState[(int)Vintagestory.API.Client.GlKeys.ControlLeft] ||
                   capi.Input.KeyboardKeyState[(int)Vintagestory.API.Client.GlKeys.ControlRight] ||
                   capi.Input.KeyboardKeyState[(int)Vintagestory.API.Client.GlKeys.ControlLeft];
        }

        private bool IsShiftDown()
        {
            return capi.Input.KeyboardKeyState[(int)Vintagestory.API.Client.GlKeys.ShiftLeft] ||
                   capi.Input.KeyboardKeyState[(int)Vintagestory.API.Client.GlKeys.ShiftRight] ||
                   capi.Input.KeyboardKeyState[(int)Vintagestory.API.Client.GlKeys.ShiftLeft];
        }

        /// <summary>
        /// Each frame this eases alpha toward its target, makes sure a composer exists and is
        /// registered, recomputes bounds and repaints while the panel is visible, and then lets the
        /// base class draw.
        /// </summary>
        public override void OnRenderGUI(float deltaTime)
        {
            var targetAlpha = IsTabKeyPressed() ? 1f : 0f;
            var fadeSpeed = 14f;

            if (Math.Abs(targetAlpha - _currentAlpha) > 0.001f)
            {
                // Exponential ease: at 60 fps the step factor is 14/60 ≈ 0.23, so starting from 0
                // the first frame gives 0.23 and the next about 0.41. The factor is capped at 1
                // for long frames, so alpha never overshoots.
                _currentAlpha += (targetAlpha - _currentAlpha) * Math.Min(1f, deltaTime * fadeSpeed);
            }
            else
            {
                // Snaps to the target once within 0.001, so the ease ends at exactly 0 or 1.
                _currentAlpha = targetAlpha;
            }

            // Rebuilds lazily if no composer exists when the panel becomes visible.
            if (_currentAlpha > 0.01f && _composer == null)
            {
                EnsureComposed(_lastPacket?.Entries?.Count ?? 0);
            }

            // Puts the composer back if the composer map has lost its entry.
            if (_composer != null && Composers != null &&
                !Composers.ContainsKey("playerlisttab"))
            {
                Composers["playerlisttab"] = _composer;
            }

            if (_currentAlpha > 0.01f && _composer != null)
            {
                var parent = _composer.Bounds.ParentBounds;
                // Parent bounds under 10 units wide or high are treated as not yet calculated and
                // are recomputed before the panel's own bounds.
                if (parent != null && (parent.OuterWidth < 10 || parent.OuterHeight < 10))
                {
                    parent.CalcWorldBounds();
                }
                _composer.Bounds.MarkDirtyRecursive();
                _composer.Bounds.CalcWorldBounds();
                // Repaints the Cairo surface on every visible frame, so changes in alpha and in
                // the packet appear.
                _composer.GetCustomDraw("background")?.Redraw();
            }

            base.OnRenderGUI(deltaTime);
        }

        /// <summary>
        /// Paints the whole panel in unscaled units and scales the context by the GUI scale, so
        /// every fixed constant grows with it. The order is shadow, background, borders, corners,
        /// header, rows, then footer.
        /// </summary>
        private void OnDrawHud(Context ctx, ImageSurface surface, ElementBounds currentBounds)
        {
            // The GUI scale is floored at 0.1 so the divisions below stay finite.
            var scale = (float)Math.Max(0.1, Vintagestory.API.Config.RuntimeEnv.GUIScale);
            var width = (float)currentBounds.InnerWidth / scale;
            var height = (float)currentBounds.InnerHeight / scale;
            var alpha = _currentAlpha;

            // Returns before Save, so the Save/Restore pair stays balanced.
            if (alpha <= 0.01f) return;

            ctx.Save();
            ctx.Scale(scale, scale);

            // The shadow reaches outside the panel rectangle, up to ShadowSpread beyond each edge.
            DrawSoftShadow(ctx, 0f, 0f, width, height, ShadowSpread, 0.4f * alpha);

            {
                // Vertical gradient from the elevated colour at the top to the base colour at the
                // bottom.
                using var bgGrad = new LinearGradient(0, 0, 0, height);
                bgGrad.AddColorStop(0, new Color(ColSurfaceElevated.R, ColSurfaceElevated.G, ColSurfaceElevated.B, ColSurfaceElevated.A * alpha));
                bgGrad.AddColorStop(1, new Color(ColSurfaceBase.R, ColSurfaceBase.G, ColSurfaceBase.B, ColSurfaceBase.A * alpha));
                ctx.SetSource(bgGrad);
                RoundedRectPath(ctx, 0, 0, width, height, 8f);
                ctx.Fill();
            }

            ctx.SetSourceRGBA(ColBorderShadow.R, ColBorderShadow.G, ColBorderShadow.B, ColBorderShadow.A * alpha);
            ctx.LineWidth = 1.0;
            // The half-unit offset puts the 1-unit outer stroke on pixel centres.
            RoundedRectPath(ctx, 0.5f, 0.5f, width - 1, height - 1, 8f);
            ctx.Stroke();

            ctx.SetSourceRGBA(ColBorderSilver.R, ColBorderSilver.G, ColBorderSilver.B, ColBorderSilver.A * alpha);
            ctx.LineWidth = 1.5;
            // A second, brighter border sits 3 units inside, with a smaller radius.
            RoundedRectPath(ctx, InnerInset, InnerInset, width - InnerInset * 2, height - InnerInset * 2, 6f);
            ctx.Stroke();

            DrawCornerOrnaments(ctx, 0f, 0f, width, height, CornerSize, new Color(ColBorderSilverBright.R, ColBorderSilverBright.G, ColBorderSilverBright.B, ColBorderSilverBright.A * alpha));

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(17f);
            var titleText = "IRON VALE";
            var titleExtents = ctx.TextExtents(titleText);
            // Centred horizontally from its measured width; 24 is the text baseline.
            var titleX = (width - (float)titleExtents.Width) / 2f;
            var titleY = 24f;

            ctx.SetSourceRGBA(ColBorderSilverBright.R, ColBorderSilverBright.G, ColBorderSilverBright.B, ColBorderSilverBright.A * alpha);
            ctx.MoveTo(titleX, titleY);
            ctx.ShowText(titleText);

            var onlineCount = _lastPacket?.Entries?.Count ?? 0;
            var maxSlots = _lastPacket?.MaxSlots ?? 0;
            // The online line is filled with the entry count and MaxSlots, both 0 when there is no
            // packet.
            var onlineText = Vintagestory.API.Config.Lang.Get($"{LangPrefix}playerlisttab-online-title", onlineCount, maxSlots);
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(12f);
            var onlineExtents = ctx.TextExtents(onlineText);
            var onlineX = (width - (float)onlineExtents.Width) / 2f;
            var onlineY = 40f;
            ctx.SetSourceRGBA(ColTextMuted.R, ColTextMuted.G, ColTextMuted.B, ColTextMuted.A * alpha);
            ctx.MoveTo(onlineX, onlineY);
            ctx.ShowText(onlineText);

            var titleLineY = 50f;
            var titleLineRight = width - 36f;
            ctx.SetSourceRGBA(ColAccent.R, ColAccent.G, ColAccent.B, ColAccent.A * 0.80f * alpha);
            ctx.LineWidth = 1.5;
            ctx.MoveTo(18f, titleLineY);
            // PaddingX + width - 36 equals width - 18, so the rule is inset 18 on both sides.
            ctx.LineTo(PaddingX + titleLineRight, titleLineY);
            ctx.Stroke();

            // A small filled diamond, 3 units to each point, is centred on the rule.
            var diamondCx = width / 2f;
            var diamondSize = 3f;
            ctx.SetSourceRGBA(ColAccent.R, ColAccent.G, ColAccent.B, ColAccent.A * alpha);
            ctx.NewSubPath();
            ctx.MoveTo(diamondCx, titleLineY - diamondSize);
            ctx.LineTo(diamondCx + diamondSize, titleLineY);
            ctx.LineTo(diamondCx, titleLineY + diamondSize);
            ctx.LineTo(diamondCx - diamondSize, titleLineY);
            ctx.ClosePath();
            ctx.Fill();

            // Rows are sorted by name with the default string comparer; the packet's own order is
            // not used.
            var entries = _lastPacket?.Entries
                ?.OrderBy(e => e.Name)
                .ToList();

            var entryCount = entries?.Count ?? 0;
            var columns = GetColumnCount(entryCount);
            // At least one row per column, so the index maths below never divides by zero.
            var rowsPerCol = Math.Max(1, (entryCount + columns - 1) / columns);
            // Columns share the width left after PaddingX gaps on both outer sides and between
            // columns; a 580-wide panel with 2 columns gives (580 - 54) / 2 = 263.
            var colWidth = (width - (PaddingX * (columns + 1))) / columns;
            var contentTop = 58f;

            if (entryCount > 0)
            {
                for (var i = 0; i < entryCount; i++)
                {
                    var entry = entries![i];
                    // Entries fill columns top to bottom: with 20 entries and 10 rows per column,
                    // index 13 lands in column 1, row 3, at x = 18 + 1 * (263 + 18) = 299.
                    var col = i / rowsPerCol;
                    var row = i % rowsPerCol;

                    var x = PaddingX + col * (colWidth + PaddingX);
                    var rowX = x;
                    var rowY = contentTop + row * RowHeight;

                    // The own row is found by display name, not by uid. It gets a highlight box
                    // reaching 4 units past the column on each side and full-opacity text; other
                    // rows use 0.9.
                    var isSelf = entry.Name == capi.World.Player?.PlayerName;
                    var nameAlpha = isSelf ? 1f : 0.9f;
                    var nameA = alpha * nameAlpha;

                    if (isSelf)
                    {
                        ctx.SetSourceRGBA(ColHighlight.R, ColHighlight.G, ColHighlight.B, ColHighlight.A * alpha);
                        RoundedRectPath(ctx, x - 4f, rowY - 1f, colWidth + 8f, RowHeight, 4f);
                        ctx.Fill();
                    }

                    // An em dash tag counts as no tag.
                    if (!string.IsNullOrEmpty(entry.CityTag) && entry.CityTag != "—")
                    {
                        var tagText = $"[{entry.CityTag}]";
                        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                        ctx.SetFontSize(11f);
                        var tagExtents = ctx.TextExtents(tagText);
                        // The badge is the text width plus 8, and the name starts a further 8
                        // units to the right.
                        var tagWidth = (float)tagExtents.Width + 8f;

                        // The tag colour comes from the entry's hex string; the badge uses it at
                        // 20% opacity and the text at the row's name opacity.
                        var tagColor = ParseColor(entry.TagColor);
                        ctx.SetSourceRGBA(tagColor.R, tagColor.G, tagColor.B, 0.20f * alpha);
                        RoundedRectPath(ctx, rowX, rowY + 5f, tagWidth, 14f, 3f);
                        ctx.Fill();

                        ctx.SetSourceRGBA(tagColor.R, tagColor.G, tagColor.B, nameA);
                        ctx.MoveTo(rowX + 4f, rowY + 14f);
                        ctx.ShowText(tagText);
                        rowX += tagWidth + 8f;
                    }

                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                    ctx.SetFontSize(13f);
                    ctx.SetSourceRGBA(ColTextPrimary.R, ColTextPrimary.G, ColTextPrimary.B, nameA);
                    ctx.MoveTo(rowX, rowY + 12f);
                    ctx.ShowText(entry.Name);

                    if (entry.IsPolitical)
                    {
                        // Measured while the 13-point name font is still selected, so the marker
                        // sits 5 units after the drawn name.
                        var nameExtents = ctx.TextExtents(entry.Name);
                        var politicalX = rowX + (float)nameExtents.Width + 5f;
                        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                        ctx.SetFontSize(12f);
                        ctx.SetSourceRGBA(ColPolitical.R, ColPolitical.G, ColPolitical.B, nameA);
                        ctx.MoveTo(politicalX, rowY + 12f);
                        ctx.ShowText("♣");
                    }

                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                    ctx.SetFontSize(10f);
                    var hasTitle = !string.IsNullOrWhiteSpace(entry.Title);
                    var isPlaytimeCategory = string.Equals(entry.TitleCategory, "playtime", StringComparison.OrdinalIgnoreCase);
                    var lowerRole = entry.Role?.ToLowerInvariant() ?? "";
                    // Any role text containing one of these four words counts as a staff role.
                    var isConsoleRole = lowerRole.Contains("admin") || lowerRole.Contains("crmod") || lowerRole.Contains("builder") || lowerRole.Contains("creative");

                    string statusText;
                    Color statusColor;

                    // Status priority: a non-playtime title first, then a staff role label, then a
                    // playtime title with years appended, then years alone.
                    if (hasTitle && !isPlaytimeCategory)
                    {
                        statusText = LocalTitle(entry);
                        statusColor = ParseColor(entry.TitleColor);
                    }
                    else if (isConsoleRole)
                    {
                        // Only roles containing "admin" get the admin label and colour; crmod,
                        // builder and creative roles all share the crmod label.
                        if (lowerRole.Contains("admin"))
                        {
                            statusText = Vintagestory.API.Config.Lang.Get($"{LangPrefix}playerlisttab-role-admin");
                            statusColor = ColRoleAdmin;
                        }
                        else
                        {
                            statusText = Vintagestory.API.Config.Lang.Get($"{LangPrefix}playerlisttab-role-crmod");
                            statusColor = ColRoleCrmod;
                        }
                    }
                    else if (hasTitle && isPlaytimeCategory)
                    {
                        statusText = LocalTitle(entry);
                        statusColor = ParseColor(entry.TitleColor);
                        // Every 10 play hours count as one year, truncated, so 25 hours give 2.
                        var years = (int)(entry.PlayTimeHours / 10f);
                        statusText += ", " + FormatYears(years);
                    }
                    else
                    {
                        var years = (int)(entry.PlayTimeHours / 10f);
                        statusText = FormatYears(years);
                        statusColor = ColTextMuted;
                    }

                    ctx.SetSourceRGBA(statusColor.R, statusColor.G, statusColor.B, 0.85f * alpha);
                    ctx.MoveTo(rowX, rowY + 24f);
                    ctx.ShowText(statusText);

                    var pingText = $"{entry.PingMs}ms";
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                    ctx.SetFontSize(12f);
                    var pingExtents = ctx.TextExtents(pingText);
                    // Ping is right-aligned to the column's right edge, whatever the width of the
                    // tag and name.
                    var pingX = x + colWidth - (float)pingExtents.Width;
                    var pingColor = GetPingColor(entry.PingMs);
                    ctx.SetSourceRGBA(pingColor.R, pingColor.G, pingColor.B, nameA);
                    ctx.MoveTo(pingX, rowY + 14f);
                    ctx.ShowText(pingText);
                }
            }
            else
            {
                // With no entries, a localized empty message is centred on the first row line.
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(13f);
                var emptyText = Vintagestory.API.Config.Lang.Get($"{LangPrefix}playerlisttab-empty");
                var emptyExtents = ctx.TextExtents(emptyText);
                ctx.SetSourceRGBA(ColTextMuted.R, ColTextMuted.G, ColTextMuted.B, ColTextMuted.A * alpha);
                ctx.MoveTo((width - (float)emptyExtents.Width) / 2f, contentTop + 12f);
                ctx.ShowText(emptyText);
            }

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(12f);
            var urlText = "https://ironvale.example";
            var urlExtents = ctx.TextExtents(urlText);
            var urlX = (width - (float)urlExtents.Width) / 2f;
            // Footer text sits centred 8 units above the bottom at half opacity.
            var urlY = height - 8f;
            ctx.SetSourceRGBA(ColTextMuted.R, ColTextMuted.G, ColTextMuted.B, 0.50f * alpha);
            ctx.MoveTo(urlX, urlY);
            ctx.ShowText(urlText);

            // Restores the state saved before scaling.
            ctx.Restore();
        }

        /// <summary>
        /// Base colours; every draw multiplies their alpha by the fade alpha.
        /// </summary>
        private static readonly Color ColSurfaceBase = new Color(0.094, 0.071, 0.051, 0.95);
        private static readonly Color ColSurfaceElevated = new Color(0.12, 0.09, 0.07, 0.95);
        private static readonly Color ColBorderShadow = new Color(0.05, 0.04, 0.03, 0.4);
        private static readonly Color ColBorderSilver = new Color(0.76, 0.54, 0.26, 0.55);
        private static readonly Color ColBorderSilverBright = new Color(0.84, 0.66, 0.42, 0.8);
        private static readonly Color ColAccent = new Color(0.84, 0.66, 0.42, 1.0);
        private static readonly Color ColTextPrimary = new Color(0.96, 0.94, 0.90, 1.0);
        private static readonly Color ColTextSecondary = new Color(0.79, 0.72, 0.61, 1.0);
        private static readonly Color ColTextMuted = new Color(0.50, 0.45, 0.38, 1.0);
        private static readonly Color ColHighlight = new Color(0.84, 0.66, 0.42, 0.15);
        private static readonly Color ColPolitical = new Color(0.80, 0.25, 0.25, 1.0);
        private static readonly Color ColRoleAdmin = new Color(0.92, 0.20, 0.20, 1.0);
        private static readonly Color ColRoleCrmod = new Color(0.20, 0.55, 0.92, 1.0);

        /// <summary>
        /// Accepts six hex digits with an optional leading # and surrounding spaces, so "#FF8000"
        /// gives (1.0, 0.50, 0). Blank input or a wrong length returns ColTextSecondary. Non-hex
        /// digits make Convert throw, and the catch returns the same fallback.
        /// </summary>
        private static Color ParseColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return ColTextSecondary;

            hex = hex.Trim();
            if (hex.StartsWith("#")) hex = hex[1..];
            if (hex.Length != 6) return ColTextSecondary;

            try
            {
                var r = Convert.ToInt32(hex[0..2], 16);
                var g = Convert.ToInt32(hex[2..4], 16);
                var b = Convert.ToInt32(hex[4..6], 16);
                return new Color(r / 255.0, g / 255.0, b / 255.0, 1.0);
            }
            catch
            {
                return ColTextSecondary;
            }
        }

        /// <summary>
        /// The bands are half-open: 79 is green, 80 to 149 yellow, 150 to 249 orange, and 250 or
        /// above red.
        /// </summary>
        private static Color GetPingColor(int pingMs)
        {
            if (pingMs < 80) return new Color(0.30, 0.73, 0.28, 1.0);
            if (pingMs < 150) return new Color(1.0, 0.76, 0.03, 1.0);
            if (pingMs < 250) return new Color(1.0, 0.60, 0.0, 1.0);
            return new Color(0.96, 0.26, 0.21, 1.0);
        }

        /// <summary>
        /// The radius is clamped to half the shorter side, and at 0.5 or below a plain rectangle is
        /// used. Otherwise four quarter arcs run clockwise from the top-right corner.
        /// </summary>
        private static void RoundedRectPath(Context ctx, float x, float y, float w, float h, float r)
        {
            r = Math.Min(r, Math.Min(w, h) / 2f);
            if (r <= 0.5f)
            {
                ctx.Rectangle(x, y, w, h);
            }
            else
            {
                ctx.NewSubPath();
                ctx.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
                ctx.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
                ctx.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
                ctx.Arc(x + r, y + r, r, Math.PI, Math.PI * 1.5);
                ctx.ClosePath();
            }
        }

        /// <summary>
        /// Stacks translucent black rounded rectangles from the outermost inward; layer i grows by
        /// spread * i/4 with alpha maxAlpha * (1 - i/4)^2. With spread 16 and maxAlpha 0.4, layer 4
        /// has alpha 0 and is skipped, and the rest get spread/alpha pairs 12/0.025, 8/0.1 and
        /// 4/0.225, so the overlap darkens toward the panel.
        /// </summary>
        private static void DrawSoftShadow(Context ctx, float x, float y, float w, float h, float spread, float maxAlpha)
        {
            const int layers = 4;
            for (var i = layers; i >= 1; i--)
            {
                var t = i / (float)layers;
                var s = spread * t;
                var a = maxAlpha * (1f - t) * (1f - t);
                if (a <= 0.001f) continue;
                ctx.SetSourceRGBA(0, 0, 0, a);
                RoundedRectPath(ctx, x - s, y - s, w + s * 2f, h + s * 2f, 8f + s);
                ctx.Fill();
            }
        }

        /// <summary>
        /// Draws four L-shaped brackets 6 units in from each corner, with arms of length size, as
        /// separate strokes with round caps.
        /// </summary>
        private static void DrawCornerOrnaments(Context ctx, float x, float y, float w, float h, float size, Color color)
        {
            var inset = 6f;
            ctx.LineWidth = 1.5;
            ctx.LineCap = LineCap.Round;
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);

            ctx.MoveTo(x + inset, y + inset + size);
            ctx.LineTo(x + inset, y + inset);
            ctx.LineTo(x + inset + size, y + inset);
            ctx.Stroke();

            ctx.MoveTo(x + w - inset - size, y + inset);
            ctx.LineTo(x + w - inset, y + inset);
            ctx.LineTo(x + w - inset, y + inset + size);
            ctx.Stroke();

            ctx.MoveTo(x + inset, y + h - inset - size);
            ctx.LineTo(x + inset, y + h - inset);
            ctx.LineTo(x + inset + size, y + h - inset);
            ctx.Stroke();

            ctx.MoveTo(x + w - inset - size, y + h - inset);
            ctx.LineTo(x + w - inset, y + h - inset);
            ctx.LineTo(x + w - inset, y + h - inset - size);
            ctx.Stroke();
        }

        /// <summary>
        /// Picks a plural key from the number: 0 gives zero, a remainder of 11 to 19 modulo 100
        /// gives many, a last digit of 1 gives one, 2 to 4 gives few, and anything else gives many.
        /// For example, 21 gives one, 112 many and 23 few.
        /// </summary>
        private static string FormatYears(int years)
        {
            var category = years == 0
                ? "zero"
                : years % 100 is >= 11 and <= 19
                    ? "many"
                    : (years % 10) switch
                    {
                        1 => "one",
                        2 or 3 or 4 => "few",
                        _ => "many"
                    };

            // The count is passed as the format argument of the chosen key.
            return Vintagestory.API.Config.Lang.Get($"zenvonix:playerlisttab-years-{category}", years);
        }

        /// <summary>
        /// Uses the translation of TitleKey only when the key is non-blank and has a translation;
        /// otherwise it returns the raw Title from the packet.
        /// </summary>
        private static string LocalTitle(PlayerListTabEntry entry) =>
            string.IsNullOrWhiteSpace(entry.TitleKey) || !Vintagestory.API.Config.Lang.HasTranslation(entry.TitleKey, true, true)
            ? entry.Title
            : Vintagestory.API.Config.Lang.Get(entry.TitleKey);
    }
}
