/*
 * Draws an animated gauge as a 2D texture. ComposeElements only computes the bounds. Each render
 * pass regenerates the texture whenever the 80 ms frame index changes, then draws it at the
 * element's absolute position at depth 50. Dispose releases the texture and the tracker
 * registration made in the constructor.
 */
using ArcanumLib.Diagnostics;
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;

namespace zenvonix.Modules.Teleporter;

public partial class GuiElementEmberGauge : GuiElement
{
    private static readonly RGBA EmberNeedle = RGBA.From(232, 122, 44);
    private static readonly RGBA EmberGlow = RGBA.From(232, 122, 44, 0.35);

    private readonly string caption;
    private LoadedTexture tex;
    /// <summary>
    /// Holds the last frame index, not milliseconds. The starting value of -1 forces a regeneration
    /// on the first render.
    /// </summary>
    private long lastFrameMs = -1L;

    public GuiElementEmberGauge(ICoreClientAPI capi, ElementBounds bounds, string caption) : base(capi, bounds)
    {
        this.caption = caption;
        tex = new LoadedTexture(capi);
        GuiTextureTracker.Register(nameof(GuiElementEmberGauge));
    }

    public override void ComposeElements(Cairo.Context ctx, Cairo.ImageSurface surface)
    {
        Bounds.CalcWorldBounds();
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        if (Bounds?.ParentBounds == null || api?.Render == null) return;

        // Elapsed 1234 ms gives frame 15, and the next regeneration comes at 1280 ms, which is
        // frame 16.
        long frame = api.World.ElapsedMilliseconds / 80L;
        if (frame != lastFrameMs)
        {
            lastFrameMs = frame;
            RegenerateTexture();
        }

        // A TextureId of 0 means no texture has been generated yet, so nothing is drawn.
        if (tex?.TextureId > 0)
        {
            api.Render.Render2DLoadedTexture(tex, (float)Bounds.absX, (float)Bounds.absY, 50f);
        }
    }

    public override void Dispose()
    {
        tex?.Dispose();
        GuiTextureTracker.Unregister(nameof(GuiElementEmberGauge));
        base.Dispose();
    }
}
