/*
 * Builds a client dialog that lets the player pick a teleport destination from a map and confirm
 * it. Points with non-zero X or Z are projected from world X/Z onto a 500×500 map, spread apart so
 * their icons do not overlap, and drawn as round icons. Each marker has its own click area. A
 * click stores the point id and rebuilds the whole dialog, so the map layout and the right-hand
 * detail pane (name, description, coordinates, cost, quest requirements, teleport button) are
 * recomputed from scratch. While the dialog is open, a tick listener animates a pulse ring around
 * the selected marker by redrawing only the marker layer. The teleport button sends a network
 * request and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Primitives;
using ArcanumLib.Gui.Theme;
using Cairo;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace VsQuest.Guide
{
    /// <summary>
    /// Client GUI for guide teleports. Shows a fixed-size map of all guide teleport
    /// destinations with a detail pane on the right.
    /// </summary>
    public class GuidePointsGui : GuiDialogGeneric
    {
        private const string LangPrefix = "";
        private const string AssetDomain = "melnevio:";
        /// <summary>
        /// Composer name passed to CreateCompo; each Compose call clears and recreates the composer
        /// under this name.
        /// </summary>
        private const string DialogKey = "cyterex-guidepoints-gui";
        private const double Pad = 14;
        private const double TitleBarHeight = 30;
        // Fixed physical map size (no auto-zoom)
        private const double MapWidth = 500;
        private const double MapHeight = 500;
        private const double DetailWidth = 300;
        private const double DetailHeight = 500;
        /// <summary>
        /// Three paddings (left, between the panes, right) plus both panes: 42 + 500 + 300 = 842
        /// units wide; the height is 30 + 6 + 500 + 28 = 564 units.
        /// </summary>
        private const double DialogWidth = Pad * 3 + MapWidth + DetailWidth;
        private const double DialogHeight = TitleBarHeight + 6 + MapHeight + Pad * 2;
        /// <summary>
        /// Keys under which the two custom-draw layers are registered; OnPulseTick looks up the
        /// marker layer by this key to redraw it.
        /// </summary>
        private const string MapBgKey = "guide-map-bg";
        private const string MapMarkersKey = "guide-map-markers";
        /// <summary>
        /// Radius in unscaled GUI units, so a marker spans 84 units; LayoutMarkers keeps centers at
        /// least 90 apart and this radius plus 4 away from the map edge.
        /// </summary>
        private const double MarkerRadius = 42; // Large, easy-to-click circular icons
        private const double MarkerEdgePad = 4;

        private readonly List<GuidePointClientData> points;
        /// <summary>
        /// Indexed in step with the filtered marker list built in ComposeMap: mapX/mapZ hold the
        /// displaced position where the icon is drawn, and calcX/calcZ hold the projected true
        /// position that the leader line points to.
        /// </summary>
        private readonly List<(double mapX, double mapZ, double calcX, double calcZ)> _layout = new();
        /// <summary>
        /// Compared case-insensitively against point ids; when it matches nothing, the detail pane
        /// falls back to the first point and no marker pulses.
        /// </summary>
        private string _selectedPointId = "";
        /// <summary>
        /// Zero means no tick listener is registered; TryOpen and OnGuiClosed use this value to
        /// avoid registering twice or unregistering twice.
        /// </summary>
        private long _pulseListenerId;
        /// <summary>
        /// Value in [0, 1) that repeats every 1500 ms; set by OnPulseTick and read by DrawMarkers.
        /// </summary>
        private double _pulsePhase;
        /// <summary>
        /// World-to-map transform written by ComputeMapProjection and applied by WorldToMap: mapX =
        /// x * _mapScale + _mapOffsetX, and the same for Z.
        /// </summary>
        private double _mapScale;
        private double _mapOffsetX;
        private double _mapOffsetZ;

        /// <summary>
        /// Returns the localized string for the supplied key, or "" for an empty key.
        /// Strips the "melnevio:" domain prefix, then tries LocalizationUtils.GetFromNested,
        /// then falls back to Lang.GetIfExists and finally to the key itself.
        /// </summary>
        private static string Localize(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            // Keys may arrive prefixed with the asset domain; the prefix is removed so the nested
            // and Lang lookups see the bare key.
            if (key.StartsWith(AssetDomain, StringComparison.OrdinalIgnoreCase)) key = key[AssetDomain.Length..];
            return LocalizationUtils.GetFromNested(key)
                ?? Lang.GetIfExists(key)
                ?? key;
        }

        /// <summary>
        /// Same as <see cref="Localize(string)"/> but formats the result with <paramref name="args"/>.
        /// Returns the unformatted template when formatting fails.
        /// </summary>
        private static string Localize(string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (key.StartsWith(AssetDomain, StringComparison.OrdinalIgnoreCase)) key = key[AssetDomain.Length..];
            // If neither lookup finds the key, the key itself becomes the template, so a missing
            // entry shows the raw key instead of an empty string.
            string template = LocalizationUtils.GetFromNested(key) ?? Lang.GetIfExists(key) ?? key;
            if (args == null || args.Length == 0) return template;
            // A template with bad placeholders or too few args makes string.Format throw; the
            // unformatted template is shown in that case.
            try { return string.Format(template, args); }
            catch { return template; }
        }

        public GuidePointsGui(ICoreClientAPI capi, List<GuidePointClientData> points)
            : base(Localize("guidepoints-title"), capi)
        {
            // A null list becomes an empty one, so the map shows the "no position" text and the
            // detail pane shows the "select destination" text.
            this.points = points ?? new List<GuidePointClientData>();
            ImageIconCache.Init(capi);
        }

        public override void OnGuiOpened()
        {
            // The layout depends on the current points and selection, so it is rebuilt on every
            // open.
            Compose();
        }

        public override bool TryOpen()
        {
            bool opened = base.TryOpen();
            if (opened && _pulseListenerId == 0)
                _pulseListenerId = capi.Event.RegisterGameTickListener(_ => OnPulseTick(), 120);
            return opened;
        }

        public override void OnGuiClosed()
        {
            if (_pulseListenerId != 0)
            {
                capi.Event.UnregisterGameTickListener(_pulseListenerId);
                _pulseListenerId = 0;
            }
            base.OnGuiClosed();
        }

        private void Compose()
        {
            // Compose also runs after every marker click, so the old composer must be removed
            // before the same key is built again.
            ClearComposers();

            var dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle);

            var bgBounds = ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight);

            SingleComposer = capi.Gui
                .CreateCompo(DialogKey, dialogBounds)
                .AddArcanumDialogBackground(bgBounds, true, true)
                .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
                .BeginChildElements(bgBounds);

            // Content starts below the 30-unit title bar with a 6-unit gap; the map and the detail
            // pane share this top edge.
            double contentY = TitleBarHeight + 6;

            var mapBounds = ElementBounds.Fixed(Pad, contentY, MapWidth, MapHeight);
            var detailBounds = ElementBounds.Fixed(Pad * 2 + MapWidth, contentY, DetailWidth, DetailHeight);

            // The map must be composed before the detail pane because a marker click changes the
            // selection that the pane reads on the next Compose.
            ComposeMap(mapBounds);
            ComposeDetailPane(detailBounds);

            SingleComposer.EndChildElements().Compose();
        }

        private void ComposeMap(ElementBounds mapBounds)
        {
            // The background layer is added first so grid and border sit under the marker layer
            // that follows.
            SingleComposer.AddDynamicCustomDraw(mapBounds, (ctx, _, b) => DrawMapBackground(ctx, b), MapBgKey);

            // Filter out points with no recorded coordinates (0,0)
            var withCoords = points.Where(p => p.X != 0 || p.Z != 0).ToList();

            // Preload icons for all markers
            foreach (var p in withCoords)
            {
                // Icons are requested before the marker layer first draws, so TryDrawIcon can find
                // them in the cache.
                ImageIconCache.Preload(GetIconPath(p));
            }

            // The marker delegate is registered here but only runs during Compose, after
            // ComputeMapProjection and LayoutMarkers below have filled _layout.
            SingleComposer.AddDynamicCustomDraw(mapBounds, (ctx, _, b) => DrawMarkers(ctx, b, withCoords), MapMarkersKey);

            if (withCoords.Count == 0)
            {
                // With no positioned points, the projection and layout are skipped; DrawMarkers
                // then returns at once because the marker list is empty.
                SingleComposer.AddStaticText(
                    Localize("guidepoints-no-position"),
                    CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(mapBounds.fixedX, mapBounds.fixedY + (MapHeight / 2 - 12), MapWidth, 24));
                return;
            }

            ComputeMapProjection(withCoords);
            LayoutMarkers(withCoords);

            SingleComposer.BeginChildElements(mapBounds);

            double mr = MarkerRadius;
            for (int i = 0; i < withCoords.Count; i++)
            {
                var p = withCoords[i];
                var (mapX, mapZ, _, _) = _layout[i];

                // Each click and hover box is the square around the marker circle, in the same
                // unscaled units as _layout; MapMarkerClickArea narrows clicks to the circle.
                var markerBounds = ElementBounds.Fixed(mapX - mr, mapZ - mr, mr * 2, mr * 2);

                // Copied into a local so each click closure captures its own point id.
                string id = p.Id;
                // A click selects the point and recomposes the dialog; returning true marks the
                // mouse event as handled.
                SingleComposer.AddInteractiveElement(new MapMarkerClickArea(capi, markerBounds.FlatCopy(),
                    () => { _selectedPointId = id; Compose(); return true; }),
                    $"guide-marker-btn-{i}");

                // The localized name is escaped before it goes into the hover markup, so
                // characters such as < in names show as text.
                string hoverText = $"<strong>{EscapeForRichText(Localize(p.Name))}</strong>";
                SingleComposer.AddHoverText(hoverText,
                    CairoFont.WhiteSmallishText(), 260, markerBounds.FlatCopy(), $"guide-marker-hover-{i}");
            }

            SingleComposer.EndChildElements();
        }

        private void DrawMapBackground(Context ctx, ElementBounds b)
        {
            // Cairo draws in physical pixels, so the corner radius is scaled by the GUI scale;
            // b.OuterWidth and b.OuterHeight are already scaled.
            double r = GuiElement.scaled(8);
            ctx.FillRoundedRect(0, 0, b.OuterWidth, b.OuterHeight, r, ArcanumGuiTheme.SurfaceDeepest);

            // Grid lines
            ArcanumGuiTheme.BorderDefault.Apply(ctx);
            ctx.LineWidth = 1d;
            int gridLines = 8;
            // Starting at 1 and stopping before 8 gives seven interior lines per axis, dividing
            // the map into an 8×8 grid; the outer edge comes from the border stroke.
            for (int i = 1; i < gridLines; i++)
            {
                double gx = b.OuterWidth * i / gridLines;
                double gy = b.OuterHeight * i / gridLines;
                ctx.MoveTo(gx, 0);
                ctx.LineTo(gx, b.OuterHeight);
                ctx.Stroke();
                ctx.MoveTo(0, gy);
                ctx.LineTo(b.OuterWidth, gy);
                ctx.Stroke();
            }

            // The half-unit inset keeps the 1.4-unit border inside the drawn area instead of
            // letting the rectangle edge clip it.
            ctx.StrokeRoundedRect(0.5, 0.5, b.OuterWidth - 1, b.OuterHeight - 1, r, ArcanumGuiTheme.BorderSilver, GuiElement.scaled(1.4));
        }

        private void DrawMarkers(Context ctx, ElementBounds b, List<GuidePointClientData> markers)
        {
            if (markers.Count == 0) return;

            // _layout holds unscaled units, so every position and size here is multiplied by the
            // GUI scale before drawing.
            double scale = RuntimeEnv.GUIScale;
            double r = MarkerRadius * scale;
            
            // Skips drawing when the layout was not built for this exact list, which keeps the
            // index lookups below inside _layout.
            if (_layout.Count != markers.Count) return;

            // 1. Draw leader lines connecting displaced markers to their real coordinates
            for (int i = 0; i < markers.Count; i++)
            {
                var (mapX, mapZ, realX, realZ) = _layout[i];
                // Markers that the layout moved by less than half a unit on both axes count as
                // undisplaced and get no leader line.
                if (Math.Abs(mapX - realX) < 0.5 && Math.Abs(mapZ - realZ) < 0.5) continue;

                double dxm = mapX * scale;
                double dzm = mapZ * scale;
                double dxr = realX * scale;
                double dzr = realZ * scale;

                // Lines and dots are drawn in a first pass so the icons drawn in the second pass
                // cover their ends.
                ArcanumGuiTheme.TextPrimary.WithAlpha(0.35).Apply(ctx);
                ctx.LineWidth = 1.2 * scale;
                ctx.MoveTo(dxm, dzm);
                ctx.LineTo(dxr, dzr);
                ctx.Stroke();

                // Target dot at actual map location
                ctx.Arc(dxr, dzr, 2.5 * scale, 0, 2 * Math.PI);
                ctx.Fill();
            }

            // 2. Draw the markers themselves
            for (int i = 0; i < markers.Count; i++)
            {
                var p = markers[i];
                var (mapX, mapZ, _, _) = _layout[i];

                double dx = mapX * scale;
                double dz = mapZ * scale;

                bool selected = string.Equals(p.Id, _selectedPointId, StringComparison.OrdinalIgnoreCase);

                // Pulse animation around the selected marker
                if (selected)
                {
                    // Phase 0 → 0.5 → 1 maps to pulse 0 → 1 → 0, so the ring grows and fades in
                    // one smooth swell per 1.5 s cycle.
                    double pulse = Math.Sin(_pulsePhase * Math.PI);
                    // The ring sits outside the icon: its radius ranges from r + 4.2·scale at
                    // pulse 0 to r + 12.6·scale at pulse 1, and its alpha from 0.18 to 0.58.
                    double pulseR = r + (6 + pulse * 12) * 0.7 * scale;
                    double alpha = 0.18 + pulse * 0.40;
                    ArcanumGuiTheme.Accent.WithAlpha(alpha).Apply(ctx);
                    ctx.Arc(dx, dz, pulseR, 0, 2 * Math.PI);
                    ctx.LineWidth = (3 + pulse * 1.5) * scale;
                    ctx.Stroke();
                }

                // Icon draw (tinted light/dark based on available state)
                var tint = p.Available
                    ? ArcanumGuiTheme.TextPrimary
                    : ArcanumGuiTheme.TextPrimary.WithAlpha(0.45);

                // Unavailable destinations are drawn at 45% alpha; they can still be clicked, but
                // the detail pane shows no teleport button for them.
                ImageIconCache.TryDrawIcon(ctx, GetIconPath(p), dx, dz, r, tint);
            }
        }

        private void ComposeDetailPane(ElementBounds bounds)
        {
            // This background draw has no key, so OnPulseTick cannot reach it; it redraws only
            // when the dialog is composed again.
            SingleComposer.AddDynamicCustomDraw(bounds, (ctx, _, b) =>
            {
                double r = GuiElement.scaled(8);
                ctx.DrawCardBackground(0, 0, b.OuterWidth, b.OuterHeight, r,
                    ArcanumGuiTheme.SurfaceElevated, ArcanumGuiTheme.SurfaceBase,
                    ArcanumGuiTheme.BorderSilver, GuiElement.scaled(1.4));
            });

            // Falls back to the first point in the full list, which may be a point with no
            // coordinates and so no marker on the map.
            var point = points.FirstOrDefault(p => string.Equals(p.Id, _selectedPointId, StringComparison.OrdinalIgnoreCase))
                ?? points.FirstOrDefault();

            if (point == null)
            {
                SingleComposer.AddRichtext(
                    $"<font color=\"#a8b3c4\" size=\"14\">{Localize("guidepoints-select-destination")}</font>",
                    CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(bounds.fixedX + 18, bounds.fixedY + 18, bounds.fixedWidth - 36, 60));
                return;
            }

            // Content is laid out top-down with a running y; each block adds its height plus
            // spacing before the next block is placed.
            double y = bounds.fixedY + 18;
            SingleComposer.AddRichtext(
                $"<font color=\"#ffd587\" size=\"22\"><strong>{EscapeForRichText(Localize(point.Name))}</strong></font>",
                CairoFont.WhiteSmallText(),
                ElementBounds.Fixed(bounds.fixedX + 18, y, bounds.fixedWidth - 36, 34));
            y += 40;

            if (!string.IsNullOrWhiteSpace(point.Description))
            {
                string desc = EscapeForRichText(Localize(point.Description));
                // The pane is 300 wide with 18 units of padding on each side, leaving 264 for
                // text.
                double textWidth = bounds.fixedWidth - 36;
                // Estimate wrapped height (approx 7px per character at 13px font)
                int estimatedLines = EstimateLineCount(desc, textWidth, 13) + 1;
                // Example: a 100-character description at size 13 fits about 264 / 7.15 ≈ 36.9
                // characters per line, giving 3 lines + 1 = 4, and 4 × 16 + 4 = 68 units of
                // height.
                double estimatedHeight = Math.Max(34, estimatedLines * 16 + 4);

                SingleComposer.AddRichtext(
                    $"<font color=\"#a8b3c4\" size=\"13\">{desc}<br></font>",
                    CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(bounds.fixedX + 18, y, textWidth, estimatedHeight));
                y += estimatedHeight + 8;
            }

            AddDetailRow(bounds, ref y, GetCoordText(point));
            // GetCostText is passed as a format argument, so the cost key's template decides where
            // the amount appears.
            AddDetailRow(bounds, ref y, Localize("guidepoints-detail-cost", GetCostText(point)));

            // The requirements section is added only if at least one of the two requirement lists
            // has entries.
            if ((point.RequiredCompletedQuests?.Count > 0 || (point.RequiredCompletedQuestContains?.Count ?? 0) > 0))
            {
                y += 8;
                ComposeQuestRequirements(bounds, ref y, point);
            }

            // Teleport button at the bottom
            if (point.Available)
            {
                // The button is pinned 54 units above the bottom of the pane, whatever the y
                // reached by the content above it.
                y = bounds.fixedY + bounds.fixedHeight - 54;
                string id = point.Id;
                // The teleport click passes the id to OnSelect, which looks the point up again and
                // checks Available before sending anything.
                SingleComposer.AddArcanumButton(Localize("guidepoints-teleport"),
                    () => { OnSelect(id); return true; },
                    ElementBounds.Fixed(bounds.fixedX + 18, y, bounds.fixedWidth - 36, 36),
                    style: ArcanumButtonStyle.Primary);
            }
        }

        /// <summary>
        /// Fixed-height row for single-line text; it moves the shared y cursor down by 34 (32 of
        /// row plus 2 of gap).
        /// </summary>
        private void AddDetailRow(ElementBounds bounds, ref double y, string richText)
        {
            SingleComposer.AddRichtext(
                $"<font color=\"#dde4ef\" size=\"14\">{richText}</font>",
                CairoFont.WhiteSmallText(),
                ElementBounds.Fixed(bounds.fixedX + 18, y, bounds.fixedWidth - 36, 32));
            y += 34;
        }

        private int EstimateLineCount(string text, double width, double fontSize)
        {
            if (string.IsNullOrWhiteSpace(text) || width <= 0) return 1;
            // Assumes an average glyph width of 0.55 × font size; the inner Max(1, …) avoids
            // dividing by a value under one character for very narrow widths.
            double charsPerLine = width / (fontSize * 0.55);
            return Math.Max(1, (int)Math.Ceiling(text.Length / Math.Max(1, charsPerLine)));
        }

        private void AddRequirementRow(ElementBounds bounds, ref double y, string label, bool done, int index)
        {
            // The 14-unit icon box matches the 14×14 space that DrawRequirementIcon draws in.
            const double iconSize = Pad;
            const double gap = 6;
            double rowX = bounds.fixedX + 18;
            double textX = rowX + iconSize + gap;
            double textWidth = bounds.fixedWidth - 36 - iconSize - gap;

            // Green for a completed requirement and red for an open one; the hex strings below are
            // the same colours for the label text.
            RGBA color = done ? new(0.314f, 0.784f, 0.471f, 1f) : new(1f, 0.42f, 0.42f, 1f);

            var iconBounds = ElementBounds.Fixed(rowX, y + 4, iconSize, iconSize);
            // The key includes the running index so each requirement row gets its own custom-draw
            // element.
            SingleComposer.AddDynamicCustomDraw(iconBounds, (ctx, _, b) =>
            {
                DrawRequirementIcon(ctx, b, done, color);
            }, $"reqicon_{index}");

            string hex = done ? "#50c878" : "#ff6b6b";
            SingleComposer.AddRichtext(
                $"<font color=\"{hex}\" size=\"14\">{EscapeForRichText(label)}</font>",
                CairoFont.WhiteSmallText(),
                ElementBounds.Fixed(textX, y, textWidth, 32));
            y += 34;
        }

        private void DrawRequirementIcon(Context ctx, ElementBounds b, bool done, RGBA color)
        {
            // Scale drawing from 14x14 design space to actual logical size
            float scale = RuntimeEnv.GUIScale;
            // The element bounds are in physical pixels; scaling the context lets the glyph be
            // drawn in fixed 14×14 design units.
            ctx.Scale(scale, scale);

            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;

            float w = 14;
            float h = 14;
            // A completed requirement draws a three-point check mark; an open one draws two
            // diagonals 3.5 units in from each corner, forming a cross.
            if (done)
            {
                ctx.LineWidth = 2.5;
                ctx.MoveTo(w * 0.21f, h * 0.50f);
                ctx.LineTo(w * 0.43f, h * 0.79f);
                ctx.LineTo(w * 0.79f, h * 0.29f);
                ctx.Stroke();
            }
            else
            {
                ctx.LineWidth = 2.0;
                float p = 3.5f;
                ctx.MoveTo(p, p);
                ctx.LineTo(w - p, h - p);
                ctx.Stroke();
                ctx.MoveTo(w - p, p);
                ctx.LineTo(p, h - p);
                ctx.Stroke();
            }
        }

        private void ComposeQuestRequirements(ElementBounds bounds, ref double y, GuidePointClientData point)
        {
            var textInfo = CultureInfo.CurrentCulture.TextInfo;
            // One counter is shared across both loops so the reqicon keys stay unique across exact
            // and pattern rows.
            int rowIndex = 0;

            // Exact-match quest IDs
            foreach (string qid in point.RequiredCompletedQuests)
            {
                // A quest counts as done when its id is in the completed list sent with the point,
                // ignoring case.
                bool done = point.CompletedRequiredQuests.Contains(qid, StringComparer.OrdinalIgnoreCase);
                string title = LocalizationUtils.GetSafe(qid + "-title");
                // If the lookup gives nothing or echoes the key back, the raw quest id is shown as
                // the label.
                if (string.IsNullOrWhiteSpace(title) || title.Equals(qid + "-title", StringComparison.OrdinalIgnoreCase)) title = qid;
                AddRequirementRow(bounds, ref y, title, done, rowIndex++);
            }

            // Contains-match quest ID patterns (e.g. "desertpriest" -> "Any Desertpriest quest")
            foreach (string pattern in point.RequiredCompletedQuestContains)
            {
                // Pattern rows are marked done from SatisfiedContains, a separate list from the
                // one used for exact ids.
                bool done = point.SatisfiedContains.Contains(pattern, StringComparer.OrdinalIgnoreCase);
                string label;
                if (pattern != null && pattern.IndexOf("desertpriest", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string localized = Localize("guidepoints-any-desertpriest");
                    // Uses the localized label unless the lookup failed or returned the key
                    // unchanged; then a built-in fixed label is used.
                    label = (!string.IsNullOrWhiteSpace(localized) && !string.Equals(localized, "guidepoints-any-desertpriest", StringComparison.OrdinalIgnoreCase))
                        ? localized
                        : "Любой квест Пустынного Жреца";
                }
                else
                {
                    // Example: "ancient_ruins-" loses the trailing dash, becomes "ancient ruins",
                    // and is title-cased to "Ancient Ruins" in the current culture.
                    label = (pattern ?? "").TrimEnd('-', '_');
                    label = label.Replace("-", " ").Replace("_", " ");
                    if (!string.IsNullOrWhiteSpace(label))
                        label = textInfo.ToTitleCase(label);
                    else
                        label = pattern ?? "";
                }
                AddRequirementRow(bounds, ref y, label, done, rowIndex++);
            }
        }

        private string GetCostText(GuidePointClientData point)
        {
            // An item cost takes precedence over a currency cost; a currency cost is shown only
            // when no item with a positive count is set.
            if (!string.IsNullOrWhiteSpace(point.ItemCost) && point.ItemCostCount > 0)
            {
                var itemLoc = new AssetLocation(point.ItemCost);
                // AssetLocation splits "domain:path"; the name is looked up as "domain:item-path"
                // first, then as "item-path" through Localize.
                string itemName = Lang.GetIfExists($"{itemLoc.Domain}:item-{itemLoc.Path}") ?? Localize($"item-{itemLoc.Path}");
                return $"{point.ItemCostCount}x {itemName}";
            }
            else if (point.Cost > 0)
            {
                return $"{point.Cost} {point.Currency}";
            }
            // Neither cost applies, so the destination is shown as free.
            return Localize("guidepoints-free");
        }

        private string GetCoordText(GuidePointClientData point)
        {
            // Coordinates are shown relative to the world's default spawn position when it exists,
            // otherwise as absolute world values.
            var playerPos = capi?.World?.DefaultSpawnPosition;
            if (playerPos == null)
            {
                return Localize("guidepoints-detail-coords", point.X, point.Y, point.Z);
            }

            // Spawn coordinates are truncated to whole blocks before subtracting, so the offsets
            // are integers.
            int dx = point.X - (int)playerPos.X;
            int dy = point.Y - (int)playerPos.Y;
            int dz = point.Z - (int)playerPos.Z;
            return Localize("guidepoints-detail-coords", dx, dy, dz);
        }

        /// <summary>
        /// Computes the scale+offset transform from world X/Z to map pixel coordinates,
        /// placing the bounding box of all markers inside the 500×500 map with edge padding.
        /// </summary>
        private void ComputeMapProjection(List<GuidePointClientData> markers)
        {
            // Only points with non-zero X or Z reach here, and the list is never empty because
            // ComposeMap returns early when it is.
            int minX = markers.Min(m => m.X), maxX = markers.Max(m => m.X);
            int minZ = markers.Min(m => m.Z), maxZ = markers.Max(m => m.Z);

            // Add generous axis padding (20% of span, minimum 40 blocks)
            int padX = Math.Max(40, (maxX - minX) / 5);
            int padZ = Math.Max(40, (maxZ - minZ) / 5);

            double worldMinX = minX - padX;
            double worldMaxX = maxX + padX;
            double worldMinZ = minZ - padZ;
            double worldMaxZ = maxZ + padZ;

            double worldW = worldMaxX - worldMinX;
            double worldH = worldMaxZ - worldMinZ;

            double scaleX = worldW > 0d ? MapWidth / worldW : 1d;
            double scaleZ = worldH > 0d ? MapHeight / worldH : 1d;
            // Using the smaller scale keeps world proportions; in the example, min(500/1400,
            // 500/700) ≈ 0.357, so X fills the map and Z uses about 250 units.
            _mapScale = Math.Min(scaleX, scaleZ); // keep aspect ratio

            // Centers the box on each axis: in the example, X offset = 0 + 100·0.357 ≈ 35.7 and Z
            // offset = (500 − 250) / 2 = 125. A single point gives span 0, padding 40, scale 6.25,
            // and lands in the center.
            _mapOffsetX = (MapWidth - worldW * _mapScale) / 2d - worldMinX * _mapScale;
            _mapOffsetZ = (MapHeight - worldH * _mapScale) / 2d - worldMinZ * _mapScale;
        }

        /// <summary>
        /// Iterative push algorithm to displace overlapping (or too close) markers.
        /// Separates markers and clamps their final map positions to keep them fully inside the map.
        /// </summary>
        private void LayoutMarkers(List<GuidePointClientData> markers)
        {
            _layout.Clear();
            int n = markers.Count;
            // The cur arrays move during separation; the orig arrays keep the projected positions
            // used for the leader lines.
            double[] curX = new double[n];
            double[] curZ = new double[n];
            double[] origMapX = new double[n];
            double[] origMapZ = new double[n];

            for (int i = 0; i < n; i++)
            {
                (origMapX[i], origMapZ[i]) = WorldToMap(markers[i].X, markers[i].Z);
                curX[i] = origMapX[i];
                curZ[i] = origMapZ[i];
            }

            // Slightly more than the 84-unit marker diameter, so separated icons leave a small gap
            // between them.
            double minDist = 90.0; // Minimum distance between marker centers to avoid overlap
            // Keeps every marker center at least 46 units from each edge, so the whole 42-radius
            // icon stays inside the 500-unit map.
            double edgeMargin = MarkerRadius + 4.0;
            double maxMapX = MapWidth - edgeMargin;
            double maxMapZ = MapHeight - edgeMargin;

            // Run up to 80 iterations of the separation loop
            for (int iter = 0; iter < 80; iter++)
            {
                bool moved = false;
                for (int i = 0; i < n; i++)
                {
                    for (int j = i + 1; j < n; j++)
                    {
                        double dx = curX[j] - curX[i];
                        double dz = curZ[j] - curZ[i];
                        double dist = Math.Sqrt(dx * dx + dz * dz);

                        if (dist < minDist)
                        {
                            if (dist < 0.001)
                            {
                                // If points coincide exactly, pick a deterministic arbitrary direction
                                double angle = ((i * 7 + j * 13) % 360) * Math.PI / 180.0;
                                dx = Math.Cos(angle);
                                dz = Math.Sin(angle);
                                dist = 1.0;
                            }
                            else
                            {
                                dx /= dist;
                                dz /= dist;
                            }

                            // Each marker of a pair moves half the shortfall plus 0.5. Example:
                            // two markers 60 apart each move 15.5, ending 91 apart; coincident
                            // markers each move 45, ending 90 apart.
                            double overlap = (minDist - Math.Max(dist, 0.001)) / 2.0 + 0.5;
                            curX[i] -= dx * overlap;
                            curZ[i] -= dz * overlap;
                            curX[j] += dx * overlap;
                            curZ[j] += dz * overlap;
                            moved = true;
                        }
                    }
                }

                // Clamp to inner map bounding box
                for (int k = 0; k < n; k++)
                {
                    // Clamping runs after each pass, so a marker pushed past the edge is pulled
                    // back in and later passes push its neighbours instead.
                    curX[k] = GameMath.Clamp(curX[k], edgeMargin, maxMapX);
                    curZ[k] = GameMath.Clamp(curZ[k], edgeMargin, maxMapZ);
                }

                // Stops early once a full pass finds no pair closer than minDist; otherwise it
                // ends after 80 passes, which can leave some pairs closer than that.
                if (!moved) break;
            }

            for (int i = 0; i < n; i++)
            {
                _layout.Add((
                    mapX: curX[i],
                    mapZ: curZ[i],
                    calcX: origMapX[i],
                    calcZ: origMapZ[i]
                ));
            }
        }

        /// <summary>Projects world XZ to map pixel coords (relative to map top-left).</summary>
        private (double, double) WorldToMap(int x, int z)
        {
            return (
                x * _mapScale + _mapOffsetX,
                z * _mapScale + _mapOffsetZ
            );
        }

        /// <summary>Returns the path to the icon image for the destination marker.</summary>
        private string GetIconPath(GuidePointClientData p)
        {
            // The icon file name comes straight from the point id; the same path is used for both
            // Preload and TryDrawIcon.
            return $"melnevio:gui/guide-icons/guidepoint-{p.Id}.webp";
        }


        private void OnPulseTick()
        {
            // The phase comes from elapsed client time, not a tick counter, so the animation speed
            // does not depend on how often the listener fires.
            _pulsePhase = (capi.ElapsedMilliseconds % 1500) / 1500.0;
            var mapComposer = SingleComposer;
            if (mapComposer == null) return;
            // Only the marker layer is redrawn each tick; the background and detail pane stay as
            // they are.
            var customDraw = GuiComposerHelpers.GetCustomDraw(mapComposer, MapMarkersKey);
            customDraw?.Redraw();
        }

        private void OnSelect(string pointId)
        {
            var p = points.FirstOrDefault(p => string.Equals(p.Id, pointId, StringComparison.OrdinalIgnoreCase));
            // Checked again here because the id comes from a captured closure, and a teleport is
            // only requested for a point that exists and is available.
            if (p == null || !p.Available) return;

            GuideNetwork.RequestTeleport(capi, pointId);
            TryClose();
        }

        private void OnTitleBarClose()
        {
            TryClose();
        }

        private static string EscapeForRichText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Ampersands are replaced first so the entities added by the later replacements are
            // not escaped a second time.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>GuiElement wrapper for marker click interaction. Handles mouse down and up inside circle bounds.</summary>
        private class MapMarkerClickArea : GuiElement
        {
            private readonly Func<bool> _onClick;
            private bool _pressed;

            public MapMarkerClickArea(ICoreClientAPI capi, ElementBounds bounds, Func<bool> onClick) : base(capi, bounds)
            {
                _onClick = onClick;
            }

            public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
            {
                // Presses in the square's corners outside the circle are left unhandled so other
                // elements can receive them.
                if (!IsInsideCircle(args.X, args.Y)) return;
                _pressed = true;
                args.Handled = true;
            }

            public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
            {
                bool wasPressed = _pressed;
                _pressed = false;
                if (!wasPressed || !IsInsideCircle(args.X, args.Y)) return;

                // An exception from the click callback (which recomposes the whole dialog) is
                // logged as a warning instead of reaching the GUI event loop.
                try
                {
                    if (_onClick?.Invoke() == true)
                        args.Handled = true;
                }
                catch (Exception ex)
                {
                    api?.Logger?.Warning("[GuidePointsGui] Marker click failed: {0}", ex);
                }
            }

            private bool IsInsideCircle(double x, double y)
            {
                double cx = Bounds.absX + Bounds.OuterWidth / 2.0;
                double cy = Bounds.absY + Bounds.OuterHeight / 2.0;
                // Assumes square bounds; the radius is taken from the width only, and the center
                // uses absolute screen coordinates to match the mouse position.
                double r = Bounds.OuterWidth / 2.0;
                double dx = x - cx;
                double dy = y - cy;
                return dx * dx + dy * dy <= r * r;
            }
        }
    }
}
