using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest.Gui.Journal
{
    /// <summary>
    /// A page of the quest journal: a card in the journal's list (drawn once into Texture) and a
    /// detail page composed on demand.
    /// </summary>
    public abstract class JournalPage : IJournalPage
    {
        protected ICoreClientAPI capi;
        /// <summary>The page's title in lower case, for search.</summary>
        protected string titleCached = "";
        /// <summary>The list card, built on first render; disposed with the page.</summary>
        public LoadedTexture Texture;

        public virtual bool Visible => true;
        public abstract string PageCode { get; }
        public abstract string CategoryCode { get; }

        protected JournalPage(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        public abstract void RenderListEntryTo(ICoreClientAPI capi, float dt, double x, double y, double cellWidth, double cellHeight);
        public abstract float GetTextMatchWeight(string searchText);
        public abstract void ComposePage(GuiComposer composer, ElementBounds textBounds, ActionConsumable<string> openDetailPageFor);

        /// <summary>A themed card with an accent bar on its left, the title and, below it, the subtitle.</summary>
        protected LoadedTexture BuildListEntryTexture(double width, double height, string title, string subtitle, RGBA accent)
        {
            int w = System.Math.Max(1, (int)width), h = System.Math.Max(1, (int)height);
            var tex = new LoadedTexture(capi);
            using (var surface = new ImageSurface(Format.Argb32, w, h))
            using (var ctx = new Context(surface))
            {
                double r = GuiElement.scaled(8);
                ArcanumGuiTheme.DrawCardBackground(ctx, 1, 1, w - 2, h - 2, r, ArcanumGuiTheme.SurfaceCard, ArcanumGuiTheme.SurfaceElevated, ArcanumGuiTheme.BorderSubtle, 1);
                ArcanumGuiTheme.FillRoundedRect(ctx, GuiElement.scaled(4), GuiElement.scaled(6), GuiElement.scaled(3), h - GuiElement.scaled(12), GuiElement.scaled(1.5), accent);

                double textX = GuiElement.scaled(14);
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(GuiElement.scaled(15));
                ArcanumGuiTheme.TextPrimary.Apply(ctx);
                ctx.MoveTo(textX, h * (string.IsNullOrEmpty(subtitle) ? 0.55 : 0.42));
                ctx.ShowText(title ?? "");
                if (!string.IsNullOrEmpty(subtitle))
                {
                    ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                    ctx.SetFontSize(GuiElement.scaled(12));
                    ArcanumGuiTheme.TextSecondary.Apply(ctx);
                    ctx.MoveTo(textX, h * 0.75);
                    ctx.ShowText(subtitle);
                }
                capi.Gui.LoadOrUpdateCairoTexture(surface, true, ref tex);
            }
            return tex;
        }

        /// <summary>Draws the list card at the row's place.</summary>
        protected void RenderListCard(double x, double y, double cellWidth, double cellHeight)
        {
            if (Texture != null) capi.Render.Render2DLoadedTexture(Texture, (float)x, (float)y);
        }

        public virtual void Dispose()
        {
            Texture?.Dispose();
            Texture = null;
        }
    }
}
