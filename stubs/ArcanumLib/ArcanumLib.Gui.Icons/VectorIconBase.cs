// Stand-in of the maker's library type ArcanumLib.Gui.Icons.VectorIconBase: base of the Cairo-drawn icons; an icon
// draws itself centred at (cx, cy) in a square of the given size, in the given colour.
using Cairo;
using ArcanumLib.Gui.Theme;

namespace ArcanumLib.Gui.Icons
{
    public abstract class VectorIconBase : ICustomIconRenderer
    {
        public abstract void DrawColored(Context ctx, double cx, double cy, double size, RGBA color);

        /// <summary>Drawn in the context's current colour (white when it has none) in a square of twice the radius.</summary>
        public virtual void Draw(Context ctx, double cx, double cy, double radius)
            => DrawColored(ctx, cx, cy, radius * 2, CurrentColor(ctx));

        /// <summary>The context's current solid source colour; opaque white when the source is not a visible solid colour.</summary>
        public static RGBA CurrentColor(Context ctx)
        {
            if (ctx?.GetSource() is SolidPattern solid)
            {
                var c = solid.Color;
                if (c.A > 0) return new RGBA(c.R, c.G, c.B, c.A);
            }
            return new RGBA(1, 1, 1, 1);
        }
    }
}
