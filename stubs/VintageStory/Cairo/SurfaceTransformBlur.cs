// Stand-in of the game's type Cairo.SurfaceTransformBlur: blurs a Cairo surface (a graphics effect: a no-op here).
namespace Cairo
{
    public static class SurfaceTransformBlur
    {
        public static void BlurFull(ImageSurface surface, double radius) { }
    }
}
