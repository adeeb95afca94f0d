/*
 * Draws journal pages as a vertical list of equal-height cards, skipping pages whose Visible flag
 * is false, and turns a mouse press and release over a card into a click callback. ComposeElements
 * resets the inner bounds, recomputes the content height and paints one shared hover overlay.
 * RenderInteractiveElements and OnMouseUpOnElement then walk Elements with the same row
 * arithmetic, so drawing and hit testing stay in step. The list disposes every page it holds.
 */
using ArcanumLib.Gui.Theme;
using Cairo;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Journal
{
    public class JournalFlatList : GuiElement
    {
        /// <summary>
        /// Order matters: the click callback receives an index into this list.
        /// </summary>
        public List<IJournalPage> Elements = new List<IJournalPage>();

        public int unscaledCellSpacing = 6;
        public int unscaledCellHeight = 56;
        public int unscaledYPad = 4;

        public Action<int> onLeftClick;

        LoadedTexture hoverOverlayTexture;

        public ElementBounds insideBounds;
        bool wasMouseDownOnElement;

        public JournalFlatList(ICoreClientAPI capi, ElementBounds bounds, Action<int> onLeftClick, List<IJournalPage> elements = null) : base(capi, bounds)
        {
            hoverOverlayTexture = new LoadedTexture(capi);
            insideBounds = new ElementBounds().WithFixedPadding(unscaledCellSpacing).WithEmptyParent();
            insideBounds.CalcWorldBounds();
            this.onLeftClick = onLeftClick;
            if (elements != null) Elements = elements;
            CalcTotalHeight();
        }

        public void CalcTotalHeight()
        {
            // Only visible pages take space. With 3 visible pages the height is 3 × (56 + 6) + 6 =
            // 192 unscaled units, the extra 6 being the trailing spacing.
            double height = Elements.Count((e) => e.Visible) * (unscaledCellHeight + unscaledCellSpacing);
            insideBounds.fixedHeight = height + unscaledCellSpacing;
        }

        public override void ComposeElements(Context ctxStatic, ImageSurface surfaceStatic)
        {
            insideBounds = new ElementBounds().WithFixedPadding(unscaledCellSpacing).WithEmptyParent();
            insideBounds.CalcWorldBounds();

            CalcTotalHeight();
            Bounds.CalcWorldBounds();

            int width = Math.Max(1, (int)Bounds.InnerWidth);
            // One cell tall plus 8 scaled units, the same height ActiveQuestPage uses for its card
            // texture, so the overlay covers a whole card.
            int height = Math.Max(1, (int)GuiElement.scaled(unscaledCellHeight) + (int)GuiElement.scaled(8));

            using (ImageSurface surface = new ImageSurface(Cairo.Format.Argb32, width, height))
            using (Context ctx = new Context(surface))
            {
                // Clears to transparent so only the rounded rectangle shows.
                ctx.SetSourceRGBA(0, 0, 0, 0);
                ctx.Paint();

                ArcanumGuiTheme.FillRoundedRect(ctx, GuiElement.scaled(2), GuiElement.scaled(2), width - GuiElement.scaled(4), height - GuiElement.scaled(4), GuiElement.scaled(8), ArcanumGuiTheme.Accent.WithAlpha(0.10));
                ArcanumGuiTheme.StrokeRoundedRect(ctx, GuiElement.scaled(2), GuiElement.scaled(2), width - GuiElement.scaled(4), height - GuiElement.scaled(4), GuiElement.scaled(8), ArcanumGuiTheme.Accent.WithAlpha(0.6), GuiElement.scaled(1));

                generateTexture(surface, ref hoverOverlayTexture);
            }
        }



        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            // Presses outside the parent bounds are ignored, so a release only counts as a click
            // when the press also landed inside.
            if (Bounds.ParentBounds.PointInside(args.X, args.Y))
            {
                base.OnMouseDownOnElement(api, args);
                wasMouseDownOnElement = true;
            }
        }

        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
        {
            if (!Bounds.ParentBounds.PointInside(args.X, args.Y) || !wasMouseDownOnElement) return;

            wasMouseDownOnElement = false;

            int i = 0;
            int mouseX = api.Input.MouseX;
            int mouseY = api.Input.MouseY;

            double offY = insideBounds.absY;
            foreach (var elem in Elements)
            {

                // Hidden pages still advance i but not offY, so the index passed to onLeftClick is
                // the page's position in Elements, not its visual row.
                if (!elem.Visible) { i++; continue; }

                // The row top is 5 units below the list top plus the running offset. The hit band
                // runs from pad above the row top to cellH minus pad below it, the same band
                // RenderInteractiveElements highlights.
                float absY = (float)(5 + Bounds.absY + offY);
                double pad = GuiElement.scaled(unscaledYPad);

                if (mouseX > Bounds.absX && mouseX <= Bounds.absX + Bounds.InnerWidth && mouseY >= absY - pad && mouseY <= absY + GuiElement.scaled(unscaledCellHeight) - pad)
                {
                    api.Gui.PlaySound("menubutton_press");
                    onLeftClick?.Invoke(i);
                    args.Handled = true;
                    // Stops at the first matching row so at most one click fires per release.
                    break;
                }


                offY += GuiElement.scaled(unscaledCellHeight + unscaledCellSpacing);
                i++;
            }

        }


        public override void RenderInteractiveElements(float deltaTime)
        {
            int mouseX = api.Input.MouseX;
            int mouseY = api.Input.MouseY;

            // Hover requires the pointer inside the parent bounds, so rows drawn outside it never
            // show the overlay.
            bool hovered = Bounds.ParentBounds.PointInside(mouseX, mouseY);

            double offY = insideBounds.absY;
            double pad = GuiElement.scaled(unscaledYPad);
            double cellH = GuiElement.scaled(unscaledCellHeight);

            foreach (var elem in Elements)
            {

                if (!elem.Visible) continue;

                float absY = (float)(5 + Bounds.absY + offY);


                if (hovered && mouseX > Bounds.absX && mouseX <= Bounds.absX + Bounds.InnerWidth && mouseY >= absY - pad && mouseY <= absY + cellH - pad)
                {
                    api.Render.Render2DLoadedTexture(hoverOverlayTexture, (float)Bounds.absX, absY, 50);
                }

                // Rows more than 50 units outside the visible height are not drawn, though offY
                // still advances for them so later rows keep their places.
                if (offY > -50 && offY < Bounds.OuterHeight + 50)
                {
                    elem.RenderListEntryTo(api, deltaTime, Bounds.absX, absY, Bounds.InnerWidth, cellH);
                }

                offY += GuiElement.scaled(unscaledCellHeight + unscaledCellSpacing);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            hoverOverlayTexture?.Dispose();
            // The list owns its pages and disposes them along with itself.
            foreach (var page in Elements) page.Dispose();
        }
    }

    /// <summary>
    /// Adds a category code string to a GUI tab.
    /// </summary>
    public class JournalTab : GuiTab
    {
        public string CategoryCode;
    }
}
