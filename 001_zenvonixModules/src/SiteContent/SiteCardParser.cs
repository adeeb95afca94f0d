/*
 * Turns the inner HTML of a site card into a SiteCardData record. CaptureKind picks a kind from
 * the card's class list, and Parse sends the inner HTML to the parser for that kind. Each parser
 * fills Title, Desc, Badge, Rows, Table and the other fields it uses, working only through regex
 * matching and string offsets. Extract and ExtractAll find an element by class and use BalancedEnd
 * to skip over nested elements with the same tag name. TextOf turns each captured fragment into a
 * single line of plain text.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace zenvonix.Modules.SiteContent
{
    /// <summary>
    /// Pure HTML → SiteCardData translation. Kind is derived from the element's CSS
    /// class (wiki-item-card, wiki-achv-card, wiki-seal-hcard, quiz-card, wiki-painting-card,
    /// wiki-craft-grid, wiki-stat-card, rune-ability-card, rune-aspect-card).
    /// </summary>
    public static class SiteCardParser
    {
        private static readonly Regex TagRe = new Regex("<[^>]+>", RegexOptions.Compiled);
        private static readonly Regex WsRe = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Pads both sides with spaces so only whole space-separated class tokens match: " a
        /// wiki-item-card b " contains " wiki-item-card ", but "wiki-item-cards" does not. A null
        /// class list concatenates to "  " and matches nothing.
        /// </summary>
        private static bool Has(string cls, string c) => (" " + cls + " ").Contains(" " + c + " ");

        /// <summary>
        /// Returns null when no known class is present. The checks run in a fixed order, so an
        /// element that carries two card classes gets the kind that is tested first.
        /// </summary>
        public static string CaptureKind(string cls)
        {
            if (Has(cls, "wiki-item-card")) return "item";
            if (Has(cls, "wiki-achv-card")) return "achv";
            if (Has(cls, "wiki-seal-hcard")) return "seal";
            if (Has(cls, "quiz-card")) return "quiz";
            if (Has(cls, "wiki-painting-card")) return "painting";
            if (Has(cls, "wiki-craft-grid")) return "craft";
            if (Has(cls, "wiki-stat-card")) return "stat";
            if (Has(cls, "rune-ability-card")) return "rune-ability";
            if (Has(cls, "rune-aspect-card")) return "rune-aspect";
            return null;
        }

        /// <summary>Balanced-tag scanner over the same tag (handles nesting of the same
        /// element). Returns the index just past the matching close tag.</summary>
        public static int BalancedEnd(string html, int contentStart, string tag)
        {
            // Depth starts at 1 because the caller has already consumed the opening tag that
            // contentStart follows.
            int depth = 1, i = contentStart;
            while (i < html.Length)
            {
                int lt = html.IndexOf('<', i);
                if (lt < 0) break;
                // For a closing tag, the tag name starts two characters after '<' instead of one.
                bool close = lt + 1 < html.Length && html[lt + 1] == '/';
                int ns = lt + (close ? 2 : 1);
                // The character after the name must be a delimiter or the end of the string, so
                // "div" does not match "<divider". The ordinal comparison is case-sensitive, which
                // is why callers pass a lowercased tag name.
                if (html.AsSpan(ns).StartsWith(tag, System.StringComparison.Ordinal) &&
                    (ns + tag.Length >= html.Length || html[ns + tag.Length] is ' ' or '>' or '/' or '\t' or '\n' or '\r'))
                {
                    int gt = html.IndexOf('>', lt);
                    if (gt < 0) return html.Length;
                    // A self-closing tag leaves depth unchanged. For <div><div></div></div>
                    // scanned from just after the first <div>, depth goes 2, then 1, then 0 at the
                    // last close.
                    bool self = gt > 0 && html[gt - 1] == '/';
                    depth += close ? -1 : (self ? 0 : 1);
                    if (depth <= 0) return gt + 1;
                    i = gt + 1;
                }
                else i = lt + 1;
            }
            // When the tags are unbalanced or the string ends inside a tag, the rest of the string
            // is treated as the element's content.
            return html.Length;
        }

        /// <summary>
        /// Tags are removed before entities are decoded, so decoded text such as
        /// "&amp;lt;b&amp;gt;" is kept as text and not stripped as a tag. For example,
        /// "&lt;b&gt;A&amp;amp;B&lt;/b&gt;\n  C" becomes "A&amp;B C".
        /// </summary>
        private static string TextOf(string html) =>
            WsRe.Replace(WebUtility.HtmlDecode(TagRe.Replace(html, "")), " ").Trim();

        /// <summary>
        /// Needs a double-quoted class attribute. Because \b treats '-' as a boundary, a class that
        /// extends the name with a hyphen also matches. Asking for wiki-seal-hcard also matches
        /// wiki-seal-hcard-title.
        /// </summary>
        private static string ClassAttrPattern(string cls) =>
            "class=\"[^\"]*\\b" + Regex.Escape(cls) + "\\b[^\"]*\"";

        /// <summary>Inner HTML of the first tag (div/span/p/h3/h4) carrying the class.</summary>
        private static string Extract(string html, string cls)
        {
            var m = Regex.Match(html, "<(div|span|p|h3|h4)\\b[^>]*" + ClassAttrPattern(cls) + "[^>]*>", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            // s is the offset just past the opening tag. The content runs from s to the start of
            // the matching close tag, which is found by searching backward for "</" from the end
            // that BalancedEnd returns.
            int s = m.Index + m.Length;
            string tag = m.Groups[1].Value.ToLowerInvariant();
            int endTagStart = BalancedEnd(html, s, tag);
            int content_end = html.LastIndexOf("</", endTagStart, System.StringComparison.Ordinal);
            // If that backward search lands before s, the content runs to the end that BalancedEnd
            // returned. For <div class="x">Hi</div> the result is "Hi".
            if (content_end < s) content_end = endTagStart;
            return html.Substring(s, System.Math.Max(0, content_end - s));
        }

        /// <summary>HTML-decoded value of the named attribute in a tag string.</summary>
        private static string Attr(string tag, string name)
        {
            var m = Regex.Match(tag, name + "\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : "";
        }

        private static System.Collections.Generic.IEnumerable<Match> Divs(string html, string cls) =>
            Regex.Matches(html, "<div\\b[^>]*class=\"[^\"]*" + Regex.Escape(cls) + "[^\"]*\"[^>]*>", RegexOptions.IgnoreCase);

        private static System.Collections.Generic.IEnumerable<Match> Spans(string html, string cls) =>
            Regex.Matches(html, "<span\\b[^>]*class=\"[^\"]*" + Regex.Escape(cls) + "[^\"]*\"[^>]*>", RegexOptions.IgnoreCase);

        /// <summary>All inner HTMLs (div/span/p) carrying the class, for repeated elements.</summary>
        private static System.Collections.Generic.List<string> ExtractAll(string html, string cls)
        {
            var list = new System.Collections.Generic.List<string>();
            // Only opening tags are consumed by the match, so an element nested inside an earlier
            // match gets its own entry as well, in document order.
            foreach (Match m in Regex.Matches(html, "<(div|span|p)\\b[^>]*" + ClassAttrPattern(cls) + "[^>]*>", RegexOptions.IgnoreCase))
            {
                int s = m.Index + m.Length;
                int endTagStart = BalancedEnd(html, s, m.Groups[1].Value.ToLowerInvariant());
                int ce = html.LastIndexOf("</", endTagStart, System.StringComparison.Ordinal);
                if (ce < s) ce = endTagStart;
                list.Add(html.Substring(s, System.Math.Max(0, ce - s)));
            }
            return list;
        }

        public static SiteCardData Parse(string kind, string inner, string cardClass)
        {
            switch (kind)
            {
                case "item": return ParseItem(inner);
                case "achv": return ParseAchv(inner, cardClass);
                case "seal": return ParseSeal(inner);
                case "quiz": return ParseQuiz(inner);
                case "painting": return ParsePainting(inner);
                case "craft": return ParseCraft(inner);
                case "stat": return ParseStat(inner);
                case "rune-ability": case "rune-aspect": return ParseRune(kind, inner);
                // An unrecognised kind returns a record that has only Kind set.
                default: return new SiteCardData { Kind = kind };
            }
        }

        private static SiteCardData ParseItem(string inner)
        {
            var d = new SiteCardData { Kind = "item" };
            // Without a header element, the whole card is used to find the link and, further down,
            // the fallback title.
            var header = Extract(inner, "wiki-item-header") ?? inner;
            var href = Regex.Match(header, "<a\\b[^>]*href=\"([^\"]*)\"[^>]*>", RegexOptions.IgnoreCase);
            if (href.Success) d.TitleHref = href.Groups[1].Value;
            // title: the h3 inside the header, else the whole header text.
            var ih = Extract(inner, "wiki-item-header") ?? "";
            var title = Regex.Match(ih, "<h3[^>]*>(.*?)</h3>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            d.Title = TextOf(title.Success ? title.Groups[1].Value : header);
            var q = Regex.Match(inner, @"quality-badge\s+(quality-\w+)", RegexOptions.IgnoreCase);
            var badge = Extract(inner, "quality-badge");
            if (badge != null) d.Badge = TextOf(badge);
            // quality-trial gives 2 and quality-prestigious gives 1. Any other quality class, or
            // no quality class after quality-badge, gives 0.
            d.BadgeKind = !q.Success ? 0 : q.Groups[1].Value == "quality-trial" ? 2 : q.Groups[1].Value == "quality-prestigious" ? 1 : 0;
            d.Desc = TextOf(Extract(inner, "wiki-item-desc") ?? "");
            foreach (Match am in Regex.Matches(inner, @"<span\b[^>]*class=""[^""]*attr-badge[^""]*""[^>]*>", RegexOptions.IgnoreCase))
            {
                int s = am.Index + am.Length;
                // Each attribute runs to the next "</span>", not to a balanced close, so a span
                // nested inside it cuts the text short.
                int e = inner.IndexOf("</span>", s, System.StringComparison.OrdinalIgnoreCase);
                if (e < 0) continue;
                var t = TextOf(inner.Substring(s, e - s));
                string cl = am.Value;
                // attr-negative takes precedence over attr-special when both are present. Badges
                // whose text is empty are skipped.
                int k = cl.Contains("attr-negative") ? 1 : cl.Contains("attr-special") ? 2 : 0;
                if (t.Length > 0) d.Attrs.Add((t, k));
            }
            // item-meta-source is preferred over wiki-item-meta. MetaHref is the first link inside
            // whichever one was used.
            var meta = Extract(inner, "item-meta-source") ?? Extract(inner, "wiki-item-meta") ?? "";
            d.Meta = TextOf(meta);
            var mhref = Regex.Match(meta, "<a\\b[^>]*href=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            if (mhref.Success) d.MetaHref = mhref.Groups[1].Value;
            return d;
        }

        private static SiteCardData ParseAchv(string inner, string cls)
        {
            var d = new SiteCardData { Kind = "achv" };
            d.Title = TextOf(Extract(inner, "wiki-achv-title") ?? "");
            d.Badge = TextOf(Extract(inner, "wiki-achv-rarity") ?? "");
            // Classes are tested from the highest rarity down, legendary 7 through uncommon 4. A
            // card with none of these classes gets 3.
            d.BadgeKind = Has(cls, "achv-legendary") ? 7 : Has(cls, "achv-epic") ? 6 : Has(cls, "achv-rare") ? 5 : Has(cls, "achv-uncommon") ? 4 : 3;
            d.ExtraRight = TextOf(Extract(inner, "wiki-achv-points") ?? "");
            d.Desc = TextOf(Extract(inner, "wiki-achv-desc") ?? "");
            return d;
        }

        private static SiteCardData ParseSeal(string inner)
        {
            var d = new SiteCardData { Kind = "seal" };
            // The first link anywhere in the card becomes the link for the whole card.
            var a = Regex.Match(inner, "<a\\b[^>]*href=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            if (a.Success) d.WholeHref = a.Groups[1].Value;
            // The glyph is the letters that follow seal-clip- or seal-silver-. For example,
            // seal-silver-wolf gives "wolf".
            var g = Regex.Match(inner, @"seal-(?:clip|silver)-([a-z]+)", RegexOptions.IgnoreCase);
            if (g.Success) d.SealGlyph = g.Groups[1].Value;
            d.Title = TextOf(Extract(inner, "wiki-seal-hcard-title") ?? "");
            d.Badge = TextOf(Extract(inner, "wiki-seal-hcard-badge") ?? "");
            d.BadgeKind = 1;
            d.ExtraRight = TextOf(Extract(inner, "wiki-seal-hcard-bonus") ?? "");
            d.Desc = TextOf(Extract(inner, "wiki-seal-hcard-desc") ?? "");
            return d;
        }

        private static SiteCardData ParseQuiz(string inner)
        {
            var d = new SiteCardData { Kind = "quiz" };
            d.QuizNum = TextOf(Extract(inner, "quiz-num") ?? "");
            d.Title = TextOf(Extract(inner, "quiz-text") ?? "");
            foreach (var oi in ExtractAll(inner, "quiz-opt"))
            {
                var letter = TextOf(Extract(oi, "quiz-letter") ?? "");
                var text = TextOf(oi);
                // Removes the letter from the start of the option text. For <span
                // class="quiz-letter">A</span> Paris, the option text "A Paris" becomes "Paris".
                // An empty letter leaves the text unchanged, and options with no text left are
                // dropped.
                if (text.StartsWith(letter, System.StringComparison.Ordinal)) text = text.Substring(letter.Length).TrimStart();
                if (text.Length > 0) d.Rows.Add((letter, text));
            }
            return d;
        }

        private static SiteCardData ParsePainting(string inner)
        {
            var d = new SiteCardData { Kind = "painting" };
            d.Title = TextOf(Extract(inner, "wiki-painting-name") ?? "");
            var img = Regex.Match(inner, "<img\\b[^>]*src=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            // Only the first img in the card is used, and its src is passed through
            // SiteApiClient.AbsUrl.
            if (img.Success) d.ImageUrl = SiteApiClient.AbsUrl(img.Groups[1].Value);
            d.Meta = TextOf(Extract(inner, "wiki-painting-source") ?? "");
            return d;
        }

        private static SiteCardData ParseCraft(string inner)
        {
            var d = new SiteCardData { Kind = "craft" };
            // Matches any div whose class attribute contains the substring craft-slot, with no
            // word-boundary check.
            foreach (Match sm in Regex.Matches(inner, "<div\\b[^>]*class=\"[^\"]*craft-slot[^\"]*\"[^>]*>", RegexOptions.IgnoreCase))
            {
                int s = sm.Index + sm.Length;
                int endTagStart = BalancedEnd(inner, s, "div");
                int ce = inner.LastIndexOf("</", endTagStart, System.StringComparison.Ordinal);
                var slot = inner.Substring(s, System.Math.Max(0, ce - s));
                var img = Regex.Match(slot, "<img\\b[^>]*src=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                var tip = TextOf(Extract(slot, "craft-slot-tooltip") ?? "");
                // One entry is added per slot even when the slot has no image or tooltip, so slot
                // positions are kept. The image URL is "" for an empty slot.
                d.Craft.Add((img.Success ? SiteApiClient.AbsUrl(img.Groups[1].Value) : "", tip));
            }
            d.CraftOut = TextOf(Extract(inner, "craft-output-name") ?? "");
            return d;
        }

        private static SiteCardData ParseRune(string kind, string inner)
        {
            var d = new SiteCardData { Kind = kind };
            var title = Regex.Match(inner, "<h3[^>]*>(.*?)</h3>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (title.Success) d.Title = TextOf(title.Groups[1].Value);
            d.Desc = TextOf(Extract(inner, kind == "rune-ability" ? "rune-ability-desc" : "rune-aspect-desc") ?? "");
            // Only the first table is read, up to the first "</table>" or to the end of the
            // fragment.
            var table = Regex.Match(inner, "<table\\b[^>]*>", RegexOptions.IgnoreCase);
            if (table.Success)
            {
                int s = table.Index + table.Length, e = inner.IndexOf("</table>", s, System.StringComparison.OrdinalIgnoreCase);
                if (e < 0) e = inner.Length;
                var body = inner.Substring(s, e - s);
                foreach (Match row in Regex.Matches(body, "<tr[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    var cells = new System.Collections.Generic.List<string>();
                    // Header cells (th) and data cells (td) are collected alike, so a header row
                    // becomes the first table row. Rows with no cells are skipped.
                    foreach (Match cell in Regex.Matches(row.Groups[1].Value, "<t[dh][^>]*>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                        cells.Add(TextOf(cell.Groups[1].Value));
                    if (cells.Count > 0) d.Table.Add(cells.ToArray());
                }
            }
            return d;
        }

        private static SiteCardData ParseStat(string inner)
        {
            var d = new SiteCardData { Kind = "stat" };
            d.Title = TextOf(Extract(inner, "wiki-stat-title") ?? "");
            foreach (var row in ExtractAll(inner, "wiki-stat-row"))
            {
                var lab = TextOf(Extract(row, "wiki-stat-label") ?? "");
                var val = TextOf(Extract(row, "wiki-stat-value") ?? "");
                // A row is kept when either its label or its value is non-empty.
                if (lab.Length > 0 || val.Length > 0) d.Rows.Add((lab, val));
            }
            return d;
        }
    }
}
