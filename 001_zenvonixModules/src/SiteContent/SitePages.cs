using System;
using System.Collections.Generic;
using System.Text;

namespace zenvonix.Modules.SiteContent
{
    /// <summary>
    /// VTML renders linearly to one surface, so a wiki article must be split
    /// into page-sized chunks by estimated render cost.
    /// Splits only at newlines outside open tags.
    /// </summary>
    public static class SitePages
    {
        public const int PageBudget = 9000;
        private const int LineCost = 40;      // ~20px render height per newline in default 18px font
        private const int ImageCost = 1500;   // siteimg cover ~360px
        private const int CardCost = 600;     // sitecard header/meta/rule
        private const int TableCost = 1200;   // approx
        private const int RuleCost = 40;

        /// <summary>Split VTML into chunks of roughly `budget` render cost. No split while a tag is open.</summary>
        public static List<string> Split(string vtml, int budget = PageBudget)
        {
            var pages = new List<string>();
            // Null or empty input still gives one page, so callers always get at least one
            // element.
            if (string.IsNullOrEmpty(vtml)) { pages.Add(vtml ?? ""); return pages; }

            var sb = new StringBuilder();
            var cost = 0;
            var depth = 0;
            var i = 0;
            var n = vtml.Length;
            while (i < n)
            {
                var c = vtml[i];
                if (c == '<')
                {
                    var end = vtml.IndexOf('>', i);
                    // An unclosed '<' copies the rest of the text as is and stops, with no further
                    // cost counted.
                    if (end < 0) { sb.Append(vtml, i, n - i); break; }
                    var tag = vtml.Substring(i, end - i + 1);
                    sb.Append(tag);
                    i = end + 1;
                    // Only self-closing tags add render cost; paired tags change depth and cost
                    // nothing themselves.
                    if (tag.EndsWith("/>")) cost += TagCost(tag);
                    else if (tag.StartsWith("</")) depth = Math.Max(0, depth - 1);
                    else depth++;
                    continue;
                }

                sb.Append(c);
                i++;
                if (c == '\n')
                {
                    cost += LineCost;
                    // newline is the only split point
                    if (cost >= budget && depth == 0 && i < n)
                    {
                        pages.Add(sb.ToString().TrimEnd('\n'));
                        sb.Clear();
                        cost = 0;
                        while (i < n && vtml[i] == '\n') i++;   // consume blank separator
                    }
                }
                else
                {
                    cost++;
                }
            }

            // A leftover chunk is added; the pages.Count check keeps input that is all tags from
            // returning an empty list.
            if (sb.Length > 0 || pages.Count == 0) pages.Add(sb.ToString());
            return pages;
        }

        private static int TagCost(string tag)
        {
            // A tag name that only begins with these prefixes, such as "<siteimgx", is costed the
            // same way.
            if (tag.StartsWith("<" + SiteImageComponent.Tag)) return ImageCost;
            if (tag.StartsWith("<sitecard")) return CardCost;
            if (tag.StartsWith("<sitetable")) return TableCost;
            if (tag.StartsWith("<sitehr")) return RuleCost;
            return 0;
        }
    }
}
