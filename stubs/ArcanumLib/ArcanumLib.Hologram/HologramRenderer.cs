// Stand-in of the maker's type ArcanumLib.Hologram.HologramRenderer: draws a text source's floating text above its block.
// The stand-in draws nothing; it keeps the text and version it last built its texture from.
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace ArcanumLib.Hologram
{
    public class HologramRenderer : IRenderer
    {
        private readonly BlockPos pos;
        private readonly ICoreClientAPI capi;
        private readonly IHologramTextSource source;
        private long builtVersion = long.MinValue;

        public string BuiltText { get; private set; }
        public int Regenerations { get; private set; }

        public double RenderOrder => 0.5;
        public int RenderRange => (int)Math.Ceiling(source.GetHologramRange());

        public HologramRenderer(BlockPos pos, ICoreClientAPI capi, IHologramTextSource source)
        {
            this.pos = pos;
            this.capi = capi;
            this.source = source;
            capi.Event.RegisterRenderer(this, EnumRenderStage.AfterFinalComposition, "hologram");
        }

        /// <summary>Rebuilds the texture when the source's version changed since the last build.</summary>
        public void UpdateSettings()
        {
            if (source.GetHologramVersion() != builtVersion) ForceRegen();
        }

        public void ForceRegen()
        {
            builtVersion = source.GetHologramVersion();
            BuiltText = source.IsHologramVisible() ? source.GetHologramText() : null;
            Regenerations++;
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            UpdateSettings();
        }

        public void Dispose()
        {
            capi.Event.UnregisterRenderer(this, EnumRenderStage.AfterFinalComposition);
        }
    }
}
