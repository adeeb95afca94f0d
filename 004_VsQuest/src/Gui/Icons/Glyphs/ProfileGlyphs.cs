/*
 * Draws named silhouette icons into a Cairo context and turns emoji or names into those icon keys.
 * A caller usually passes an icon string to Resolve, which strips the emoji presentation selector
 * and returns a glyph key. That key then goes to Draw along with a centre and a radius. Draw looks
 * up the key's path builder in the case-insensitive table, sets up the transform and even-odd
 * fill, lets the builder append subpaths through the shared helpers, and fills them all at once.
 * Subpaths that sit inside or overlap other subpaths come out as holes because of the even-odd
 * rule.
 */
using System;
using System.Collections.Generic;

namespace VsQuest.Gui.Icons.Glyphs
{
    /// <summary>
    /// Vector icons for the character-profile screens, drawn with Cairo.
    ///
    /// All shapes are built in a unit coordinate space (roughly -1..1, y down) around the origin and
    /// transformed in one place, then filled with the ambient source.
    /// </summary>
    public static class ProfileGlyphs
    {
        /// <summary>
        /// Switch for the vector silhouettes; defaults to on.
        /// </summary>
        public static bool SilhouetteEnabled { get; set; } = true;

        /// <summary>Whether <paramref name="name"/> is a glyph already in the canonical vector set.</summary>
        public static bool Has(string name) => name is not null && glyphs.ContainsKey(name);

        /// <summary>
        /// Maps glyph names to path builders. OrdinalIgnoreCase means "Eye", "EYE" and "eye" find
        /// the same entry in both Has and Draw. Each builder assumes Draw has already scaled the
        /// context so that one unit equals the requested radius. A new icon needs a builder here.
        /// For emoji support it also needs an entry in the emoji table whose value matches one of
        /// these keys.
        /// </summary>
        private static readonly Dictionary<string, Action<Cairo.Context>> glyphs = new(StringComparer.OrdinalIgnoreCase)
        {
            ["eye"] = Eye,
            ["skull"] = Skull,
            ["scroll"] = Scroll,
            ["medal"] = Medal,
            ["trophy"] = Trophy,
            ["rune"] = Rune,
            ["crown"] = Crown,
            ["book"] = Book,
            ["hourglass"] = Hourglass,
            ["tombstone"] = Tombstone,
            ["banner"] = Banner,
            ["paw"] = Paw,
            ["globe"] = Globe,
            ["podium"] = Podium,
            ["urn"] = Urn,
            ["crate"] = Crate,
            ["mug"] = Mug,
            ["swords"] = Swords,
            ["dagger"] = Dagger,
            ["hammer"] = Hammer,
            ["tornado"] = Tornado,
            ["sparkle"] = Sparkle,
            ["star"] = Star,
            ["people"] = People,
            ["person"] = Person,
            ["bag"] = Bag,
            ["sun"] = Sun,
            ["shield"] = Shield,
            ["vortex"] = Vortex,
            ["bell"] = Bell,
            ["gear"] = Gear,
            ["bolt"] = Bolt,
            ["burst"] = Burst,
            ["gem"] = Gem,
            ["shirt"] = Shirt,
            ["bow"] = Bow,
            ["dice"] = Dice,
            ["plate"] = Plate,
            ["heart"] = Heart,
            ["drop"] = Drop,
            ["cross"] = Cross,
            ["scales"] = Scales,
            ["stopwatch"] = Stopwatch,
            ["bug"] = Bug,
            ["flask"] = Flask,
            ["snowflake"] = Snowflake,
            ["tooth"] = Tooth,
            ["brick"] = Brick,
            ["candle"] = Candle,
            ["fang"] = Fang,
            ["question"] = Question,
            ["check"] = Check,
        };

        /// <summary>
        /// Resolve an icon string: exact canonical name -> itself; mapped emoji/keyword -> its glyph;
        /// null when nothing fits.
        /// </summary>
        public static string Resolve(string icon)
        {
            // Null, empty and whitespace-only input returns null before any lookup, so the Replace
            // below never sees null.
            if (string.IsNullOrWhiteSpace(icon)) return null;
            // U+FE0F is the emoji presentation selector. Removing it lets "❤" followed by the
            // selector match the bare "❤" key, because the emoji table's keys carry no selector.
            string s = icon.Replace("\uFE0F", "").Trim();

            // A canonical name resolves to the trimmed input exactly as typed, not to the
            // lowercase key. For example, "Skull" returns "Skull", which Draw still accepts
            // because the glyph table ignores case.
            if (glyphs.ContainsKey(s)) return s;
            // The emoji table uses the default ordinal comparer, so keys must match character for
            // character once the selector is gone. A hit returns a lowercase glyph key, such as
            // "skull" for "💀".
            if (emoji.TryGetValue(s, out string g)) return g;

            // keyword fallback, so an unmapped glyph with a known word still resolves.
            if (s.Contains("candle")) return "candle";
            // This line is reached only when no table matched. The Contains check above is ordinal
            // and case-sensitive, so "candles" resolves to "candle" but "Candles" ends here as
            // null.
            return null;
        }

        /// <summary>Draw glyph <paramref name="name"/> centred at (cx,cy) with radius <paramref name="r"/>.</summary>
        public static bool Draw(Cairo.Context ctx, string name, double cx, double cy, double r)
        {
            // Null or unknown names return false before Save, so a false result means the context
            // was not touched at all.
            if (name == null || !glyphs.TryGetValue(name, out Action<Cairo.Context> p)) return false;
            // Save pairs with the Restore at the end, so the translate, scale, fill rule, caps and
            // joins set here do not carry into the caller's later drawing.
            ctx.Save();
            ctx.Translate(cx, cy);
            // After Translate and Scale, a glyph point (x, y) lands at (cx + x·r, cy + y·r). With
            // r = 20, the glyph coordinate 0.95 sits 19 units right of the centre.
            ctx.Scale(r, r);
            // Clearing the path first stops an unfinished path left by the caller from being
            // filled along with the glyph.
            ctx.NewPath();
            // Even-odd filling is what turns nested subpaths into holes. In Eye the lens is
            // filled, the 0.36 iris circle inside it is empty, and the 0.17 pupil inside that is
            // filled again.
            ctx.FillRule = Cairo.FillRule.EvenOdd;
            ctx.LineCap = Cairo.LineCap.Round;
            ctx.LineJoin = Cairo.LineJoin.Round;
            p(ctx);
            // One Fill covers every subpath the builder appended and also clears the path.
            ctx.Fill();
            ctx.Restore();
            return true;
        }

