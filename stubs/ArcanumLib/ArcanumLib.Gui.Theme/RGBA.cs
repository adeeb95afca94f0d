// Stand-in of ArcanumLib's type ArcanumLib.Gui.Theme.RGBA: a colour with alpha, each part 0..1.
namespace ArcanumLib.Gui.Theme
{
    public readonly struct RGBA
    {
        public readonly double R, G, B, A;
        public RGBA(double r, double g, double b, double a = 1) { R = r; G = g; B = b; A = a; }
        public RGBA WithAlpha(double a) => new RGBA(R, G, B, a);
        public void Apply(Cairo.Context ctx) => ctx.SetSourceRGBA(R, G, B, A);
    }
}
