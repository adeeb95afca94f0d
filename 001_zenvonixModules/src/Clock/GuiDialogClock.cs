/*
 * Shows a settings dialog for a block entity as a round face split into 24 wedges, one per hour,
 * each lit or dimmed by the matching bit of EnabledHours. Compose builds one composer whose custom
 * draw callback, OnDraw, paints the face, hour labels and footer text from the current _data and
 * _hoveredHour. Mouse moves find the hovered hour through GetHourAt, which repeats OnDraw's layout
 * math, and recompose only when that hour changes. A click flips the hour's bit, sends the whole
 * settings object to the block entity and redraws. UpdateFromServer swaps in new settings and
 * redraws.
 */
using System;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace zenvonix.Modules.Clock
{
    /// <summary>
    /// Round clock face with one segment per hour; clicking a segment toggles that hour
    /// and sends the settings to the block entity.
    /// </summary>
    public class GuiDialogClock : GuiDialog
    {
        private const string LangPrefix = "zenvonix:";
        /// <summary>
        /// Packet id under which ToggleHour sends the serialized settings to the block entity.
        /// </summary>
        private const int PacketSave = 4001;
        private const double DialogWidth = 430;
        private const double DialogHeight = 480;
        private const double TitleBarHeight = 31;
        /// <summary>
        /// Hour h, from 0 to 23, is bit h of EnabledHours.
        /// </summary>
        private const int HourCount = 24;

        private const double FooterHeight = 46;
        private const double RingPadding = 34;
        private const double InnerRadius = 36;
        private const double LabelGap = 8;
        /// <summary>
        /// Angle of one wedge: 2π/24, which is 15 degrees.
        /// </summary>
        private const double HourStep = Math.PI * 2 / HourCount;
        /// <summary>
        /// Screen y points down, so -π/2 is straight up and angles grow clockwise; taking off half
        /// a step centres hour 0 on the top instead of starting its wedge there.
        /// </summary>
        private const double StartAngle = -Math.PI / 2 - HourStep / 2;

        private readonly BlockPos _bePos;
        /// <summary>
        /// Replaced whole by UpdateFromServer and changed in place by ToggleHour; the constructor
        /// and the null check in UpdateFromServer keep it non-null.
        /// </summary>
        private ClockSettingsData _data;
        /// <summary>
        /// -1 means no hour is under the pointer; otherwise it holds 0 to 23.
        /// </summary>
        private int _hoveredHour = -1;
        /// <summary>
        /// Rebuilt by each Compose as the drawing area below the title bar.
        /// </summary>
        private ElementBounds _drawBounds = new ElementBounds();

        public GuiDialogClock(BlockPos bePos, ICoreClientAPI capi, ClockSettingsData data) : base(capi)
        {
            _bePos = bePos;
            // A null argument falls back to default settings.
            _data = data ?? new ClockSettingsData();
        }

        public override string? ToggleKeyCombinationCode => null;

        public override bool PrefersUngrabbedMouse => true;

        public override bool ShouldReceiveMouseEvents() => IsOpened();

        public override bool ShouldReceiveKeyboardEvents() => IsOpened();

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            Compose();
        }

        public void UpdateFromServer(ClockSettingsData data)
        {
            if (data == null) return;

            _data = data;
            // SingleComposer stays null until the dialog is first opened, so an earlier update
            // only stores the data.
            SingleComposer?.ReCompose();
        }

        public override void OnMouseMove(MouseEvent args)
        {
            if (!args.Handled)
            {
                // Recompose only when the hovered hour changes, because each recompose repaints
                // the whole face.
                int previous = _hoveredHour;
                _hoveredHour = GetHourAt(args.X, args.Y);
                if (previous != _hoveredHour)
                    SingleComposer?.ReCompose();
            }

            base.OnMouseMove(args);
        }

        public override void OnMouseDown(MouseEvent args)
        {
            if (!args.Handled)
            {
                int hour = GetHourAt(args.X, args.Y);
                if (hour >= 0)
                {
                    // A hit on a wedge consumes the click and skips the base handler; clicks
                    // anywhere else fall through to the default dialog handling.
                    ToggleHour(hour);
                    args.Handled = true;
                    return;
                }
            }

            base.OnMouseDown(args);
        }

        public override void OnKeyDown(KeyEvent args)
        {
            if (!IsOpened()) return;

            if (args.KeyCode == (int)GlKeys.Escape)
            {
                TryClose();
                args.Handled = true;
            }

            base.OnKeyDown(args);
        }

        private void Compose()
        {
            // Each opening rebuilds from scratch and drops any earlier composer.
            ClearComposers();

            string title = Lang.Get(LangPrefix + "clock-settings-title");
            ElementBounds dialogBounds = ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight)
                .WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds bgBounds = ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight);
            // Offset by the title bar height; GetHourAt takes off the same height so its hit test
            // matches what is drawn.
            _drawBounds = ElementBounds.Fixed(0, TitleBarHeight, DialogWidth, DialogHeight - TitleBarHeight)
                .WithParent(bgBounds);

            // The key includes the block position, so dialogs for different clocks get different
            // composer keys.
            GuiComposer composer = capi.Gui.CreateCompo($"cyterex-clock-{_bePos}", dialogBounds);
            composer = ArcanumDialogComposerHelpers.AddArcanumDialogBackground(composer, bgBounds, true, true);

            SingleComposer = composer
                .AddDialogTitleBar(title, () => TryClose())
                .BeginChildElements(bgBounds)
                .AddStaticCustomDraw(_drawBounds, OnDraw)
                .EndChildElements()
                .Compose();
        }

        private void OnDraw(Context ctx, ImageSurface surface, ElementBounds bounds)
        {
            bounds.CalcWorldBounds();

            double x = bounds.drawX;
            double y = bounds.drawY;
            double width = bounds.OuterWidth;
            double height = bounds.OuterHeight;
            double footerHeight = GuiElement.scaled(FooterHeight);
            double clockHeight = height - footerHeight;
            double cx = x + width / 2;
            double cy = y + clockHeight / 2;
            // At GUI scale 1 the area is 430 by 449, so clockHeight is 403 and outerR is 403/2 -
            // 34 = 167.5, which puts labelR at 175.5.
            double outerR = Math.Min(width, clockHeight) / 2 - GuiElement.scaled(RingPadding);
            double innerR = GuiElement.scaled(InnerRadius);
            double labelR = outerR + GuiElement.scaled(LabelGap);

            ArcanumGuiTheme.FillCircle(ctx, cx, cy, outerR, ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.94));
            ArcanumGuiTheme.StrokeCircle(ctx, cx, cy, outerR, ArcanumGuiTheme.BorderSilver, GuiElement.scaled(1.5));
            ArcanumGuiTheme.StrokeCircle(ctx, cx, cy, innerR, ArcanumGuiTheme.BorderDefault, GuiElement.scaled(1));

            for (int hour = 0; hour < HourCount; hour++)
            {
                // Centre angle of the wedge. For hour 6 it is -π/2 + 6·π/12 = 0, pointing right,
                // so the hours run clockwise from 0 at the top.
                double angle = StartAngle + hour * HourStep + HourStep / 2;
                bool active = ((_data.EnabledHours >> hour) & 1) == 1;
                bool hovered = _hoveredHour == hour;

                DrawHourHand(ctx, cx, cy, angle, innerR, outerR, active, hovered);
                DrawHourLabel(ctx, cx, cy, angle, labelR, hour, active, hovered);
            }

            ArcanumGuiTheme.FillCircle(ctx, cx, cy, GuiElement.scaled(6), ArcanumGuiTheme.Accent);
            ArcanumGuiTheme.StrokeCircle(ctx, cx, cy, GuiElement.scaled(6), ArcanumGuiTheme.BorderSilverBright, GuiElement.scaled(1));

            string text = _hoveredHour >= 0
                ? GetHoverText(_hoveredHour)
                : Lang.Get(LangPrefix + "clock-settings-hint");
            DrawBottomText(ctx, x, y + clockHeight, width, footerHeight, text);
        }

        private void DrawHourHand(Context ctx, double cx, double cy, double angle, double innerR, double outerR, bool active, bool hovered)
        {
            // The wedge is a trapezoid: 0.85 of a step wide near the hub and 0.3 of a step at the
            // tip, which leaves a gap between neighbours.
            double nearR = innerR + GuiElement.scaled(4);
            double farR = outerR - GuiElement.scaled(6);
            double nearHalfWidth = HourStep * 0.425;
            double farHalfWidth = HourStep * 0.15;

            var p1 = Polar(cx, cy, nearR, angle - nearHalfWidth);
            var p2 = Polar(cx, cy, farR, angle - farHalfWidth);
            var p3 = Polar(cx, cy, farR, angle + farHalfWidth);
            var p4 = Polar(cx, cy, nearR, angle + nearHalfWidth);

            ctx.MoveTo(p1.Item1, p1.Item2);
            ctx.LineTo(p2.Item1, p2.Item2);
            ctx.LineTo(p3.Item1, p3.Item2);
            ctx.LineTo(p4.Item1, p4.Item2);
            ctx.ClosePath();

            RGBA fill;
            if (active)
                fill = hovered ? ArcanumGuiTheme.AccentBright : ArcanumGuiTheme.Accent;
            else
                fill = hovered ? ArcanumGuiTheme.SurfaceCardHover : ArcanumGuiTheme.SurfaceCard;

            RGBA stroke;
            if (active)
                stroke = ArcanumGuiTheme.BorderSilverBright;
            else
                stroke = hovered ? ArcanumGuiTheme.BorderStrong : ArcanumGuiTheme.BorderDefault;

            fill.WithAlpha(active ? 0.95 : 0.65).Apply(ctx);
            // FillPreserve keeps the path, so the stroke below outlines the same trapezoid.
            ctx.FillPreserve();
            stroke.WithAlpha(active ? 1 : 0.55).Apply(ctx);
            ctx.LineWidth = GuiElement.scaled(hovered ? 2 : 1.5);
            ctx.LineJoin = LineJoin.Round;
            ctx.Stroke();

            // A small dot marks the outer tip of each wedge.
            var tip = Polar(cx, cy, farR, angle);
            RGBA tipColor = active ? ArcanumGuiTheme.AccentBright : ArcanumGuiTheme.BorderSilver;
            ArcanumGuiTheme.FillCircle(ctx, tip.Item1, tip.Item2, GuiElement.scaled(2.5), tipColor);
        }

        private void DrawHourLabel(Context ctx, double cx, double cy, double angle, double labelR, int hour, bool active, bool hovered)
        {
            string label = hour.ToString("D2");

            ctx.SelectFontFace("Sans", FontSlant.Normal, active || hovered ? FontWeight.Bold : FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(12));
            (active ? ArcanumGuiTheme.TextPrimary
                : hovered ? ArcanumGuiTheme.TextSecondary
                : ArcanumGuiTheme.TextMuted).Apply(ctx);

            TextExtents extents = ctx.TextExtents(label);
            double halfWidth = extents.Width / 2;
            double halfHeight = extents.Height / 2;
            // Pushes the label outward by half of its box measured along the angle: the full half
            // width at angles 0 and π, the full half height straight up or down. That keeps both
            // wide and tall text clear of the ring.
            double offset = halfWidth * Math.Abs(Math.Cos(angle)) + halfHeight * Math.Abs(Math.Sin(angle));
            double r = labelR + offset;
            double lx = cx + Math.Cos(angle) * r;
            double ly = cy + Math.Sin(angle) * r;

            // Subtracting the bearings moves the glyph origin so that the centre of the inked box
            // lands on (lx, ly).
            ctx.MoveTo(lx - halfWidth - extents.XBearing, ly - halfHeight - extents.YBearing);
            ctx.ShowText(label);
        }

        private void DrawBottomText(Context ctx, double x, double y, double w, double h, string text)
        {
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(12));
            ArcanumGuiTheme.TextSecondary.Apply(ctx);

            TextExtents extents = ctx.TextExtents(text);
            double tx = x + (w - extents.Width) / 2 - extents.XBearing;
            // Centres the text both ways in the footer strip, with the bearings correcting for the
            // glyph origin.
            double ty = y + (h - extents.Height) / 2 - extents.YBearing;

            ctx.MoveTo(tx, ty);
            ctx.ShowText(text);
        }

        private int GetHourAt(int mouseX, int mouseY)
        {
            // The composer is null until the dialog has been composed, so no hour can be hit
            // before that.
            ElementBounds? bounds = SingleComposer?.Bounds;
            if (bounds == null) return -1;

            bounds.CalcWorldBounds();

            double left = bounds.absX;
            // Repeats OnDraw's layout from the composer's absolute bounds, so the centre and radii
            // match the drawn face.
            double top = bounds.absY + GuiElement.scaled(TitleBarHeight);
            double width = bounds.InnerWidth;
            double height = bounds.InnerHeight - GuiElement.scaled(TitleBarHeight);
            double clockHeight = height - GuiElement.scaled(FooterHeight);
            double cx = left + width / 2;
            double cy = top + clockHeight / 2;

            double dx = mouseX - cx;
            double dy = mouseY - cy;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            double outerR = Math.Min(width, clockHeight) / 2 - GuiElement.scaled(RingPadding);
            double innerR = GuiElement.scaled(InnerRadius);

            // The clickable ring runs from just past the hub to 40 scaled units beyond the outer
            // circle, so pointing at a label outside the circle still selects its hour.
            if (dist < innerR + GuiElement.scaled(4) || dist > outerR + GuiElement.scaled(40))
                return -1;

            // Shifts the pointer's angle so it is measured from the start of hour 0's wedge, then
            // wraps it into one turn. Pointing straight right, for example, gives 0 + π/2 + π/24 =
            // 13π/24, which divided by π/12 is 6.5, so hour 6.
            double angle = GameMath.Mod(Math.Atan2(dy, dx) - StartAngle, Math.PI * 2);
            int hour = (int)(angle / HourStep);

            // Keeps the result within 0 to 23 even if the wrapped angle reaches a full turn.
            return hour < 0 || hour >= HourCount ? -1 : hour;
        }

        private void ToggleHour(int hour)
        {
            int bit = 1 << hour;
            // XOR-style toggle: with EnabledHours 0b101 and hour 2, bit is 4, which is set, so the
            // result is 0b001.
            _data.EnabledHours = (_data.EnabledHours & bit) != 0
                ? _data.EnabledHours & ~bit
                : _data.EnabledHours | bit;

            // The local copy is already changed, so the face redraws at once without waiting for a
            // reply.
            capi.Network.SendBlockEntityPacket(_bePos, PacketSave, SerializerUtil.Serialize(_data));
            SingleComposer?.ReCompose();
        }

        private string GetHoverText(int hour)
        {
            // The hover text shows the whole hour span, for example 07:00 — 07:59, followed by its
            // state.
            string range = $"{hour:D2}:00 — {hour:D2}:59";
            string state = ((_data.EnabledHours >> hour) & 1) == 1
                ? Lang.Get(LangPrefix + "clock-hour-active")
                : Lang.Get(LangPrefix + "clock-hour-inactive");

            return range + "  (" + state + ")";
        }

        /// <summary>
        /// Converts a radius and angle around (cx, cy) to screen coordinates, with y growing
        /// downward.
        /// </summary>
        private static (double, double) Polar(double cx, double cy, double r, double angle)
        {
            return (cx + Math.Cos(angle) * r, cy + Math.Sin(angle) * r);
        }
    }
}
