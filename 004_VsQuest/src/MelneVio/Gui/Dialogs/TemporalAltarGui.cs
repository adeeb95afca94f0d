/*
 * Shows a client-side panel for one temporal altar block, drawing its active state, effect radius,
 * drain reduction and fuel level, and sending toggle and fuel requests through
 * AltarNetworkHandler. Compose builds the composer, while most sections are dynamic draw callbacks
 * that read the shared _data snapshot each time they paint, so Update usually just swaps the
 * snapshot. Opening loads language files, composes and starts a half-second distance check.
 * Closing by button, by distance or through OnGuiClosed sets _isClosing, and OnGuiClosed also
 * removes that listener. Every visible string key except the title and close label gets the
 * snapshot's localization domain as a prefix through Loc.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using VsQuest;
using VsQuest.Altars.Network;
using VsQuest.BlockEntities.Altars;
using ArcanumLib.Gui.Controls;
using Vec3d = Vintagestory.API.MathTools.Vec3d;
using Constants = VsQuest.Constants;

namespace MelneVio.Gui.Dialogs
{
    /// <summary>
    /// Panel for the temporal altar. It holds the latest AltarGuiSnapshot and rebuilds the whole
    /// layout only when the active state, fuel system or localization domain changes. It closes itself once the player is more than 10
    /// blocks from the block centre.
    /// </summary>
    public class TemporalAltarGui : GuiDialogGeneric
    {
        // ── Color palette ─────────────────────────────────────────────────────────
        static readonly Color CBgDark      = new Color(0.06, 0.07, 0.10, 0.92);
        static readonly Color CBgCard      = new Color(0.10, 0.11, 0.15, 1.00);
        static readonly Color CBorder      = new Color(0.30, 0.35, 0.45, 0.45);
        static readonly Color CTextMuted   = new Color(0.55, 0.60, 0.70, 1.00);
        static readonly Color CTextBright  = new Color(0.90, 0.92, 0.96, 1.00);
        static readonly Color CActive      = new Color(0.40, 0.85, 0.65, 1.00);
        static readonly Color CInactive    = new Color(0.90, 0.40, 0.40, 1.00);
        static readonly Color CFuelLow     = new Color(0.90, 0.35, 0.35, 1.00);
        static readonly Color CFuelMid     = new Color(0.95, 0.78, 0.30, 1.00);
        static readonly Color CFuelHigh    = new Color(0.35, 0.85, 0.50, 1.00);
        static readonly Color CAccentBlue  = new Color(0.35, 0.65, 0.95, 1.00);

        /// <summary>
        /// Client API kept for tick listeners, sounds and the local player; Compose uses the
        /// inherited capi instead.
        /// </summary>
        private readonly ICoreClientAPI _capi;
        /// <summary>
        /// Latest snapshot; draw callbacks and buttons read it when they run, not when they are
        /// composed.
        /// </summary>
        private AltarGuiSnapshot _data;
        /// <summary>
        /// Id of the distance tick listener, where 0 means none is registered.
        /// </summary>
        private long _distanceCheckId;

        /// <summary>
        /// Compose uses this key to name the number input, and OnAddFuel uses it to look the input
        /// up again, so both uses must stay equal.
        /// </summary>
        private const string KeyFuelAmount   = "fuelAmount";
        /// <summary>
        /// Dialog width; minus Pad on both sides it leaves the 404-pixel inner width that the
        /// section bounds hard-code.
        /// </summary>
        private const double W          = 440;
        private const double Pad        = 18;
        private const double TitleBarH  = 32;
        private const double HeroH      = 110;
        private const double CardH      = 68;
        private const double FuelH      = 92;
        private const double BtnH       = 38;
        /// <summary>
        /// Vertical spacing between sections, also reused as the 12-point font size for small
        /// labels.
        /// </summary>
        private const double Gap        = 12;

        /// <summary>
        /// Null binds no key combination to toggle this panel.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;
        
        public  bool IsClosing => _isClosing;
        
        /// <summary>
        /// Set by every closing path and cleared on open; while it is set, Update discards incoming
        /// snapshots.
        /// </summary>
        private bool _isClosing;

        /// <summary>
        /// Seeds a placeholder snapshot that holds only the block position and a default particle
        /// colour, so CheckDistance and Compose have data before the first Update.
        /// </summary>
        public TemporalAltarGui(BlockPos blockPos, ICoreClientAPI capi)
            : base(LocalizationUtils.GetSafe("block-altar-temporal"), capi)
        {
            _capi = capi;
            _data = new AltarGuiSnapshot { BlockPos = blockPos, ParticleColor = Constants.Colors.AltarDefault };
        }

        /// <summary>
        /// Unless the dialog is closing, the snapshot is stored even while the dialog is not open,
        /// so the next open composes from it; a rebuild is considered only while the dialog is
        /// opened.
        /// </summary>
        public void Update(AltarGuiSnapshot data)
        {
            if (_isClosing) return;
            // Old values are captured before _data is replaced, because the comparison below needs
            // both.
            bool wasActive = _data?.IsActive ?? false;
            bool hadFuel = _data?.HasFuelSystem ?? false;
            var oldDomain = _data?.LocalizationDomain;
            _data = data;
            if (!IsOpened()) return;
            // A full recompose is needed only when IsActive, HasFuelSystem or the localization
            // domain changes, since the layout and labels depend on them.
            // All other values are read live by the dynamic draw callbacks.
            if (wasActive != _data.IsActive || hadFuel != _data.HasFuelSystem
                || !Equals(oldDomain, _data.LocalizationDomain)) Compose();
        }

        public override void OnGuiOpened()
        {
            // Cleared first so that a dialog reopened after closing accepts Update calls again.
            _isClosing = false;
            // Language files load before Compose, so the labels it resolves at build time are
            // available.
            LocalizationUtils.LoadNestedLanguageFiles(_capi);
            Compose();
            PlaySound("sounds/effect/writing", 0.25f);
            // Checks every 500 ms whether the player has walked away; the id is kept so
            // OnGuiClosed can remove the listener.
            _distanceCheckId = _capi.Event.RegisterGameTickListener(CheckDistance, 500);
        }

        public override void OnGuiClosed()
        {
            // Raised before the base close, so any snapshot that arrives from here on is ignored.
            _isClosing = true;
            base.OnGuiClosed();
            // The zero check and reset keep a second close from unregistering the listener twice.
            if (_distanceCheckId != 0)
            {
                _capi.Event.UnregisterGameTickListener(_distanceCheckId);
                _distanceCheckId = 0;
            }
        }

        /// <summary>
        /// Closes the panel once the player is more than 10 blocks from the block centre, comparing
        /// squared distances so no square root is taken. Example: offsets of 8 and 6 blocks give 64
        /// + 36 = 100, which is not greater than 100, so the panel stays open; one step farther
        /// closes it.
        /// </summary>
        private void CheckDistance(float dt)
        {
            // Skips the tick, rather than closing, while there is no position or no player entity.
            if (_data?.BlockPos == null) return;
            if (_capi.World?.Player?.Entity == null) return;
            Vec3d playerPos = _capi.World.Player.Entity.Pos.XYZ;
            // Adding 0.5 on each axis moves the block's corner to its centre.
            Vec3d altarPos = _data.BlockPos.ToVec3d().Add(0.5, 0.5, 0.5);
            if (playerPos.SquareDistanceTo(altarPos) > 100.0)
            {
                // Raised before TryClose so that Update stops handling snapshots during the close.
                _isClosing = true;
                TryClose();
            }
        }

        /// <summary>
        /// Rebuilds the composer from scratch: background, hero, status line, effect card, optional
        /// fuel card, fuel input row, then the toggle and close row, stacked top to bottom inside
        /// one 440-wide child card.
        /// </summary>
        private void Compose()
        {
            // Old composers are dropped first so that repeated calls from Update don't stack
            // elements.
            ClearComposers();

            // ── Layout Y positions ────────────────────────────────────────────────
            double titleBarY = TitleBarH;
            // With the constants: heroY = 32 + 12 = 44, statusY = 44 + 110 + 12 = 166, cardsY =
            // 206, fuelY = 286.
            double heroY     = titleBarY + Gap;
            double statusY   = heroY + HeroH + Gap;
            double cardsY    = statusY + 40;
            double fuelY     = cardsY + 80;

            // btnRowY = 286 + 92 + 12 = 390, closeRowY = 440, totalH = 440 + 50 + 18 = 508. The
            // fuel card's space is reserved even when no fuel card is drawn, so the rows below it
            // never move.
            double btnRowY   = fuelY + FuelH + Gap;
            double closeRowY = btnRowY + 50;
            double totalH    = closeRowY + 50 + Pad;

            var dlg    = ElementStdBounds.AutosizedMainDialog;
            // Background card spans the full computed height; the input and button rows are
            // positioned relative to it.
            var bgCard = ElementBounds.Fixed(0, 0, W, totalH).WithParent(dlg);

            // ── Hero bounds (full width, no icon centering) ────────────────────────
            var heroBounds = ElementBounds.Fixed(Pad, heroY, 404, HeroH);
            
            var statusBounds = ElementBounds.Fixed(Pad, statusY, 404, 28);
            var cardBounds   = ElementBounds.Fixed(Pad, cardsY, 404, CardH);
            var fuelBounds   = ElementBounds.Fixed(Pad, fuelY, 404, FuelH);

            // The background callback is added first, so all later elements paint on top of it.
            SingleComposer = capi.Gui
                .CreateCompo("temporal-altar-gui", dlg)
                .BeginChildElements(bgCard)
                .AddDynamicCustomDraw(
                    ElementBounds.Fill,
                    OnDrawBackground);

            // Hero and status sections
            AddHeroSection(heroBounds);
            AddStatusLine(statusBounds);
            
            // Top row cards
            AddEffectCard(cardBounds);

            // Fuel card (only if has fuel system)
            if (_data.HasFuelSystem)
                AddFuelCard(fuelBounds);
            
            
            // ── Fuel qty input + Add button ───────────────────────────────────────
            double addBtnX   = 176;
            // The Add button runs from x 176 to 422: its width is 440 - 18 - 176 = 246, so it ends
            // at the right padding edge.
            double addBtnW   = W - Pad - addBtnX;

            string addFuel = LocalizationUtils.GetSafe(Loc("altar-btn-fuel"));


            // label for qty
            var lblBounds = ElementBounds.Fixed(Pad, (btnRowY), 55, BtnH)
                .WithParent(bgCard);
            
            // input field
            var inputBounds = ElementBounds.Fixed(76, (btnRowY), 90, BtnH)
                .WithParent(bgCard);
            
            // input sits inside its bounds, pushed 2px to center vertically
            var inputInner  = ElementBounds.Fixed(78, (btnRowY + 2), 86, 34)
                .WithParent(bgCard);

            var fuelRowBounds = ElementBounds.Fixed(addBtnX, btnRowY, addBtnW, BtnH).WithParent(bgCard);

            // background for input
            SingleComposer.AddDynamicCustomDraw(inputBounds, (ctx, _, b) =>
            {
                // Input background — darker, distinct from the text
                float w = (float)b.OuterWidth;
                float h = (float)b.OuterHeight;
                ArcanumGuiTheme.FillRoundedRect(ctx, 0, 0, w, h, 6,
                    new Color(0.10, 0.11, 0.15, 1.0));
                // The half-pixel offset and the 1-pixel shrink keep the 1.5-wide stroke inside the
                // frame's bounds.
                ArcanumGuiTheme.StrokeRoundedRect(ctx, 0.5, 0.5, w - 1, h - 1, 6,
                    new Color(0.5, 0.58, 0.72, 0.9), 1.5);
            });

            // ── Fuel qty input (small numeric field next to Add button) ───────────
            var fuelInputFont = new CairoFont(14, "sans-serif",
                new double[] { 240, 245, 255, 255 }, null);
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe(Loc("altar-fuel-qty")),
                    CairoFont.WhiteDetailText(),
                    lblBounds)
                .AddNumberInput(inputInner, null, fuelInputFont, KeyFuelAmount);
            
            // Ghost-style button; its click sends whatever the number input holds, via OnAddFuel.
            SingleComposer
                .AddArcanumButton(addFuel, OnAddFuel,
                fuelRowBounds, ArcanumButtonStyle.Ghost,
                null);

            // ── Bottom action row: Toggle (left) + Close (right) ─────────────────
            double closeBtnW = 197;
            // Chosen once here from IsActive, so a later state change shows on this button only
            // after a rebuild.
            string toggleLabel = _data.IsActive
                ? LocalizationUtils.GetSafe(Loc("altar-btn-deactivate"))
                : LocalizationUtils.GetSafe(Loc("altar-btn-activate"));
            string closeLabel  = LocalizationUtils.GetSafe("general-close");

            var toggleBounds = ElementBounds.Fixed(Pad, closeRowY, closeBtnW, BtnH)
                .WithParent(bgCard);
            double closeX    = Pad + closeBtnW + 10;
            var closeBounds  = ElementBounds.Fixed(closeX, closeRowY, closeBtnW, BtnH)
                .WithParent(bgCard);

            SingleComposer
                .AddArcanumButton(toggleLabel, OnToggle, toggleBounds, ArcanumButtonStyle.Primary, null)
                .AddArcanumButton(closeLabel, OnClose, closeBounds, ArcanumButtonStyle.Ghost, null);

            // EndChildElements closes the bgCard group opened above before the composer is
            // finalised.
            SingleComposer.EndChildElements().Compose();
        }

        // ── Background ────────────────────────────────────────────────────────────

        private void OnDrawBackground(Context ctx, ImageSurface surface, ElementBounds currentBounds)
        {
            // Paints the dialog frame on every redraw, so the border colour and width follow
            // _data.IsActive without a rebuild.
            float w = (float)currentBounds.OuterWidth;
            float h = (float)currentBounds.OuterHeight;

            // Main background with vertical gradient (slightly lighter at top)
            ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, 0, 0, w, h, 8,
                new RGBA(0.08, 0.09, 0.13, 0.94), new RGBA(0.05, 0.06, 0.08, 0.90));

            // Title bar - distinct from main bg
            ArcanumGuiTheme.FillRoundedRect(ctx, 0, 0, w, TitleBarH, 8,
                new Color(0.10, 0.12, 0.18, 0.55));

            // Title text — bold, centered
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(15);
            ctx.SetSourceRGBA(0.92, 0.92, 0.96, 1.0);
            var te = ctx.TextExtents(DialogTitle);
            // Centres the title horizontally; y 22 is the baseline inside the 32-pixel title bar.
            ctx.MoveTo((w - te.Width) / 2.0, 22);
            ctx.ShowText(DialogTitle);

            // Divider line under title bar
            ctx.SetSourceRGBA(0.25, 0.28, 0.35, 0.40);
            ctx.LineWidth = 1;
            ctx.MoveTo(Pad, TitleBarH - 1);
            // w - 18 mirrors the left Pad, so the divider is inset equally on both sides.
            ctx.LineTo(w - 18, TitleBarH - 1);
            ctx.Stroke();

            // Border glow around whole dialog
            ArcanumGuiTheme.StrokeRoundedRect(ctx, 1, 1, w - 2, h - 2, 7,
                _data.IsActive
                    ? new Color(0.35, 0.65, 0.95, 0.18)
                    : new Color(0.25, 0.28, 0.32, 0.35),
                _data.IsActive ? 2 : 1.2);
        }

        // ── Hero section (status banner) ─────────────────────────────────────────

        private void AddHeroSection(ElementBounds bounds)
        {
            // The banner is redrawn from _data on each paint. With the 110-pixel height the icon
            // sits at (55, 55) with a radius of about 30.8, and the title starts at x 55 + 30.8 +
            // 18 ≈ 103.8 on baseline 49.
            SingleComposer.AddDynamicCustomDraw(bounds, (ctx, _, b) =>
            {
                float w = (float)b.OuterWidth;
                float h = (float)b.OuterHeight;

                // Gradient banner
                using var bgGrad = new LinearGradient(0, 0, w, 0);
                bgGrad.AddColorStop(0.0, new Color(0.12, 0.18, 0.30, 1.0));
                bgGrad.AddColorStop(0.6, new Color(0.08, 0.10, 0.16, 1.0));
                bgGrad.AddColorStop(1.0, new Color(0.06, 0.07, 0.10, 1.0));
                ctx.SetSource(bgGrad);
                ArcanumGuiTheme.RoundedRectPath(ctx, 0, 0, w, h, 10);
                ctx.Fill();

                ArcanumGuiTheme.StrokeRoundedRect(ctx, 0.5, 0.5, w - 1, h - 1, 9,
                    new Color(0.4, 0.55, 0.85, 0.25), 1.0);

                // Card icon (centered on far-left)
                float cx = h * 0.5f;
                float cy = h * 0.5f;
                float cr = h * 0.28f;
                var iconColor = new RGBA(
                    _data.IsActive ? 0.35 : 0.55,
                    _data.IsActive ? 0.65 : 0.50,
                    _data.IsActive ? 0.95 : 0.60,
                    0.85);
                CustomIconRegistry.TryDraw("vsquest:gear", ctx, cx, cy, cr, iconColor);

                // Title next to icon
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(17);
                string title = LocalizationUtils.GetSafe("block-altar-temporal");
                float tx    = cx + cr + 18f;
                float ty    = cy - 6f;
                // A 70% black copy offset by one pixel is painted first as a drop shadow, then the
                // bright text over it.
                ctx.SetSourceRGBA(0, 0, 0, 0.7);
                ctx.MoveTo(tx + 1, ty + 1);
                ctx.ShowText(title);
                ApplyColor(ctx, CTextBright);
                ctx.MoveTo(tx, ty);
                ctx.ShowText(title);

                // Powered status pill below title
                bool isPowered = _data.IsActive;
                string statusText = isPowered
                    ? LocalizationUtils.GetSafe(Loc("altar-status-active"))
                    : LocalizationUtils.GetSafe(Loc("altar-status-inactive"));
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(Gap);
                var te = ctx.TextExtents(statusText);
                // Pill width is the text width plus 20 pixels, which leaves room for the status
                // dot centred at 10; the pill's top sits 18 below the title baseline.
                float pillW = (float)te.Width + 20f;
                float pillH = 22f;
                float pillX = tx;
                float pillY = ty + 18f;
                ArcanumGuiTheme.FillRoundedRect(ctx, pillX, pillY, pillW, pillH,
                    11,
                    isPowered
                        ? new Color(0.25, 0.65, 0.50, 0.35)
                        : new Color(0.35, 0.30, 0.30, 0.35));

                ApplyColor(ctx, isPowered ? CActive : CInactive);
                ctx.Arc(pillX + 10f, pillY + pillH * 0.5f, 4, 0, 2 * Math.PI);
                ctx.Fill();

                ApplyColor(ctx, isPowered ? CActive : CInactive);
                // The baseline sits at the pill's middle plus 35% of the text height, which
                // roughly centres the text vertically.
                ctx.MoveTo(pillX + 18f, pillY + pillH * 0.5f + (float)te.Height * 0.35f);
                ctx.ShowText(statusText);
            });
        }

        // ── Status line ────────────────────────────────────────────────────────

        private void AddStatusLine(ElementBounds bounds)
        {
            // Chooses one message per paint: inactive wins over everything, then low fuel, then
            // the normal radius and drain line. Example: an active altar with 2.3 days left, below
            // the threshold, shows 3 days because the count is rounded up; in the normal line a
            // radius of 7.9 shows as 7 because the int cast truncates.
            SingleComposer.AddDynamicCustomDraw(bounds, (ctx, _, b) =>
            {
                float h = (float)b.OuterHeight;
                string statusText;
                
                if (!_data.IsActive)
                    statusText = LocalizationUtils.GetSafe(Loc("altar-msg-inactive"));
                else if (_data.DaysRemaining < _data.LowFuelThreshold)
                    statusText = LocalizationUtils.GetSafe(Loc("altar-msg-lowfuel"),
                        ((int)Math.Ceiling(_data.DaysRemaining)));
                else
                    statusText = LocalizationUtils.GetSafe(Loc("altar-msg-active"),
                        (int)_data.Radius, (int)_data.DrainReductionPercent);

                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(13);
                
                // A one-pixel offset shadow at 60% black is drawn before the muted text.
                ctx.SetSourceRGBA(0, 0, 0, 0.6);
                ctx.MoveTo(1, h * 0.5f + 5);
                ctx.ShowText(statusText);
                
                ApplyColor(ctx, CTextMuted);
                ctx.MoveTo(0, h * 0.5f + 4);
                ctx.ShowText(statusText);
            });
        }

        // ── Effect info card ───────────────────────────────────────────────────────

        private void AddEffectCard(ElementBounds bounds)
        {
            // Shows the radius on the left and the drain reduction right-aligned on the right,
            // both read from _data on each paint and tinted by IsActive.
            SingleComposer.AddDynamicCustomDraw(bounds, (ctx, _, b) =>
            {
                float w = (float)b.OuterWidth;
                float h = (float)b.OuterHeight;

                ArcanumGuiTheme.FillRoundedRect(ctx, 0, 0, w, h, 8, CBgCard);
                ArcanumGuiTheme.StrokeRoundedRect(ctx, 0.5, 0.5, w - 1, h - 1, 7, CBorder, 1.0);

                // Left side: Radius
                float radiusX = 30f;
                float radiusY = h * 0.5f;
                var altarColor = new RGBA(
                    _data.IsActive ? 0.35 : 0.50,
                    _data.IsActive ? 0.70 : 0.45,
                    _data.IsActive ? 0.60 : 0.50,
                    0.80);
                CustomIconRegistry.TryDraw("vsquest:altar-shield", ctx, radiusX, radiusY, 14, altarColor);

                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(Gap);
                string rLabel = LocalizationUtils.GetSafe(Loc("altar-radius-label"));
                ApplyColor(ctx, CTextMuted);
                ctx.MoveTo(56, radiusY - 6);
                ctx.ShowText(rLabel);

                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(15);
                // F0 rounds, unlike the int cast in the status line, so a radius of 7.6 reads 8
                // here and 7 there.
                string rVal = $"{_data.Radius:F0} {LocalizationUtils.GetSafe(Loc("attr-unit-blocks"))}";
                ApplyColor(ctx, CAccentBlue);
                ctx.MoveTo(56, radiusY + 14);
                ctx.ShowText(rVal);

                // Right side: Drain Reduction
                string dLabel = LocalizationUtils.GetSafe(Loc("altar-drain-label"));
                string dVal = $"-{_data.DrainReductionPercent:F0}%";

                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(Gap);
                var te = ctx.TextExtents(dLabel);
                // Right alignment: the start x is the card width minus the text width minus a
                // 14-pixel margin, measured at the font size the text is then drawn with.
                float dLabelX = w - (float)te.Width - 14;
                ApplyColor(ctx, CTextMuted);
                ctx.MoveTo(dLabelX, radiusY - 6);
                ctx.ShowText(dLabel);

                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(15);
                var vTe = ctx.TextExtents(dVal);
                float dValX = w - (float)vTe.Width - 14;
                ApplyColor(ctx, _data.IsActive ? CActive : CInactive);
                ctx.MoveTo(dValX, radiusY + 14);
                ctx.ShowText(dVal);
            });
        }

        // ── Fuel info card (with progress bar) ─────────────────────────────────────

        private void AddFuelCard(ElementBounds bounds)
        {
            SingleComposer.AddDynamicCustomDraw(bounds, (ctx, _, b) =>
            {
                float w = (float)b.OuterWidth;
                float h = (float)b.OuterHeight;
                // Fill fraction is clamped to 0..1. Example: 175 of 700 days gives 0.25; the
                // 404-wide card makes the bar 376 wide, so the fill is 94 pixels.
                double fraction = Math.Clamp(_data.DaysRemaining / _data.MaxDays, 0.0, 1.0);

                // Colour priority is full, then low, then mid. Low needs more than 0 days, so an
                // empty tank shows the mid colour and, when MaxDays is positive, no bar fill.
                bool isFull = _data.DaysRemaining >= _data.MaxDays;
                bool isLow = _data.DaysRemaining < _data.LowFuelThreshold && _data.DaysRemaining > 0;

                ArcanumGuiTheme.FillRoundedRect(ctx, 0, 0, w, h, 8, CBgCard);
                ArcanumGuiTheme.StrokeRoundedRect(ctx, 0.5, 0.5, w - 1, h - 1, 7, CBorder, 1.0);

                // Icon: fuel
                float fx = 24f;
                float fy = 22f;
                CustomIconRegistry.TryDraw("vsquest:fuel", ctx, fx, fy, 10, new RGBA(0.95, 0.60, 0.25, 0.90));

                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(Gap);
                string fLabel = LocalizationUtils.GetSafe(Loc("altar-fuel-label"));
                ApplyColor(ctx, CTextMuted);
                ctx.MoveTo(44, 26);
                ctx.ShowText(fLabel);

                // Value
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(13);
                // When full, a single label replaces the day count; otherwise both values are
                // rounded by F0.
                string fVal = isFull
                    ? LocalizationUtils.GetSafe(Loc("altar-fuel-full"))
                    : $"{_data.DaysRemaining:F0} / {_data.MaxDays:F0} {LocalizationUtils.GetSafe(Loc("altar-days"))}";
                var te = ctx.TextExtents(fVal);
                float fValX = w - (float)te.Width - 14;
                ApplyColor(ctx, isFull ? CFuelHigh : (isLow ? CFuelLow : CFuelMid));
                ctx.MoveTo(fValX, 26);
                ctx.ShowText(fVal);

                // Progress bar
                float barX = 14f;
                float barY = 48f;
                float barW = w - 28f;
                float barH = 10f;

                // Bar background
                ArcanumGuiTheme.FillRoundedRect(ctx, barX, barY, barW, barH, barH * 0.5,
                    new Color(0.18, 0.20, 0.25, 1.0));

                // Bar fill
                float fillW = (float)(barW * fraction);
                // The fill and its end glow are drawn only when some fraction remains.
                if (fillW > 0)
                {
                    var barColor = isFull ? CFuelHigh : (isLow ? CFuelLow : CFuelMid);
                    ArcanumGuiTheme.FillRoundedRect(ctx, barX, barY, fillW, barH, barH * 0.5, barColor);

                    // Active glow at the end of fill
                    if (_data.IsActive)
                    {
                        ctx.SetSourceRGBA(barColor.R, barColor.G, barColor.B, 0.35);
                        ctx.LineWidth = 3;
                        ctx.MoveTo(barX + fillW, barY - 1);
                        ctx.LineTo(barX + fillW, barY + barH + 1);
                        ctx.Stroke();
                    }
                }

                // Low fuel warning text under bar
                if (isLow && _data.IsActive)
                {
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                    ctx.SetFontSize(10);
                    string warning = LocalizationUtils.GetSafe(Loc("altar-fuel-warning"));
                    ApplyColor(ctx, CFuelLow);
                    ctx.MoveTo(barX, barY + barH + 14);
                    ctx.ShowText(warning);
                }
            });
        }

        // ── Callbacks ─────────────────────────────────────────────────────────────

        private bool OnToggle()
        {
            // Requests the opposite of the cached state. Nothing changes locally, so the button
            // label flips only after Update brings a snapshot with a different IsActive.
            PlaySound("sounds/toggleswitch", 0.4f);
            AltarNetworkHandler.SendToggle(_capi, _data.BlockPos, !_data.IsActive);
            return true;
        }

        private bool OnAddFuel()
        {
            PlaySound("sounds/toggleswitch", 0.35f, 1.15f);
            // A missing input or a null value falls back to 0, and the cast truncates, so 3.7
            // becomes 3; the value is then sent as is.
            int amount = (int)(SingleComposer.GetNumberInput(KeyFuelAmount)?.GetValue() ?? 0);
            AltarNetworkHandler.SendFuelRequest(_capi, _data.BlockPos, amount);
            return true;
        }

        private bool OnClose()
        {
            // Raised before TryClose, like the other closing paths.
            _isClosing = true;
            PlaySound("sounds/effect/writing", 0.2f);
            TryClose();
            return true;
        }
        

        /// <summary>
        /// Sound failures are logged as warnings and swallowed, so an open or click handler never
        /// aborts because of audio.
        /// </summary>
        private void PlaySound(string path, float volume, float pitch = 1f)
        {
            try { _capi.Gui.PlaySound(new AssetLocation(path), false, volume); }
            catch (Exception e) { QuestLog.Warning("system/errors", "[TemporalAltarGui] non-critical GUI operation failed: {0}", e); }
        }

        /// <summary>
        /// Copies all four channels, including alpha, onto the Cairo source.
        /// </summary>
        private static void ApplyColor(Context ctx, Color c)
            => ctx.SetSourceRGBA(c.R, c.G, c.B, c.A);

        // ── Locale helpers ────────────────────────────────────────────────────────

        private string Loc(string key) => _data.LocalizationDomain + ":" + key;
    }
}