        // ---------- path helpers ----------

        private static void Circle(Cairo.Context c, double x, double y, double r)
        {
            // NewSubPath stops Arc from adding a connecting line from the previous subpath's end
            // to the circle's start point.
            c.NewSubPath();
            c.Arc(x, y, r, 0, Math.PI * 2);
            c.ClosePath();
        }

        /// <summary>
        /// Cairo stores path points in device space as they are added. The temporary Translate and
        /// Scale therefore stretch the unit circle into an rx by ry ellipse, and Restore undoes
        /// only the transform while the ellipse stays in the path. For example, rx = 0.20 and ry =
        /// 0.22 in Skull give eye sockets slightly taller than wide.
        /// </summary>
        private static void Ellipse(Cairo.Context c, double x, double y, double rx, double ry)
        {
            c.Save();
            c.Translate(x, y);
            c.Scale(rx, ry);
            c.NewSubPath();
            c.Arc(0, 0, 1, 0, Math.PI * 2);
            c.ClosePath();
            c.Restore();
        }

        /// <summary>
        /// Width and height are measured from the top-left corner (x, y). So Rect(c, -0.70, 0.55,
        /// 1.40, 0.22) spans x from -0.70 to 0.70 and y from 0.55 to 0.77.
        /// </summary>
        private static void Rect(Cairo.Context c, double x, double y, double w, double h)
        {
            c.NewSubPath();
            c.Rectangle(x, y, w, h);
            c.ClosePath();
        }

        /// <summary>
        /// Traces the four corner arcs clockwise on screen, starting at the top-right corner. Each
        /// Arc adds a straight line from the previous arc's end, and those lines form the edges.
        /// The radius should be at most half the width and half the height. Tornado uses r = 0.13
        /// with h = 0.26, so the short ends become full semicircles.
        /// </summary>
        private static void RRect(Cairo.Context c, double x, double y, double w, double h, double r)
        {
            c.NewSubPath();
            c.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
            c.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
            c.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
            c.Arc(x + r, y + r, r, Math.PI, Math.PI * 1.5);
            c.ClosePath();
        }

        /// <summary>
        /// Takes flat x, y pairs: the first pair starts the subpath, each later pair adds an edge,
        /// and ClosePath joins back to the start. The array needs at least one pair and an even
        /// length, otherwise the p[i + 1] read runs past the end and throws.
        /// </summary>
        private static void Poly(Cairo.Context c, params double[] p)
        {
            c.NewSubPath();
            c.MoveTo(p[0], p[1]);
            for (int i = 2; i < p.Length; i += 2) c.LineTo(p[i], p[i + 1]);
            c.ClosePath();
        }

        /// <summary>A thick line from (x1,y1) to (x2,y2) as a quad plus round caps.</summary>
        private static void Bar(Cairo.Context c, double x1, double y1, double x2, double y2, double w)
        {
            double dx = x2 - x1, dy = y2 - y1, len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length bar would divide by zero below, so it adds no subpath at all.
            if (len < 1e-6) return;
            // (nx, ny) is the direction turned a quarter turn and scaled to half the width. For a
            // bar from (0, 0) to (1, 0) with w = 0.2: dx = 1 and dy = 0, so nx = 0 and ny = 0.1,
            // and the edges run along y = 0.1 and y = -0.1.
            double nx = -dy / len * w / 2, ny = dx / len * w / 2;
            // a is the direction angle, which lets each cap start and end exactly on the bar's
            // edges. In the example a = 0, so the end cap runs from π/2 at (1, 0.1) through (1.1,
            // 0) to -π/2 at (1, -0.1).
            double a = Math.Atan2(dy, dx);
            c.NewSubPath();
            c.MoveTo(x1 + nx, y1 + ny);
            c.LineTo(x2 + nx, y2 + ny);
            // This is the end cap, a half-circle turning from one side to the other. ArcNegative
            // turns in the negative direction, so each cap passes round the outer end of the bar.
            c.ArcNegative(x2, y2, w / 2, a + Math.PI / 2, a - Math.PI / 2);
            c.LineTo(x1 - nx, y1 - ny);
            // The start cap begins at a - π/2, where the opposite edge ends. Its end angle is
            // written 2π lower so that it is below the start and the negative sweep is exactly
            // half a turn through a - π. In the example it passes (-0.1, 0) and ends at (0, 0.1),
            // the first point.
            c.ArcNegative(x1, y1, w / 2, a - Math.PI / 2, a + Math.PI / 2 - Math.PI * 2);
            c.ClosePath();
        }

        /// <summary>
        /// Emits 2n points that alternate between the outer radius ro (even i) and the inner radius
        /// ri (odd i), stepping π/n each time, so the star has n points. With n = 5 the step is
        /// 36°. The default rot = -π/2 puts the first outer point straight above the centre,
        /// because y grows downward.
        /// </summary>
        private static void StarPath(Cairo.Context c, double x, double y, double ro, double ri, int n, double rot = -Math.PI / 2)
        {
            c.NewSubPath();
            for (int i = 0; i < n * 2; i++)
            {
                double rr = i % 2 == 0 ? ro : ri;
                double a = rot + i * Math.PI / n;
                double px = x + Math.Cos(a) * rr, py = y + Math.Sin(a) * rr;
                if (i == 0) c.MoveTo(px, py); else c.LineTo(px, py);
            }
            c.ClosePath();
        }

        // ---------- glyphs ----------

        private static void Eye(Cairo.Context c)
        {
            // The two Béziers mirror each other across y = 0 and form a lens from x = -0.95 to
            // 0.95.
            c.NewSubPath();
            c.MoveTo(-0.95, 0);
            c.CurveTo(-0.5, -0.62, 0.5, -0.62, 0.95, 0);
            c.CurveTo(0.5, 0.62, -0.5, 0.62, -0.95, 0);
            c.ClosePath();
            Circle(c, 0, 0, 0.36);
            Circle(c, 0, 0, 0.17);
        }

