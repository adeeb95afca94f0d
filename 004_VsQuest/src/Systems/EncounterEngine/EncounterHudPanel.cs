/*
 * Draws an encounter HUD onto a Cairo context and works out its pixel size from a snapshot, a
 * definition and a theme. The base class receives the data through Update, uses BuildCacheKey to
 * detect visible changes, and calls DrawPanelContent, which paints the themed frame first and the
 * content over it. Content is either a fixed fallback layout or a data-driven column of elements
 * under a title header, with an optional player board stacked below or placed to the right. Each
 * element type is sent to a registered renderer or the standard one, and renderers call back
 * through IHudRenderContext for colors, fonts, text and icons. The static Measure method repeats
 * the layout in unscaled units on a scratch surface, using a shared renderer registry so it needs
 * no panel instance.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Theme;
using Cairo;
using VsQuest.Systems.Combat;
using VsQuest.Systems.EncounterEngine.Renderers;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// The Encounter HUD panel — a data-driven canvas of HUD elements
    /// loaded from an <see cref="EncounterDefinition"/>'s HUD block. Visual
    /// treatment (background frame, borders, dividers, corner symbols, icons,
    /// colors) comes from a reusable theme (<see cref="EncounterHudTheme"/>)
    /// shared across encounters.
    ///
    /// If an encounter has no HUD elements, falls back to a fixed layout
    /// to keep working with encounters that predate data-driven HUD.
    /// If the HUD block sets <c>enabled: false</c>, nothing is drawn.
    ///
    /// Geometry values (padding, line height, bar size, icon size/gap)
    /// default to moderate values and can be overridden by the theme layout.
    /// </summary>
    public class EncounterHudPanel : HudPanel<EncounterHudSnapshot, EncounterDefinition, EncounterHudTheme>, IHudRenderContext
    {
        /// <summary>
        /// Default padding when the theme sets none; DrawDivider also uses it as the size of the
        /// crossbone ornament.
        /// </summary>
        internal const double PanelPadding = 10;
        /// <summary>
        /// Minimum widths, in unscaled units, of the damage, deaths, kills and second-chance
        /// columns; a measured column is never narrower than its minimum while it is shown.
        /// </summary>
        private const double PlayerListDamageColW = 40;
        private const double PlayerListDeathsColW = 20;
        private const double PlayerListKillsColW = 20;
        /// <summary>
        /// Besides the second-chance column minimum, this value is the default player row height
        /// whenever the layout sets no playerRowHeight.
        /// </summary>
        private const double PlayerListSecondChanceColW = 18;
        private const double PlayerListPadX = 8;
        /// <summary>
        /// Declared here but not read by any method in this class.
        /// </summary>
        private const double PlayerListMinColW = 150;
        private const double PlayerListColInnerGap = 4;

        // Shared static renderer registry for measuring and drawing
        private static readonly HudElementRendererRegistry SharedRenderers = CreateSharedRenderers();
        /// <summary>
        /// Measures any element type that the shared registry does not know.
        /// </summary>
        private static readonly IHudElementRenderer SharedStandardRenderer = new StandardElementRenderer();
        /// <summary>
        /// Supplies each color, font size and alpha that the active theme leaves null.
        /// </summary>
        private static readonly EncounterHudTheme FallbackTheme = EncounterHudTheme.CreateDefault();

        /// <summary>
        /// Width of each value column plus whether any player has a nonzero value for it; a column
        /// with no such player gets width 0 and is left out.
        /// </summary>
        private record PlayerListValueColumns(double DamageColW, double DeathsColW, double KillsColW, double SecondChanceColW,
                                              bool AnyDamage, bool AnyDeaths, bool AnyKills, bool AnySecondChance);

        /// <summary>
        /// Registers the same six renderer classes as RegisterRenderers, so measuring and drawing
        /// send a given type to the same kind of renderer.
        /// </summary>
        private static HudElementRendererRegistry CreateSharedRenderers()
        {
            var r = new HudElementRendererRegistry();
            r.Register(new ModifierElementRenderer());
            r.Register(new TierLabelElementRenderer());
            r.Register(new BossNameElementRenderer());
            r.Register(new FightTimerElementRenderer());
            r.Register(new ChallengeListElementRenderer());
            r.Register(new BossHealthBarElementRenderer());
            return r;
        }

        // Internal layout accessors
        internal HudThemeLayout Layout => _theme?.layout ?? HudThemeLayout.Default;
        /// <summary>
        /// Each geometry getter takes the unscaled theme or layout value, or a literal default, and
        /// passes it through GuiElement.scaled for drawing; Measure reads the same values without
        /// scaling.
        /// </summary>
        internal double Pad => Vintagestory.API.Client.GuiElement.scaled(_theme?.padding ?? PanelPadding);
        internal double LineHeight => Vintagestory.API.Client.GuiElement.scaled(Layout.lineHeight ?? 20);
        internal double BarHeight => Vintagestory.API.Client.GuiElement.scaled(Layout.barHeight ?? 12);
        internal double BarWidth => Vintagestory.API.Client.GuiElement.scaled(Layout.barWidth ?? 180);
        internal double IconSize => Vintagestory.API.Client.GuiElement.scaled(Layout.iconSize ?? 14);
        internal double IconGap => Vintagestory.API.Client.GuiElement.scaled(Layout.iconGap ?? 6);
        internal double HeaderHeight => Vintagestory.API.Client.GuiElement.scaled(Layout.headerHeight ?? 24);

        /// <summary>
        /// Per-panel registry that DrawElement consults; the constructor fills it.
        /// </summary>
        internal HudElementRendererRegistry Renderers { get; } = new();
        private readonly IHudElementRenderer _standardRenderer = new StandardElementRenderer();

        /// <summary>
        /// The base class receives the API and bounds; the renderers are registered before any
        /// drawing can happen.
        /// </summary>
        public EncounterHudPanel(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds)
        {
            RegisterRenderers();
        }

        private void RegisterRenderers()
        {
            Renderers.Register(new ModifierElementRenderer());
            Renderers.Register(new TierLabelElementRenderer());
            Renderers.Register(new BossNameElementRenderer());
            Renderers.Register(new FightTimerElementRenderer());
            Renderers.Register(new ChallengeListElementRenderer());
            Renderers.Register(new BossHealthBarElementRenderer());
        }

        /// <summary>
        /// A null theme is replaced with a freshly created default theme, so the base class never
        /// gets a null theme from this override.
        /// </summary>
        public override void Update(EncounterHudSnapshot snap, EncounterDefinition def, EncounterHudTheme hudTheme)
        {
            base.Update(snap, def, hudTheme ?? EncounterHudTheme.CreateDefault());
        }

        /// <summary>
        /// Returns null until both snapshot and theme exist. Otherwise the key joins every field
        /// the HUD shows. Elapsed time counts in whole seconds, so 65432 ms and 65999 ms give the
        /// same key and the timer redraws about once a second. Health percentages are kept to three
        /// decimals, and every player entry and challenge adds its own segment, so a change to any
        /// of them changes the key.
        /// </summary>
        protected override string BuildCacheKey()
        {
            if (_snapshot == null || _theme == null) return null;
            string key = $"{_snapshot.encounterId ?? ""}|{_snapshot.currentWave}|{_snapshot.aliveMobCount}|{_snapshot.killedMobCount}|{_snapshot.bossHealthPercent:F3}|{_snapshot.elapsedMs / 1000}|{_snapshot.aliveParticipants}|{_snapshot.status}|{_snapshot.bossWave}|{_snapshot.secondaryBossWave}|{_snapshot.secondaryBossHealthPercent:F3}|{_snapshot.modifierName}|{_snapshot.bossName}";
            // Null entries still add a segment with empty fields, so the number of list slots
            // alone affects the key.
            if (_snapshot.playerEntries != null)
                foreach (var p in _snapshot.playerEntries)
                    key += $"|p:{p?.name}:{p?.kills}:{p?.deaths}:{p?.damageDealt:F1}:{p?.isAlive}:{p?.secondChanceUsed}";
            if (_snapshot.challenges != null)
                foreach (var c in _snapshot.challenges)
                    key += $"|c:{c?.Key}:{c?.Status}:{c?.FailureReason}";
            // Only bump cache in 5s steps so cooldown text updates every 5 seconds, not every frame
            if (_snapshot.cooldownRemainingMs > 0 && api?.World != null)
                key += $"|cd{api.World.ElapsedMilliseconds / 5000}";
            return key;
        }

        /// <summary>
        /// Background goes first so the content paints over the frame.
        /// </summary>
        protected override void DrawPanelContent(Context ctx, int width, int height)
        {
            DrawBackground(ctx, width, height);
            DrawContent(ctx, width, height);
        }

        // Resolve any {lang key} substrings inside a text value at draw-time.
        private string ResolveHudText(string text) => ResolveHudTextStatic(text);

        // Compute the current elapsed time, interpolating between server
        // snapshots using the local clock. We extrapolate by at most 5s
        // to avoid drift while no new snapshot arrives.
        private long InterpolatedElapsedMs()
        {
            long snapElapsed = _snapshot?.elapsedMs ?? 0;
            if (snapElapsed < 0) snapElapsed = 0;
            // A receive time of 0 or an unavailable world clock means no interpolation; the raw
            // snapshot time is used.
            if (_snapshotReceivedMs > 0 && api?.World != null)
            {
                long drift = api.World.ElapsedMilliseconds - _snapshotReceivedMs;
                if (drift > 0 && drift < 5000)
                    snapElapsed += drift;
            }
            return snapElapsed;
        }

        /// <summary>
        /// Hands the resolver two lookups: mob display names, and language keys. The language
        /// lookup returns null when the translation equals the key ignoring case, or when the
        /// lookup throws, so an untranslated key counts as unresolved instead of being shown as
        /// itself.
        /// </summary>
        internal static string ResolveHudTextStatic(string text)
        {
            return HudTextResolver.Resolve(
                text,
                key => MobLocalizationUtils.GetMobDisplayName(key),
                key => { try { var v = LocalizationUtils.GetSafe(key); return string.Equals(v, key, StringComparison.OrdinalIgnoreCase) ? null : v; } catch { return null; } });
        }

        // Content width inside the padding.
        internal double ContentW(int width) => width - Pad * 2;

        // Whether the theme asks for a text shadow.
        internal bool TextShadow => _theme?.textShadow ?? false;

        // IHudRenderContext implementation — exposes the instance
        // helpers so IHudElementRenderer can delegate.
        ICoreClientAPI IHudRenderContext.Api => this.api;
        long IHudRenderContext.SnapshotReceivedMs => _snapshotReceivedMs;
        bool IHudRenderContext.TextShadow => TextShadow;
        RGBA IHudRenderContext.ThemeRGBA(string key, double alpha) => ThemeRGBA(key, alpha);
        double IHudRenderContext.ThemeFont(string key) => ThemeFont(key);
        RGBA IHudRenderContext.ResolveTextColor(HudElementDefinition el, string themeKey) => ResolveTextColor(el, themeKey);
        void IHudRenderContext.DrawText(Context ctx, string text, double x, double y, RGBA color) => DrawText(ctx, text, x, y, color);
        bool IHudRenderContext.DrawIcon(Context ctx, string icon, double cx, double cy, double sz, RGBA color, RGBA accent) => DrawIcon(ctx, icon, cx, cy, sz, color, accent);
        string IHudRenderContext.ResolveText(string text) => ResolveHudText(text);
        long IHudRenderContext.InterpolatedElapsedMs() => InterpolatedElapsedMs();

        /// <summary>
        /// Builds the body in a fixed order: check whether the HUD is disabled, pick fallback or
        /// element mode, draw the header, then lay out the elements and the player board. The
        /// vertical position y is carried through each step, and each drawer returns the new bottom
        /// edge.
        /// </summary>
        protected void DrawContent(Context ctx, int width, int height)
        {
            // --- Resolve elements (custom or fallback) ---
            var hud = _definition?.hud;
            // A missing hud block does not stop drawing; only an explicit enabled false does, and
            // the fallback layout handles the missing case.
            if (hud != null && !hud.enabled) return; // encounter explicitly disabled HUD

            var elements = hud?.elements;
            double x = Pad;
            double y = Pad;
            double w = ContentW(width);

            // An empty or missing element list selects the fixed fallback layout.
            if (elements == null || elements.Count == 0)
            {
                y = DrawFallback(ctx, x, y, w);
                // The player board needs a hud block with showPlayerBoard set and at least one
                // entry; a definition without a hud block shows no board here.
                if (hud != null && hud.showPlayerBoard && _snapshot.playerEntries != null && _snapshot.playerEntries.Count > 0)
                {
                    // The divider sits 2 scaled units below the fallback's bottom, and the list
                    // starts one playerListGap lower.
                    DrawDivider(ctx, x, y + Vintagestory.API.Client.GuiElement.scaled(2), w);
                    y += Vintagestory.API.Client.GuiElement.scaled(Layout.playerListGap ?? 8);
                    DrawPlayerList(ctx, x, y, w);
                }
                return;
            }

            // Extract title and difficulty-badge to draw as header bar above elements
            var (headerTitle, headerDifficulty) = ExtractHeader(elements);

            if (!string.IsNullOrEmpty(headerTitle) || !string.IsNullOrEmpty(headerDifficulty))
            {
                // If only a badge is present, the encounter id serves as the header title.
                DrawTitleHeader(ctx, x, y, w, headerTitle ?? _snapshot.encounterId, headerDifficulty);
                y += HeaderHeight + Vintagestory.API.Client.GuiElement.scaled(Layout.headerGap ?? 6);
            }

            // When playerBoardPosition == "right" and we have player data,
            // draw elements in a left sub-column and player list on the right.
            bool sideBySide = string.Equals(hud?.playerBoardPosition, "right", StringComparison.OrdinalIgnoreCase)
                              && hud != null && hud.showPlayerBoard
                              && _snapshot.playerEntries != null && _snapshot.playerEntries.Count > 0;

            if (sideBySide)
            {
                // The player block may take up to 45% of the content width. Example: w 400, colW
                // 150 gives (int)(180/150) = 1 column, block 150, elemW 400-150-8 = 242, which is
                // at least 130, so both columns are drawn. At w 250 the block is still 150 and
                // elemW is 92, so the code drops to the stacked layout below. This count is not
                // limited by playerBoardMaxColumns.
                double plgap = Vintagestory.API.Client.GuiElement.scaled(Layout.playerListGap ?? 8);
                double colW = Vintagestory.API.Client.GuiElement.scaled(ComputePlayerListColumnWidth(ctx, _snapshot, Layout));
                int playerCols = Math.Max(1, (int)(w * 0.45 / Math.Max(1, colW)));
                double playerBlockW = playerCols * Math.Max(1, colW);
                double elemW = w - playerBlockW - plgap;
                // Below 130 scaled units the element column would be too narrow, so the stacked
                // layout is used instead.
                if (elemW >= Vintagestory.API.Client.GuiElement.scaled(130))
                {
                    DrawElementsColumn(ctx, elements, x, y, elemW);
                    DrawPlayerList(ctx, x + elemW + plgap, y, playerBlockW);
                    return;
                }
            }

            // Stacked: all elements then player list at bottom
            y = DrawElementsColumn(ctx, elements, x, y, w);
            if (hud != null && hud.showPlayerBoard && _snapshot.playerEntries != null && _snapshot.playerEntries.Count > 0)
            {
                DrawDivider(ctx, x, y + Vintagestory.API.Client.GuiElement.scaled(2), w);
                y += Vintagestory.API.Client.GuiElement.scaled(Layout.playerListGap ?? 8);
                DrawPlayerList(ctx, x, y, w);
            }
        }


        /// <summary>Extract title and difficulty-badge strings from elements list.</summary>
        private (string headerTitle, string headerDifficulty) ExtractHeader(List<EncounterHudElement> elements)
        {
            string title = null;
            string badge = null;
            foreach (var el in elements)
            {
                if (el != null && !el.enabled) continue;
                if (!EncounterHudTextResolver.EvaluateShowIf(el?.showIf, _snapshot)) continue;
                string t = el.type?.ToLowerInvariant() ?? "";
                if (t == "title" && string.IsNullOrEmpty(title))
                    title = EncounterHudTextResolver.ResolveElementText(el, _snapshot, _definition);
                else if (t == "difficulty-badge" && string.IsNullOrEmpty(badge))
                    badge = EncounterHudTextResolver.ResolveElementText(el, _snapshot, _definition);
            }
            return (title, badge);
        }

        /// <summary>
        /// Header followed by the element column, the same steps DrawContent takes but without any
        /// player board; returns the column's bottom edge.
        /// </summary>
        private double DrawElementLoop(Context ctx, List<EncounterHudElement> elements, double x, double y, double w)
        {
            // --- Header: draw title + difficulty badge above all other elements ---
            var (headerTitle, headerDifficulty) = ExtractHeader(elements);

            if (!string.IsNullOrEmpty(headerTitle) || !string.IsNullOrEmpty(headerDifficulty))
            {
                DrawTitleHeader(ctx, x, y, w, headerTitle ?? _snapshot.encounterId, headerDifficulty);
                y += HeaderHeight + Vintagestory.API.Client.GuiElement.scaled(Layout.headerGap ?? 6);
            }

            // --- Regular elements ---
            return DrawElementsColumn(ctx, elements, x, y, w);
        }

        /// <summary>
        /// Draws each enabled, visible element except title and badge, top to bottom, and returns
        /// the bottom edge. Elements that draw zero height leave the divider state unchanged. A
        /// divider is added when the last drawn element allows one after it, this type allows one
        /// before it, and the last element did not show a bar. The element is drawn before that
        /// check, so the divider line lands on its top edge and the divider gap is added below it
        /// together with its height.
        /// </summary>
        private double DrawElementsColumn(Context ctx, List<EncounterHudElement> elements, double x, double y, double w)
        {
            bool hadPrev = false;
            bool prevBar = false;
            foreach (var el in elements)
            {
                if (el != null && !el.enabled) continue;
                if (!EncounterHudTextResolver.EvaluateShowIf(el.showIf, _snapshot)) continue;
                string type = el.type?.ToLowerInvariant() ?? "";
                if (type == "title" || type == "difficulty-badge") continue;

                // A renderer that throws is logged, adds no height, and does not stop the
                // remaining elements.
                try
                {
                    double drawnH = DrawElement(ctx, el, type, x, y, w);
                    if (drawnH > 0)
                    {
                        if (hadPrev && ShouldDividerBefore(type) && !prevBar)
                        {
                            DrawDivider(ctx, x, y, w);
                            y += Vintagestory.API.Client.GuiElement.scaled(Layout.dividerGap ?? 4);
                        }
                        y += drawnH;
                        hadPrev = ShouldDividerAfter(type);
                        prevBar = el.showBar;
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[EncounterHudPanel] Element '{0}' failed: {1}", type, ex);
                }
            }
            return y;
        }

        // --- Static measurement of the panel size from a snapshot ---
        public static (int width, int height) Measure(EncounterHudSnapshot snap, EncounterDefinition def, EncounterHudTheme theme)
        {
            var layout = theme?.layout ?? ArcanumLib.Gui.Hud.HudThemeLayout.Default;

            double pad = theme?.padding ?? 10;
            if (snap == null) return (0, 0);

            // Panel width: HUD def > theme > default.
            var hudDef = def?.hud;
            if (hudDef != null && !hudDef.enabled) return (0, 0);
            double panelW = hudDef?.panelWidth ?? theme?.panelWidth ?? 260;
            double panelMaxW = hudDef?.maxPanelWidth ?? theme?.maxPanelWidth ?? 600;
            // Raising the maximum to the preferred width keeps the later clamps from producing a
            // panel narrower than panelWidth.
            if (panelMaxW < panelW) panelMaxW = panelW;

            // A 1x1 surface gives a Context for text extents; nothing drawn on it is shown.
            using var tmpSurf = new ImageSurface(Format.Argb32, 1, 1);
            using var tmpCtx = new Context(tmpSurf);

            // ---------- Resolve elements ----------
            var elements = hudDef?.elements;

            // Header-detection uses the literal 'title' / 'difficulty-badge'
            // element type names.

            string headerTitle = null;
            string headerDifficulty = null;
            // Picks the header text the same way ExtractHeader does, so measured and drawn headers
            // agree.
            if (elements != null)
            {
                foreach (var el in elements)
                {
                    if (el != null && !el.enabled) continue;
                    if (!EncounterHudTextResolver.EvaluateShowIf(el?.showIf, snap)) continue;
                    string t = el?.type?.ToLowerInvariant() ?? "";
                    if (t == "title" && string.IsNullOrEmpty(headerTitle))
                        headerTitle = EncounterHudTextResolver.ResolveElementText(el, snap, def);
                    else if (t == "difficulty-badge" && string.IsNullOrEmpty(headerDifficulty))
                        headerDifficulty = EncounterHudTextResolver.ResolveElementText(el, snap, def);
                }
            }

            // ---------- Header height ----------
            double hdrH = 0;
            // The header adds its height plus the gap below it only when a title or badge is
            // present: 24 + 6 = 30 with the layout defaults.
            if (!string.IsNullOrEmpty(headerTitle) || !string.IsNullOrEmpty(headerDifficulty))
                hdrH = (layout.headerHeight ?? 24) + (layout.headerGap ?? 6);

            // ---------- Player list info ----------
            int playerCount = snap.playerEntries?.Count ?? 0;
            // Players count toward size only when the hud block sets showPlayerBoard; with no hud
            // block the board is ignored, as in DrawContent.
            bool hasPlayers = playerCount > 0 && (hudDef?.showPlayerBoard ?? false);
            double plgap = 0;
            double colW = 0;
            if (hasPlayers)
                colW = ComputePlayerListColumnWidth(tmpCtx, snap, layout);

            // ---------- Element column measurement ----------
            double elemH = 0;
            double elemW = 0;
            // Fallback mode measures the fixed layout; element mode sums element heights and takes
            // the widest element's minimum width.
            if (elements == null || elements.Count == 0)
            {
                var fb = MeasureFallback(tmpCtx, snap, layout);
                elemH = fb.height;
                elemW = fb.width;
            }
            else
            {
                elemH = MeasureElementsColumn(snap, def, layout, elements);
                elemW = MeasureElementsMinWidth(tmpCtx, snap, def, theme, layout, elements, headerTitle, headerDifficulty);
            }

            // ---------- Player list gap ----------
            plgap = layout.playerListGap ?? 8;
            // Row height defaults to PlayerListSecondChanceColW, 18 units.
            double plRowH = layout.playerRowHeight ?? PlayerListSecondChanceColW;

            // Determine player list layout mode
            var plPos = hudDef?.playerBoardPosition?.ToLowerInvariant();
            // Side-by-side is only chosen in element mode; the fallback always stacks its board.
            bool isSideBySide = hasPlayers && elements != null && elements.Count > 0 && string.Equals(plPos, "right", StringComparison.OrdinalIgnoreCase);

            double finalW = panelW;
            double finalH = pad + hdrH + elemH + pad;

            if (hasPlayers)
            {
                // Example with pad 10, elemW 200, colW 150, gap 8, max width 600 and three
                // players: 20+200+8+150 = 378 fits, leaving 222, which is room for one extra
                // column, so 2 columns (the default cap is also 2). Width becomes max(260, 528) =
                // 528. The 45% rule then allows (int)(508*0.45/150) = 1 column, so 3 rows of 18
                // give a block of 54, and the height is the taller of the elements and the block,
                // plus padding and header.
                if (isSideBySide)
                {
                    // Side-by-side: expand width so elements + player list fit horizontally
                    double playerMinW = Math.Max(130, elemW);
                    double playerBlockW = colW; // one player column minimum
                    double gap = plgap;
                    double totalW = pad * 2 + playerMinW + gap + playerBlockW;
                    if (totalW <= panelMaxW)
                    {
                        // Compute how many player columns actually fit at panel width
                        double remainingW = panelMaxW - totalW;
                        int maxExtraCols = (int)(remainingW / Math.Max(1, colW));
                        int playerCols = Math.Min(playerCount, 1 + maxExtraCols);
                        playerCols = Math.Min(playerCols, Math.Max(1, layout.playerBoardMaxColumns ?? 2));
                        playerCols = Math.Max(1, playerCols);
                        playerBlockW = playerCols * colW;
                        finalW = Math.Max(panelW, pad * 2 + playerMinW + gap + playerBlockW);
                        playerCols = Math.Min(playerCols, Math.Max(1, (int)((finalW - pad * 2) * 0.45 / Math.Max(1, colW))));
                        int plRows = (int)Math.Ceiling(playerCount / (double)playerCols);
                        double playerBlockH = plRows * plRowH;
                        finalH = pad + Math.Max(elemH, playerBlockH) + pad + hdrH;
                    }
                    else isSideBySide = false;
                }
                // Example with pad 10, max width 600, colW 150, default cap 2, three players,
                // elemW 200: content 580 allows 3 columns, capped to 2; the widest part is 300, so
                // width is max(260, 320) = 320. The 300 content width still fits 2 columns, so 2
                // rows give 36, and the height adds the gap of 8 between elements and board.
                if (!isSideBySide)
                {
                    // Stacked: player list below the elements, width clamped to the maximum
                    int plMaxCols = Math.Max(1, layout.playerBoardMaxColumns ?? 2);
                    double contentW = panelMaxW - pad * 2;
                    int plCols = Math.Min(plMaxCols, Math.Max(1, (int)(contentW / Math.Max(1, colW))));
                    int actualCols = Math.Min(plCols, Math.Max(1, playerCount));
                    double allPlayersW = actualCols * colW;
                    double totalNeededW = Math.Max(elemW, allPlayersW);
                    finalW = Math.Max(panelW, pad * 2 + totalNeededW);
                    finalW = Math.Min(finalW, panelMaxW);
                    // Recompute plCols based on ACTUAL panel content width (can only shrink)
                    double actualContentW = finalW - pad * 2;
                    int actualPlCols = Math.Min(plMaxCols, Math.Min(actualCols, Math.Max(1, (int)(actualContentW / Math.Max(1, colW)))));
                    actualPlCols = Math.Min(actualPlCols, Math.Max(1, playerCount));
                    int stackedPlRows = (int)Math.Ceiling(playerCount / (double)actualPlCols);
                    double playerHeight = stackedPlRows * plRowH;
                    finalH = pad + hdrH + elemH + plgap + playerHeight + pad;
                }
            }
            else
            {
                // Without a player board, the width is the elements' minimum plus padding, kept
                // between panelWidth and the maximum.
                finalW = Math.Max(panelW, pad * 2 + elemW);
                finalW = Math.Min(finalW, panelMaxW);
            }

            return ((int)Math.Ceiling(finalW), (int)Math.Ceiling(finalH));
        }

        // Measure the total height of an element column
        private static double MeasureElementsColumn(EncounterHudSnapshot snap, EncounterDefinition def, HudThemeLayout layout, List<EncounterHudElement> elements)
        {
            double h = 0;
            bool hasPrev = false;
            bool prevBar = false;
            foreach (var el in elements)
            {
                if (el != null && !el.enabled) continue;
                if (!EncounterHudTextResolver.EvaluateShowIf(el.showIf, snap)) continue;
                string type = el.type?.ToLowerInvariant() ?? "";
                if (type == "title" || type == "difficulty-badge") continue;
                double elH = MeasureElement(el, type, snap, layout, def);
                if (elH <= 0) continue;
                if (hasPrev && ShouldDividerBefore(type) && !prevBar)
                {
                    h += layout.dividerGap ?? 4;
                    hasPrev = false;
                }
                h += elH;
                hasPrev = ShouldDividerAfter(type);
                prevBar = el.showBar;
            }
            return h;
        }


        // Measure stacked player list height


        private static double MeasurePlayerList(Context ctx, EncounterHudSnapshot snap, HudThemeLayout layout, double contentW)
        {
            int playerCount = snap.playerEntries?.Count ?? 0;
            if (playerCount == 0) return 0;

            double colWidth = ComputePlayerListColumnWidth(ctx, snap, layout);
            int plMaxCols = Math.Max(1, layout.playerBoardMaxColumns ?? 2);
            int plCols = Math.Min(plMaxCols, Math.Max(1, (int)(contentW / Math.Max(1, colWidth))));
            int actualCols = Math.Min(plCols, Math.Max(1, playerCount));
            int plRows = (int)Math.Ceiling(playerCount / (double)actualCols);
            return plRows * (layout.playerRowHeight ?? PlayerListSecondChanceColW);
        }

        /// <summary>
        /// Mirrors DrawFallback in unscaled units. Height: header, gap and timer line, plus one
        /// line per non-blank modifier line, plus either the divider gap and one line per challenge
        /// or two lines for wave and kills. Defaults with two modifier lines and no challenges give
        /// 24+6+20+40+40 = 130. Width is the widest of the title plus 30, each modifier line and
        /// the sample timer text.
        /// </summary>
        private static (double height, double width) MeasureFallback(Context ctx, EncounterHudSnapshot snap, HudThemeLayout layout)
        {
            double lineH = layout.lineHeight ?? 20;
            double height = (layout.headerHeight ?? 24) + (layout.headerGap ?? 6) + lineH;
            double width = 0;

            // Measure title (bold 15)
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(15);
            {
                string title = ResolveHudTextStatic(snap.bossName ?? snap.encounterId ?? "?");
                width = Math.Max(width, ctx.TextExtents(title).Width + 30);
            }

            // Measure modifier wrapped lines
            if (!string.IsNullOrWhiteSpace(snap.modifierName))
            {
                // CountLines skips blank lines, matching DrawFallback, which only advances for
                // non-blank ones.
                height += CountLines(snap.modifierName) * lineH;
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(13);
                foreach (var line in snap.modifierName.Split('\n'))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string resolved = ResolveHudTextStatic(line.Trim());
                    var ext = ctx.TextExtents(resolved);
                    if (ext.Width > width) width = ext.Width;
                }
            }

            // Challenge list, or wave + kill counter lines
            int cCount = snap.challenges?.Count ?? 0;
            // Each challenge is counted as one line here, while DrawFallback uses the height the
            // challenge-list renderer returns.
            if (cCount > 0) height += (layout.dividerGap ?? 4) + cCount * lineH;
            else height += lineH * 2;

            // Measure timer string width: "0:00"
            string timerStr = "0:00";
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(13);
            width = Math.Max(width, ctx.TextExtents(timerStr).Width);

            return (height, width);
        }

        // Measure the height of a single element (static version)
        private static double MeasureElement(EncounterHudElement el, string type, EncounterHudSnapshot snap, HudThemeLayout layout, EncounterDefinition def)
        {
            // Context and Theme are null in these args, so MeasureHeight has to work out a height
            // from layout values and data alone.
            var args = new HudElementMeasureArgs
            {
                Context = null,
                Element = el,
                Snapshot = snap,
                Theme = null,
                Layout = layout,
                Definition = def,
                IconSize = layout.iconSize ?? 14,
                IconGap = layout.iconGap ?? 6
            };
            // Types missing from the shared registry fall to the standard renderer, just as
            // DrawElement does when drawing.
            var renderer = SharedRenderers.Get(type);
            if (renderer != null)
                return renderer.MeasureHeight(args);
            return SharedStandardRenderer.MeasureHeight(args);
        }

        // Measure the minimum width needed to display an element without wrapping/truncation.
        private static double MeasureElementsMinWidth(Context ctx, EncounterHudSnapshot snap, EncounterDefinition def,
                                                      EncounterHudTheme theme, HudThemeLayout layout, List<EncounterHudElement> elements,
                                                      string headerTitle, string headerDifficulty)
        {
            // Widest minimum width among the header and all visible elements except title and
            // badge; returns 0 when nothing is measured.
            double maxWidth = 0;

            // Header contribution
            if (!string.IsNullOrEmpty(headerTitle) || !string.IsNullOrEmpty(headerDifficulty))
            {
                // Header width: title right edge (bearing plus width) in bold 15, plus the badge
                // text in bold 11 with 8 of padding each side, plus 28 for the left inset and 6
                // for the badge margin. These are the same offsets DrawTitleHeader uses, in
                // unscaled units.
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(15);
                double titleBearing = 0;
                if (!string.IsNullOrEmpty(headerTitle))
                {
                    var te = ctx.TextExtents(headerTitle);
                    titleBearing = te.XBearing + te.Width;
                }
                double badgeExtra = 0;
                if (!string.IsNullOrEmpty(headerDifficulty))
                {
                    ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                    ctx.SetFontSize(11);
                    badgeExtra = ctx.TextExtents(headerDifficulty).Width + 16;
                }
                maxWidth = Math.Max(maxWidth, titleBearing + badgeExtra + 28 + 6);
            }

            if (elements == null) return maxWidth;

            foreach (var el in elements)
            {
                if (el != null && !el.enabled) continue;
                if (!EncounterHudTextResolver.EvaluateShowIf(el?.showIf, snap)) continue;
                string type = el?.type?.ToLowerInvariant() ?? "";
                if (type == "title" || type == "difficulty-badge") continue;
                double w = MeasureElementMinWidth(ctx, el, type, snap, theme, layout, def);
                maxWidth = Math.Max(maxWidth, w);
            }

            return maxWidth;
        }

        // Measure the minimum width needed to display a single element without wrapping/truncation.
        private static double MeasureElementMinWidth(Context ctx, EncounterHudElement el, string type,
                                                     EncounterHudSnapshot snap, EncounterHudTheme theme, HudThemeLayout layout, EncounterDefinition def)
        {
            // Unlike MeasureElement this passes the scratch Context and the theme, so renderers
            // can measure real text.
            var args = new HudElementMeasureArgs
            {
                Context = ctx,
                Element = el,
                Snapshot = snap,
                Theme = theme,
                Layout = layout,
                Definition = def,
                IconSize = layout.iconSize ?? 14,
                IconGap = layout.iconGap ?? 6
            };
            var renderer = SharedRenderers.Get(type);
            if (renderer != null)
                return renderer.MeasureMinWidth(args);
            return SharedStandardRenderer.MeasureMinWidth(args);
        }

        /// <summary>
        /// Lazily yields five sample snapshots with different status codes and large time fields;
        /// callers can enumerate them to check timer text widths. For example,
        /// FormatTimeMs(5999000, null) gives 5999 s, 99 min and 59 s, so "99:59".
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<EncounterHudSnapshot> TimerWidthCandidates()
        {
            yield return new EncounterHudSnapshot { status = 1, elapsedMs = 5999000 };
            yield return new EncounterHudSnapshot { status = 1, elapsedMs = 5999000, speedkillLimitMs = 5999000 };
            yield return new EncounterHudSnapshot { status = 5, elapsedMs = 0, timeLimitMs = 5999000, speedkillLimitMs = 5999000 };
            yield return new EncounterHudSnapshot { status = 2, cooldownRemainingMs = 3599000 };
            yield return new EncounterHudSnapshot { status = 3 };
        }

        // Check whether an element type renders an icon — used when computing
        // block width (icon + gap + text) vs text-only width.
        // Includes short-name icon aliases (pyramid, sun, boss, eye,
        // crossed-blades, grave, coffin, sarcophagus, crossbone, skull, rift, void).
        internal static bool TypeHasIcon(string type) => type switch
        {
            "wave-counter" or "pyramid" => true,
            "kill-counter" or "blades" or "crossed-blades" => true,
            "mob-counter" or "scarab" => true,
            "timer" or "sun" or "sun-disk" => true,
            "alive-players" or "ankh" => true,
            "boss" or "eye" or "eye-of-horus" => true,
            "void" or "rift" => true,
            "crossbone" or "skull" => true,
            "tombstone" or "grave" => true,
            "coffin" or "sarcophagus" => true,
            _ => false,
        };

        /// <summary>
        /// Counts non-blank lines split on '\n' and never returns less than 1: "a\n\nb" gives 2,
        /// and null, empty or blank text gives 1.
        /// </summary>
        internal static int CountLines(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 1;
            int lines = 0;
            foreach (var ln in text.Split('\n'))
                if (!string.IsNullOrWhiteSpace(ln)) lines++;
            return Math.Max(lines, 1);
        }

        // False for "section" types (modifier / tier label / boss name / fight timer)
        // where the divider between the prior and this element is suppressed.
        private static bool ShouldDividerBefore(string type) => type switch
        {
            "modifier" or "tier-label" or "boss-name" or "fight-timer" => false,
            _ => true,
        };

        private static bool ShouldDividerAfter(string type) => type switch
        {
            "modifier" or "tier-label" or "boss-name" or "fight-timer" => false,
            _ => true,
        };

        // Color resolution — theme colors with the default theme as fallback.
        // Hex strings like "#FFD666" or "#D0A24080" (RRGGBBAA).


        internal RGBA ThemeRGBA(string key, double alpha = 1.0)
        {
            string hex = ResolveColorHex(key);
            // Parse "#RRGGBB" or "#RRGGBBAA"
            var parsed = RGBA.ParseHexColor(hex);
            return parsed.HasValue
                ? new RGBA(parsed.Value.R, parsed.Value.G, parsed.Value.B, alpha)
                : new RGBA(1, 1, 1, alpha);
        }

        /// <summary>
        /// Each known key uses the theme's value, else the fallback theme's; unknown keys give
        /// white.
        /// </summary>
        private string ResolveColorHex(string key) => key switch
        {
            "bgTop"            => _theme?.colors?.bgTop ?? FallbackTheme.colors.bgTop,
            "bgBottom"         => _theme?.colors?.bgBottom ?? FallbackTheme.colors.bgBottom,
            "border"           => _theme?.colors?.border ?? FallbackTheme.colors.border,
            "textPrimary"      => _theme?.colors?.textPrimary ?? FallbackTheme.colors.textPrimary,
            "textSecondary"    => _theme?.colors?.textSecondary ?? FallbackTheme.colors.textSecondary,
            "accent"           => _theme?.colors?.accent ?? FallbackTheme.colors.accent,
            "accentSecondary"  => _theme?.colors?.accentSecondary ?? FallbackTheme.colors.accentSecondary,
            "danger"           => _theme?.colors?.danger ?? FallbackTheme.colors.danger,
            "success"          => _theme?.colors?.success ?? FallbackTheme.colors.success,
            "title"            => _theme?.colors?.title ?? FallbackTheme.colors.title,
            "barBg"            => _theme?.colors?.barBg ?? FallbackTheme.colors.barBg,
            "barFill"          => _theme?.colors?.barFill ?? FallbackTheme.colors.barFill,
            "barFillLow"       => _theme?.colors?.barFillLow ?? FallbackTheme.colors.barFillLow,
            "parchment"        => _theme?.colors?.parchment ?? FallbackTheme.colors.parchment,
            "pending"          => _theme?.colors?.pending ?? FallbackTheme.colors.pending,
            _                  => "#FFFFFF",
        };

        /// <summary>
        /// Font size per key: theme, then fallback theme, then a literal default; unknown keys give
        /// 13.
        /// </summary>
        internal double ThemeFont(string key) => key switch
        {
            "label"            => _theme?.fonts?.label ?? FallbackTheme.fonts.label ?? 12,
            "value"            => _theme?.fonts?.value ?? FallbackTheme.fonts.value ?? 13,
            "timer"            => _theme?.fonts?.timer ?? FallbackTheme.fonts.timer ?? 14,
            "title"            => _theme?.fonts?.title ?? FallbackTheme.fonts.title ?? 14,
            _                  => 13,
        };

        /// <summary>
        /// Background and border alpha use the same theme, fallback theme, literal chain;
        /// DrawGlassFrame reads them.
        /// </summary>
        internal double ThemeBgAlpha() => _theme?.colors?.bgAlpha ?? FallbackTheme.colors.bgAlpha ?? 0.95;
        internal double ThemeBorderAlpha() => _theme?.colors?.borderAlpha ?? FallbackTheme.colors.borderAlpha ?? 0.9;

        /// <summary>
        /// Blank input returns false without calling the parser. Unlike ThemeRGBA, a successful
        /// parse keeps the string's own alpha.
        /// </summary>
        internal static bool TryParseColor(string hex, out RGBA color)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                color = default;
                return false;
            }

            var parsed = RGBA.ParseHexColor(hex);
            if (parsed.HasValue)
            {
                color = parsed.Value;
                return true;
            }
            color = default;
            return false;
        }

        // ---- Instance helpers used by renderers (shadow/icon/colors) ----

        internal RGBA ResolveTextColor(HudElementDefinition el, string themeKey)
        {
            // Element color > theme colors.<key> (e.g. "textSecondary")
            string hex = el?.color ?? el?.textColor;
            if (TryParseColor(hex, out var c))
                return c;
            return ThemeRGBA(themeKey);
        }

        // Draw text at the given baseline — adds a dark shadow when the
        // theme sets textShadow: true.
        internal void DrawText(Context ctx, string text, double x, double y, RGBA color)
        {
            if (TextShadow)
            {
                ctx.SetSourceRGBA(0, 0, 0, 0.8);
                ctx.MoveTo(x + 1, y + 1);
                ctx.ShowText(text);
            }
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.MoveTo(x, y);
            ctx.ShowText(text);
        }

        /// <summary>
        /// Returns the text unchanged if it fits. Otherwise it removes one character at a time from
        /// the end until the rest fits in maxWidth minus the ellipsis width, then appends the
        /// ellipsis. At least one character is kept, so a very narrow width can still overflow. If
        /// the ellipsis alone is too wide, only the ellipsis is returned.
        /// </summary>
        internal static string TruncateText(Context ctx, string text, double maxWidth)
        {
            if (string.IsNullOrEmpty(text)) return text;
            if (ctx.TextExtents(text).Width <= maxWidth) return text;
            string ellipsis = "…";
            var extEllipsis = ctx.TextExtents(ellipsis);
            double allowedWidth = maxWidth - extEllipsis.Width;
            if (allowedWidth <= 0) return ellipsis;
            string result = text;
            while (result.Length > 1 && ctx.TextExtents(result).Width > allowedWidth)
                result = result.Substring(0, result.Length - 1);
            return result + ellipsis;
        }

        /// <summary>
        /// Two passes over the entries. The first decides which columns appear: a column appears
        /// when any player has a nonzero value, or any player has used the second chance. The
        /// second measures the widest shown value at size 12 and adds the inner gap, keeping the
        /// fixed minimum as a floor. Example: widest damage text 33 wide gives max(40, 37) = 40.
        /// The font is left at Sans 12 on the context. Null entries are skipped.
        /// </summary>
        private static PlayerListValueColumns ComputePlayerListValueColumns(Context ctx, EncounterHudSnapshot _snapshot)
        {
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(12);
            var entries = _snapshot?.playerEntries;
            if (entries == null) return new PlayerListValueColumns(0, 0, 0, 0, false, false, false, false);

            bool anyDamage = false, anyDeaths = false, anyKills = false, anySecondChance = false;
            for (int i = 0; i < entries.Count; i++)
            {
                var ep = entries[i];
                if (ep == null) continue;
                if (ep.damageDealt > 0) anyDamage = true;
                if (ep.deaths > 0) anyDeaths = true;
                if (ep.kills > 0) anyKills = true;
                if (ep.secondChanceUsed) anySecondChance = true;
            }

            double innerGap = PlayerListColInnerGap;
            double maxDamageW = 0, maxDeathsW = 0, maxKillsW = 0, maxSecondChanceW = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                var ep = entries[i];
                if (ep == null) continue;
                if (anyDamage)
                {
                    var ext = ctx.TextExtents($"{ep.damageDealt:0}");
                    maxDamageW = Math.Max(maxDamageW, ext.XBearing + ext.Width);
                }
                if (anyDeaths)
                {
                    var ext = ctx.TextExtents($"{ep.deaths}");
                    maxDeathsW = Math.Max(maxDeathsW, ext.XBearing + ext.Width);
                }
                if (anyKills)
                {
                    var ext = ctx.TextExtents($"{ep.kills}");
                    maxKillsW = Math.Max(maxKillsW, ext.XBearing + ext.Width);
                }
                if (anySecondChance)
                {
                    var ext = ctx.TextExtents("❤");
                    maxSecondChanceW = Math.Max(maxSecondChanceW, ext.XBearing + ext.Width);
                }
            }

            double dmgColW = anyDamage ? Math.Max(PlayerListDamageColW, maxDamageW + innerGap) : 0;
            double deathColW = anyDeaths ? Math.Max(PlayerListDeathsColW, maxDeathsW + innerGap) : 0;
            double killColW = anyKills ? Math.Max(PlayerListKillsColW, maxKillsW + innerGap) : 0;
            double scColW = anySecondChance ? Math.Max(PlayerListSecondChanceColW, maxSecondChanceW + innerGap) : 0;

            return new PlayerListValueColumns(dmgColW, deathColW, killColW, scColW, anyDamage, anyDeaths, anyKills, anySecondChance);
        }

        /// <summary>
        /// Unscaled width of one player column: padding on both sides, the status icon and gap, a
        /// 2-unit gap, the widest name, and every shown value column. Example with defaults, a
        /// 60-wide name, damage 40 and kills 20: 16+14+6+2+60+40+20 = 158. Returns 0 for no
        /// players.
        /// </summary>
        private static double ComputePlayerListColumnWidth(Context ctx, EncounterHudSnapshot _snapshot, HudThemeLayout layout)
        {
            if (_snapshot?.playerEntries == null || _snapshot.playerEntries.Count == 0) return 0;
            var cols = ComputePlayerListValueColumns(ctx, _snapshot);

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(12);
            double maxNameW = 0;
            for (int i = 0; i < _snapshot.playerEntries.Count; i++)
            {
                var ep = _snapshot.playerEntries[i];
                if (ep == null) continue;
                string name = ep.name ?? "";
                if (name.Length == 0) continue;
                var ext = ctx.TextExtents(name);
                maxNameW = Math.Max(maxNameW, ext.XBearing + ext.Width);
            }

            double padX = PlayerListPadX;
            double icon = layout.iconSize ?? 14;
            double iconGap = layout.iconGap ?? 6;
            double nameGap = 2;
            return padX * 2
                   + icon + iconGap + nameGap + maxNameW
                   + cols.DamageColW + cols.DeathsColW + cols.KillsColW + cols.SecondChanceColW;
        }

        /// <summary>
        /// Horizontal center of the damage column in a row spanning x to x+w. Kills are placed
        /// against the right padding, deaths to their left and damage to the left of deaths. When
        /// damage is hidden, the center of the next shown column (deaths, then kills) is returned,
        /// and with none shown, the center of a default-width damage column at the right. The
        /// second-chance column is not subtracted here.
        /// </summary>
        internal static double PlayerDamageColumnCenter(Context ctx, double x, double w, EncounterHudSnapshot _snapshot)
        {
            var cols = ComputePlayerListValueColumns(ctx, _snapshot);
            // scaled() versions
            var s = new PlayerListValueColumns(
                Vintagestory.API.Client.GuiElement.scaled(cols.DamageColW),
                Vintagestory.API.Client.GuiElement.scaled(cols.DeathsColW),
                Vintagestory.API.Client.GuiElement.scaled(cols.KillsColW),
                Vintagestory.API.Client.GuiElement.scaled(cols.SecondChanceColW),
                cols.AnyDamage, cols.AnyDeaths, cols.AnyKills, cols.AnySecondChance
            );
            double padX = Vintagestory.API.Client.GuiElement.scaled(PlayerListPadX);
            double rowRight = x + w - padX;
            double runningRight = rowRight;
            double killsLeft = s.AnyKills ? runningRight - s.KillsColW : runningRight;
            double deathsLeft = s.AnyDeaths ? killsLeft - s.DeathsColW : killsLeft;

            if (s.AnyDamage) return deathsLeft - s.DamageColW / 2;
            if (s.AnyDeaths) return killsLeft - s.DeathsColW / 2;
            if (s.AnyKills) return rowRight - s.KillsColW / 2;
            return x + w - padX - Vintagestory.API.Client.GuiElement.scaled(PlayerListDamageColW) / 2;
        }

        // ---- Element rendering ----

        private double DrawElement(Context ctx, EncounterHudElement el, string type, double x, double y, double w)
        {
            var args = new HudElementRenderArgs
            {
                Context = ctx,
                ClientApi = this.api,
                Element = el,
                Snapshot = _snapshot,
                Theme = _theme,
                Layout = Layout,
                Definition = _definition,
                RenderContext = this,
                X = x,
                Y = y,
                W = w,
                Pad = Pad,
                IconSize = IconSize,
                IconGap = IconGap
            };
            var renderer = Renderers.Get(type);
            if (renderer != null)
                return renderer.Draw(args);
            return _standardRenderer.Draw(args);
        }

        // ---- Header (title + difficulty badge) ----
        internal void DrawTitleHeader(Context ctx, double x, double y, double w, string text, string difficulty)
        {
            text = ResolveHudText(text);
            difficulty = ResolveHudText(difficulty);

            double hdrH = HeaderHeight;
            double r = Vintagestory.API.Client.GuiElement.scaled(4);
            var accent = ThemeRGBA("accent");
            var accentSec = ThemeRGBA("accentSecondary");

            // Background gradient bar
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.FillRoundedRectVerticalGradient(
                ctx, x, y, w, hdrH, r, accentSec.WithAlpha(0.55), accentSec.WithAlpha(0.35));
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, hdrH - 1, r, accent.WithAlpha(0.6), Vintagestory.API.Client.GuiElement.scaled(0.8));

            // Left ankh symbol (theme-configurable)
            double ankhSize = Vintagestory.API.Client.GuiElement.scaled(8);
            double ankhCx = x + Vintagestory.API.Client.GuiElement.scaled(14);
            double ankhCy = y + hdrH / 2;
            string sym = (_theme?.frameSymbol ?? "ankh").ToLowerInvariant();
            DrawIcon(ctx, sym, ankhCx, ankhCy, ankhSize, accent, accent);

            // Title text (bold, parchment)
            var parchment = ThemeRGBA("parchment");
            double badgeW = 0;
            if (!string.IsNullOrEmpty(difficulty))
            {
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(Vintagestory.API.Client.GuiElement.scaled(11));
                badgeW = ctx.TextExtents(difficulty).Width + Vintagestory.API.Client.GuiElement.scaled(8) * 2;
            }

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(Vintagestory.API.Client.GuiElement.scaled(15));
            ctx.SetSourceRGBA(parchment.R, parchment.G, parchment.B, parchment.A);
            var te = ctx.TextExtents(text);
            double textX = x + (w - te.Width) / 2;
            double minTextX = x + Vintagestory.API.Client.GuiElement.scaled(28);
            if (textX < minTextX) textX = minTextX;
            if (!string.IsNullOrEmpty(difficulty))
            {
                double maxTextX = x + w - badgeW - Vintagestory.API.Client.GuiElement.scaled(6) - te.Width;
                if (textX > maxTextX) textX = maxTextX;
            }
            // Baseline that centers the text's ink box vertically in the header: the top of the
            // box is placed at (hdrH - height)/2 and the bearing is subtracted.
            ctx.MoveTo(textX, y + (hdrH - te.Height) / 2 - te.YBearing);
            ctx.ShowText(text);

            // Difficulty badge
            if (!string.IsNullOrEmpty(difficulty))
                DrawDifficultyBadgeInline(ctx, x, y, w, hdrH, difficulty, accent);
        }

        /// <summary>
        /// Pill sized from the text extents plus 8 by 3 scaled units of padding, right-aligned 6
        /// scaled units inside the header and centered vertically; it uses the same font as the
        /// width estimate in DrawTitleHeader.
        /// </summary>
        private void DrawDifficultyBadgeInline(Context ctx, double x, double y, double w, double headerH,
                                                string difficulty, RGBA accent)
        {
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(Vintagestory.API.Client.GuiElement.scaled(11));
            var ext = ctx.TextExtents(difficulty);
            double padX = Vintagestory.API.Client.GuiElement.scaled(8), padY = Vintagestory.API.Client.GuiElement.scaled(3);
            double bw = ext.Width + padX * 2, bh = ext.Height + padY * 2;
            double bx = x + w - bw - Vintagestory.API.Client.GuiElement.scaled(6);
            double by = y + (headerH - bh) / 2;
            double r = Vintagestory.API.Client.GuiElement.scaled(4);

            ArcanumLib.Gui.Theme.ArcanumGuiTheme.FillRoundedRect(ctx, bx, by, bw, bh, r, accent.WithAlpha(0.25));
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.StrokeRoundedRect(ctx, bx + 0.5, by + 0.5, bw - 1, bh - 1, r, accent.WithAlpha(0.8), Vintagestory.API.Client.GuiElement.scaled(1));

            var parchment = ThemeRGBA("parchment");
            ctx.SetSourceRGBA(parchment.R, parchment.G, parchment.B, parchment.A);
            ctx.MoveTo(bx + padX, by + (bh - ext.Height) / 2 - ext.YBearing);
            ctx.ShowText(difficulty);
        }

        // ---- Time formatting (supports custom format strings) ----
        internal static string FormatTimeMs(long ms, string format)
        {
            if (ms < 0) ms = 0;
            long totalSec = ms / 1000;
            long totalMin = totalSec / 60;
            long sec = totalSec % 60;
            string fmtStr = string.IsNullOrWhiteSpace(format) ? "{0}:{1:00}" : format;
            bool isHourFormat = fmtStr.IndexOf("{2", StringComparison.Ordinal) >= 0;
            try
            {
                if (isHourFormat)
                {
                    long hours = totalMin / 60;
                    totalMin = totalMin % 60;
                    return string.Format(fmtStr, hours, totalMin, sec);
                }
                else
                {
                    return string.Format(fmtStr, totalMin, sec);
                }
            }
            catch (FormatException)
            {
                return $"{totalMin}:{sec:00}";
            }
        }

        // ---- Player board (kills / deaths / damage) ----

        internal double DrawPlayerList(Context ctx, double x, double y, double w)
        {
            if (_snapshot.playerEntries == null || _snapshot.playerEntries.Count == 0) return y;
            double rowH = Vintagestory.API.Client.GuiElement.scaled(Layout.playerRowHeight ?? PlayerListSecondChanceColW);
            double padX = Vintagestory.API.Client.GuiElement.scaled(8);
            double icon = IconSize;
            var rawColumns = ComputePlayerListValueColumns(ctx, _snapshot);
            var cols = new PlayerListValueColumns(
                Vintagestory.API.Client.GuiElement.scaled(rawColumns.DamageColW),
                Vintagestory.API.Client.GuiElement.scaled(rawColumns.DeathsColW),
                Vintagestory.API.Client.GuiElement.scaled(rawColumns.KillsColW),
                Vintagestory.API.Client.GuiElement.scaled(rawColumns.SecondChanceColW),
                rawColumns.AnyDamage, rawColumns.AnyDeaths, rawColumns.AnyKills, rawColumns.AnySecondChance
            );
            int count = _snapshot.playerEntries.Count;

            // Compute column width based on actual text sizes (matches Measure).
            double colWidth = Vintagestory.API.Client.GuiElement.scaled(ComputePlayerListColumnWidth(ctx, _snapshot, Layout));
            // Column count is what fits in w, capped by playerBoardMaxColumns (default 2) and by
            // the player count, so there is never an empty column.
            int plCols = Math.Max(1, (int)(w / Math.Max(1, colWidth)));
            int plColsActual = Math.Min(Math.Min(plCols, Layout.playerBoardMaxColumns ?? 2), Math.Max(1, count));
            int plRows = (int)Math.Ceiling((double)count / plColsActual);
            double effColW = w / Math.Max(1, plColsActual);

            var accent = ThemeRGBA("accent");
            var parchment = ThemeRGBA("parchment");
            var danger = ThemeRGBA("danger");
            var success = ThemeRGBA("success");

            for (int i = 0; i < count; i++)
            {
                var ep = _snapshot.playerEntries[i];
                if (ep == null) continue;
                int col = i % plColsActual;
                int row = i / plColsActual;
                double cx = x + col * effColW;
                double rowY = y + row * rowH;
                double midY = rowY + rowH / 2;

                // Status dot
                double dotX = cx + padX + icon / 2 + Vintagestory.API.Client.GuiElement.scaled(2);
                ArcanumLib.Gui.Theme.ArcanumGuiTheme.FillCircle(ctx, dotX, midY, icon * 0.4, ep.isAlive ? success : danger);

                // Player name
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(Vintagestory.API.Client.GuiElement.scaled(12));
                ctx.SetSourceRGBA(parchment.R, parchment.G, parchment.B, parchment.A);
                double nameX = cx + padX + icon + IconGap + Vintagestory.API.Client.GuiElement.scaled(2);
                // Name space is the column width minus padding, the icon area and every shown
                // value column, so names never run into the numbers.
                double available = effColW - padX * 2 - icon - IconGap - Vintagestory.API.Client.GuiElement.scaled(2)
                                   - (cols.AnyKills ? cols.KillsColW : 0)
                                   - (cols.AnyDeaths ? cols.DeathsColW : 0)
                                   - (cols.AnyDamage ? cols.DamageColW : 0)
                                   - (cols.AnySecondChance ? cols.SecondChanceColW : 0);
                string name = ep.name ?? "";
                var extName = ctx.TextExtents(name);
                // Names of two characters or fewer are never shortened. Longer ones lose a
                // character at a time until the name plus the ellipsis fits, but at least two
                // characters are kept.
                if (extName.Width > available && name.Length > 2)
                {
                    while (name.Length > 2 && ctx.TextExtents(name + "…").Width > available)
                        name = name.Substring(0, name.Length - 1);
                    name += "…";
                    extName = ctx.TextExtents(name);
                }
                ctx.MoveTo(nameX, rowY + rowH / 2 - extName.YBearing - extName.Height / 2);
                ctx.ShowText(name);

                // Value columns, right-aligned from the row's right edge
                double colRightEdge = cx + effColW - padX;
                double dmgRight = colRightEdge;
                double dmgLeft = colRightEdge;
                if (cols.AnySecondChance)
                    dmgRight -= cols.SecondChanceColW;
                double runningRight = dmgRight;
                double killRight = cols.AnyKills ? runningRight - cols.KillsColW : runningRight;
                double deathRight = cols.AnyDeaths ? killRight - cols.DeathsColW : killRight;

                // The heart only appears for players who used their second chance, but its column
                // space is reserved in every row once any player has.
                if (cols.AnySecondChance && ep.secondChanceUsed)
                {
                    string scGlyph = "❤";
                    var extSc = ctx.TextExtents(scGlyph);
                    ctx.SetSourceRGBA(danger.R, danger.G, danger.B, danger.A);
                    double scLeft = dmgLeft - (extSc.XBearing + extSc.Width);
                    ctx.MoveTo(scLeft, rowY + rowH / 2 - extSc.YBearing - extSc.Height / 2);
                    ctx.ShowText(scGlyph);
                }
                if (cols.AnyKills)
                {
                    string kStr = $"{ep.kills}";
                    var extK = ctx.TextExtents(kStr);
                    ctx.SetSourceRGBA(accent.R, accent.G, accent.B, accent.A);
                    double kLeft = runningRight - (extK.XBearing + extK.Width);
                    ctx.MoveTo(kLeft, rowY + rowH / 2 - extK.YBearing - extK.Height / 2);
                    ctx.ShowText(kStr);
                }
                if (cols.AnyDeaths)
                {
                    string dStr = $"{ep.deaths}";
                    var extD = ctx.TextExtents(dStr);
                    ctx.SetSourceRGBA(danger.R, danger.G, danger.B, danger.A);
                    double dLeft = killRight - (extD.XBearing + extD.Width);
                    ctx.MoveTo(dLeft, rowY + rowH / 2 - extD.YBearing - extD.Height / 2);
                    ctx.ShowText(dStr);
                }
                if (cols.AnyDamage)
                {
                    string dmgStr = $"{ep.damageDealt:0}";
                    var extDmg = ctx.TextExtents(dmgStr);
                    ctx.SetSourceRGBA(accent.R, accent.G, accent.B, accent.A);
                    double dmgLeft2 = deathRight - (extDmg.XBearing + extDmg.Width);
                    ctx.MoveTo(dmgLeft2, rowY + rowH / 2 - extDmg.YBearing - extDmg.Height / 2);
                    ctx.ShowText(dmgStr);
                }
            }
            return y + plRows * rowH;
        }

        // ---- Fallback legacy layout (when encounter has no hud elements) ----

        private double DrawFallback(Context ctx, double x, double y, double w)
        {
            string encounterName = _snapshot.bossName ?? _snapshot.encounterId ?? "?";

            // Header title (reuse the header bar style)
            DrawTitleHeader(ctx, x, y, w, encounterName, _snapshot.difficultyId);
            y += HeaderHeight + Vintagestory.API.Client.GuiElement.scaled(Layout.headerGap ?? 6);

            if (!string.IsNullOrWhiteSpace(_snapshot.modifierName))
            {
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(Vintagestory.API.Client.GuiElement.scaled(13));
                // Each non-blank modifier line is drawn 12 scaled units below its top and moves y
                // down one LineHeight, matching CountLines in MeasureFallback.
                foreach (var line in _snapshot.modifierName.Split('\n'))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    DrawText(ctx, ResolveHudText(line.Trim()), x, y + Vintagestory.API.Client.GuiElement.scaled(12), ThemeRGBA("accentSecondary", 0.9));
                    y += LineHeight;
                }
            }

            // Timer line: show the remaining time if a time budget is set,
            // otherwise the elapsed time.
            long fbElapsed = _snapshot.elapsedMs;
            long fbBudget = _snapshot.timeLimitMs > 0 ? _snapshot.timeLimitMs : _snapshot.speedkillLimitMs;
            if (fbBudget > 0)
            {
                fbElapsed = fbBudget - fbElapsed;
                if (fbElapsed < 0) fbElapsed = 0;
            }
            if (fbElapsed < 0) fbElapsed = 0;
            int timerSec = (int)(fbElapsed / 1000);
            DrawFallbackLine(ctx, x, y, w,
                $"{timerSec / 60}:{timerSec % 60:00}", "timer");
            y += LineHeight;

            int cCount = _snapshot.challenges?.Count ?? 0;
            if (cCount > 0)
            {
                DrawDivider(ctx, x, y, w);
                y += Vintagestory.API.Client.GuiElement.scaled(Layout.dividerGap ?? 4);
                // Delegate to the registered challenge-list renderer; it returns
                // the total list height, so y advances by that amount.
                var fallbackClEl = new EncounterHudElement { type = "challenge-list", fontScale = 1f };
                double drawnClH = DrawElement(ctx, fallbackClEl, "challenge-list", x, y, w);
                y += drawnClH;
            }
            else
            {
                int killed = _snapshot.killedMobCount;
                if (killed < 0) killed = 0;
                int totalMobs = _snapshot.totalMobCount;

                // currentWave is shown plus one, so wave 0 of 3 reads "Wave 1/3".
                DrawFallbackLine(ctx, x, y, w,
                    $"Wave {_snapshot.currentWave + 1}/{_snapshot.totalWaves}", "wave-counter");
                y += LineHeight;
                DrawFallbackLine(ctx, x, y, w,
                    $"Killed: {killed}/{totalMobs}", "kill-counter");
                y += LineHeight;
            }

            return y;
        }

        /// <summary>
        /// The type name is tried as an icon; if one is drawn, the text starts after the icon and
        /// gap. The icon is painted in accentSecondary, because DrawIcon passes only its color
        /// argument on. The text is centered vertically within one LineHeight.
        /// </summary>
        private void DrawFallbackLine(Context ctx, double x, double y, double w, string text, string type)
        {
            double baseIn = IconSize;
            double cy = y + LineHeight / 2;
            string lt = type?.ToLowerInvariant() ?? "";
            var icolor = ThemeRGBA("accent");
            var idim = ThemeRGBA("accentSecondary");
            var acolor = idim;
            var lcolor = ResolveTextColor(null, "textSecondary");
            double textX = x;
            double iconBaseX = x + baseIn / 2 + Vintagestory.API.Client.GuiElement.scaled(2);
            if (DrawIcon(ctx, lt, iconBaseX, cy, baseIn, acolor, icolor))
                textX = x + baseIn + IconGap + Vintagestory.API.Client.GuiElement.scaled(2);

            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(Vintagestory.API.Client.GuiElement.scaled(13));
            ctx.SetSourceRGBA(lcolor.R, lcolor.G, lcolor.B, lcolor.A);
            var te = ctx.TextExtents(text);
            ctx.MoveTo(textX, cy - te.Height / 2 - te.YBearing);
            ctx.ShowText(text);
        }

        // ---- Background / frame drawing ----

        protected void DrawBackground(Context ctx, int width, int height)
        {
            // Themed frame selection — frame type comes from the theme
            // (default "cartouche").
            string frameType = (_theme?.frame ?? "cartouche").ToLowerInvariant();

            double r = Vintagestory.API.Client.GuiElement.scaled(8);

            // Drop shadow before drawing frame
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.DrawSoftShadow(ctx, 0, 0, width, height, r, Vintagestory.API.Client.GuiElement.scaled(6), 0.45);

            switch (frameType)
            {
                case "glass":
                    DrawGlassFrame(ctx, width, height);
                    break;
                case "bone":
                    DrawBoneFrame(ctx, width, height, r);
                    break;
                case "none":
                    // No frame
                    break;
                case "cartouche":
                default:
                    DrawCartoucheFrame(ctx, width, height, r);
                    break;
            }
        }

        // ---- Cartouche frame ----

        private void DrawCartoucheFrame(Context ctx, int width, int height, double r)
        {
            var bgTop = ThemeRGBA("bgTop");
            var bgBottom = ThemeRGBA("bgBottom");

            // Main gradient fill
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, 0, 0, width, height, r, bgTop, bgBottom);

            // Outer gold border
            var gold = ThemeRGBA("accentSecondary", 0.95);
            var goldDim = ThemeRGBA("accent", 0.5);
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.StrokeRoundedRect(ctx, 0.5, 0.5, width - 1, height - 1, r, gold, Vintagestory.API.Client.GuiElement.scaled(2));
            // Inner subtle gold border
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.StrokeRoundedRect(ctx, Vintagestory.API.Client.GuiElement.scaled(3), Vintagestory.API.Client.GuiElement.scaled(3),
                      width - Vintagestory.API.Client.GuiElement.scaled(6), height - Vintagestory.API.Client.GuiElement.scaled(6),
                      r - Vintagestory.API.Client.GuiElement.scaled(2), goldDim.WithAlpha(0.5), Vintagestory.API.Client.GuiElement.scaled(0.8));

            // Inner highlight at top (subtle lift)
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.DrawInnerHighlight(ctx, 0, 0, width, height, r, 0.1);

            // Corner ornaments using the theme symbol (ankh by default)
            DrawCornerOrnaments(ctx, width, height);
        }

        /// <summary>
        /// Places the frame symbol at each corner, centered 2 + 3 = 5 scaled units from both edges
        /// so the 6-unit icon stays 2 units inside. Skipped when the theme hides corner symbols or
        /// the symbol is "none".
        /// </summary>
        private void DrawCornerOrnaments(Context ctx, int width, int height)
        {
            string sym = (_theme?.frameSymbol ?? "ankh").ToLowerInvariant();
            bool hide = (_theme?.hideCornerSymbols ?? false) || sym == "none";
            if (hide) return;
            double ankhSize = Vintagestory.API.Client.GuiElement.scaled(6);
            double inset = Vintagestory.API.Client.GuiElement.scaled(2) + ankhSize / 2;
            var color = ThemeRGBA("accent").WithAlpha(0.5);

            DrawIcon(ctx, sym, inset, inset, ankhSize, color, color);
            DrawIcon(ctx, sym, width - inset, inset, ankhSize, color, color);
            DrawIcon(ctx, sym, inset, height - inset, ankhSize, color, color);
            DrawIcon(ctx, sym, width - inset, height - inset, ankhSize, color, color);
        }

        /// <summary>
        /// Strokes an L whose corner is at (cx, cy), with arms of length s; dx and dy set the arm
        /// directions. For example dx = 1, dy = 1 draws from (cx, cy+s) up to the corner and then
        /// right to (cx+s, cy).
        /// </summary>
        private static void DrawCornerL(Context ctx, double cx, double cy, double s, int dx, int dy)
        {
            ctx.MoveTo(cx, cy + dy * s);
            ctx.LineTo(cx, cy);
            ctx.LineTo(cx + dx * s, cy);
            ctx.Stroke();
        }

        // ---- Bone frame ----

        private void DrawBoneFrame(Context ctx, int width, int height, double r)
        {
            var bgTop = ThemeRGBA("bgTop");
            var bgBottom = ThemeRGBA("bgBottom");
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, 0, 0, width, height, r, bgTop, bgBottom);

            // Double border — outer gold, inner faint
            var gold = ThemeRGBA("accentSecondary", 0.9);
            var goldDim = ThemeRGBA("accent", 0.5);
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.StrokeRoundedRect(ctx, 0.5, 0.5, width - 1, height - 1, r, gold, Vintagestory.API.Client.GuiElement.scaled(2));
            ArcanumLib.Gui.Theme.ArcanumGuiTheme.StrokeRoundedRect(ctx, Vintagestory.API.Client.GuiElement.scaled(3), Vintagestory.API.Client.GuiElement.scaled(3),
                      width - Vintagestory.API.Client.GuiElement.scaled(6), height - Vintagestory.API.Client.GuiElement.scaled(6),
                      r - Vintagestory.API.Client.GuiElement.scaled(2), goldDim.WithAlpha(0.5), Vintagestory.API.Client.GuiElement.scaled(0.8));

            ArcanumLib.Gui.Theme.ArcanumGuiTheme.DrawInnerHighlight(ctx, 0, 0, width, height, r, 0.08);

            string sym = (_theme?.frameSymbol ?? "crossbone").ToLowerInvariant();
            bool hide = (_theme?.hideCornerSymbols ?? false) || sym == "none";
            if (!hide) DrawBoneCorners(ctx, width, height);
        }

        private void DrawBoneCorners(Context ctx, int width, int height)
        {
            // A small crossbone icon in each corner.
            double size = Vintagestory.API.Client.GuiElement.scaled(6);
            double inset = Vintagestory.API.Client.GuiElement.scaled(2) + size / 2;
            var caller = ThemeRGBA("accent");

            // Two nested loops over dx and dy choose the left or right and top or bottom inset, so
            // one icon goes in each of the four corners.
            for (int dx = 0; dx < 2; dx++)
            {
                for (int dy = 0; dy < 2; dy++)
                {
                    double cx = dx == 0 ? inset : width - inset;
                    double cy = dy == 0 ? inset : height - inset;
                    ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("encounter:tiny-crossbone", ctx, cx, cy, size, caller);
                }
            }
        }

        // ---- Glass frame ----

        private void DrawGlassFrame(Context ctx, int width, int height)
        {
            var bgTop = ThemeRGBA("bgTop", ThemeBgAlpha() + 0.12);
            var bgBottom = ThemeRGBA("bgBottom", ThemeBgAlpha());

            double r = Vintagestory.API.Client.GuiElement.scaled(5);

            // Main fill with alpha gradient
            using var grad = new LinearGradient(0, 0, 0, height);
            grad.AddColorStop(0, new Color(bgTop.R, bgTop.G, bgTop.B, bgTop.A));
            grad.AddColorStop(1, new Color(bgBottom.R, bgBottom.G, bgBottom.B, bgBottom.A));
            ctx.SetSource(grad);
            RoundRectangle(ctx, 0, 0, width, height, r);
            ctx.FillPreserve();

            // Thin border
            var border = ThemeRGBA("border", ThemeBorderAlpha());
            ctx.SetSourceRGBA(border.R, border.G, border.B, border.A);
            ctx.LineWidth = Vintagestory.API.Client.GuiElement.scaled(1.2);
            RoundRectangle(ctx, Vintagestory.API.Client.GuiElement.scaled(0.75), Vintagestory.API.Client.GuiElement.scaled(0.75),
                           width - Vintagestory.API.Client.GuiElement.scaled(1.5), height - Vintagestory.API.Client.GuiElement.scaled(1.5), r);
            ctx.Stroke();

            // Inner highlight
            ctx.SetSourceRGBA(1, 1, 1, 0.05);
            ctx.LineWidth = Vintagestory.API.Client.GuiElement.scaled(1);
            RoundRectangle(ctx, Vintagestory.API.Client.GuiElement.scaled(1.5), Vintagestory.API.Client.GuiElement.scaled(1.5),
                           width - Vintagestory.API.Client.GuiElement.scaled(3), height - Vintagestory.API.Client.GuiElement.scaled(3), r - Vintagestory.API.Client.GuiElement.scaled(1));
            ctx.Stroke();

            string sym = (_theme?.frameSymbol ?? "void").ToLowerInvariant();
            bool hide = (_theme?.hideCornerSymbols ?? false) || sym == "none";
            if (!hide)
            {
                double eyeSize = Vintagestory.API.Client.GuiElement.scaled(6);
                double eyeInset = Vintagestory.API.Client.GuiElement.scaled(2) + eyeSize / 2;
                var itEye = ThemeRGBA("accent").WithAlpha(0.5);
                DrawIcon(ctx, sym, width - eyeInset, eyeInset, eyeSize, itEye, itEye);
            }
        }

        /// <summary>
        /// The radius is capped at half the shorter side, so w 100 and h 6 with r 5 use r 3. At 0.5
        /// or below a plain rectangle is added. Otherwise four arcs run clockwise from the
        /// top-right corner in a new sub-path, which is then closed.
        /// </summary>
        internal static void RoundRectangle(Context ctx, double x, double y, double w, double h, double r)
        {
            r = Math.Min(r, Math.Min(w, h) / 2);
            if (r <= 0.5)
            {
                ctx.Rectangle(x, y, w, h);
                return;
            }
            ctx.NewSubPath();
            ctx.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
            ctx.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
            ctx.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
            ctx.Arc(x + r, y + r, r, Math.PI, 3 * Math.PI / 2);
            ctx.ClosePath();
        }

        // ---- Divider ----
        internal void DrawDivider(Context ctx, double x, double y, double w)
        {
            var col = ThemeRGBA("accentSecondary").WithAlpha(0.5);
            ctx.SetSourceRGBA(col.R, col.G, col.B, col.A);
            ctx.LineWidth = Vintagestory.API.Client.GuiElement.scaled(0.8);
            double midW = Vintagestory.API.Client.GuiElement.scaled(12);
            double midX = x + w / 2;

            // Left line segment
            ctx.MoveTo(x, y);
            ctx.LineTo(midX - midW, y);
            ctx.Stroke();

            // Right line segment
            ctx.MoveTo(midX + midW, y);
            ctx.LineTo(x + w, y);
            ctx.Stroke();

            // Center ornament (crossbone for a crossbone theme, otherwise ankh)
            string sym = (_theme?.frameSymbol ?? "ankh").ToLowerInvariant();
            if (sym == "crossbone")
            {
                ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("encounter:tiny-crossbone", ctx, midX, y, Vintagestory.API.Client.GuiElement.scaled(PanelPadding),
                                  ThemeRGBA("accentSecondary", 1.0).WithAlpha(0.7));
            }
            else
            {
                ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("encounter:ankh", ctx, midX, y, Vintagestory.API.Client.GuiElement.scaled(8),
                               ThemeRGBA("accentSecondary", 1.0).WithAlpha(0.7));
            }
        }


        // ---- HUD theme icon lookup ----
        // Maps a lowercase icon name to a registered icon path ("encounter:xxx").
        // Returns true if an icon was drawn; callers fall back to text otherwise.
        internal bool DrawIcon(Context ctx, string name, double cx, double cy, double sz, RGBA color, RGBA accent)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string path = "encounter:" + name.ToLowerInvariant();
            return ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw(path, ctx, cx, cy, sz, color);
        }
    }
}
