/*
 * Draws the karma tab of a player profile screen with Cairo, taking theme colours and drawing
 * routines from other loaded mods through reflection. EnsureTypesLoaded resolves those types and
 * methods by name, precomputes one colour per karma level and one blended colour per arc segment,
 * and caches two localized strings. Every public entry point reaches it first, either directly or
 * through GetLevelColor. DrawKarmaContent reads karma points and level from the packet's
 * CustomData dictionary. It then stacks a hero card, a progress bar, an arc gauge of the seven
 * levels and a row of model-tier cards, registering hover tooltips on the GUI object along the
 * way. Colours pass between helpers as boxed RGBA objects, and each thin wrapper draws nothing
 * when its reflected method was not bound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using ArcanumLib.Gui.Icons;

namespace zenvonix.Modules.KarmaProfileTab
{
    /// <summary>
    /// Colours are typed as object because the RGBA type is only known through reflection. Every
    /// helper that builds or reads a colour goes through the cached constructor and field
    /// accessors.
    /// </summary>
    public static class KarmaTabDrawing
    {
        // ================================================================
        // Reflection types from VsQuest / ArcanumLib
        // ================================================================

        private static Type _themeType;
        /// <summary>
        /// Types are resolved by full name at run time and stay null if no loaded assembly defines
        /// them. Every lookup built on them below uses ?., so a missing type leaves the dependent
        /// members null instead of throwing.
        /// </summary>
        private static Type _drawingType;
        private static Type _rgbaType;
        private static Type _packetType;
        private static Type _guiType;

        /// <summary>
        /// Boxed RGBA values copied from public static fields of the theme type by GetThemeField.
        /// Each is null when the theme type or that field is absent, which is why
        /// _borderSilverColor is paired with a literal grey fallback at each use.
        /// </summary>
        private static object _accentColor;
        private static object _accentSoftColor;
        private static object _surfaceCardColor;
        private static object _borderSilverColor;
        private static object _textPrimaryColor;
        private static object _textSecondaryColor;
        private static object _textMutedColor;
        private static object _statusCompleteColor;
        private static object _statusLockedColor;

        /// <summary>
        /// Accessors for the R, G, B and A fields of the RGBA type. WithAlpha, BlendColors and
        /// ApplyColor read colour channels through these and return early when one they need is
        /// null.
        /// </summary>
        private static FieldInfo _rgbaRField;
        private static FieldInfo _rgbaGField;
        private static FieldInfo _rgbaBField;
        private static FieldInfo _rgbaAField;
        private static ConstructorInfo _rgbaCtor;
        private static MethodInfo _withAlphaMethod;

        /// <summary>
        /// Static drawing routines bound by exact parameter lists. If a signature in the other
        /// library differs, GetMethod returns null here and the matching wrapper below becomes a
        /// no-op.
        /// </summary>
        private static MethodInfo _fillRoundedRect;
        private static MethodInfo _strokeRoundedRect;
        private static MethodInfo _drawCardBackground;
        private static MethodInfo _drawProgressBar;
        private static MethodInfo _drawSilverDivider;
        private static MethodInfo _drawInnerHighlight;
        private static MethodInfo _fillCircle;
        private static MethodInfo _strokeCircle;
        private static MethodInfo _drawGlow;
        private static MethodInfo _drawScaleIcon;

        /// <summary>
        /// TryDraw of the custom icon registry takes an icon id ahead of the usual context, centre,
        /// size and colour arguments. DrawKarmaIcon prefers it over its other two icon paths.
        /// </summary>
        private static MethodInfo _customIconTryDraw;

        // Karma level colors (pre-computed on init)
        private static object[] _karmaLevelColors;
        /// <summary>
        /// Holds one colour per gap between neighbouring levels, so its length is
        /// KarmaLevels.Length - 1, which is six for the seven-row table. Entry i joins the arc
        /// markers for levels i and i + 1.
        /// </summary>
        private static object[] _karmaArcSegmentColors;

        // GUI tooltip registration
        private static MethodInfo _addTooltipBounds;

        // Localization cache (reset per init)
        private static string _slowerText;
        /// <summary>
        /// Filled at init with no gui object. FormatBuffMultiplier only localizes again when one of
        /// these is still null.
        /// </summary>
        private static string _fasterText;

        /// <summary>
        /// One-time setup keyed on _themeType: once it is non-null, later calls return at once. If
        /// the theme type cannot be found, _themeType stays null and the whole resolution, colour
        /// precomputation included, runs again on the next call.
        /// </summary>
        private static void EnsureTypesLoaded()
        {
            if (_themeType != null) return;

            _themeType = AccessTools.TypeByName("ArcanumLib.Gui.Theme.ArcanumGuiTheme");
            _drawingType = AccessTools.TypeByName("VsQuest.Gui.PlayerProfile.PlayerProfileDrawing");
            _rgbaType = AccessTools.TypeByName("ArcanumLib.Gui.Theme.RGBA");
            _packetType = AccessTools.TypeByName("VsQuest.Gui.PlayerProfile.PlayerProfilePacket");
            _guiType = AccessTools.TypeByName("VsQuest.Gui.PlayerProfile.PlayerProfileGui");

            // The channel accessors, constructor and WithAlpha are resolved before the level
            // colours are built below, because CreateRGBA, BlendColors and WithAlpha depend on
            // them.
            _rgbaRField = _rgbaType?.GetField("R");
            _rgbaGField = _rgbaType?.GetField("G");
            _rgbaBField = _rgbaType?.GetField("B");
            _rgbaAField = _rgbaType?.GetField("A");
            _rgbaCtor = _rgbaType?.GetConstructor(new[] { typeof(double), typeof(double), typeof(double), typeof(double) });
            _withAlphaMethod = _rgbaType?.GetMethod("WithAlpha");

            // Cache theme colors
            _accentColor = GetThemeField("Accent");
            _accentSoftColor = GetThemeField("AccentSoft");
            _surfaceCardColor = GetThemeField("SurfaceCard");
            _borderSilverColor = GetThemeField("BorderSilver");
            _textPrimaryColor = GetThemeField("TextPrimary");
            _textSecondaryColor = GetThemeField("TextSecondary");
            _textMutedColor = GetThemeField("TextMuted");
            _statusCompleteColor = GetThemeField("StatusComplete");
            _statusLockedColor = GetThemeField("StatusLocked");

            // This is an instance method on the profile GUI. AddTooltipBounds later invokes it on
            // the gui object that was passed into DrawKarmaContent.
            _addTooltipBounds = _guiType?.GetMethod("AddCustomTooltipBounds", BindingFlags.Public | BindingFlags.Instance);

            // Pre-compute karma level colors from KarmaLevels table
            _karmaLevelColors = new object[KarmaLevels.Length];
            _karmaArcSegmentColors = new object[KarmaLevels.Length - 1];

            // Each level colour is opaque. From the second row on, the loop also blends with the
            // previous entry, so segment i - 1 is ready as soon as colour i exists.
            for (int i = 0; i < KarmaLevels.Length; i++)
            {
                _karmaLevelColors[i] = CreateRGBA(
                    KarmaLevels[i].R, KarmaLevels[i].G, KarmaLevels[i].B, 1.0);
                if (i > 0)
                {
                    var c1 = _karmaLevelColors[i - 1];
                    var c2 = _karmaLevelColors[i];
                    // Worked example for the first segment: divine (1.00, 0.941, 0.659) and white
                    // (1.00, 0.831, 0.541) blend at t = 0.5 to (1.00, 0.886, 0.600). WithAlpha
                    // then sets the opacity to 0.35.
                    var blended = BlendColors(c1, c2, 0.5);
                    _karmaArcSegmentColors[i - 1] = WithAlpha(blended, 0.35);
                }
            }

            // Localize buff text once (instead of per-draw)
            _slowerText = SafeLocalize("zenvonix:profile-karma-buff-slower", null);
            _fasterText = SafeLocalize("zenvonix:profile-karma-buff-faster", null);

            // Bind theme and profile drawing methods
            _fillRoundedRect = _themeType?.GetMethod("FillRoundedRect", new[] {
                typeof(Context), typeof(double), typeof(double), typeof(double), typeof(double), typeof(double), _rgbaType });
            _strokeRoundedRect = _themeType?.GetMethod("StrokeRoundedRect", new[] {
                typeof(Context), typeof(double), typeof(double), typeof(double), typeof(double), typeof(double), _rgbaType, typeof(double) });
            _drawCardBackground = _drawingType?.GetMethod("DrawCardBackground", new[] {
                typeof(Context), typeof(double), typeof(double), typeof(double), typeof(double), typeof(double), _rgbaType, _rgbaType, typeof(bool), typeof(bool) });
            _drawProgressBar = _drawingType?.GetMethod("DrawProgressBar", new[] {
                typeof(Context), typeof(double), typeof(double), typeof(double), typeof(double), typeof(double), typeof(double), _rgbaType, _rgbaType, typeof(string) });

            // Bind drawing utility methods
            _drawSilverDivider = _themeType?.GetMethod("DrawSilverDivider", new[] {
                typeof(Context), typeof(double), typeof(double), typeof(double), _rgbaType });
            _drawInnerHighlight = _themeType?.GetMethod("DrawInnerHighlight", new[] {
                typeof(Context), typeof(double), typeof(double), typeof(double), typeof(double), typeof(double), typeof(double) });
            _fillCircle = _themeType?.GetMethod("FillCircle", new[] {
                typeof(Context), typeof(double), typeof(double), typeof(double), _rgbaType });
            _strokeCircle = _themeType?.GetMethod("StrokeCircle", new[] {
                typeof(Context), typeof(double), typeof(double), typeof(double), _rgbaType, typeof(double) });
            _drawGlow = _themeType?.GetMethod("DrawGlow", new[] {
                typeof(Context), typeof(double), typeof(double), typeof(double), typeof(double), typeof(double), _rgbaType });
            _drawScaleIcon = _drawingType?.GetMethod("DrawScaleIcon", new[] {
                typeof(Context), typeof(double), typeof(double), typeof(double), _rgbaType });

            // Bind CustomIconRegistry for vsquest:profile-scale
            var iconRegistryType = AccessTools.TypeByName("ArcanumLib.Gui.Icons.CustomIconRegistry");
            _customIconTryDraw = iconRegistryType?.GetMethod("TryDraw", new[] {
                typeof(string), typeof(Context), typeof(double), typeof(double), typeof(double), _rgbaType });
        }
        /// <summary>
        /// Reads a public static field of the theme type by name. It returns null if the type or
        /// field is missing, so callers must tolerate null colours.
        /// </summary>
        private static object GetThemeField(string name)
        {
            return _themeType?.GetField(name)?.GetValue(null);
        }

        // ================================================================
        // RGBA manipulation helpers
        // ================================================================

        private static object WithAlpha(object rgba, double alpha)
        {
            // Returns the colour with a new alpha. The RGBA type's own WithAlpha is used when
            // bound, and its result is returned unless that call gives null. Otherwise the colour
            // is rebuilt from its R, G and B channels, and without those accessors the input comes
            // back unchanged, alpha included.
            if (_withAlphaMethod != null)
                return _withAlphaMethod.Invoke(rgba, new object[] { alpha }) ?? rgba;

            if (_rgbaRField == null || _rgbaGField == null || _rgbaBField == null) return rgba;
            double r = (double)(_rgbaRField.GetValue(rgba) ?? 0.0);
            double g = (double)(_rgbaGField.GetValue(rgba) ?? 0.0);
            double b = (double)(_rgbaBField.GetValue(rgba) ?? 0.0);
            return CreateRGBA(r, g, b, alpha);
        }

        /// <summary>
        /// Linear interpolation per channel: t = 0 gives c1 and t = 1 gives c2. The result is
        /// always opaque whatever the inputs' alpha, and c1 is returned unchanged when channel
        /// accessors are missing.
        /// </summary>
        private static object BlendColors(object c1, object c2, double t)
        {
            if (_rgbaRField == null || _rgbaGField == null || _rgbaBField == null) return c1;
            double r1 = (double)(_rgbaRField.GetValue(c1) ?? 0.0);
            double r2 = (double)(_rgbaRField.GetValue(c2) ?? 0.0);
            double g1 = (double)(_rgbaGField.GetValue(c1) ?? 0.0);
            double g2 = (double)(_rgbaGField.GetValue(c2) ?? 0.0);
            double b1 = (double)(_rgbaBField.GetValue(c1) ?? 0.0);
            double b2 = (double)(_rgbaBField.GetValue(c2) ?? 0.0);
            return CreateRGBA(
                r1 + (r2 - r1) * t,
                g1 + (g2 - g1) * t,
                b1 + (b2 - b1) * t,
                1.0);
        }

        /// <summary>
        /// Sets the Cairo source colour from a boxed RGBA. A null colour or a missing accessor
        /// leaves the current source untouched, so the next fill or stroke keeps using the previous
        /// colour.
        /// </summary>
        private static void ApplyColor(Context ctx, object rgba)
        {
            if (rgba == null) return;
            if (_rgbaRField == null || _rgbaGField == null || _rgbaBField == null || _rgbaAField == null) return;
            double r = (double)(_rgbaRField.GetValue(rgba) ?? 0.0);
            double g = (double)(_rgbaGField.GetValue(rgba) ?? 0.0);
            double b = (double)(_rgbaBField.GetValue(rgba) ?? 0.0);
            double a = (double)(_rgbaAField.GetValue(rgba) ?? 1.0);
            ctx.SetSourceRGBA(r, g, b, a);
        }

        /// <summary>
        /// Builds a colour in three steps. It tries the cached four-double constructor first, then
        /// a fresh constructor lookup when the cache is empty but the type exists. As a last resort
        /// it returns an anonymous object with R, G, B and A properties.
        /// </summary>
        private static object CreateRGBA(double r, double g, double b, double a)
        {
            if (_rgbaCtor != null)
                return _rgbaCtor.Invoke(new object[] { r, g, b, a });

            if (_rgbaType != null)
            {
                var ctor = _rgbaType.GetConstructor(new[] { typeof(double), typeof(double), typeof(double), typeof(double) });
                if (ctor != null)
                    return ctor.Invoke(new object[] { r, g, b, a });
            }

            return new { R = r, G = g, B = b, A = a };
        }

        // ================================================================
        // Cairo drawing — delegates to ArcanumGuiTheme / PlayerProfileDrawing static methods
        // ================================================================

        private static void FillRoundedRect(Context ctx, double x, double y, double w, double h, double r, object color)
        {
            // Each wrapper passes its arguments in the same order to the reflected static method,
            // and ?. skips the call when that method was not bound. Exceptions thrown inside the
            // target still surface, wrapped by reflection.
            _fillRoundedRect?.Invoke(null, new object[] { ctx, x, y, w, h, r, color });
        }

        private static void StrokeRoundedRect(Context ctx, double x, double y, double w, double h, double r, object color, double lineWidth)
        {
            _strokeRoundedRect?.Invoke(null, new object[] { ctx, x, y, w, h, r, color, lineWidth });
        }

        private static void DrawCardBg(Context ctx, double x, double y, double w, double h, double r,
            object fill, object border, bool hover = false, bool pressed = false)
        {
            // hover and pressed default to false, and no caller in this class passes them.
            _drawCardBackground?.Invoke(null, new object[] { ctx, x, y, w, h, r, fill, border, hover, pressed });
        }

        private static void DrawProgress(Context ctx, double x, double y, double w, double h, double r,
            double pct, object fill, object bg, string label)
        {
            // pct is the filled fraction. DrawKarmaContent always passes a value between 0 and 1,
            // with the points text as the label.
            _drawProgressBar?.Invoke(null, new object[] { ctx, x, y, w, h, r, pct, fill, bg, label });
        }

        private static void DrawDivider(Context ctx, double x, double y, double w, object color)
        {
            _drawSilverDivider?.Invoke(null, new object[] { ctx, x, y, w, color });
        }

        private static void DrawHighlight(Context ctx, double x, double y, double w, double h, double r, double alpha)
        {
            _drawInnerHighlight?.Invoke(null, new object[] { ctx, x, y, w, h, r, alpha });
        }

        private static void DrawGlowEffect(Context ctx, double x, double y, double w, double h, double r, double spread, object color)
        {
            // spread comes after the corner radius in the argument list. The hero card passes
            // scaled(6) with the level colour at 15% alpha.
            _drawGlow?.Invoke(null, new object[] { ctx, x, y, w, h, r, spread, color });
        }

        /// <summary>
        /// The registry under id vsquest:profile-scale is used whenever its TryDraw was bound. The
        /// profile drawing's DrawScaleIcon comes next, and a plain filled disc of diameter size is
        /// the last resort.
        /// </summary>
        public static void DrawKarmaIcon(Context ctx, double cx, double cy, double size, object color)
        {
            // Required here because this public method can run before any tab content has been
            // drawn.
            EnsureTypesLoaded();

            // Try CustomIconRegistry first
            if (_customIconTryDraw != null)
            {
                _customIconTryDraw.Invoke(null, new object[] { "vsquest:profile-scale", ctx, cx, cy, size, color });
            }
            else if (_drawScaleIcon != null)
            {
                _drawScaleIcon.Invoke(null, new object[] { ctx, cx, cy, size, color });
            }
            else
            {
                ApplyColor(ctx, color);
                ctx.Arc(cx, cy, size * 0.5, 0, 2 * Math.PI);
                ctx.Fill();
            }
        }

        // ================================================================
        // Karma tab — main content drawing
        // ================================================================

        public static void DrawKarmaContent(Context ctx, double x, double y, double w, double h, object packet, object gui)
        {
            // Draws four stacked sections inside the given rectangle, each placed below the
            // previous one: hero card, progress bar, arc gauge and model tiers. Positions grow
            // downward from y + pad, and h does not enter any calculation.
            EnsureTypesLoaded();

            // Extract karma data from packet
            int karmaPoints = 0;
            int karmaLevel = 3; // default: neutral level
            // The defaults stand when the packet lacks CustomData, a key is missing, or a value is
            // not an integer. A null packet throws inside the try, and the exception is swallowed,
            // leaving points at 0 and level at 3.
            try
            {
                // CustomData is looked up by name on the packet's runtime type. The as-cast
                // accepts only Dictionary<string, string>, so any other value leaves the defaults.
                var dictProp = packet.GetType().GetProperty("CustomData");
                var customData = dictProp?.GetValue(packet) as Dictionary<string, string>;
                if (customData != null)
                {
                    if (customData.TryGetValue("karmaPoints", out var kpStr) && int.TryParse(kpStr, out int kp))
                        karmaPoints = kp;
                    if (customData.TryGetValue("karmaLevel", out var klStr) && int.TryParse(klStr, out int klParsed))
                        karmaLevel = klParsed;
                }
            }
            catch { }

            // Clamp level
            if (karmaLevel < 0) karmaLevel = 0;
            // The bounds 0 and 6 match the seven rows of KarmaLevels, which the level indexes
            // directly below. A table of a different size would need these limits changed as well.
            if (karmaLevel > 6) karmaLevel = 6;

            var levelColor = GetLevelColor(karmaLevel);
            // pad and cardR are reused by the progress bar and the model cards. Every size goes
            // through GuiElement.scaled, so the layout follows the GUI scale.
            double pad = GuiElement.scaled(16);
            double cardR = GuiElement.scaled(4);

            // ---- Section 1: Hero Card (Karma Points + Level) ----
            double heroCardW = w - pad * 2;
            // The hero card spans the full width minus pad on each side. Its left edge and width
            // also align the progress bar and the model-tier row below it.
            double heroCardH = GuiElement.scaled(72);
            double heroCardX = x + pad;
            double heroCardY = y + pad;

            // Glow behind card
            DrawGlowEffect(ctx, heroCardX, heroCardY, heroCardW, heroCardH, cardR, GuiElement.scaled(6), WithAlpha(levelColor, 0.15));
            // The card fill is a fixed near-black at 55% alpha, independent of the theme. The
            // border is the theme silver, or mid grey when that is missing, at 25% alpha.
            DrawCardBg(ctx, heroCardX, heroCardY, heroCardW, heroCardH, cardR,
                CreateRGBA(0.10, 0.09, 0.08, 0.55),
                WithAlpha(_borderSilverColor ?? CreateRGBA(0.5, 0.5, 0.5, 0.5), 0.25));

            // Scale icon
            double heroIconCx = heroCardX + GuiElement.scaled(40);
            double heroIconCy = heroCardY + heroCardH / 2;
            DrawKarmaIcon(ctx, heroIconCx, heroIconCy, GuiElement.scaled(24), levelColor);

            // "Karma Points" label
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(10));
            ctx.SetSourceRGBA(0.60, 0.57, 0.53, 0.85);
            string kpLabel = SafeLocalize("zenvonix:profile-karma-points", gui);
            // The label sits 10 units above the card's vertical middle and the value 18 below it.
            // Both start 72 units from the card's left edge, to the right of the icon centred at
            // 40.
            ctx.MoveTo(heroCardX + GuiElement.scaled(72), heroCardY + heroCardH / 2 - GuiElement.scaled(10));
            ctx.ShowText(kpLabel);

            // Karma points value (large)
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(32));
            ApplyColor(ctx, levelColor);
            // Example: 2500 points prints as 2.5k and 950 prints as 950.
            string kpValue = FormatKarmaPoints(karmaPoints);
            ctx.MoveTo(heroCardX + GuiElement.scaled(72), heroCardY + heroCardH / 2 + GuiElement.scaled(18));
            ctx.ShowText(kpValue);

            // Buff multipliers (compact, right side of hero card)
            var kl = KarmaLevels[karmaLevel];
            // Upper levels have DecayMult below 1 and RecoveryMult above 1, lower levels the
            // reverse. At level 3 both are 1.0, which FormatBuffMultiplier prints as 1.0x and 0%.
            float decayMult = kl.DecayMult;
            float recoveryMult = kl.RecoveryMult;

            double buffW = GuiElement.scaled(130);
            // Two buffW-wide columns are right-aligned inside the card with an 8-unit margin. At a
            // GUI scale of 1, with a 568-wide card starting at x = 16, the decay column starts at
            // 16 + 568 − 260 − 8 = 316 and the recovery column at 446.
            double buffStartX = heroCardX + heroCardW - buffW * 2 - GuiElement.scaled(8);

            // Buff icon size (icon + text on same line)
            double biconS = GuiElement.scaled(24);
            // The icon is centred vertically on the card. The text baseline sits 4 units below the
            // icon centre so the 11-point text lines up beside it.
            double biconY = heroCardY + heroCardH / 2 - biconS / 2;
            double biconX2 = buffStartX;

            // Decay icon + text on same line
            var decayIconColor = levelColor;
            // Both buff icons use the level colour, not a positive or negative accent.
            DrawBuffIcon(ctx, biconX2 + biconS / 2, biconY + biconS / 2, biconS, 0, decayIconColor);
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(11));
            ApplyColor(ctx, decayIconColor);
            string decayText = FormatBuffMultiplier(decayMult, true, gui);
            double decayTextX = biconX2 + biconS + GuiElement.scaled(8);
            ctx.MoveTo(decayTextX, biconY + biconS / 2 + GuiElement.scaled(4));
            ctx.ShowText(decayText);
            // Tooltip for decay
            string decayTooltip = SafeLocalize("zenvonix:profile-karma-buff-decay", gui) + "\n" + decayText;
            // The hover region runs from the icon's left edge to the end of the text and is biconS
            // tall. The text is measured with the bold 11-point font that is still selected.
            AddTooltipBounds(gui, biconX2, biconY, decayTextX + GetTextWidth(ctx, decayText) - biconX2, biconS, decayTooltip);

            // Recovery icon + text on same line
            var recoveryIconColor = levelColor;
            double recBiconX = biconX2 + buffW;
            DrawBuffIcon(ctx, recBiconX + biconS / 2, biconY + biconS / 2, biconS, 1, recoveryIconColor);
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(11));
            ApplyColor(ctx, recoveryIconColor);
            string recoveryText = FormatBuffMultiplier(recoveryMult, false, gui);
            double recoveryTextX = recBiconX + biconS + GuiElement.scaled(8);
            ctx.MoveTo(recoveryTextX, biconY + biconS / 2 + GuiElement.scaled(4));
            ctx.ShowText(recoveryText);
            string recoveryTooltip = SafeLocalize("zenvonix:profile-karma-buff-recovery", gui) + "\n" + recoveryText;
            AddTooltipBounds(gui, recBiconX, biconY, recoveryTextX + GetTextWidth(ctx, recoveryText) - recBiconX, biconS, recoveryTooltip);

            // ---- Section 2: Progress to Next Level ----
            double progY = heroCardY + heroCardH + GuiElement.scaled(12);
            double progH = GuiElement.scaled(20);

            // Progress is measured toward the next better level, at index karmaLevel − 1, because
            // the table runs from the highest threshold down.
            string progTooltip;
            double progress;
            // Level 0 has no higher row and level 6 has no lower one, so both ends get a fixed
            // fill and a Max or Min label.
            if (karmaLevel == 0)
            {
                // Already at Divine — show 100%
                progress = 1.0;
                progTooltip = FormatKarmaPoints(karmaPoints) + " - Max";
            }
            else if (karmaLevel == KarmaLevels.Length - 1)
            {
                // Already at Black (lowest level) — show 0%
                progress = 0.0;
                progTooltip = FormatKarmaPoints(karmaPoints) + " - Min";
            }
            else
            {
                // Worked example: level 2 (threshold 1000) moving to level 1 (4000) gives a range
                // of 3000. With 2500 points the offset is 1500 and progress is 0.5; points below
                // or above the range clamp to 0 or 1.
                int currentThreshold = KarmaLevels[karmaLevel].Threshold;
                int nextThreshold = KarmaLevels[karmaLevel - 1].Threshold;
                int range = nextThreshold - currentThreshold;
                int offset = karmaPoints - currentThreshold;
                progress = range > 0 ? Math.Max(0, Math.Min(1.0, (double)offset / range)) : 0.0;
                // Tooltip shows points against the next level's threshold
                progTooltip = $"{karmaPoints} / {nextThreshold}";
            }

            var progFill = levelColor;
            var progBg = CreateRGBA(0.08, 0.08, 0.09, 0.5);
            // The bar shares the hero card's x and width, so its edges line up with the card.
            DrawProgress(ctx, heroCardX, progY, heroCardW, progH, cardR, progress, progFill, progBg, progTooltip);

            // ---- Section 3: Arc Gauge ----
            double arcY = progY + progH + GuiElement.scaled(8);
            // The radius is 40% of the card width, capped at 120 scaled units. With a 568-wide
            // card at scale 1 the cap applies and the radius is 120.
            double arcRadius = Math.Min(heroCardW * 0.40, GuiElement.scaled(120));
            double arcCx = x + w / 2;
            // Arc center sits one radius plus a small gap below the progress bar
            double arcCy = arcY + arcRadius + GuiElement.scaled(6);
            // Arc spans 144 degrees, centered on straight up
            const double arcSweep = 144.0 * Math.PI / 180.0;
            // Cairo angles grow clockwise with y pointing down, so −π/2 points straight up. The
            // arc starts at −162° and steps 144° / 6 = 24° per marker to −18°, placing level 0 at
            // the left end and level 6 at the right.
            double arcStartAngle = -Math.PI / 2 - arcSweep / 2;

            // Compute marker positions along the arc (one per karma level)
            int segCount = KarmaLevels.Length;
            // The sweep is split into segCount − 1 gaps, so the first and last markers land
            // exactly on the arc ends. This requires at least two levels.
            double segAngle = arcSweep / (segCount - 1);
            var segPoints = new (double x, double y)[segCount];
            for (int i = 0; i < segCount; i++)
            {
                double segA = arcStartAngle + i * segAngle;
                segPoints[i] = (arcCx + Math.Cos(segA) * arcRadius,
                                arcCy + Math.Sin(segA) * arcRadius);
            }

            // Draw arc segments with gradient between adjacent level colors
            for (int i = 0; i < segCount - 1; i++)
            {
                // The precomputed segment colour is used when present; otherwise the same midpoint
                // blend at 35% alpha is built on the spot. Each segment is a straight chord
                // between two marker points, not a curve.
                if (_karmaArcSegmentColors?[i] != null)
                    ApplyColor(ctx, _karmaArcSegmentColors[i]);
                else
                    ApplyColor(ctx, WithAlpha(BlendColors(GetLevelColor(i), GetLevelColor(i + 1), 0.5), 0.35));

                ctx.LineWidth = GuiElement.scaled(2.5);
                ctx.MoveTo(segPoints[i].x, segPoints[i].y);
                ctx.LineTo(segPoints[i + 1].x, segPoints[i + 1].y);
                ctx.Stroke();
            }

            // Draw level markers along the arc
            for (int i = 0; i < segCount; i++)
            {
                // The current level gets a stronger spoke, a larger dot (7 against 4) in full
                // colour, and an extra ring 4 units outside the dot. All other levels are drawn at
                // reduced alpha.
                bool isCurrent = (i == karmaLevel);
                var markerColor = GetLevelColor(i);

                // Draw a line from center to each marker position (cached color)
                ApplyColor(ctx, WithAlpha(markerColor, isCurrent ? 0.50 : 0.20));
                ctx.LineWidth = isCurrent ? GuiElement.scaled(1.5) : GuiElement.scaled(1.0);
                ctx.MoveTo(arcCx, arcCy);
                ctx.LineTo(segPoints[i].x, segPoints[i].y);
                ctx.Stroke();

                // Draw circle marker
                double dotR = isCurrent ? GuiElement.scaled(7) : GuiElement.scaled(4);
                var dotColor = isCurrent ? markerColor : WithAlpha(markerColor, 0.55);
                ApplyColor(ctx, dotColor);
                ctx.Arc(segPoints[i].x, segPoints[i].y, dotR, 0, 2 * Math.PI);
                ctx.Fill();

                // Add glow ring for current level
                if (isCurrent)
                {
                    ctx.LineWidth = GuiElement.scaled(1.5);
                    ApplyColor(ctx, WithAlpha(markerColor, 0.4));
                    ctx.Arc(segPoints[i].x, segPoints[i].y, dotR + GuiElement.scaled(4), 0, 2 * Math.PI);
                    ctx.Stroke();
                }
            }

            // Current level title below the arc center
            ApplyColor(ctx, levelColor);
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(18));
            // The title key is the level key with the zenvonix: prefix. SafeLocalize falls back to
            // the unprefixed key and then to the key text itself.
            string levelTitle = SafeLocalize("zenvonix:" + kl.Key, gui);
            double titleW = GetTextWidth(ctx, levelTitle);

            // Center the title text on the arc
            ctx.MoveTo(arcCx - titleW / 2, arcCy + GuiElement.scaled(10));
            ctx.ShowText(levelTitle);

            // Determine the maximum y-coordinate reached by all arc points
            double maxArcY = arcCy;
            // Every marker angle lies between −162° and −18°, where sine is negative, so all
            // points sit above arcCy and maxArcY stays at arcCy. The loop would pick up lower
            // points if the sweep or start angle changed.
            for (int i = 0; i < segCount; i++)
            {
                if (segPoints[i].y > maxArcY) maxArcY = segPoints[i].y;
            }
            // At this sweep, the model section therefore begins 12 units below arcCy, just under
            // the level title baseline at arcCy + 10.
            double arcBodyBottom = maxArcY + GuiElement.scaled(12);

            // ---- Section 4: Model Tier ----
            double modelSectionY = arcBodyBottom;
            double modelSectionH = GuiElement.scaled(62);

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(13));
            ctx.SetSourceRGBA(0.65, 0.62, 0.58, 0.85);
            string modelTitle = SafeLocalize("zenvonix:profile-karma-model-rewards", gui);
            ctx.MoveTo(heroCardX, modelSectionY + GuiElement.scaled(12));
            ctx.ShowText(modelTitle);

            double modelSectionBodyY = modelSectionY + GuiElement.scaled(20);
            // currentTier is the number of unlocked models, and card mi is unlocked once the tier
            // reaches mi + 1. With 700 points the tier is 2, so the human and dwarf cards are
            // unlocked and the orkgoblin and elf cards are not.
            int currentTier = GetModelTier(karmaPoints);
            int numTiers = ModelTiers.Length;
            // The cards split the hero card width evenly, one per ModelTiers row. Each card is
            // inset 2 units on both sides, leaving a 4-unit gap between neighbours.
            double modelCardW = heroCardW / numTiers;
            double miconS = GuiElement.scaled(20);

            // Use the blue level color as the accent for model icons/highlights
            var keyColor = GetLevelColor(2); // Index 2 = blue

            for (int mi = 0; mi < numTiers; mi++)
            {
                bool isUnlocked = currentTier >= mi + 1;
                // Locked cards use a fixed dim grey-brown at half alpha for the icon, with a
                // nearly transparent fill and border.
                var mColor = isUnlocked ? keyColor : CreateRGBA(0.4, 0.37, 0.33, 0.5);

                double mcardX = heroCardX + (modelCardW * mi);
                double mcardY = modelSectionBodyY;

                DrawCardBg(ctx, mcardX + GuiElement.scaled(2), mcardY, modelCardW - GuiElement.scaled(4), modelSectionH,
                    GuiElement.scaled(4),
                    isUnlocked ? WithAlpha(keyColor, 0.08) : CreateRGBA(0.06, 0.06, 0.07, 0.25),
                    isUnlocked ? WithAlpha(keyColor, 0.25) : WithAlpha(_borderSilverColor ?? CreateRGBA(0.5, 0.5, 0.5, 0.5), 0.08));

                // Model preview icon
                double miconX = mcardX + modelCardW / 2;
                double miconY = mcardY + GuiElement.scaled(18);
                // DrawModelIcon picks its figure by index, so the order of ModelTiers must match
                // its four cases.
                DrawModelIcon(ctx, miconX, miconY, miconS, mi, mColor);

                // Model name
                string modelName = SafeLocalize("zenvonix:" + ModelTiers[mi].NameKey, gui);
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(11));
                if (isUnlocked)
                    ctx.SetSourceRGBA(0.90, 0.87, 0.83, 0.90);
                else
                    ctx.SetSourceRGBA(0.50, 0.47, 0.43, 0.50);
                double modelNameW = GetTextWidth(ctx, modelName);
                ctx.MoveTo(miconX - modelNameW / 2, mcardY + GuiElement.scaled(40));
                ctx.ShowText(modelName);

                // Karma threshold
                ctx.SetFontSize(GuiElement.scaled(12));
                ctx.SetSourceRGBA(0.75, 0.72, 0.68, 0.85);
                // The threshold prints as the raw number, not through FormatKarmaPoints, so 1000
                // shows as 1000 rather than 1k.
                string tierThreshold = $"{ModelTiers[mi].Threshold}";
                double tierW = GetTextWidth(ctx, tierThreshold);
                ctx.MoveTo(miconX - tierW / 2, mcardY + GuiElement.scaled(54));
                ctx.ShowText(tierThreshold);
            }
        }

        // ================================================================
        // Buff card (decay/recovery multiplier display)
        // ================================================================

        private static void DrawBuffCard(Context ctx, double x, double y, double w, double h, double r,
            string label, float multiplier, bool isPositive, int iconType, object gui)
        {
            // Draws one buff as its own card: an icon on the left, a label with a Beneficial or
            // Detrimental subtitle, and a right-aligned value. Its value text uses fixed English
            // words instead of the localized words FormatBuffMultiplier uses.
            var accentColor = isPositive
                ? CreateRGBA(0.40, 0.85, 0.45, 0.9)  // green for recovery
                : CreateRGBA(0.85, 0.40, 0.35, 0.9); // red for decay
            var borderColor = CreateRGBA(0.5, 0.5, 0.5, 0.5);

            DrawCardBg(ctx, x, y, w, h, r,
                CreateRGBA(0.08, 0.08, 0.09, 0.4),
                WithAlpha(_borderSilverColor ?? CreateRGBA(0.5, 0.5, 0.5, 0.5), 0.12));

            // Icon
            double iconCx = x + GuiElement.scaled(20);
            double iconCy = y + h / 2;
            double iconS = GuiElement.scaled(14);
            // Only the positive case gets the coloured accent. A detrimental buff draws both icon
            // and value in the plain grey borderColor.
            DrawBuffIcon(ctx, iconCx, iconCy, iconS, iconType, isPositive ? accentColor : borderColor);

            // Label
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(10));
            ctx.SetSourceRGBA(0.80, 0.77, 0.73, 0.85);
            ctx.MoveTo(x + GuiElement.scaled(44), y + h / 2 - GuiElement.scaled(2));
            ctx.ShowText(label);

            // Value
            string valueText;
            // Decay values below 1 show as their reciprocal, so 0.5 becomes 2.0x slower; 1.0 and
            // above print as they are with faster, so exactly 1.0 reads 1.0x faster. Recovery
            // shows the change from 1 as a percentage: 1.3 gives +30% and 0.7 gives -30%.
            if (iconType == 0) // decay
            {
                if (multiplier < 1.0f)
                    valueText = $"{1f / multiplier:F1}x slower";
                else
                    valueText = $"{multiplier:F1}x faster";
            }
            else // recovery
            {
                if (multiplier > 1.0f)
                    valueText = $"+{((multiplier - 1f) * 100f):F0}%";
                else
                    valueText = $"-{((1f - multiplier) * 100f):F0}%";
            }

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(12));
            ApplyColor(ctx, isPositive ? accentColor : borderColor);
            // The value is measured with the bold 12-point font just selected, so the text ends 12
            // units inside the card's right edge.
            double vw = GetTextWidth(ctx, valueText);
            ctx.MoveTo(x + w - vw - GuiElement.scaled(12), y + h / 2 + GuiElement.scaled(4));
            ctx.ShowText(valueText);

            // Subtitle
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(8));
            ctx.SetSourceRGBA(0.55, 0.52, 0.48, 0.6);
            ctx.MoveTo(x + GuiElement.scaled(44), y + h / 2 + GuiElement.scaled(10));
            ctx.ShowText(isPositive ? "Beneficial" : "Detrimental");
        }

        // ================================================================
        // Buff icons (decay = hourglass, recovery = heart/plus)
        // ================================================================

        private static void DrawBuffIcon(Context ctx, double cx, double cy, double s, int iconType, object color)
        {
            // Draws an outline icon centred on cx, cy at size s: type 0 is an hourglass, type 1 a
            // heart with a plus, and any other type draws nothing. Colour, width and round cap are
            // set before Save, so Restore undoes only changes made inside, and the width and cap
            // stay set on ctx afterwards.
            ApplyColor(ctx, color);
            // Example: at s = 24 the stroke is 2.88 wide and r is 9.12. Below s of about 8.3, the
            // width floor of 1 applies.
            ctx.LineWidth = Math.Max(1.0, s * 0.12);
            ctx.LineCap = LineCap.Round;
            ctx.Save();

            double r = s * 0.38;

            if (iconType == 0) // decay — hourglass
            {
                double top = cy - r;
                double bottom = cy + r;
                double left = cx - r;
                double right = cx + r;
                double midX = cx;

                // Two triangles meet near the centre: the top one points down to cy − 0.1r and the
                // bottom one points up to cy + 0.1r. A short neck line joins them, and a small
                // half-alpha dot in the upper bulb follows.
                ctx.MoveTo(left, top);
                ctx.LineTo(right, top);
                ctx.LineTo(midX, cy - r * 0.1);
                ctx.ClosePath();
                ctx.Stroke();

                ctx.MoveTo(left, bottom);
                ctx.LineTo(right, bottom);
                ctx.LineTo(midX, cy + r * 0.1);
                ctx.ClosePath();
                ctx.Stroke();

                ctx.MoveTo(midX, cy - r * 0.1);
                ctx.LineTo(midX, cy + r * 0.1);
                ctx.Stroke();

                ApplyColor(ctx, WithAlpha(color, 0.5));
                ctx.Arc(midX, cy - r * 0.5, s * 0.08, 0, 2 * Math.PI);
                ctx.Fill();
            }
            else if (iconType == 1) // recovery — heart
            {
                // The heart is scaled by 1.3 relative to r. Two Bézier curves run from the bottom
                // tip at cy + 1.17r up to a notch at cy − 0.1r, with the lobes reaching 1.82r to
                // each side.
                double scale = 1.3;
                double hh = r * 1.6 * scale;
                double hw = r * 1.4 * scale;
                double hy = cy - r * 0.2 * scale;
                double hBottom = cy + r * 0.9 * scale;

                ctx.MoveTo(cx, hBottom);
                ctx.CurveTo(cx - hw, hy, cx - hw * 0.5, cy - hh, cx, cy - r * 0.1);
                ctx.CurveTo(cx + hw * 0.5, cy - hh, cx + hw, hy, cx, hBottom);
                ctx.ClosePath();
                ctx.Stroke();

                // The plus is drawn at 60% alpha and reaches 0.14s each way from the centre.
                ApplyColor(ctx, WithAlpha(color, 0.6));
                double plusS = s * 0.14;
                ctx.MoveTo(cx - plusS, cy);
                ctx.LineTo(cx + plusS, cy);
                ctx.MoveTo(cx, cy - plusS);
                ctx.LineTo(cx, cy + plusS);
                ctx.Stroke();
            }

            ctx.Restore();
        }

        // ================================================================
        // Model icons (human, dwarf, orkgoblin, elf)
        // ================================================================

        private static void DrawModelIcon(Context ctx, double cx, double cy, double s, int modelIndex, object color)
        {
            // Draws an outline figure at size s for model indexes 0 to 3, in ModelTiers order, and
            // nothing for any other index. As in DrawBuffIcon, the width and cap set before Save
            // remain on ctx after the call.
            ApplyColor(ctx, color);
            ctx.LineWidth = Math.Max(1.0, s * 0.10);
            ctx.LineCap = LineCap.Round;
            ctx.Save();

            // Cases 0 and 2 build the body trapezoid from headY and shoulderY. Cases 1 and 3 use
            // their own heights but still scale shoulderW and r.
            double r = s * 0.28;
            double headY = cy - s * 0.10;
            double shoulderY = cy + s * 0.45;
            double shoulderW = s * 0.35;

            switch (modelIndex)
            {
                case 0: // Human — head + broad shoulders
                    ctx.Arc(cx, cy - s * 0.35, r, 0, 2 * Math.PI);
                    ctx.Stroke();
                    ctx.MoveTo(cx - shoulderW * 0.7, headY);
                    ctx.LineTo(cx + shoulderW * 0.7, headY);
                    ctx.LineTo(cx + shoulderW, shoulderY);
                    ctx.LineTo(cx - shoulderW, shoulderY);
                    ctx.ClosePath();
                    ctx.Stroke();
                    break;

                case 1: // Dwarf — larger head, shorter + wider body
                    ctx.Arc(cx, cy - s * 0.25, r * 1.1, 0, 2 * Math.PI);
                    ctx.Stroke();
                    ctx.MoveTo(cx - shoulderW * 0.9, cy - s * 0.05);
                    ctx.LineTo(cx + shoulderW * 0.9, cy - s * 0.05);
                    ctx.LineTo(cx + shoulderW * 1.2, cy + s * 0.35);
                    ctx.LineTo(cx - shoulderW * 1.2, cy + s * 0.35);
                    ctx.ClosePath();
                    ctx.Stroke();
                    // Beard suggestion
                    ApplyColor(ctx, WithAlpha(color, 0.5));
                    ctx.MoveTo(cx - s * 0.15, cy - s * 0.10);
                    ctx.LineTo(cx - s * 0.10, cy + s * 0.05);
                    ctx.LineTo(cx + s * 0.10, cy + s * 0.05);
                    ctx.LineTo(cx + s * 0.15, cy - s * 0.10);
                    ctx.ClosePath();
                    ctx.Fill();
                    break;

                case 2: // OrkGoblin — head with horns, bulkier build
                    ctx.Arc(cx, cy - s * 0.35, r * 1.05, 0, 2 * Math.PI);
                    ctx.Stroke();
                    ctx.MoveTo(cx - shoulderW * 0.8, headY);
                    ctx.LineTo(cx + shoulderW * 0.8, headY);
                    ctx.LineTo(cx + shoulderW * 1.1, shoulderY);
                    ctx.LineTo(cx - shoulderW * 1.1, shoulderY);
                    ctx.ClosePath();
                    ctx.Stroke();
                    // Small horns
                    ApplyColor(ctx, WithAlpha(color, 0.6));
                    ctx.MoveTo(cx - s * 0.12, cy - s * 0.28);
                    ctx.LineTo(cx - s * 0.18, cy - s * 0.15);
                    ctx.MoveTo(cx + s * 0.12, cy - s * 0.28);
                    ctx.LineTo(cx + s * 0.18, cy - s * 0.15);
                    ctx.Stroke();
                    break;

                case 3: // Elf — head with pointed ears, lean
                    ctx.Arc(cx, cy - s * 0.40, r * 0.9, 0, 2 * Math.PI);
                    ctx.Stroke();
                    // Pointed ears
                    ctx.MoveTo(cx - r * 0.9, cy - s * 0.42);
                    ctx.LineTo(cx - r * 1.5, cy - s * 0.50);
                    ctx.LineTo(cx - r * 0.7, cy - s * 0.35);
                    ctx.ClosePath();
                    ctx.Stroke();
                    ctx.MoveTo(cx + r * 0.9, cy - s * 0.42);
                    ctx.LineTo(cx + r * 1.5, cy - s * 0.50);
                    ctx.LineTo(cx + r * 0.7, cy - s * 0.35);
                    ctx.ClosePath();
                    ctx.Stroke();
                    // Lean body
                    ctx.MoveTo(cx - shoulderW * 0.6, cy - s * 0.10);
                    ctx.LineTo(cx + shoulderW * 0.6, cy - s * 0.10);
                    ctx.LineTo(cx + shoulderW * 0.8, cy + s * 0.50);
                    ctx.LineTo(cx - shoulderW * 0.8, cy + s * 0.50);
                    ctx.ClosePath();
                    ctx.Stroke();
                    break;
            }

            ctx.Restore();
        }

        // ================================================================
        // Karma tier/model utilities
        // ================================================================

        private static int GetModelTier(int karmaPoints)
        {
            // Returns how many model tiers are unlocked, from 0 to 4, and negative points return
            // 0. The cut-offs repeat the ModelTiers thresholds, so changing one table without the
            // other would make the unlocked cards disagree with the printed numbers.
            if (karmaPoints >= 1000) return 4; // Elf (1000+)
            if (karmaPoints >= 800) return 3;  // OrkGoblin (800-999)
            if (karmaPoints >= 600) return 2;   // Dwarf (600-799)
            if (karmaPoints >= 400) return 1;   // Human+ (400-599)
            return 0;                           // Base Human (<400)
        }

        /// <summary>
        /// Out-of-range levels map to 3, the neutral row. The inline fallback rebuilds the same
        /// opaque colour straight from the table.
        /// </summary>
        private static object GetLevelColor(int level)
        {
            EnsureTypesLoaded();
            if (level < 0 || level >= KarmaLevels.Length) level = 3;
            return _karmaLevelColors?[level] ?? CreateRGBA(KarmaLevels[level].R, KarmaLevels[level].G, KarmaLevels[level].B, 1.0);
        }

        /// <summary>Get the cached karma level color for a given karma level.</summary>
        public static object GetLevelColorForOverview(int karmaLevel)
        {
            return GetLevelColor(karmaLevel);
        }

        /// <summary>
        /// Parses six hex digits after any leading # into an opaque colour; for example, #FF8000
        /// gives (1.0, 0.502, 0.0). Other lengths give the fixed colour (0.70, 0.75, 0.40), and
        /// non-hex characters make Convert.ToInt32 throw.
        /// </summary>
        private static object HexToRgba(string hex)
        {
            EnsureTypesLoaded();
            var h = hex.TrimStart('#');
            if (h.Length != 6) return CreateRGBA(0.70, 0.75, 0.40, 1.0);
            int r = Convert.ToInt32(h.Substring(0, 2), 16);
            int g = Convert.ToInt32(h.Substring(2, 2), 16);
            int b = Convert.ToInt32(h.Substring(4, 2), 16);
            return CreateRGBA(r / 255.0, g / 255.0, b / 255.0, 1.0);
        }
        /// <summary>
        /// Turns a multiplier into display text, using the localized words cached at init or a
        /// fresh lookup if they are missing. Decay 0.30 gives 3.3x plus the slower word and 2.00
        /// gives 2.0x plus the faster word; recovery 1.80 gives +80% and 0.20 gives -80%.
        /// </summary>
        private static string FormatBuffMultiplier(float multiplier, bool isDecay, object gui)
        {
            string slower = _slowerText ?? SafeLocalize("zenvonix:profile-karma-buff-slower", gui);
            string faster = _fasterText ?? SafeLocalize("zenvonix:profile-karma-buff-faster", gui);

            if (isDecay)
            {
                // Decay multiplier: values below 1.0 mean decay is SLOWER
                if (multiplier < 1.0f)
                {
                    double slowerVal = 1.0 / multiplier;
                    return $"{slowerVal:0.0}x {slower}";
                }
                else if (multiplier > 1.0f)
                {
                    return $"{multiplier:0.0}x {faster}";
                }
                else
                {
                    return "1.0x";
                }
            }
            else
            {
                // Recovery multiplier: higher = faster recovery
                if (multiplier > 1.0f)
                {
                    double pct = (multiplier - 1.0) * 100;
                    return $"+{pct:0}%";
                }
                else if (multiplier < 1.0f)
                {
                    double pct = (1.0 - multiplier) * 100;
                    return $"-{pct:0}%";
                }
                else
                {
                    return "0%";
                }
            }
        }

        /// <summary>
        /// Registers tooltip bounds with PlayerProfileGui for hover detection.
        /// </summary>
        private static void AddTooltipBounds(object gui, double x, double y, double w, double h, string text)
        {
            // Unlike the drawing wrappers, this method catches failures, so a tooltip that cannot
            // be registered does not stop the rest of the tab from drawing. A null gui or an
            // unbound method adds nothing.
            try
            {
                _addTooltipBounds?.Invoke(gui, new object[] { x, y, w, h, text });
            }
            catch
            {
                // Silently ignore invocation failures
            }
        }

        /// <summary>
        /// Values of 1000 or more in magnitude print in thousands with at most one decimal, in the
        /// invariant culture: 1500 gives 1.5k, 9000 gives 9k and −2340 gives −2.3k. Smaller values
        /// print as plain integers.
        /// </summary>
        private static string FormatKarmaPoints(int points)
        {
            int absPoints = Math.Abs(points);
            if (absPoints >= 1000)
            {
                double kilo = points / 1000.0;
                string kiloText = kilo.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                return kiloText + "k";
            }

            return points.ToString();
        }

        /// <summary>
        /// Looks up a key through VsQuest.LocalizationUtils.GetSafe and treats a blank result, or
        /// the key echoed back, as a miss. The gui argument takes no part in the lookup. Every
        /// outcome is cached under the full key, including the fallback of returning the key
        /// itself, so a missing translation is not looked up again by this class.
        /// </summary>
        private static string SafeLocalize(string key, object gui)
        {
            if (_localizationCache.TryGetValue(key, out var cached))
                return cached;

            try
            {
                // Try the full key first
                var result = VsQuest.LocalizationUtils.GetSafe(key);
                if (!string.IsNullOrWhiteSpace(result) &&
                    !result.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    _localizationCache[key] = result;
                    return result;
                }

                // Then try without the mod prefix
                if (key.StartsWith("zenvonix:", StringComparison.OrdinalIgnoreCase))
                {
                    // The same lookup is retried with the "zenvonix:" prefix removed. The result
                    // is still cached under the full key.
                    var noPrefixKey = key.Substring("zenvonix:".Length);
                    result = VsQuest.LocalizationUtils.GetSafe(noPrefixKey);
                    if (!string.IsNullOrWhiteSpace(result) &&
                        !result.Equals(noPrefixKey, StringComparison.OrdinalIgnoreCase))
                    {
                        _localizationCache[key] = result;
                        return result;
                    }
                }
            }
            catch { }

            _localizationCache[key] = key;
            return key;
        }

        /// <summary>
        /// Measures text in the font face and size currently selected on ctx, so callers select the
        /// font first. Null or empty text measures 0.
        /// </summary>
        private static double GetTextWidth(Context ctx, string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var ext = ctx.TextExtents(text);
            return ext.Width;
        }

        // ================================================================
        // Data
        // ================================================================

        // All 7 karma levels, ordered by threshold descending
        private static readonly (int Threshold, string Key, double R, double G, double B, float DecayMult, float RecoveryMult)[] KarmaLevels = new[]
        {
            (9000, "karma-level-divine",   1.00, 0.941, 0.659, 0.30f, 1.80f),
            (4000, "karma-level-white",    1.00, 0.831, 0.541, 0.50f, 1.50f),
            (1000, "karma-level-blue",     0.659, 0.894, 0.627, 0.70f, 1.30f),
            (-1000, "karma-level-green",   0.914, 0.867, 0.808, 1.00f, 1.00f),
            (-3000, "karma-level-yellow",  0.90, 0.55, 0.25, 1.30f, 0.70f),
            (-6000, "karma-level-red",     0.82, 0.30, 0.18, 1.60f, 0.40f),
            (-9000, "karma-level-black",   0.68, 0.15, 0.08, 2.00f, 0.20f),
        };

        /// <summary>
        /// Ordered from the lowest threshold up, the opposite of KarmaLevels. Row i here is card i
        /// in DrawKarmaContent and figure case i in DrawModelIcon.
        /// </summary>
        private static readonly (int Threshold, string NameKey)[] ModelTiers = new[]
        {
            (400, "karma-model-human"),
            (600, "karma-model-dwarf"),
            (800, "karma-model-orkgoblin"),
            (1000, "karma-model-elf"),
        };

        /// <summary>
        /// Static and case-insensitive, so keys that differ only in case share one entry.
        /// SafeLocalize fills it, and nothing in this class clears it.
        /// </summary>
        private static readonly Dictionary<string, string> _localizationCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
