// Stand-in of the game's type Vintagestory.API.Client.IRenderAPI: the renderer (a no-op in the stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// Draws nothing: render calls return at once and matrices are fresh identities, where the game
    /// uses the current camera and projection.
    /// </summary>
    public interface IRenderAPI
    {
        float FogMin => 0;
        ShaderUniforms ShaderUniforms => new ShaderUniforms();
        float FogDensity => 0;
        Vec4f FogColor => new Vec4f(1, 1, 1, 1);
        Vec3f AmbientColor => new Vec3f(1, 1, 1);
        double[] PerspectiveProjectionMat => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        double[] PerspectiveViewMat => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        float[] CurrentModelviewMatrix => Mat4fIdentity;
        IShaderProgram CurrentActiveShader => null;
        IShaderProgram GetEngineShader(EnumShaderProgram program) => new StandardShaderProgram();
        /// <summary>
        /// Loads nothing and gives texture id 0 for any name.
        /// </summary>
        int GetOrLoadTexture(AssetLocation name) => 0;
        void BindTexture2d(int textureid) { }
        void GLDepthMask(bool on) { }
        void GLEnableDepthTest() { }
        void GlEnableCullFace() { }
        void GlDisableCullFace() { }
        void AddPointLight(IPointLight pointlight) { }
        void RemovePointLight(IPointLight pointlight) { }
        void RenderLine(BlockPos origin, float posX1, float posY1, float posZ1, float posX2, float posY2, float posZ2, int color) { }
        /// <summary>
        /// Fixed at 1920 by 1080 here, not the window's size as in the game.
        /// </summary>
        int FrameWidth => 1920;
        int FrameHeight => 1080;
        MeshRef UploadMesh(MeshData data) => new MeshRef();
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new MultiTextureMeshRef();
        void RenderMesh(MeshRef meshRef) { }
        float[] CameraMatrixOriginf => Mat4fIdentity;
        float[] CurrentProjectionMatrix => Mat4fIdentity;
        private static float[] Mat4fIdentity => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null) => new StandardShaderProgram();
        void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true) { }
        void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null) { }
        void RenderRectangle(float posX, float posY, float posZ, float width, float height, int color) { }
        void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, float dt, bool shading = true, bool origRotate = false, bool showStackSize = true) { }
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) { }
        void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null) { }
        void Render2DTexture(MultiTextureMeshRef quadModel, float posX, float posY, float width, float height, float z = 50) { }
        /// <summary>No graphics card: nothing is baked and the callback never runs.</summary>
        bool RenderItemStackToAtlas(ItemStack stack, ITextureAtlasAPI atlas, int size, Action<int> onComplete, int color = -1, float sepiaLevel = 0, float scale = 1) => false;
        void PushScissor(ElementBounds bounds, bool stacking = false) { }
        void PopScissor() { }
        void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50) { }
        void RenderMultiTextureMesh(MultiTextureMeshRef meshRef, string textureSampleName = "tex", int textureNumber = 0) { }
        /// <summary>
        /// A new empty stack on each read, so pushed scissors never show in it, unlike the game.
        /// </summary>
        Stack<ElementBounds> ScissorStack => new Stack<ElementBounds>();
        void GlScissorFlag(bool enable) { }
        /// <summary>Renders the stack into the atlas; the stand-in draws nothing and never calls back.</summary>
        void Render2DTexturePremultipliedAlpha(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null) { }
    }
}
