/*
 * Opens a dialog listing online players, one fixed-height row each, and passes the clicked
 * player's UID to a callback before closing. The constructor stores the list and callback and
 * composes at once. The rows are painted a single time by a static custom draw. OnMouseDown
 * rebuilds the row geometry from the composer bounds to turn a click position into a player index.
 * Painting and hit testing both rely on the same scaled row height of 28 and title height of 36,
 * so changing one without the other shifts clicks off the rows.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Client;

namespace VsQuest.Gui.PlayerProfile
{
    public class PlayerPickerDialog : GuiDialog
    {
        private readonly List<OnlinePlayerEntry> _players;
        private readonly Action<string> _onSelect;
        private readonly ICoreClientAPI _capi;

        /// <summary>
        /// A null combination means no hotkey toggles this dialog, so it only appears when code
        /// opens it.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;
        public override double DrawOrder => 0.30;

        public PlayerPickerDialog(ICoreClientAPI capi, List<OnlinePlayerEntry> players, Action<string> onSelect) : base(capi)
        {
            _capi = capi;
            _players = players;
            _onSelect = onSelect;
            Compose();
        }

        public void Compose()
        {
            double dw = GuiElement.scaled(300);
            double rowH = GuiElement.scaled(28);
            double titleH = GuiElement.scaled(36);
            // The content height is the title plus one row per player, capped at 400 scaled units.
            // Example: 5 players give 5*28+36 = 176, while 20 players would need 596 and get 400.
            double h = Math.Min(rowH * _players.Count + titleH, GuiElement.scaled(400));

            var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            var bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            // FitToChildren makes the background wrap the fixed-size child area plus the dialog
            // padding.
            bgBounds.BothSizing = ElementSizing.FitToChildren;
            var childBounds = ElementBounds.Fixed(0, 0, dw, h);
            childBounds.WithParent(bgBounds);

            var composer = _capi.Gui.CreateCompo("PlayerPickerDialog-", dialogBounds)
                .AddArcanumDialogBackground(bgBounds, true, true)
                .AddDialogTitleBar(LocalizationUtils.GetSafe("brinevan:profile-player-picker-title"), () => TryClose())
                .BeginChildElements(bgBounds)
                .AddStaticCustomDraw(childBounds, DrawPlayerList);

            composer.EndChildElements().Compose();
            // Assigning SingleComposer is what gets the dialog rendered, and OnMouseDown reads its
            // bounds for hit testing.
            SingleComposer = composer;
        }

        /// <summary>
        /// Draws an "Online (n)" header, then one translucent rounded card per player, starting
        /// titleH below the top and advancing by rowH. Each card is rowH-2 tall, leaving a 2-unit
        /// gap between cards.
        /// </summary>
        private void DrawPlayerList(Cairo.Context ctx, Cairo.ImageSurface surface, ElementBounds bounds)
        {
            double dx = bounds.drawX;
            double dy = bounds.drawY;
            double dw = bounds.OuterWidth;
            double rowH = GuiElement.scaled(28);
            double titleH = GuiElement.scaled(36);

            ctx.SelectFontFace("sans-serif", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(14));
            ctx.SetSourceRGBA(0.95, 0.92, 0.88, 1);
            ctx.MoveTo(dx + GuiElement.scaled(12), dy + GuiElement.scaled(22));
            ctx.ShowText("Online (" + _players.Count + ")");

            double py = dy + titleH;
            foreach (var p in _players)
            {
                // card
                ArcanumLib.Gui.Theme.ArcanumGuiTheme.FillRoundedRect(ctx, dx, py, dw, rowH - 2, GuiElement.scaled(4),
                    ArcanumLib.Gui.Theme.ArcanumGuiTheme.SurfaceCard.WithAlpha(0.3));

                ctx.SelectFontFace("sans-serif", Cairo.FontSlant.Normal, Cairo.FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(13));
                ctx.SetSourceRGBA(0.9, 0.88, 0.85, 1);
                ctx.MoveTo(dx + GuiElement.scaled(12), py + rowH / 2 + GuiElement.scaled(4));
                // Shows the name if present, otherwise the UID, otherwise "???".
                ctx.ShowText(p.PlayerName ?? p.PlayerUID ?? "???");

                // Green dot
                ctx.SetSourceRGBA(0.3, 0.8, 0.3, 0.9);
                // Draws a radius-3 dot, 16 units in from the right edge and vertically centred in
                // the row.
                ctx.Arc(dx + dw - GuiElement.scaled(16), py + rowH / 2, GuiElement.scaled(3), 0, 2 * Math.PI);
                ctx.Fill();

                py += rowH;
            }
        }

        /// <summary>
        /// The base handler runs first, and nothing happens if the dialog has no composer. Row i
        /// spans from drawY+pad+titleH+i*rowH down by one rowH; for example, row 2 starts 36+56 =
        /// 92 scaled units below the padded top. The edges are inclusive, so a point on a shared
        /// edge matches the earlier row. Only the first hit fires the callback with that player's
        /// UID and closes the dialog. A click outside every row has no further effect.
        /// </summary>
        public override void OnMouseDown(MouseEvent args)
        {
            base.OnMouseDown(args);
            double rowH = GuiElement.scaled(28);
            double titleH = GuiElement.scaled(36);

            var bounds = SingleComposer?.Bounds;
            if (bounds == null) return;

            // The scaled dialog padding is added to the left and top and removed from both sides
            // of the width to find the row area.
            double pad = GuiElement.scaled(GuiStyle.ElementToDialogPadding);
            double dx = bounds.drawX + pad;
            double py = bounds.drawY + pad + titleH;
            double dw = bounds.InnerWidth - pad * 2;

            for (int i = 0; i < _players.Count; i++)
            {
                double rowY = py + i * rowH;
                if (args.X >= dx && args.X <= dx + dw && args.Y >= rowY && args.Y <= rowY + rowH)
                {
                    _onSelect?.Invoke(_players[i].PlayerUID);
                    TryClose();
                    return;
                }
            }
        }
    }
}