        /// <summary>
        /// The outline is one closed subpath: a domed cranium, then cheeks narrowing into a jaw
        /// block from y = 0.45 to 0.85. The eye ellipses, nose triangle and two tooth gaps all lie
        /// inside it, so they are cut out.
        /// </summary>
        private static void Skull(Cairo.Context c)
        {
            c.NewSubPath();
            c.MoveTo(-0.72, 0.05);
            c.CurveTo(-0.80, -0.95, 0.80, -0.95, 0.72, 0.05);
            c.CurveTo(0.70, 0.30, 0.50, 0.35, 0.45, 0.45);
            c.LineTo(0.45, 0.85); c.LineTo(-0.45, 0.85); c.LineTo(-0.45, 0.45);
            c.CurveTo(-0.50, 0.35, -0.70, 0.30, -0.72, 0.05);
            c.ClosePath();
            Ellipse(c, -0.30, -0.12, 0.20, 0.22);
            Ellipse(c, 0.30, -0.12, 0.20, 0.22);
            Poly(c, 0, 0.18, -0.10, 0.36, 0.10, 0.36);
            Rect(c, -0.20, 0.58, 0.10, 0.27);
            Rect(c, 0.10, 0.58, 0.10, 0.27);
        }

        /// <summary>
        /// The roll ellipses are centred on the sheet's top-left and bottom-right corners. The part
        /// of each that overlaps the sheet becomes empty and the rest is filled. The three text
        /// lines are holes, and the last one is shorter.
        /// </summary>
        private static void Scroll(Cairo.Context c)
        {
            RRect(c, -0.6, -0.72, 1.2, 1.44, 0.1);
            Ellipse(c, -0.6, -0.72, 0.18, 0.12);
            Ellipse(c, 0.6, 0.72, 0.18, 0.12);
            Rect(c, -0.38, -0.40, 0.76, 0.10);
            Rect(c, -0.38, -0.12, 0.76, 0.10);
            Rect(c, -0.38, 0.16, 0.50, 0.10);
        }

        /// <summary>
        /// The two ribbon quads mirror each other. The star lies wholly inside the 0.60 disc, so it
        /// is cut out of it.
        /// </summary>
        private static void Medal(Cairo.Context c)
        {
            Poly(c, -0.5, -0.95, -0.15, -0.95, 0.05, -0.30, -0.25, -0.20);
            Poly(c, 0.5, -0.95, 0.15, -0.95, -0.05, -0.30, 0.25, -0.20);
            Circle(c, 0, 0.30, 0.60);
            StarPath(c, 0, 0.32, 0.34, 0.15, 5);
        }

        /// <summary>
        /// Each handle is a ring, because the 0.14 circle sits inside the 0.28 circle around the
        /// same centre.
        /// </summary>
        private static void Trophy(Cairo.Context c)
        {
            c.NewSubPath();
            c.MoveTo(-0.55, -0.85); c.LineTo(0.55, -0.85);
            c.CurveTo(0.55, -0.10, 0.30, 0.20, 0.12, 0.22);
            c.LineTo(0.12, 0.50); c.LineTo(0.40, 0.62); c.LineTo(0.40, 0.85);
            c.LineTo(-0.40, 0.85); c.LineTo(-0.40, 0.62); c.LineTo(-0.12, 0.50);
            c.LineTo(-0.12, 0.22);
            c.CurveTo(-0.30, 0.20, -0.55, -0.10, -0.55, -0.85);
            c.ClosePath();
            Circle(c, -0.66, -0.45, 0.28); Circle(c, -0.66, -0.45, 0.14);
            Circle(c, 0.66, -0.45, 0.28); Circle(c, 0.66, -0.45, 0.14);
        }

        /// <summary>
        /// The stave and its two branches lie inside the hexagon and are cut out of it.
        /// </summary>
        private static void Rune(Cairo.Context c)
        {
            Poly(c, 0, -0.95, 0.82, -0.48, 0.82, 0.48, 0, 0.95, -0.82, 0.48, -0.82, -0.48);
            Poly(c, -0.08, -0.55, 0.08, -0.55, 0.08, 0.55, -0.08, 0.55);
            Poly(c, 0.08, -0.35, 0.40, -0.60, 0.48, -0.48, 0.08, -0.15);
            Poly(c, -0.08, 0.05, -0.40, -0.20, -0.48, -0.08, -0.08, 0.25);
        }

        /// <summary>
        /// Three of the 0.13 circles sit above the crown's points. The circle at (0, 0.12) spans y
        /// from -0.01 to 0.25, inside the body, so it becomes a hole.
        /// </summary>
        private static void Crown(Cairo.Context c)
        {
            Poly(c, -0.85, -0.35, -0.45, 0.05, 0, -0.65, 0.45, 0.05, 0.85, -0.35,
                 0.70, 0.45, -0.70, 0.45);
            Rect(c, -0.70, 0.55, 1.40, 0.22);
            Circle(c, -0.85, -0.50, 0.13);
            Circle(c, 0, -0.80, 0.13);
            Circle(c, 0.85, -0.50, 0.13);
            Circle(c, 0, 0.12, 0.13);
        }

        /// <summary>
        /// The 0.08-wide spine strip lies inside the open-book outline and is cut out, which
        /// separates the two pages.
        /// </summary>
        private static void Book(Cairo.Context c)
        {
            c.NewSubPath();
            c.MoveTo(0, -0.60);
            c.CurveTo(-0.30, -0.80, -0.70, -0.80, -0.92, -0.65);
            c.LineTo(-0.92, 0.70);
            c.CurveTo(-0.70, 0.55, -0.30, 0.55, 0, 0.75);
            c.CurveTo(0.30, 0.55, 0.70, 0.55, 0.92, 0.70);
            c.LineTo(0.92, -0.65);
            c.CurveTo(0.70, -0.80, 0.30, -0.80, 0, -0.60);
            c.ClosePath();
            Rect(c, -0.04, -0.55, 0.08, 1.25);
        }

