// Stand-in of the game's type Vintagestory.Client.NoObf.StandardShaderProgram: the standard shader (draws nothing in the stand-in).
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public class StandardShaderProgram : IStandardShaderProgram
    {
        public int Tex2D { get; set; }
        public int ExtraGlow { get; set; }
        public float[] ModelMatrix { get; set; }
        public float[] ViewMatrix { get; set; }
        public float[] ProjectionMatrix { get; set; }
        public void Stop() { }
    }
}
