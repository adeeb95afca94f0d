// Stand-in of a member of the game's Cairo context (Cairo.Context.SetSourceRGBA(double[])), which Mono.Cairo lacks: given as an extension.
namespace Vintagestory.API.Client
{
    public static class CairoContextExtensions
    {
        public static void SetSourceRGBA(this Cairo.Context ctx, double[] color) => ctx.SetSourceRGBA(color[0], color[1], color[2], color[3]);
    }
}