        /// <summary>
        /// The caps are separate bars. The glass pinches to a neck 0.24 wide at y = 0, and the
        /// upper quad inside it becomes a hole.
        /// </summary>
        private static void Hourglass(Cairo.Context c)
        {
            Rect(c, -0.70, -0.95, 1.40, 0.18);
            Rect(c, -0.70, 0.77, 1.40, 0.18);
            c.NewSubPath();
            c.MoveTo(-0.55, -0.77); c.LineTo(0.55, -0.77);
            c.CurveTo(0.55, -0.30, 0.12, -0.15, 0.12, 0);
            c.CurveTo(0.12, 0.15, 0.55, 0.30, 0.55, 0.77);
            c.LineTo(-0.55, 0.77);
            c.CurveTo(-0.55, 0.30, -0.12, 0.15, -0.12, 0);
            c.CurveTo(-0.12, -0.15, -0.55, -0.30, -0.55, -0.77);
            c.ClosePath();
            Poly(c, -0.40, -0.65, 0.40, -0.65, 0.10, -0.20, -0.10, -0.20);
        }

        /// <summary>
        /// Cairo's Arc raises an end angle below the start by 2π, so π to 0 sweeps through 3π/2 and
        /// forms a rounded top above y = -0.30. The base slab overlaps the stone's bottom from y =
        /// 0.72 to 0.75.
        /// </summary>
        private static void Tombstone(Cairo.Context c)
        {
            c.NewSubPath();
            c.MoveTo(-0.6, 0.75); c.LineTo(-0.6, -0.30);
            c.Arc(0, -0.30, 0.6, Math.PI, 0);
            c.LineTo(0.6, 0.75);
            c.ClosePath();
            Rect(c, -0.9, 0.72, 1.80, 0.20);
            Rect(c, -0.07, -0.60, 0.14, 0.75);
            Rect(c, -0.30, -0.38, 0.60, 0.14);
        }

        private static void Banner(Cairo.Context c)
        {
            // The pole is a thin bar. The flag starts at its right edge, x = -0.58, and has a
            // notch pointing in to x = 0.55.
            Rect(c, -0.72, -0.95, 0.14, 1.9);
            Poly(c, -0.58, -0.85, 0.85, -0.85, 0.55, -0.45, 0.85, -0.05, -0.58, -0.05);
        }

        private static void Paw(Cairo.Context c)
        {
            // One large pad ellipse below, then four toe ellipses in mirrored pairs.
            Ellipse(c, 0, 0.35, 0.50, 0.42);
            Ellipse(c, -0.62, -0.10, 0.19, 0.25);
            Ellipse(c, 0.62, -0.10, 0.19, 0.25);
            Ellipse(c, -0.26, -0.55, 0.19, 0.26);
            Ellipse(c, 0.26, -0.55, 0.19, 0.26);
        }

        private static void Globe(Cairo.Context c)
        {
            // The four shapes are stacked around the centre, so the fill flips at every edge. Near
            // the centre all four overlap and the area is empty. Between x = 0.72 and the rim only
            // the circle encloses, so that area is filled.
            Circle(c, 0, 0, 0.9);
            Ellipse(c, 0, 0, 0.35, 0.9);
            Rect(c, -0.9, -0.05, 1.8, 0.1);
            Ellipse(c, 0, 0, 0.72, 0.9);
        }

        private static void Urn(Cairo.Context c)
        {
            // The lid sits on top, with its bottom at -0.79 where the neck begins. The band from y
            // = 0 to 0.1 lies inside the body and shows as an empty stripe.
            Rect(c, -0.35, -0.95, 0.7, 0.16);
            c.NewSubPath();
            c.MoveTo(-0.25, -0.79); c.LineTo(0.25, -0.79);
            c.CurveTo(0.25, -0.55, 0.75, -0.35, 0.72, 0.15);
            c.CurveTo(0.70, 0.55, 0.35, 0.70, 0.30, 0.72);
            c.LineTo(0.40, 0.95); c.LineTo(-0.40, 0.95);
            c.LineTo(-0.30, 0.72);
            c.CurveTo(-0.35, 0.70, -0.70, 0.55, -0.72, 0.15);
            c.CurveTo(-0.75, -0.35, -0.25, -0.55, -0.25, -0.79);
            c.ClosePath();
            Rect(c, -0.55, 0, 1.10, 0.1);
        }

        private static void Crate(Cairo.Context c)
        {
            // Both panels lie inside the frame and are empty. Where the plank crosses a panel,
            // three shapes overlap and the plank is filled again, giving a solid centre board.
            Rect(c, -0.85, -0.70, 1.70, 1.45);
            Rect(c, -0.70, -0.55, 1.40, 0.55);
            Rect(c, -0.70, 0.12, 1.40, 0.48);
            Rect(c, -0.12, -0.55, 0.24, 1.15);
        }

        private static void Mug(Cairo.Context c)
        {
            // The handle is a half-disc of radius 0.42 with a 0.22 half-disc inside it, leaving a
            // band 0.20 wide. The foam circles sit across the top edge at y = -0.55, and the two
            // thin stripes are cut out of the body.
            RRect(c, -0.70, -0.55, 1.05, 1.45, 0.1);
            c.NewSubPath();
            c.Arc(0.38, 0.15, 0.42, -Math.PI / 2, Math.PI / 2);
            c.ClosePath();
            c.NewSubPath();
            c.Arc(0.38, 0.15, 0.22, -Math.PI / 2, Math.PI / 2);
            c.ClosePath();
            Circle(c, -0.50, -0.62, 0.22);
            Circle(c, -0.15, -0.72, 0.26);
            Circle(c, 0.20, -0.62, 0.22);
            Rect(c, -0.50, -0.30, 0.12, 1.0);
            Rect(c, -0.12, -0.30, 0.12, 1.0);
        }

        private static void Swords(Cairo.Context c)
        {
            // Two blades cross from corner to corner. The shorter bars lie perpendicular across
            // their lower ends as guards, and the circles at (±0.82, 0.82) are pommels.
            Bar(c, -0.75, -0.75, 0.55, 0.55, 0.20);
            Bar(c, 0.75, -0.75, -0.55, 0.55, 0.20);
            Bar(c, 0.28, 0.72, 0.72, 0.28, 0.16);
            Bar(c, -0.28, 0.72, -0.72, 0.28, 0.16);
            Circle(c, 0.82, 0.82, 0.14);
            Circle(c, -0.82, 0.82, 0.14);
        }

