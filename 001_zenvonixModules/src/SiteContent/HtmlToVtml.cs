/*
 * Converts a page's HTML in one left-to-right pass. TagRe finds the next tag, the text before it
 * is escaped and appended, and then the tag is mapped. Wiki card elements and tables are cut out
 * whole, up to their balanced end, and their content is parsed and stored. Only a component tag
 * with the stored id goes into the output. Any tag not handled is dropped, but the text inside it
 * is kept. NewLine and AppendText keep line breaks and spaces from piling up, so the VTML does not
 * get stray blank lines.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace zenvonix.Modules.SiteContent
{
    /// <summary>
    /// Turns the HTML body of a site article or wiki page into the VTML the reader shows: text
    /// and inline formatting become VTML tags, site links become <c>cyterexwiki://</c> and
    /// <c>cyterexarticle://</c> links, images, rules and tables become the site components, and
    /// the wiki's cards (classes SiteCardParser knows) become stored cards.
    /// </summary>
    public static class HtmlToVtml
    {
        private static readonly Regex TagRe = new Regex(@"<(/?)([a-zA-Z0-9]+)([^>]*)>", RegexOptions.Compiled);
        private static readonly Regex AttrRe = new Regex("([a-zA-Z-]+)\\s*=\\s*\"([^\"]*)\"", RegexOptions.Compiled);
        private static readonly Regex WsRe = new Regex(@"\s+", RegexOptions.Compiled);

        public static string Convert(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            var sb = new StringBuilder();
            int pos = 0;
            while (pos < html.Length)
            {
                var m = TagRe.Match(html, pos);
                // Without another tag, the rest of the input is plain text and the loop ends.
                if (!m.Success) { AppendText(sb, html.Substring(pos)); break; }
                AppendText(sb, html.Substring(pos, m.Index - pos));
                pos = m.Index + m.Length;

                bool close = m.Groups[1].Value == "/";
                string tag = m.Groups[2].Value.ToLowerInvariant();
                string attrs = m.Groups[3].Value;

                // A wiki card: its whole element goes to the card parser and one stored card tag.
                string cls = Attr(attrs, "class");
                // Only opening tags with a class attribute are checked for cards.
                string kind = !close && cls != null ? SiteCardParser.CaptureKind(cls) : null;
                if (kind != null)
                {
                    int end = SiteCardParser.BalancedEnd(html, pos, tag);
                    // The inner HTML runs up to the last "</" before the balanced end, so the
                    // element's own closing tag is left out.
                    int innerEnd = html.LastIndexOf("</", Math.Max(pos, end - 1), StringComparison.Ordinal);
                    string inner = html.Substring(pos, Math.Max(0, innerEnd - pos));
                    int id = SiteCardComponent.Store(SiteCardParser.Parse(kind, inner, cls));
                    sb.Append("<").Append(SiteCardComponent.Tag).Append(" id=\"").Append(id).Append("\"/>\n");
                    // Max keeps pos from moving backwards, so the loop always advances even if the
                    // end lies before pos.
                    pos = Math.Max(pos, end);
                    continue;
                }

                if (tag == "table" && !close)
                {
                    int end = SiteCardParser.BalancedEnd(html, pos, "table");
                    int innerEnd = html.LastIndexOf("</", Math.Max(pos, end - 1), StringComparison.Ordinal);
                    int id = SiteTableComponent.Store(SiteTableComponent.ParseRows(html.Substring(pos, Math.Max(0, innerEnd - pos))));
                    sb.Append("<").Append(SiteTableComponent.Tag).Append(" id=\"").Append(id).Append("\"/>\n");
                    pos = Math.Max(pos, end);
                    continue;
                }

                switch (tag)
                {
                    case "br": sb.Append("<br>"); break;
                    // Block tags add a blank line only when they close, so the content of a
                    // paragraph flows on from the text before it.
                    case "p": case "div": case "ul": case "ol": if (close) NewLine(sb, 2); break;
                    case "li": if (close) NewLine(sb, 1); else sb.Append("• "); break;
                    case "strong": case "b": sb.Append(close ? "</strong>" : "<strong>"); break;
                    case "em": case "i": sb.Append(close ? "</i>" : "<i>"); break;
                    case "h1": case "h2": case "h3": case "h4":
                        if (close) { sb.Append("</strong></font>"); NewLine(sb, 2); }
                        else { NewLine(sb, 1); sb.Append("<font size=\"").Append(tag == "h1" ? 24 : tag == "h2" ? 20 : 17).Append("\"><strong>"); }
                        break;
                    case "a":
                        if (close) sb.Append("</a>");
                        else sb.Append("<a href=\"").Append(Esc(GameHref(Attr(attrs, "href")))).Append("\">");
                        break;
                    case "img":
                        string src = Attr(attrs, "src");
                        // An image without a src produces nothing.
                        if (!string.IsNullOrEmpty(src)) sb.Append("<").Append(SiteImageComponent.Tag).Append(" src=\"").Append(Esc(SiteApiClient.AbsUrl(src))).Append("\"/>");
                        break;
                    case "hr": sb.Append("<").Append(SiteHrComponent.Tag).Append("/>"); break;
                }
            }
            return sb.ToString().Trim('\n', ' ');
        }

        /// <summary>
        /// A site link as the reader follows it: "/wiki?c=rules&amp;p=pvp" → "cyterexwiki://x/pvp",
        /// "/articles/view?id=5" or "/articles/5" → "cyterexarticle://5"; other paths become absolute.
        /// </summary>
        public static string GameHref(string href)
        {
            if (string.IsNullOrEmpty(href)) return "";
            // The href is decoded first, so "&amp;" in the attribute becomes "&" before the query
            // is matched.
            href = WebUtility.HtmlDecode(href);
            var wiki = Regex.Match(href, @"^/wiki\?(?:.*&)?p=([^&#]+)");
            if (wiki.Success) return "cyterexwiki://x/" + Uri.UnescapeDataString(wiki.Groups[1].Value);
            var article = Regex.Match(href, @"^/articles/(?:view\?id=)?(\d+)");
            if (article.Success) return "cyterexarticle://" + article.Groups[1].Value;
            // Other relative paths go through SiteApiClient.AbsUrl, and anything that does not
            // start with '/' is returned as it is.
            return href.StartsWith("/") ? SiteApiClient.AbsUrl(href) : href;
        }

        private static string Attr(string attrs, string name)
        {
            // Only double-quoted attributes are matched; single-quoted or unquoted ones give null.
            // When a name repeats, the first one wins, and names compare case-insensitively.
            foreach (Match a in AttrRe.Matches(attrs))
                if (a.Groups[1].Value.Equals(name, StringComparison.OrdinalIgnoreCase)) return a.Groups[2].Value;
            return null;
        }

        /// <summary>Text between tags: whitespace collapsed, entities decoded, VTML's own brackets escaped.</summary>
        private static void AppendText(StringBuilder sb, string text)
        {
            text = WsRe.Replace(text, " ");
            // A run that is only whitespace is dropped at the start or after a line break, so
            // indentation between block tags does not begin a line with a space.
            if (text == " " && (sb.Length == 0 || sb[sb.Length - 1] == '\n')) return;
            // Entities are decoded before escaping, so "&lt;b&gt;" in the HTML shows as literal
            // text and does not become a VTML tag.
            sb.Append(Esc(WebUtility.HtmlDecode(text)));
        }

        private static void NewLine(StringBuilder sb, int lines)
        {
            while (sb.Length > 0 && sb[sb.Length - 1] == ' ') sb.Length--;
            int have = 0;
            // Counts the newlines already at the end, up to the number asked for. If the text ends
            // in "x\n", NewLine(sb, 2) adds only one more.
            for (int i = sb.Length - 1; i >= 0 && sb[i] == '\n' && have < lines; i--) have++;
            // Nothing is added to an empty buffer, so the output never starts with blank lines.
            if (sb.Length > 0) sb.Append('\n', lines - have);
        }

        private static string Esc(string s) => (s ?? "").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }
}
