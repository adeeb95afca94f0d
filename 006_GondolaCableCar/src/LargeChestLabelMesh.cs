/*
 * Draws a text label quad for one module inside a moving large cabin, on the client only. The
 * constructor gives the inherited ChestLabelRenderer a proxied client API, built by Scoped, which
 * drops renderer registration and answers block lookups with air, then sets the font and text from
 * the module placement. Draw runs with a caller-supplied matrix: it builds the module's model
 * matrix, scales the inherited quad, skips quads more than 20 blocks from the camera origin,
 * renders the text texture on first use and draws it with the standard shader.
 */
using System;
using System.Buffers.Binary;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using ProtoBuf;

namespace GondolaCableCar;

/// <summary>
/// Client-only render work for one large interior. The texture and draw path are
/// identical to the proven small sign, but every offset and router scope belongs to
/// one replica cabin rather than sharing slot 0.
/// </summary>
internal sealed class LargeChestLabelMesh : ChestLabelRenderer
{
    private readonly ICoreClientAPI client;

    /// <summary>
    /// The base gets a fixed position at the origin; all real placement comes from Draw's matrix.
    /// </summary>
    internal LargeChestLabelMesh(ICoreClientAPI client, LargeHouseModulePlacement module)
        : base(new BlockPos(0), Scoped(client))
    {
        this.client = client;
        fontSize = module.LabelFont;
        SetNewText(module.LabelText, module.LabelColor);
    }

    private static ICoreClientAPI Scoped(ICoreClientAPI client)
    {
        // RegisterRenderer and UnregisterRenderer become no-ops returning null; any other event
        // member throws, so a base class that needs world callbacks fails loudly.
        IClientEventAPI events = Proxy<IClientEventAPI>((m, a) =>
        {
            if (m.Name is "RegisterRenderer" or "UnregisterRenderer")
                return null;
            throw new InvalidOperationException(
                "Mobile label must not register a world callback: " + m.Name);
        });
        // Only GetBlock(BlockPos) is allowed, and it always returns a new air block, so the base
        // never reads real blocks at its fixed position.
        IBlockAccessor accessor = Proxy<IBlockAccessor>((m, a) =>
        {
            if (m.Name != "GetBlock" || a.Length != 1 || a[0] is not BlockPos)
                throw new InvalidOperationException("Unexpected mobile label world access.");
            return new Block { Code = new AssetLocation("game:air") };
        });
        // World calls pass through to the real client world except the BlockAccessor getter; the
        // outer proxy likewise replaces only Event and World.
        IClientWorldAccessor world = Proxy<IClientWorldAccessor>((m, a) =>
            m.Name == "get_BlockAccessor" ? accessor : m.Invoke(client.World, a));
        return Proxy<ICoreClientAPI>((m, a) =>
            m.Name == "get_Event" ? events : m.Name == "get_World" ? world : m.Invoke(client, a));
    }

    internal void Draw(
        Matrixf matrix,
        EntityLargeGondolaCabin cabin,
        float dx,
        float dy,
        float dz,
        LargeHouseModulePlacement module,
        float floor)
    {
        LargeCabinWorkplaceRenderer.ModelMatrix(matrix, dx, dy, dz,
            cabin.Pos.Yaw, module, floor, cabin);
        // The 0.45 factor scales the base quad's size, with width reused for depth, after the
        // module-local offset.
        matrix.Translate(.5f, .35f, .0925f)
            .Scale(.45f * QuadWidth, .45f * QuadHeight, .45f * QuadWidth);
        float[] values = matrix.Values;
        // Elements 12 to 14 are the model matrix's translation; a squared length over 400 means
        // farther than 20 blocks, and nothing is drawn.
        if (values[12] * values[12] + values[13] * values[13] + values[14] * values[14] > 400)
            return;
        // The text texture is rendered once, on the first visible draw, and reused after that.
        loadedTexture ??= RenderText();
        // Lighting is taken at the cabin's block position, not the label's.
        IStandardShaderProgram shader = client.Render.PreparedStandardShader(
            (int)cabin.Pos.X, (int)cabin.Pos.InternalY, (int)cabin.Pos.Z);
        try
        {
            shader.NormalShaded = 0;
            shader.ExtraGodray = 0;
            shader.SsaoAttn = 0;
            shader.AlphaTest = 0.05f;
            shader.OverlayOpacity = 0;
            shader.AddRenderFlags = 0;
            shader.Tex2D = loadedTexture.TextureId;
            shader.ViewMatrix = client.Render.CameraMatrixOriginf;
            shader.ProjectionMatrix = client.Render.CurrentProjectionMatrix;
            shader.ModelMatrix = values;
            client.Render.GLEnableDepthTest();
            client.Render.GlToggleBlend(true);
            client.Render.GlDisableCullFace();
            client.Render.RenderMesh(quadModelRef);
        }
        finally
        {
            // Runs even if RenderMesh throws; depth test and blend are left as they were set
            // above.
            shader.Stop();
            client.Render.GlEnableCullFace();
        }
    }

    /// <summary>
    /// Each interface call on the returned object is sent to call with the invoked method and its
    /// arguments.
    /// </summary>
    internal static T Proxy<T>(Func<MethodInfo, object[], object> call) where T : class
    {
        T proxy = DispatchProxy.Create<T, LargeWorkshopBoundary.BoundaryProxy>();
        ((LargeWorkshopBoundary.BoundaryProxy)(object)proxy).Call = call;
        return proxy;
    }
}