        private static void Dagger(Cairo.Context c)
        {
            // Blade tip at the top, then the guard, the grip and a pommel circle at the bottom.
            Poly(c, 0, -0.98, 0.18, -0.70, 0.14, 0.20, -0.14, 0.20, -0.18, -0.70);
            RRect(c, -0.5, 0.2, 1.0, 0.16, 0.06);
            Rect(c, -0.09, 0.36, 0.18, 0.42);
            Circle(c, 0, 0.86, 0.14);
        }

        private static void Hammer(Cairo.Context c)
        {
            // The handle is a Bar. The head is a rounded rectangle built in a frame moved to
            // (0.35, -0.45) and turned π/4. Like Ellipse, this relies on the path staying in
            // device space after Restore drops the rotation.
            Bar(c, -0.65, 0.80, 0.25, -0.10, 0.20);
            c.Save();
            c.Translate(0.35, -0.45);
            c.Rotate(Math.PI / 4);
            RRect(c, -0.6, -0.22, 1.2, 0.44, 0.06);
            c.Restore();
        }

        private static void Tornado(Cairo.Context c)
        {
            // Five bars narrow and shift right going down. Each corner radius is half its bar's
            // height, so every end is a full semicircle.
            RRect(c, -0.90, -0.90, 1.80, 0.26, 0.13);
            RRect(c, -0.70, -0.50, 1.40, 0.24, 0.12);
            RRect(c, -0.45, -0.12, 1.00, 0.22, 0.11);
            RRect(c, -0.20, 0.25, 0.65, 0.20, 0.10);
            RRect(c, 0.00, 0.60, 0.35, 0.18, 0.09);
        }

        private static void Sparkle(Cairo.Context c)
        {
            // These are four-point stars, with the inner radius about a quarter of the outer to
            // give thin rays. With n = 4 and the default rotation, the points face up, right, down
            // and left.
            StarPath(c, -0.15, 0.10, 0.80, 0.20, 4);
            StarPath(c, 0.60, -0.60, 0.35, 0.10, 4);
            StarPath(c, 0.60, 0.65, 0.25, 0.07, 4);
        }

        /// <summary>
        /// The centre is lowered to y = 0.06 so the lower points, at 0.06 + 0.95·sin 54° ≈ 0.83,
        /// and the top point at -0.89 both stay within the unit box.
        /// </summary>
        private static void Star(Cairo.Context c) => StarPath(c, 0, 0.06, 0.95, 0.40, 5);

        private static void People(Cairo.Context c)
        {
            // Two heads and two half-disc shoulders on y = 0.55. The shoulders overlap between x =
            // -0.12 and 0.12, and even-odd leaves that overlap empty.
            Circle(c, -0.38, -0.42, 0.26);
            Circle(c, 0.38, -0.42, 0.26);
            c.NewSubPath();
            c.Arc(-0.38, 0.55, 0.50, Math.PI, 0);
            c.ClosePath();
            c.NewSubPath();
            c.Arc(0.38, 0.55, 0.50, Math.PI, 0);
            c.ClosePath();
        }

        private static void Person(Cairo.Context c)
        {
            // The body is a half-disc of radius 0.75 on y = 0.85, so it reaches up to y = 0.10,
            // just below the head's lowest point at y = -0.10.
            Circle(c, 0, -0.45, 0.35);
            c.NewSubPath();
            c.Arc(0, 0.85, 0.75, Math.PI, 0);
            c.ClosePath();
        }

        private static void Bag(Cairo.Context c)
        {
            // The handle is an outer rounded rectangle with a smaller one inside it, forming a
            // loop. The thin rounded strip across the body is cut out.
            RRect(c, -0.70, -0.35, 1.40, 1.25, 0.25);
            RRect(c, -0.35, -0.85, 0.70, 0.55, 0.20);
            RRect(c, -0.20, -0.72, 0.40, 0.37, 0.10);
            RRect(c, -0.45, 0.10, 0.90, 0.12, 0.05);
        }

        private static void Sun(Cairo.Context c)
        {
            // Eight rays at π/4 steps run from radius 0.62 to 0.90. Bar's round caps add w/2 =
            // 0.07 at each end, so the rays reach 0.97 and leave a gap of about 0.10 after the
            // 0.45 disc.
            Circle(c, 0, 0, 0.45);
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4;
                Bar(c, Math.Cos(a) * 0.62, Math.Sin(a) * 0.62,
                    Math.Cos(a) * 0.90, Math.Sin(a) * 0.90, 0.14);
            }
        }

        private static void Shield(Cairo.Context c)
        {
            // The four Béziers mirror about x = 0, from the top notch down to the point at y =
            // 0.95. The two strips are cut out, and their crossing, enclosed three times, is
            // filled again.
            c.NewSubPath();
            c.MoveTo(0, -0.95);
            c.CurveTo(0.35, -0.72, 0.65, -0.75, 0.80, -0.72);
            c.CurveTo(0.85, 0.10, 0.55, 0.65, 0, 0.95);
            c.CurveTo(-0.55, 0.65, -0.85, 0.10, -0.80, -0.72);
            c.CurveTo(-0.65, -0.75, -0.35, -0.72, 0, -0.95);
            c.ClosePath();
            Poly(c, -0.06, -0.70, 0.06, -0.70, 0.06, 0.70, -0.06, 0.70);
            Poly(c, -0.60, -0.15, 0.60, -0.15, 0.60, -0.03, -0.60, -0.03);
        }

