/*
 * Loads, draws and handles input for the profile tab that lists site articles and wiki sections.
 * The first DrawContent triggers one Load. The two site callbacks fill the static lists under a
 * lock and ask the GUI to recompose. Each draw writes the current screen rectangle into every Row,
 * and OnMouseDown later hit-tests against those rectangles. All state is static and shared by
 * every profile window until Reset is called. The news list is the lock object, and it guards both
 * lists and the read set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using ArcanumLib.Gui.Theme;
using Newtonsoft.Json.Linq;
using VsQuest.Gui.PlayerProfile;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace zenvonix.Modules.SiteContent
{
    /// <summary>
    /// The profile's "Chronicles" tab: the latest site articles (unread ones marked and counted on
    /// the tab's badge) and the wiki's sections; a click opens the entry in the site reader.
    /// </summary>
    public static class SiteTabDrawing
    {
        /// <summary>
        /// X, Y, W and H are written during drawing and read by the click hit test; a row with a
        /// null WikiSlug is an article.
        /// </summary>
        private sealed class Row { public int ArticleId; public string WikiSlug; public string Title = ""; public double X, Y, W, H; }

        private static readonly List<Row> news = new List<Row>();
        private static readonly List<Row> wiki = new List<Row>();
        private static readonly HashSet<int> readArticles = new HashSet<int>();
        private static bool requested;
        /// <summary>
        /// A pixel offset subtracted from the drawing start, kept between 0 and the limit computed
        /// in OnMouseWheel.
        /// </summary>
        private static double scroll;

        private const double RowH = 26;
        // Where the content was last drawn: the rows keep drawing positions, a click comes relative to the content.
        private static double originX, originY;

        /// <summary>Forgets the loaded lists, what was read and the scroll (the tab loads again when drawn).</summary>
        public static void Reset()
        {
            // Clearing requested lets the next draw fetch both lists again.
            lock (news) { news.Clear(); wiki.Clear(); readArticles.Clear(); }
            requested = false;
            scroll = 0;
        }

        public static void MarkArticleRead(int id)
        {
            lock (news) readArticles.Add(id);
        }

        /// <summary>How many of the loaded articles are not read yet.</summary>
        public static int GetBadgeCount(object packet)
        {
            // Wiki rows have ArticleId 0 and are counted like any other row. The packet argument
            // is not used.
            lock (news) return news.Count(r => !readArticles.Contains(r.ArticleId));
        }

        public static void DrawIcon(Context ctx, double cx, double cy, double size, object color)
        {
            // A scroll: a rounded sheet with three text lines.
            (color as RGBA? ?? ArcanumGuiTheme.TextSecondary).Apply(ctx);
            double w = size * 0.7, h = size * 0.85;
            ArcanumGuiTheme.RoundedRectPath(ctx, cx - w / 2, cy - h / 2, w, h, size * 0.1);
            // The stroke scales with the icon but is never thinner than 1.
            ctx.LineWidth = Math.Max(1, size * 0.08);
            ctx.Stroke();
            for (int i = 0; i < 3; i++)
            {
                // The three lines sit at a quarter of the sheet's height above the centre, at the
                // centre, and a quarter below it.
                double y = cy - h / 4 + i * h / 4;
                ctx.MoveTo(cx - w / 3, y);
                ctx.LineTo(cx + w / 3, y);
            }
            ctx.Stroke();
        }

        public static void DrawContent(Context ctx, double x, double y, double w, double h, object gui, object packet)
        {
            // Load does nothing after the first call, so calling it on every draw is cheap.
            Load(gui);
            // The origin is stored so that OnMouseDown can turn content-relative clicks into the
            // drawing coordinates kept in the rows.
            originX = x; originY = y;
            var font = CairoFont.WhiteSmallText().WithFontSize(15);
            double cy = y - scroll;
            lock (news)
            {
                cy = Section(ctx, font, Lang.Get("zenvonix:site-tab-news"), news, x, cy, w);
                // The wiki section starts half a row below the last news row.
                cy = Section(ctx, font, Lang.Get("zenvonix:site-tab-wiki"), wiki, x, cy + RowH / 2, w);
            }
            if (!SiteContentState.Enabled || !SiteApiClient.Available)
            {
                font.SetupContext(ctx);
                ArcanumGuiTheme.TextMuted.Apply(ctx);
                // The notice is drawn below whatever rows were drawn, so it still shows when both
                // lists are empty.
                ctx.MoveTo(x, cy + RowH);
                ctx.ShowText(Lang.Get("zenvonix:site-unavailable"));
            }
        }

        private static double Section(Context ctx, CairoFont font, string title, List<Row> rows, double x, double y, double w)
        {
            font.WithWeight(FontWeight.Bold).SetupContext(ctx);
            ArcanumGuiTheme.Accent.Apply(ctx);
            ctx.MoveTo(x, y + RowH * 0.7);
            ctx.ShowText(title);
            y += RowH;
            font.WithWeight(FontWeight.Normal).SetupContext(ctx);
            foreach (var r in rows)
            {
                r.X = x; r.Y = y; r.W = w; r.H = RowH;
                // Only article rows can be unread, so wiki rows never get the dot.
                bool unread = r.WikiSlug == null && !readArticles.Contains(r.ArticleId);
                if (unread)
                {
                    ArcanumGuiTheme.AccentBright.Apply(ctx);
                    ctx.Arc(x + 5, y + RowH / 2, 3.5, 0, 2 * Math.PI);
                    ctx.Fill();
                }
                (unread ? ArcanumGuiTheme.TextPrimary : ArcanumGuiTheme.TextSecondary).Apply(ctx);
                // The titles are indented 16 so that the unread dot fits to their left.
                ctx.MoveTo(x + 16, y + RowH * 0.7);
                ctx.ShowText(r.Title);
                y += RowH;
            }
            // Returns the y just below the last row, and the next section starts from it.
            return y;
        }

        public static void OnMouseDown(double mx, double my, object gui, object packet)
        {
            var capi = SiteContentModule.Capi;
            if (capi == null) return;
            Row hit;
            // Clicks arrive relative to the content; adding the last origin puts them in the
            // coordinates the rows were drawn with.
            mx += originX; my += originY;
            // News rows are tested before wiki rows, and the first row containing the point wins.
            lock (news) hit = news.Concat(wiki).FirstOrDefault(r => mx >= r.X && mx < r.X + r.W && my >= r.Y && my < r.Y + r.H);
            if (hit == null) return;
            if (hit.WikiSlug != null) GuiDialogSiteReader.OpenWikiPage(capi, hit.WikiSlug, hit.Title);
            else GuiDialogSiteReader.OpenArticle(capi, hit.ArticleId, hit.Title);
            (gui as PlayerProfileGui)?.RequestRecompose();
        }

        public static void OnMouseWheel(float delta, object gui, object packet)
        {
            double max;
            // The scroll limit is the height of all rows plus three rows, minus 300. With 10
            // articles and 5 wiki rows that is 18 × 26 − 300 = 168.
            lock (news) max = Math.Max(0, (news.Count + wiki.Count + 3) * RowH - 300);
            // One wheel step moves one row, and a positive delta scrolls towards the top.
            scroll = Math.Clamp(scroll - delta * RowH, 0, max);
            (gui as PlayerProfileGui)?.RequestRecompose();
        }

        /// <summary>Asks the site once for the news and the wiki index; the tab is drawn again when they arrive.</summary>
        private static void Load(object gui)
        {
            if (requested) return;
            requested = true;
            SiteApiClient.GetNews(json =>
            {
                lock (news)
                {
                    news.Clear();
                    if (json?["articles"] is JArray arr)
                        foreach (var a in arr.OfType<JObject>())
                            news.Add(new Row { ArticleId = (int?)a["id"] ?? 0, Title = (string)a["title"] ?? "" });
                }
                (gui as PlayerProfileGui)?.RequestRecompose();
            }, 5);
            SiteApiClient.GetWikiIndex(json =>
            {
                lock (news)
                {
                    wiki.Clear();
                    if (json?["categories"] is JArray cats)
                        foreach (var c in cats.OfType<JObject>())
                            if (c["pages"] is JArray ps && ps.Count > 0)
                                wiki.Add(new Row { WikiSlug = (string)ps[0]["slug"] ?? "", Title = (string)c["name"] ?? "" });
                }
                (gui as PlayerProfileGui)?.RequestRecompose();
            });
        }
    }
}
