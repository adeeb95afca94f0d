/*
 * Stores parsed table rows under integer ids and builds a rich-text component from them when VTML
 * meets the table tag. HtmlToVtml parses a table with ParseRows, puts the result in the static
 * dictionary with Store, and writes the tag with the id. The converter registered by Register
 * looks the id up when the VTML is laid out. CalcBounds reserves one full-width block, and
 * ComposeElements paints the row stripes, the cell text and a border inside it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.SiteContent
{
    /// <summary>
    /// VTML table component (tag "sitetable" with the id of stored rows): a grid of text cells
    /// on a line of its own, the first row drawn as the header. Rows are handed over by id, as the
    /// cards are, because a tag converter only sees string attributes.
    /// </summary>
    public class SiteTableComponent : RichTextComponentBase
    {
        public const string Tag = "sitetable";

        /// <summary>
        /// The dictionary is static, so ids are shared by every reader and keep their rows for the
        /// life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<int, List<string[]>> Tables = new();
        private static int nextId;

        private static readonly Regex RowRe = new Regex(@"<tr\b[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex CellRe = new Regex(@"<t[hd]\b[^>]*>(.*?)</t[hd]>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex TagRe = new Regex("<[^>]+>");
        private static readonly Regex WsRe = new Regex(@"\s+");

        public static int Store(List<string[]> rows)
        {
            // Ids start at 1, so 0 never names a stored table.
            int id = System.Threading.Interlocked.Increment(ref nextId);
            Tables[id] = rows;
            return id;
        }

        /// <summary>The text of each cell of each row of a table's inner HTML.</summary>
        public static List<string[]> ParseRows(string tableInnerHtml)
        {
            // Tags inside a cell are removed, entities decoded, and whitespace collapsed and
            // trimmed. Rows without th or td cells are dropped, so the first row that has cells
            // becomes the header.
            return RowRe.Matches(tableInnerHtml ?? "")
                .Select(r => CellRe.Matches(r.Groups[1].Value).Select(c => WsRe.Replace(WebUtility.HtmlDecode(TagRe.Replace(c.Groups[1].Value, "")), " ").Trim()).ToArray())
                .Where(cells => cells.Length > 0)
                .ToList();
        }

        public static void Register()
        {
            VtmlUtil.TagConverters[Tag] = (api, token, fontStack, didClickLink) =>
            {
                // A missing or unparsable id gives 0, and the component then draws an empty table.
                int id = token.Attributes != null && token.Attributes.TryGetValue("id", out string s) && int.TryParse(s, out int n) ? n : 0;
                return new SiteTableComponent(api, Tables.TryGetValue(id, out var rows) ? rows : new List<string[]>());
            };
        }

        private readonly List<string[]> rows;

        public SiteTableComponent(ICoreClientAPI api, List<string[]> rows) : base(api)
        {
            this.rows = rows;
        }

        public IReadOnlyList<string[]> Rows => rows;

        private double RowHeight => GuiElement.scaled(24);

        public override EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
        {
            // The table takes the width of the first flow path, or 600 scaled units when there is
            // no flow path.
            double width = flowPath != null && flowPath.Length > 0 ? flowPath[0].X2 - flowPath[0].X1 : GuiElement.scaled(600);
            // If text already stands on the current line, the table starts one line lower.
            double y = lineY + (offsetX > 0 ? currentLineHeight : 0);
            // The height has room for every row plus 6 scaled units of padding.
            BoundsPerLine = new[] { new LineRectangled(0, y, width - 2, RowHeight * rows.Count + GuiElement.scaled(6)) };
            nextOffsetX = 0;
            // Nextline makes the text after the table start on a new line.
            return EnumCalcBoundsResult.Nextline;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            if (rows.Count == 0) return;
            var b = BoundsPerLine[0];
            // The column count comes from the longest row, and shorter rows leave their last
            // columns empty.
            int cols = rows.Max(r => r.Length);
            double colW = b.Width / cols;
            var font = CairoFont.WhiteSmallText().WithFontSize(13);
            for (int r = 0; r < rows.Count; r++)
            {
                double y = b.Y + r * RowHeight;
                // The header gets the darkest stripe; after it, odd rows get 0.05 and even rows
                // 0.12, so rows 1, 2 and 3 alternate light, dark, light.
                ctx.SetSourceRGBA(0, 0, 0, r == 0 ? 0.30 : (r % 2 == 0 ? 0.12 : 0.05));
                ctx.Rectangle(b.X, y, b.Width, RowHeight);
                ctx.Fill();
                font.WithWeight(r == 0 ? FontWeight.Bold : FontWeight.Normal).SetupContext(ctx);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    ctx.SetSourceRGBA(0.90, 0.87, 0.82, 1);
                    ctx.MoveTo(b.X + c * colW + GuiElement.scaled(6), y + RowHeight * 0.7);
                    ctx.ShowText(rows[r][c]);
                }
            }
            ctx.SetSourceRGBA(0.42, 0.36, 0.31, 0.55);
            ctx.LineWidth = 1;
            // The half-pixel offset puts the 1-pixel border on whole pixels, and its height covers
            // the rows only, without the padding.
            ctx.Rectangle(b.X + 0.5, b.Y + 0.5, b.Width - 1, RowHeight * rows.Count - 1);
            ctx.Stroke();
        }
    }
}