        private static void Vortex(Cairo.Context c)
        {
            // Ring i has outer radius 0.30 + 0.28·i, giving 0.30, 0.58 and 0.86, and a band 0.14
            // thick. The band is traced forward on the outer arc and back on the inner one. Each
            // band spans 1.35π and starts 2.1 rad further round than the last, so the gaps are
            // staggered.
            for (int i = 0; i < 3; i++)
            {
                double r = 0.30 + i * 0.28;
                c.NewSubPath();
                c.Arc(0, 0, r, i * 2.1, i * 2.1 + Math.PI * 1.35);
                c.ArcNegative(0, 0, r - 0.14, i * 2.1 + Math.PI * 1.35, i * 2.1);
                c.ClosePath();
            }
            // The 0.14 dot fits inside the innermost band's 0.16 inner radius, so it stands free
            // in the centre.
            Circle(c, 0, 0, 0.14);
        }

        private static void Bell(Cairo.Context c)
        {
            c.NewSubPath();
            c.MoveTo(-0.8, 0.55);
            c.CurveTo(-0.55, 0.35, -0.6, -0.1, -0.55, -0.35);
            c.CurveTo(-0.45, -0.85, 0.45, -0.85, 0.55, -0.35);
            c.CurveTo(0.6, -0.1, 0.55, 0.35, 0.8, 0.55);
            c.ClosePath();
            Circle(c, 0, 0.75, 0.17);
            Circle(c, 0, -0.85, 0.12);
        }

        private static void Gear(Cairo.Context c)
        {
            // There are 32 vertices, and i % 4 < 2 picks 0.95 for two consecutive points and 0.70
            // for the next two, giving 8 flat-topped teeth. The -0.5 shift centres a tooth on
            // angle 0: i = 0 and 1 sit at -5.6° and 5.6°, and i = 2 and 3 at 16.9° and 28.1° on
            // the inner radius.
            c.NewSubPath();
            for (int i = 0; i < 32; i++)
            {
                double a = (i - 0.5) * Math.PI * 2 / 32;
                double rr = i % 4 < 2 ? 0.95 : 0.70;
                double px = Math.Cos(a) * rr, py = Math.Sin(a) * rr;
                if (i == 0) c.MoveTo(px, py); else c.LineTo(px, py);
            }
            c.ClosePath();
            // The hub circle lies inside the inner radius 0.70 and is cut out.
            Circle(c, 0, 0, 0.32);
        }

        /// <summary>
        /// A six-point zigzag from the top tip at (0.2, -0.98) to the bottom tip at (-0.25, 0.98).
        /// </summary>
        private static void Bolt(Cairo.Context c) =>
            Poly(c, 0.2, -0.98, -0.6, 0.12, -0.05, 0.12, -0.25, 0.98, 0.6, -0.15, 0.05, -0.15);

        private static void Burst(Cairo.Context c)
        {
            // Nine points. The 0.28 centre circle lies inside the 0.48 inner radius and becomes a
            // hole.
            StarPath(c, 0, 0, 0.95, 0.48, 9);
            Circle(c, 0, 0, 0.28);
        }

        private static void Gem(Cairo.Context c)
        {
            // A pentagon outline, with a triangular facet inside it cut out.
            Poly(c, -0.50, -0.65, 0.50, -0.65, 0.92, -0.2, 0, 0.90, -0.92, -0.2);
            Poly(c, -0.30, -0.20, 0.30, -0.20, 0, 0.55);
        }

        /// <summary>
        /// Twelve points: a collar notch between (±0.30, -0.80), sleeves out to x = ±0.92 and a
        /// body down to y = 0.88.
        /// </summary>
        private static void Shirt(Cairo.Context c) =>
            Poly(c, -0.30, -0.80, -0.10, -0.62, 0.10, -0.62, 0.30, -0.80, 0.92, -0.45,
                 0.68, -0.05, 0.48, -0.18, 0.48, 0.88, -0.48, 0.88, -0.48, -0.18, -0.68, -0.05, -0.92, -0.45);

        private static void Bow(Cairo.Context c)   // longbow over an arrow
        {
            // The limb is a ring segment centred at (-0.55, 0) between radii 1.05 and 0.88 over
            // ±1.1 rad. It bulges right to x = 0.50 and its outer tips reach about y = ±0.94. The
            // thin rectangle near the tips is the string, and the Bar and triangle are the arrow.
            c.NewSubPath();
            c.Arc(-0.55, 0, 1.05, -1.1, 1.1);
            c.ArcNegative(-0.55, 0, 0.88, 1.1, -1.1);
            c.ClosePath();
            Rect(c, -0.12, -0.9, 0.06, 1.8);
            Bar(c, -0.75, 0, 0.55, 0, 0.10);
            Poly(c, 0.9, 0, 0.55, -0.16, 0.55, 0.16);
        }

        private static void Dice(Cairo.Context c)
        {
            // A rounded die face with five pips cut out: four corners and the centre.
            RRect(c, -0.8, -0.8, 1.6, 1.6, 0.25);
            Circle(c, -0.38, -0.38, 0.15);
            Circle(c, 0, 0, 0.15);
            Circle(c, 0.38, 0.38, 0.15);
            Circle(c, 0.38, -0.38, 0.15);
            Circle(c, -0.38, 0.38, 0.15);
        }

        private static void Plate(Cairo.Context c)
        {
            // Three circles on one centre give a filled disc of 0.30, an empty band from 0.30 to
            // 0.42 and a filled rim from 0.42 to 0.60. The two vertical bars stand to either side.
            Circle(c, 0, 0.05, 0.60);
            Circle(c, 0, 0.05, 0.42);
            Circle(c, 0, 0.05, 0.30);
            Bar(c, -0.85, -0.7, -0.85, 0.85, 0.12);
            Bar(c, 0.85, -0.7, 0.85, 0.85, 0.12);
        }

        private static void Heart(Cairo.Context c)
        {
            // Two mirrored Béziers run from the bottom point at y = 0.85 up to the top notch at y
            // = -0.45.
            c.NewSubPath();
            c.MoveTo(0, 0.85);
            c.CurveTo(-1.2, 0.05, -0.75, -1.05, 0, -0.45);
            c.CurveTo(0.75, -1.05, 1.2, 0.05, 0, 0.85);
            c.ClosePath();
        }

