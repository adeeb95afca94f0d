/*
 * Renders a rich-text card element for a VTML page, drawn with Cairo. Callers put card data in a
 * shared static table with Store, which returns an id. The registered "sitecard" tag converter
 * later finds that data by id and builds the component. CalcBounds runs Layout, which measures
 * text on a throwaway surface and records a list of drawing ops and clickable link rectangles in
 * card-local coordinates. ComposeElements then replays those ops shifted by the first bounds
 * rectangle, and the mouse handlers hit-test the same link rectangles to queue navigation on the
 * main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace zenvonix.Modules.SiteContent;

public class SiteCardComponent : RichTextComponentBase
{
    public const string Tag = "sitecard";

    /// <summary>
    /// Shared across all components and threads, keyed by the ids that Store hands out; tag
    /// converters read from it when a page is parsed.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SiteCardData> Cards = new();
    private static int nextId;

    /// <summary>
    /// Ids come from an atomic counter whose first value is 1, so id 0 is never stored. When the
    /// table passes 400 entries, the 200 lowest ids are dropped. For example, storing id 401 while
    /// ids 1–400 are still present removes ids 1–200 and leaves 201 entries. A card whose id was
    /// dropped before its tag is converted renders as an empty default card.
    /// </summary>
    public static int Store(SiteCardData d)
    {
        int id = System.Threading.Interlocked.Increment(ref nextId);
        Cards[id] = d;

        if (Cards.Count > 400)
        {
            foreach (int k in Cards.Keys.OrderBy(k => k).Take(200))
                Cards.TryRemove(k, out _);
        }

        return id;
    }

    public static void Register()
    {
        // A missing attribute, a missing "id" or a non-numeric id all resolve to 0. An id not in
        // the table, 0 included, yields a fresh default SiteCardData, so the converter always
        // returns a component.
        VtmlUtil.TagConverters[Tag] = (api, token, fontStack, didClickLink) =>
        {
            int id = token.Attributes != null && token.Attributes.TryGetValue("id", out string idStr) && int.TryParse(idStr, out int n) ? n : 0;
            return new SiteCardComponent(api, Cards.TryGetValue(id, out var d) ? d : new SiteCardData());
        };
    }

    readonly ICoreClientAPI capi;
    readonly SiteCardData data;

    /// <summary>
    /// Set by Layout and read by CalcBounds and the whole-card link rectangle, so Layout must run
    /// before either of them uses these values.
    /// </summary>
    double cardW, cardH;

    /// <summary>
    /// Drawing ops in paint order; the "card" background op is inserted at index 0 so it is painted
    /// beneath everything else.
    /// </summary>
    readonly List<Op> ops = new();
    /// <summary>
    /// Clickable areas in card-local coordinates; the mouse handlers add BoundsPerLine[0]'s origin
    /// before comparing against pointer positions.
    /// </summary>
    readonly List<(double x, double y, double w, double h, string href)> linkRects = new();

    /// <summary>
    /// One recorded draw step. T selects the branch in ComposeElements. Size is reused: for
    /// "rr"/"sr" it is the corner radius, and for "circle" a negative value means stroke instead of
    /// fill. Font is 0 for normal, 1 for bold and 2 for italic.
    /// </summary>
    sealed class Op
    {
        public string T = "";
        public double X, Y, W, H;
        public double R, G, B, A = 1;
        public string Text = "";
        public string Str = "";
        public int Font = 0;
        public double Size = 12;
    }

    public SiteCardComponent(ICoreClientAPI api, SiteCardData data) : base(api)
    {
        this.capi = api;
        this.data = data;

        // Sets the link cursor up front whenever any href exists; OnMouseMove later narrows this
        // to hover over an actual link rectangle.
        if (data.TitleHref.Length > 0 || data.MetaHref.Length > 0 || data.WholeHref.Length > 0)
            MouseOverCursor = "linkselect";
    }

    // ---- Layout (measures with a throwaway context, then builds ops) ----

    double S(double v) => GuiElement.scaled(v);

    /// <summary>
    /// Returns the horizontal advance rather than the ink width, so trailing spacing is included
    /// when text is right-aligned or wrapped.
    /// </summary>
    double Measure(Context ctx, string text, double size, bool bold = false, bool italic = false)
    {
        ctx.SelectFontFace("sans-serif", italic ? FontSlant.Italic : FontSlant.Normal, bold ? FontWeight.Bold : FontWeight.Normal);
        ctx.SetFontSize(size);
        return ctx.TextExtents(text).XAdvance;
    }

    /// <summary>
    /// Greedy word wrap on single spaces; runs of spaces collapse because empty entries are
    /// removed. A word wider than w is still put alone on its own line, because the first word of a
    /// line is always accepted. Empty or all-space text returns one empty line, so callers always
    /// get at least one line.
    /// </summary>
    List<string> Wrap(Context ctx, string text, double w, double size, bool bold = false, bool italic = false)
    {
        var lines = new List<string>();
        string cur = "";

        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string cand = cur.Length == 0 ? word : cur + " " + word;
            if (Measure(ctx, cand, size, bold, italic) <= w || cur.Length == 0) cur = cand;
            else { lines.Add(cur); cur = word; }
        }

        if (cur.Length > 0 || lines.Count == 0) lines.Add(cur);
        return lines;
    }

    void T(Context ctx, string text, double x, double y, double size, int font, double r, double g, double b, double a = 1)
    {
        ops.Add(new Op { T = "text", X = x, Y = y, Text = text, Font = font, Size = size, R = r, G = g, B = b, A = a });
    }

    void Chip(double x, double y, double w, double h, double r, double g, double b, string text, double size)
    {
        ops.Add(new Op { T = "chip", X = x, Y = y, W = w, H = h, R = r, G = g, B = b, Text = text, Size = size });
    }

    void Rect(double x, double y, double w, double h, double r, double g, double b, double a, double rad = 6, bool stroke = false)
    {
        ops.Add(new Op { T = stroke ? "sr" : "rr", X = x, Y = y, W = w, H = h, R = r, G = g, B = b, A = a, Size = rad });
    }

    /// <summary>
    /// Both lists are rebuilt from scratch on every call, so repeated CalcBounds calls don't pile
    /// up ops.
    /// </summary>
    void Layout(double maxW)
    {
        ops.Clear();
        linkRects.Clear();

        // A 1×1 surface exists only to give Cairo a context for text measurement; nothing drawn on
        // it is kept.
        using var throwaway = new ImageSurface(Format.Argb32, 1, 1);
        using var ctx = new Context(throwaway);

        // Painting and craft cards have their own fixed layouts and skip all of the generic
        // sections below.
        if (data.Kind == "painting") { LayoutPainting(ctx, maxW); return; }
        if (data.Kind == "craft")    { LayoutCraft(ctx, maxW); return; }

        double pad = S(12);
        double gap = S(8);
        cardW = data.Kind == "stat" ? Math.Min(maxW, S(300)) : maxW;

        // The left orb column is 56 for "seal", 40 for "achv", 24 for quiz cards and 0 otherwise
        // (unscaled). At scale 1 with maxW 500 and Kind "seal", x0 is 12+56+10 = 78 and bodyW is
        // 500−24−56−10 = 410, with no item thumbnail.
        double orbD = data.Kind == "seal" ? S(56) : data.Kind == "achv" ? S(40) : data.QuizNum.Length > 0 ? S(24) : 0;
        double orbGap = orbD > 0 ? S(10) : 0;
        double thumbW = data.ImageUrl.Length > 0 && data.Kind == "item" ? S(56) : 0;

        double innerTop = pad;
        double x0 = pad + orbD + orbGap;
        double bodyW = cardW - pad * 2 - orbD - orbGap - thumbW - (thumbW > 0 ? S(8) : 0);
        double yTop = pad;

        double titleSize = S(14);
        double lineH = S(19);

        double badgeW = 0;
        if (data.Badge.Length > 0)
            badgeW = Measure(ctx, data.Badge, S(10.5), true) + S(14);

        // The title wraps in the width left after the badge, so the first title line never runs
        // under the badge chip drawn at the top right.
        var titleLines = Wrap(ctx, data.Title, bodyW - badgeW - S(6), titleSize, true);
        foreach (string ln in titleLines)
        {
            T(ctx, ln, x0, yTop, titleSize, 1, 0.91, 0.85, 0.65);
            yTop += lineH;
        }
        // The title link starts at the top padding, is as wide as the first title line (capped to
        // the space before the badge), and is tall enough to cover every wrapped title line.
        if (data.TitleHref.Length > 0 && titleLines.Count > 0)
            linkRects.Add((x0, pad, Math.Min(Measure(ctx, titleLines[0], titleSize, true), bodyW - badgeW), lineH * titleLines.Count, data.TitleHref));

        if (data.Badge.Length > 0)
        {
            (double r, double g, double b) = BadgeColor(data.BadgeKind);
            Chip(cardW - pad - badgeW, pad + S(1), badgeW, S(16), r, g, b, data.Badge, S(10.5));
        }

        if (data.ExtraRight.Length > 0)
        {
            // yTop has already moved past the title, so yTop − lineH places this right-aligned
            // text on the last title line.
            T(ctx, data.ExtraRight, cardW - pad - Measure(ctx, data.ExtraRight, S(11), true), yTop - lineH, S(11), 1, 0.945, 0.769, 0.059);
        }

        yTop += S(3);

        if (data.Desc.Length > 0)
        {
            double ds = S(12.5);
            double dlh = S(18);
            foreach (string ln in Wrap(ctx, data.Desc, bodyW, ds, false, true))
            {
                T(ctx, ln, x0, yTop, ds, 2, 0.8, 0.77, 0.72, 0.92);
                yTop += dlh;
            }
            yTop += S(3);
        }

        // Key on the left, value right-aligned using its bold width, then a faint divider drawn 4
        // units above the next row's top.
        if (data.QuizNum.Length == 0)
        foreach (var (k, v) in data.Rows)
        {
            double os = S(11.5);
            double olh = S(17);
            T(ctx, k, x0, yTop, os, 0, 0.65, 0.62, 0.56);
            T(ctx, v, cardW - pad - Measure(ctx, v, os, true), yTop, os, 1, 0.88, 0.85, 0.8);
            yTop += olh;
            ops.Add(new Op { T = "line", X = x0, Y = yTop - S(4), W = bodyW, H = 1, R = 1, G = 1, B = 1, A = 0.05 });
            yTop += S(1);
        }

        // Chips flow left to right and start a new row when the next chip would pass the right
        // padding. Severity 1 is red, 2 is amber, and any other value is green.
        if (data.Attrs.Count > 0)
        {
            double cx = x0, rowH = S(18);
            double chsz = S(10.5), chGap = S(6), chH = rowH;

            double y = yTop + S(2);
            foreach (var (text, sev) in data.Attrs)
            {
                double chW = Measure(ctx, text, chsz) + S(14);
                if (cx + chW > cardW - pad) { cx = x0; y += chH + S(4); }

                (double r, double g, double b) = sev switch
                {
                    1 => (0.906, 0.298, 0.235),
                    2 => (0.945, 0.769, 0.059),
                    _ => (0.18, 0.8, 0.44)
                };

                Chip(cx, y, chW, chH, r, g, b, text, chsz);
                cx += chW + chGap;
            }

            // Advances past the last chip row, whether the chips took one row or several.
            yTop = y + chH + S(4);
        }

        if (data.QuizNum.Length > 0)
        {
            // Quiz items reuse data.Rows as option letter and answer text, so quiz cards skip the
            // key/value rows above and list them only here.
            foreach (var (k, v) in data.Rows)
            {
                double os = S(11.5), olh = S(18);
                // Each option gets a faint 15-unit circle holding its upper-cased letter, centred
                // horizontally, with the answer text wrapped to the right of it.
                ops.Add(new Op { T = "circle", X = x0, Y = yTop, W = S(15), H = S(15), R = 1, G = 1, B = 1, A = 0.07 });
                T(ctx, k.ToUpperInvariant(), x0 + S(15) / 2 - Measure(ctx, k.ToUpperInvariant(), os - S(2), true) / 2, yTop + S(2.5), os - S(2), 1, 0.7, 0.68, 0.64);
                foreach (string ln in Wrap(ctx, v, bodyW - S(22), os))
                {
                    T(ctx, ln, x0 + S(22), yTop + S(1), os, 0, 0.84, 0.81, 0.76);
                    yTop += olh;
                }
                yTop += S(2);
            }
        }

        if (data.Table.Count > 0)
        {
            // Column count comes from the longest row. Shorter rows just fill their leading
            // columns, and empty cells are skipped but still advance x.
            int cols = data.Table.Max(r => r.Length);
            double[] colW = new double[cols];
            double tsz = S(11), thk = S(19), cellPad = S(8);

            for (int r = 0; r < data.Table.Count; r++)
            {
                var row = data.Table[r];
                for (int c = 0; c < row.Length; c++)
                    colW[c] = Math.Max(colW[c], Measure(ctx, row[c], tsz, bold: r == 0) + cellPad);
            }

            double total = colW.Sum();
            // Columns are scaled proportionally to fit. For example, widths 150 and 250 (total
            // 400) in a bodyW of 300 are multiplied by 0.75, giving 112.5 and 187.5. Text itself
            // is not shrunk.
            if (total > bodyW)
            {
                for (int c = 0; c < cols; c++) colW[c] *= bodyW / total;
                total = bodyW;
            }

            for (int r = 0; r < data.Table.Count; r++)
            {
                var row = data.Table[r];
                double cxx = x0;

                for (int c = 0; c < row.Length; c++)
                {
                    if (row[c].Length > 0)
                        T(ctx, row[c], cxx, yTop, tsz, r == 0 ? 1 : 0,
                            r == 0 ? 0.91 : (c == 0 ? 0.6 : 0.84),
                            r == 0 ? 0.85 : (c == 0 ? 0.57 : 0.81),
                            r == 0 ? 0.65 : (c == 0 ? 0.52 : 0.76));
                    cxx += colW[c];
                }

                yTop += thk;
                // The divider under the header row is brighter (alpha 0.15) than the one between
                // body rows (0.05).
                ops.Add(new Op { T = "line", X = x0, Y = yTop - S(4), W = Math.Min(total, bodyW), H = 1, R = 1, G = 1, B = 1, A = r == 0 ? 0.15 : 0.05 });
            }

            yTop += S(4);
        }

        if (data.Meta.Length > 0)
        {
            double ms = S(11);
            double mw = Measure(ctx, data.Meta, ms);
            T(ctx, data.Meta, x0, yTop + S(4), ms, 0, 0.55, 0.51, 0.45);
            if (data.MetaHref.Length > 0)
                linkRects.Add((x0, yTop + S(2), mw, S(16), data.MetaHref));
            yTop += S(18);
        }

        // The decorations below are added after the body text, but they sit in the orb column or
        // thumbnail area, which the body never enters.
        if (data.Kind == "achv")
        {
            (double r, double g, double b) = BadgeColor(data.BadgeKind);
            Rect(pad, pad, S(40), S(40), 1, 1, 1, 0.05, 5);
            Rect(pad, pad, S(40), S(40), r, g, b, 0.35, 5, true);
            double ss = S(20);
            T(ctx, "★", pad + S(20) - Measure(ctx, "★", ss, true) / 2, pad + S(8), ss, 1, r, g, b);
        }

        if (data.Kind == "seal")
            ops.Add(new Op { T = "seal", X = pad, Y = pad, W = S(56), H = S(56), Str = data.SealGlyph });

        if (thumbW > 0)
            ops.Add(new Op { T = "img", X = cardW - pad - thumbW, Y = pad, W = thumbW, H = Math.Max(S(56), yTop - pad), Str = data.ImageUrl });

        if (data.QuizNum.Length > 0)
        {
            double qs = S(24);
            ops.Add(new Op { T = "circle", X = pad, Y = pad, W = qs, H = qs, R = 0.906, G = 0.298, B = 0.235, A = 0.15 });
            // Same circle drawn again with Size −1, which ComposeElements treats as a stroked
            // outline over the fill above.
            ops.Add(new Op { T = "circle", X = pad, Y = pad, W = qs, H = qs, R = 0.906, G = 0.298, B = 0.235, A = 0.4, Size = -1 });
            double ns = S(12);
            // Centres the number horizontally; ns*0.72 approximates the cap height so the baseline
            // placement looks vertically centred.
            T(ctx, data.QuizNum, pad + qs / 2 - Measure(ctx, data.QuizNum, ns, true) / 2, pad + qs / 2 - ns * 0.72, ns, 1, 0.906, 0.298, 0.235);
        }

        cardH = yTop + pad - S(2);
        // Keeps the card tall enough for the orb even when the body text is shorter than the orb.
        if (orbD > 0) cardH = Math.Max(cardH, pad + orbD + S(8));

        ops.Insert(0, new Op { T = "card", X = 0, Y = 0, W = cardW, H = cardH });

        // The whole-card link is added last. The hit-test loops stop at the first match, so a
        // title or meta link still wins when the pointer is over it.
        if (data.WholeHref.Length > 0)
            linkRects.Add((0, 0, cardW, cardH, data.WholeHref));
    }

    /// <summary>
    /// Fixed 150-unit-wide card: centred title lines, a 96-unit image box, then centred meta lines.
    /// maxW is not consulted.
    /// </summary>
    void LayoutPainting(Context ctx, double maxW)
    {
        cardW = S(150);
        double pad = S(8);
        double yy = pad;

        foreach (string ln in Wrap(ctx, data.Title, cardW - pad * 2, S(10)))
        {
            T(ctx, ln, pad + (cardW - pad * 2 - Measure(ctx, ln, S(10))) / 2, yy, S(10), 0, 0.75, 0.72, 0.68);
            yy += S(14);
        }

        double iw = cardW - pad * 2, ih = S(96);
        ops.Add(new Op { T = "img", X = pad, Y = yy, W = iw, H = ih, Str = data.ImageUrl });
        yy += ih + S(4);

        // Wrap returns one empty line for empty Meta, so an empty meta still adds a 12-unit line
        // to the height.
        foreach (string ln in Wrap(ctx, data.Meta, cardW - pad * 2, S(9)))
        {
            T(ctx, ln, pad + (cardW - pad * 2 - Measure(ctx, ln, S(9))) / 2, yy, S(9), 0, 0.50, 0.47, 0.43);
            yy += S(12);
        }

        cardH = yy + pad;
        ops.Insert(0, new Op { T = "card", X = 0, Y = 0, W = cardW, H = cardH });
    }

    /// <summary>
    /// A 3×3 recipe grid, an arrow, and an output box sized to the output text. Slots beyond
    /// data.Craft's count, or with an empty icon, show only the empty cell frame.
    /// </summary>
    void LayoutCraft(Context ctx, double maxW)
    {
        double cell = S(34);
        double gap = S(5);
        double pad = S(12);
        double gridW = cell * 3 + gap * 2;
        double outW = Measure(ctx, data.CraftOut, S(12), true) + S(24);

        // Natural width is the padding plus the grid, the gap before the arrow, the arrow and the
        // output box, capped at maxW. A narrow flow can therefore clip the output box on the
        // right.
        cardW = Math.Min(maxW, pad * 2 + gridW + S(20) + S(30) + outW + S(10));

        double x0 = pad, y0 = pad;
        for (int i = 0; i < 9; i++)
        {
            // Row-major slot placement: for example, i = 5 is column 2, row 1.
            double cx = x0 + (i % 3) * (cell + gap), cy = y0 + (i / 3) * (cell + gap);
            Rect(cx, cy, cell, cell, 0, 0, 0, 0.25, 3);
            Rect(cx, cy, cell, cell, 1, 1, 1, 0.10, 3, true);

            if (i < data.Craft.Count && data.Craft[i].icon.Length > 0)
                ops.Add(new Op { T = "img", X = cx + S(3), Y = cy + S(3), W = cell - S(6), H = cell - S(6), Str = data.Craft[i].icon });
        }

        double ax = x0 + gridW + S(20), ay = y0 + gridW / 2;
        T(ctx, "→", ax, ay - S(9), S(18), 1, 0.55, 0.53, 0.50);

        double ox = ax + S(30), oy = ay - S(14);
        Rect(ox, oy, outW, S(28), 0.945, 0.769, 0.059, 0.1, 5);
        Rect(ox, oy, outW, S(28), 0.945, 0.769, 0.059, 0.35, 5, true);
        T(ctx, data.CraftOut, ox + S(12), ay - S(7), S(12), 1, 0.945, 0.769, 0.059);

        cardH = pad * 2 + gridW;
        ops.Insert(0, new Op { T = "card", X = 0, Y = 0, W = cardW, H = cardH });
    }

    /// <summary>
    /// Badge kinds 1–7 map to fixed colours; any other kind, 0 included, falls back to a neutral
    /// grey.
    /// </summary>
    static (double r, double g, double b) BadgeColor(int kind) => kind switch
    {
        1 => (0.945, 0.769, 0.059),
        2 => (0.655, 0.545, 0.980),
        3 => (0.180, 0.800, 0.440),
        4 => (0.204, 0.596, 0.859),
        5 => (0.608, 0.349, 0.714),
        6 => (0.902, 0.494, 0.133),
        7 => (0.906, 0.298, 0.235),
        _ => (0.6, 0.58, 0.55)
    };

    // ---- RichTextComponentBase implementation ----

    public override EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
    {
        // Without a flow path, the layout assumes 600 scaled units of width. Two units are held
        // back from layout so the card's 1-pixel stroke is not cut off at the right edge.
        double maxW = flowPath != null && flowPath.Length > 0 ? flowPath[0].X2 - flowPath[0].X1 : S(600);
        Layout(maxW - 2);

        double pad = S(6);
        // When content already sits on this line, the card drops below that line's height before
        // adding its top spacing.
        double yy = lineY + (offsetX > 0 ? currentLineHeight : 0) + pad;

        bool floatLeft = data.Kind == "painting" || data.Kind == "stat";

        // Painting and stat cards float beside preceding content when they fit in the remaining
        // width, and report Continue so later content can follow to their right.
        if (floatLeft && offsetX + cardW <= maxW)
        {
            BoundsPerLine = new[] { new LineRectangled(offsetX, lineY + pad, cardW, cardH + pad) };
            nextOffsetX = offsetX + cardW + S(10);
            return EnumCalcBoundsResult.Continue;
        }

        // Otherwise the card starts at x 0. Floating kinds still leave room beside themselves and
        // report Split, while every other kind takes the whole line and forces a new one.
        BoundsPerLine = new[] { new LineRectangled(0, yy, cardW, cardH + pad) };
        nextOffsetX = floatLeft ? cardW + S(10) : 0;
        return floatLeft ? EnumCalcBoundsResult.Split : EnumCalcBoundsResult.Nextline;
    }

    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        foreach (var op in ops)
        {
            // Ops are stored relative to the card, so this needs BoundsPerLine from a prior
            // CalcBounds.
            double x = op.X + BoundsPerLine[0].X;
            double y = op.Y + BoundsPerLine[0].Y;

            switch (op.T)
            {
                case "card":
                    ArcanumGuiTheme.RoundedRectPath(ctx, x, y, op.W, op.H, S(8));
                    ctx.SetSourceRGBA(1, 1, 1, 0.035);
                    ctx.FillPreserve();
                    ctx.SetSourceRGBA(1, 1, 1, 0.09);
                    ctx.LineWidth = 1;
                    ctx.Stroke();
                    break;

                case "rr":
                    ArcanumGuiTheme.RoundedRectPath(ctx, x, y, op.W, op.H, S(op.Size));
                    ctx.SetSourceRGBA(op.R, op.G, op.B, op.A);
                    ctx.Fill();
                    break;

                case "sr":
                    ArcanumGuiTheme.RoundedRectPath(ctx, x, y, op.W, op.H, S(op.Size));
                    ctx.SetSourceRGBA(op.R, op.G, op.B, op.A);
                    ctx.LineWidth = 1;
                    ctx.Stroke();
                    break;

                case "circle":
                    ctx.Arc(x + op.W / 2, y + op.H / 2, op.W / 2, 0, 2 * Math.PI);
                    ctx.SetSourceRGBA(op.R, op.G, op.B, op.A);

                    // A negative Size marks a stroked outline; otherwise the circle is filled.
                    if (op.Size < 0) { ctx.LineWidth = 1; ctx.Stroke(); }
                    else ctx.Fill();
                    break;

                case "chip":
                    ArcanumGuiTheme.RoundedRectPath(ctx, x, y, op.W, op.H, S(3));
                    ctx.SetSourceRGBA(op.R, op.G, op.B, 0.10);
                    ctx.FillPreserve();
                    ctx.SetSourceRGBA(op.R, op.G, op.B, 0.40);
                    ctx.LineWidth = 1;
                    ctx.Stroke();

                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                    ctx.SetFontSize(op.Size);
                    ctx.SetSourceRGBA(op.R, op.G, op.B, 1);
                    // The text baseline sits 4.5 units above the chip bottom, and the 7-unit left
                    // inset matches half of the 14 units that Layout added to the measured width.
                    ctx.MoveTo(x + S(7), y + op.H - S(4.5));
                    ctx.ShowText(op.Text);
                    break;

                case "text":
                    ctx.SelectFontFace("sans-serif", op.Font == 2 ? FontSlant.Italic : FontSlant.Normal, op.Font == 1 ? FontWeight.Bold : FontWeight.Normal);
                    ctx.SetFontSize(op.Size);
                    ctx.SetSourceRGBA(op.R, op.G, op.B, op.A);
                    // Cairo draws text from its baseline, so adding the font size to the top
                    // coordinate makes op.Y behave as the top of the line.
                    ctx.MoveTo(x, y + op.Size);
                    ctx.ShowText(op.Text);
                    break;

                case "line":
                    ctx.SetSourceRGBA(op.R, op.G, op.B, op.A);
                    ctx.Rectangle(x, y, op.W, 1);
                    ctx.Fill();
                    break;

                case "img":
                    // An image that is not available yet is simply skipped, leaving its area
                    // empty.
                    ImageSurface sprite = SiteImageCache.Get(capi, op.Str);
                    if (sprite != null)
                    {
                        // Fits the sprite inside the box while keeping its aspect ratio, then
                        // centres it. For example, a 100×50 sprite in a 56×56 box scales by 0.56
                        // to 56×28 and is offset 14 units down.
                        double scale = Math.Min(op.W / sprite.Width, op.H / sprite.Height);
                        double rw = sprite.Width * scale, rh = sprite.Height * scale;
                        ctx.Save();
                        ctx.Translate(x + (op.W - rw) / 2, y + (op.H - rh) / 2);
                        ctx.Scale(scale, scale);
                        ctx.SetSourceSurface(sprite, 0, 0);
                        ctx.Paint();
                        ctx.Restore();
                    }
                    break;

                case "seal":
                    DrawSeal(ctx, x, y, op.W, op.Str);
                    break;
            }
        }
    }

    /// <summary>
    /// Draws a gradient diamond with a dark inner diamond at 62% of the radius, then a line glyph
    /// inside it. For s = 56: r = 28, ir ≈ 17.36, and the glyph radius gr ≈ 9.55. Unrecognised
    /// glyph names fall through to a narrow diamond.
    /// </summary>
    void DrawSeal(Context ctx, double x, double y, double s, string glyph)
    {
        double cx = x + s / 2, cy = y + s / 2, r = s / 2;

        LinearGradient grad = new LinearGradient(x, y, x + s, y + s);
        grad.AddColorStop(0, new Color(0.922, 0.937, 0.949, 1));
        grad.AddColorStop(0.5, new Color(0.55, 0.58, 0.60, 1));
        grad.AddColorStop(1, new Color(0.88, 0.90, 0.90, 1));

        ctx.MoveTo(cx, y);
        ctx.LineTo(x + s, cy);
        ctx.LineTo(cx, y + s);
        ctx.LineTo(x, cy);
        ctx.ClosePath();
        ctx.SetSource(grad);
        ctx.FillPreserve();
        ctx.SetSourceRGBA(0.95, 0.96, 0.965, 1);
        ctx.LineWidth = S(1.5);
        ctx.Stroke();

        double ir = r * 0.62;

        ctx.MoveTo(cx, cy - ir);
        ctx.LineTo(cx + ir, cy);
        ctx.LineTo(cx, cy + ir);
        ctx.LineTo(cx - ir, cy);
        ctx.ClosePath();
        ctx.SetSourceRGBA(0.06, 0.07, 0.07, 0.9);
        ctx.FillPreserve();
        ctx.SetSourceRGBA(0.75, 0.77, 0.8, 0.6);
        ctx.LineWidth = 1;
        ctx.Stroke();

        ctx.SetSourceRGBA(0.95, 0.96, 0.965, 0.9);
        ctx.LineWidth = S(1.8);
        // Round caps and a fixed light colour apply to every glyph stroke below; fireskull's
        // filled dot uses this same colour.
        ctx.LineCap = LineCap.Round;
        double gr = ir * 0.55;

        switch (glyph)
        {
            case "sun":
                ctx.Arc(cx, cy, gr * 0.55, 0, 2 * Math.PI);
                ctx.Stroke();
                // Eight ray segments, 45° apart, reaching from 75% of gr out to gr, around a small
                // ring.
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    ctx.MoveTo(cx + Math.Cos(a) * gr * 0.75, cy + Math.Sin(a) * gr * 0.75);
                    ctx.LineTo(cx + Math.Cos(a) * gr, cy + Math.Sin(a) * gr);
                }
                ctx.Stroke();
                break;

            case "flame":
            case "fireskull":
                ctx.MoveTo(cx, cy - gr);
                ctx.CurveTo(cx + gr, cy - gr * 0.1, cx + gr * 0.7, cy + gr * 0.7, cx, cy + gr);
                ctx.CurveTo(cx - gr * 0.7, cy + gr * 0.7, cx - gr, cy - gr * 0.1, cx, cy - gr);
                ctx.Stroke();
                if (glyph == "fireskull")
                {
                    ctx.Arc(cx, cy + gr * 0.15, gr * 0.28, 0, 2 * Math.PI);
                    ctx.Fill();
                }
                break;

            case "shield":
            case "oath":
                ctx.MoveTo(cx - gr * 0.7, cy - gr * 0.6);
                ctx.LineTo(cx + gr * 0.7, cy - gr * 0.6);
                ctx.LineTo(cx + gr * 0.7, cy + gr * 0.1);
                ctx.LineTo(cx, cy + gr);
                ctx.LineTo(cx - gr * 0.7, cy + gr * 0.1);
                ctx.ClosePath();
                ctx.Stroke();
                break;

            case "sword":
                ctx.MoveTo(cx - gr * 0.7, cy + gr * 0.7);
                ctx.LineTo(cx + gr * 0.7, cy - gr * 0.7);
                ctx.Stroke();
                ctx.MoveTo(cx - gr * 0.35, cy + gr * 0.3);
                ctx.LineTo(cx - gr * 0.05, cy + gr * 0.7);
                ctx.Stroke();
                break;

            default:
                ctx.MoveTo(cx, cy - gr);
                ctx.LineTo(cx + gr * 0.5, cy);
                ctx.LineTo(cx, cy + gr);
                ctx.LineTo(cx - gr * 0.5, cy);
                ctx.ClosePath();
                ctx.Stroke();
                break;
        }
    }

    /// <summary>
    /// Cursor changes only while the pointer is inside a link rectangle; elsewhere it clears the
    /// cursor the constructor may have set.
    /// </summary>
    public override void OnMouseMove(MouseEvent args)
    {
        bool over = false;

        foreach (var (x, y, w, h, _) in linkRects)
        {
            if (args.X >= x + BoundsPerLine[0].X && args.X <= x + w + BoundsPerLine[0].X && args.Y >= y + BoundsPerLine[0].Y && args.Y <= y + h + BoundsPerLine[0].Y)
            { over = true; break; }
        }

        MouseOverCursor = over ? "linkselect" : null;
    }

    bool down;

    /// <summary>
    /// Records only whether the press landed on a link; which link it was is not kept.
    /// </summary>
    public override void OnMouseDown(MouseEvent args)
    {
        down = false;
        foreach (var (x, y, w, h, _) in linkRects)
        {
            if (args.X >= x + BoundsPerLine[0].X && args.X <= x + w + BoundsPerLine[0].X && args.Y >= y + BoundsPerLine[0].Y && args.Y <= y + h + BoundsPerLine[0].Y)
            { down = true; break; }
        }
    }

    /// <summary>
    /// Navigates to the first link rectangle containing the release point, only after a press that
    /// started on a link. The navigation is queued on the main thread, and the event is marked
    /// handled.
    /// </summary>
    public override void OnMouseUp(MouseEvent args)
    {
        if (!down) return;
        down = false;

        foreach (var (x, y, w, h, href) in linkRects)
        {
            if (args.X >= x + BoundsPerLine[0].X && args.X <= x + w + BoundsPerLine[0].X && args.Y >= y + BoundsPerLine[0].Y && args.Y <= y + h + BoundsPerLine[0].Y)
            {
                args.Handled = true;
                ICoreClientAPI api = capi;
                // The api and href are copied into locals so the queued lambda captures their
                // values as of this click.
                string target = href;

                api.Event.EnqueueMainThreadTask(() => GuiDialogSiteReader.Navigate(api, target), "sitecontent-nav");
                return;
            }
        }
    }

    /// <summary>
    /// Reports use of the cursor only while it is set to the link cursor, meaning a link is hovered
    /// or an href exists and the mouse has not moved yet.
    /// </summary>
    public override bool UseMouseOverCursor(ElementBounds richtextBounds) => MouseOverCursor == "linkselect";
    public override void RenderInteractiveElements(float deltaTime, double renderX, double renderY, double renderZ) { }
}