        private static void Drop(Cairo.Context c)
        {
            c.NewSubPath();
            // From the tip, a curve reaches (0.65, 0.30). The Arc from 0 to π then passes through
            // π/2, which is the bottom in y-down space, and a mirrored curve returns to the tip.
            // The small ellipse inside is cut out.
            c.MoveTo(0, -0.95);
            c.CurveTo(0.20, -0.55, 0.65, -0.10, 0.65, 0.30);
            c.Arc(0, 0.30, 0.65, 0, Math.PI);
            c.CurveTo(-0.65, -0.10, -0.2, -0.55, 0, -0.95);
            c.ClosePath();
            Ellipse(c, -0.25, 0.35, 0.10, 0.18);
        }

        private static void Cross(Cairo.Context c)
        {
            // A vertical post the full height, with the crossbar set above the centre at y = -0.5
            // to -0.24.
            Rect(c, -0.14, -0.95, 0.28, 1.9);
            Rect(c, -0.6, -0.5, 1.2, 0.26);
        }

        private static void Scales(Cairo.Context c)
        {
            // Knob, neck, beam, post and base trapezoid come first.
            Circle(c, 0, -0.86, 0.10);
            Rect(c, -0.06, -0.74, 0.12, 0.12);
            RRect(c, -0.84, -0.62, 1.68, 0.10, 0.05);
            Rect(c, -0.06, -0.52, 0.12, 1.2);
            Poly(c, -0.42, 0.92, 0.42, 0.92, 0.20, 0.68, -0.20, 0.68);
            // For each side s, two thin quads hang from the beam's underside at y = -0.51 down to
            // y = 0.02. A pan of radius 0.30 on y = 0.05 is swept from 0 to π, through the bottom.
            foreach (double s in new[] { -0.64, 0.64 })
            {
                Poly(c, s - 0.025, -0.51, s + 0.025, -0.51, s - 0.20, 0.02, s - 0.26, 0.02);
                Poly(c, s - 0.025, -0.51, s + 0.025, -0.51, s + 0.26, 0.02, s + 0.20, 0.02);
                c.NewSubPath();
                c.Arc(s, 0.05, 0.30, 0, Math.PI);
                c.ClosePath();
            }
        }

        private static void Podium(Cairo.Context c)
        {
            // Three steps: the tallest in the centre, the left one second and the right one third,
            // with a star above. The small rect and quad inside the centre step are cut out as a
            // shape like a numeral one.
            StarPath(c, 0, -0.62, 0.30, 0.13, 5);
            Rect(c, -0.30, -0.22, 0.60, 1.10);
            Rect(c, -0.94, 0.20, 0.60, 0.68);
            Rect(c, 0.34, 0.40, 0.60, 0.48);
            Rect(c, -0.05, -0.02, 0.10, 0.52);
            Poly(c, -0.05, -0.02, -0.16, 0.08, -0.16, 0.16, -0.05, 0.08);
        }

        private static void Stopwatch(Cairo.Context c)
        {
            // The two circles make a ring from 0.60 to 0.78. Above it sits the crown rect, and a
            // hand Bar runs from the centre up and to the right.
            Circle(c, 0, 0.15, 0.78);
            Circle(c, 0, 0.15, 0.60);
            Rect(c, -0.15, -0.95, 0.30, 0.20);
            Bar(c, 0, 0.15, 0.30, -0.20, 0.12);
            Circle(c, 0, 0.15, 0.10);
        }

        private static void Bug(Cairo.Context c)
        {
            Ellipse(c, 0, 0.18, 0.45, 0.62);
            Circle(c, 0, -0.6, 0.25);
            Rect(c, -0.03, -0.35, 0.06, 1.1);
            // For i = -1, 0 and 1 the legs fan out. At i = -1 the left leg runs from (-0.4, -0.15)
            // to (-0.88, -0.35). At i = 1 it runs from (-0.4, 0.45) to (-0.88, 0.55). The thin
            // central strip is cut out of the body.
            for (int i = -1; i <= 1; i++)
            {
                Bar(c, -0.4, i * 0.3 + 0.15, -0.88, i * 0.45 + 0.10, 0.09);
                Bar(c, 0.4, i * 0.3 + 0.15, 0.88, i * 0.45 + 0.10, 0.09);
            }
        }

        private static void Flask(Cairo.Context c)
        {
            // The neck runs from y = -0.85 to -0.3, then the sides flare out to rounded corners at
            // y = 0.92. The quad between y = -0.20 and 0.25 lies inside the body and is cut out.
            c.NewSubPath();
            c.MoveTo(-0.2, -0.85); c.LineTo(0.2, -0.85);
            c.LineTo(0.2, -0.3); c.LineTo(0.8, 0.70);
            c.CurveTo(0.85, 0.85, 0.75, 0.92, 0.6, 0.92);
            c.LineTo(-0.6, 0.92);
            c.CurveTo(-0.75, 0.92, -0.85, 0.85, -0.8, 0.70);
            c.LineTo(-0.2, -0.3);
            c.ClosePath();
            Rect(c, -0.32, -0.98, 0.64, 0.14);
            Poly(c, -0.42, 0.25, 0.42, 0.25, 0.10, -0.20, -0.10, -0.20);
        }

        private static void Snowflake(Cairo.Context c)
        {
            // Three full diameters 60° apart, starting vertical at π/2.
            for (int i = 0; i < 3; i++)
            {
                double a = i * Math.PI / 3 + Math.PI / 2;
                Bar(c, Math.Cos(a) * 0.9, Math.Sin(a) * 0.9, -Math.Cos(a) * 0.9, -Math.Sin(a) * 0.9, 0.14);
            }
            // At radius 0.55 on each of the six half-spokes, two branches 0.28 long are added at
            // ±0.8 rad from the spoke's direction.
            for (int i = 0; i < 6; i++)
            {
                double a = i * Math.PI / 3 + Math.PI / 2;
                double mx = Math.Cos(a) * 0.55, my = Math.Sin(a) * 0.55;
                Bar(c, mx, my, mx + Math.Cos(a + 0.8) * 0.28, my + Math.Sin(a + 0.8) * 0.28, 0.10);
                Bar(c, mx, my, mx + Math.Cos(a - 0.8) * 0.28, my + Math.Sin(a - 0.8) * 0.28, 0.10);
            }
        }

        private static void Tooth(Cairo.Context c)
        {
            // The crown has a top notch at (0, -0.75). Two roots end at y = 0.9 and meet in an
            // arch at (0, 0.30).
            c.NewSubPath();
            c.MoveTo(-0.7, -0.45);
            c.CurveTo(-0.75, -0.95, -0.2, -0.95, 0, -0.75);
            c.CurveTo(0.2, -0.95, 0.75, -0.95, 0.7, -0.45);
            c.CurveTo(0.65, 0.10, 0.50, 0.2, 0.42, 0.9);
            c.CurveTo(0.20, 0.9, 0.15, 0.30, 0, 0.30);
            c.CurveTo(-0.15, 0.30, -0.20, 0.9, -0.42, 0.9);
            c.CurveTo(-0.5, 0.2, -0.65, 0.1, -0.7, -0.45);
            c.ClosePath();
        }

        private static void Brick(Cairo.Context c)
        {
            Rect(c, -0.95, -0.75, 1.90, 1.50);
            Rect(c, -0.95, -0.28, 1.90, 0.10);
            Rect(c, -0.95, 0.20, 1.90, 0.10);
            Rect(c, -0.05, -0.75, 0.10, 0.47);
            Rect(c, -0.50, -0.18, 0.10, 0.38);
            Rect(c, 0.45, -0.18, 0.10, 0.38);
            Rect(c, -0.05, 0.30, 0.10, 0.45);
        }

        private static void Candle(Cairo.Context c)
        {
            // The body starts at y = -0.25 above a wider base plate. The flame's lowest point is
            // at y = -0.35, so it floats 0.10 above the body.
            RRect(c, -0.30, -0.25, 0.60, 1.10, 0.06);
            Rect(c, -0.60, 0.80, 1.20, 0.16);
            c.NewSubPath();
            c.MoveTo(0, -0.95);
            c.CurveTo(0.30, -0.62, 0.22, -0.38, 0, -0.35);
            c.CurveTo(-0.22, -0.38, -0.30, -0.62, 0, -0.95);
            c.ClosePath();
        }

        private static void Fang(Cairo.Context c)
        {
            // A head outline with pointed ears at (±0.85, -0.9). Two triangular eyes and two fangs
            // inside it are cut out.
            c.NewSubPath();
            c.MoveTo(-0.85, -0.9); c.LineTo(-0.35, -0.5); c.LineTo(0.35, -0.5);
            c.LineTo(0.85, -0.9); c.LineTo(0.8, 0.1);
            c.CurveTo(0.6, 0.7, 0.25, 0.92, 0, 0.92);
            c.CurveTo(-0.25, 0.92, -0.6, 0.7, -0.8, 0.1);
            c.ClosePath();
            Poly(c, -0.5, -0.15, -0.2, -0.05, -0.45, 0.05);
            Poly(c, 0.5, -0.15, 0.2, -0.05, 0.45, 0.05);
            Poly(c, -0.25, 0.4, -0.1, 0.4, -0.18, 0.72);
            Poly(c, 0.25, 0.4, 0.10, 0.4, 0.18, 0.72);
        }

        private static void Question(Cairo.Context c)
        {
            c.NewSubPath();
            // The outer arc runs from π over the top to 2.3π, ending 54° below the right-hand
            // side. Lines then drop to the stem at y = 0.35. ArcNegative comes back along radius
            // 0.30, leaving a hook 0.25 thick. The dot is a separate circle below.
            c.Arc(0, -0.35, 0.55, Math.PI, Math.PI * 2.3);
            c.LineTo(0.12, 0.35);
            c.LineTo(-0.12, 0.35);
            c.LineTo(-0.12, 0.05);
            c.ArcNegative(0, -0.35, 0.30, Math.PI * 2.35, Math.PI);
            c.ClosePath();
            Circle(c, 0, 0.72, 0.16);
        }

        /// <summary>
        /// A six-vertex tick whose stroke thickness is part of the polygon itself, with its lowest
        /// vertex at (-0.20, 0.70).
        /// </summary>
        private static void Check(Cairo.Context c) =>
            Poly(c, -0.85, 0.05, -0.55, -0.25, -0.20, 0.10, 0.55, -0.65, 0.85, -0.35, -0.20, 0.70);

        // ---------- emoji/letter -> glyph translation ----------

        private static readonly Dictionary<string, string> emoji = new()
        {
            ["⚱"] = "urn",
            ["📦"] = "crate",
            ["🍺"] = "mug", ["🍻"] = "mug",
            ["⚔"] = "swords", ["🗡"] = "dagger", ["☠"] = "skull", ["💀"] = "skull",
            ["⚒"] = "hammer", ["🔧"] = "hammer",
            ["🌪"] = "tornado", ["🌀"] = "vortex", ["🕳"] = "vortex", ["✨"] = "sparkle", ["✦"] = "sparkle", ["★"] = "star", ["⭐"] = "star",
            ["👑"] = "crown", ["♛"] = "crown",
            ["🤝"] = "people", ["👥"] = "people", ["👤"] = "person",
            ["💃"] = "person",
            ["📜"] = "scroll", ["📋"] = "scroll", ["✒"] = "scroll",
            ["🏆"] = "trophy", ["🎖"] = "medal",
            ["🎒"] = "bag",
            ["☀"] = "sun",
            ["🦂"] = "bug", ["🪲"] = "bug", ["🪳"] = "bug", ["🦗"] = "bug",
            ["🦁"] = "fang", ["🐻"] = "fang", ["🐺"] = "fang",
            ["🛡"] = "shield", ["🔔"] = "bell",
            ["⚡"] = "bolt",
            ["💥"] = "burst",
            ["💎"] = "gem", ["👕"] = "shirt",
            ["👁"] = "eye",
            ["🏹"] = "bow",
            ["🎲"] = "dice",
            ["🍽"] = "plate",
            ["❤"] = "heart",
            ["🩸"] = "drop",
            ["✝"] = "cross",
            ["⚖"] = "scales",
            ["⏳"] = "hourglass",
            ["⏱"] = "stopwatch",
            ["🧪"] = "flask",
            ["🥶"] = "snowflake",
            ["🦷"] = "tooth",
            ["🧱"] = "brick",
        };
    }
}
