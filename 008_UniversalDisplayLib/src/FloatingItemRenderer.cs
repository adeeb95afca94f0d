/*
 * Animates one displayed item lifting off its slot, bobbing, swaying and dropping back. TryStart
 * uploads the mesh, takes the horizontal centre from its bounds under the slot matrix, and
 * registers for the opaque stage. Each frame, OnRenderFrame derives lift and sway from elapsed
 * time and draws through the standard shader. It stops when time runs out, the display is gone, or
 * the slot's stack changes. Finish then unregisters, frees the mesh and calls EndFloat on the
 * display. Dispose only frees the mesh.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib
{
    /// <summary>
    /// One placed item rising off its display, bobbing and swaying, then settling back.
    /// <para/>
    /// The mesh is uploaded once and the per-frame work is a render.
    /// </summary>
    internal sealed class FloatingItemRenderer : IRenderer, IDisposable
    {
        /// <summary>
        /// Rise takes 0.9 s and the fall 0.22 s; the bob is 0.6 voxel in blocks with a 1.6 s
        /// period.
        /// </summary>
        private const float RiseSeconds = 0.9f, DropSeconds = 0.22f;
        private const float Bob = 0.6f / 16f, BobSeconds = 1.6f;
        private const float SwayDeg = 7f;
        /// <summary>
        /// Peak lift in blocks, converted from voxels.
        /// </summary>
        private readonly float Height;
        private readonly ICoreClientAPI capi;
        private readonly BEUniversalDisplay be;
        private readonly string slotId;
        private readonly ItemStack stack;
        private readonly MultiTextureMeshRef meshRef;
        private readonly float[] slotMatrix;
        private readonly float centreX, centreZ, total;
        private float elapsed;
        private bool done;

        public double RenderOrder => 0.5;
        public int RenderRange => 48;

        private FloatingItemRenderer(ICoreClientAPI capi, BEUniversalDisplay be, string slotId,
                                     ItemStack stack, MultiTextureMeshRef meshRef, float[] slotMatrix,
                                     Cuboidf drawn, int ms, float heightVoxels)
        {
            this.Height = heightVoxels / 16f;
            this.capi = capi; this.be = be; this.slotId = slotId; this.stack = stack;
            this.meshRef = meshRef; this.slotMatrix = slotMatrix;
            // The horizontal centre comes from the bounds rather than assuming 0.5, so a block whose
            // model uses an offset X/Z stays in the same place as it rises.
            centreX = drawn == null ? 0.5f : (drawn.X1 + drawn.X2) / 2;
            centreZ = drawn == null ? 0.5f : (drawn.Z1 + drawn.Z2) / 2;
            // At least 1.62 s, so after the 0.9 s rise and the 0.22 s fall at least 0.5 s of
            // bobbing remains; ms 3000 gives 3 s.
            total = Math.Max(1.62f, ms / 1000f);
        }

        /// <summary>Registers the renderer, or returns false and changes nothing else.</summary>
        public static bool TryStart(ICoreClientAPI capi, BEUniversalDisplay be, string slotId, ItemStack stack,
                                    MeshData mesh, float[] slotMatrix, int ms, float heightVoxels)
        {
            MultiTextureMeshRef r;
            try
            {
                // A mesh without texture indices is uploaded with exactly one texture id.
                MeshData renderable = mesh;
                // A clone is made only when the texture ids need replacing, so the caller's mesh
                // is left unchanged. The fallback id is the block atlas's first texture.
                if ((mesh.TextureIds?.Length ?? 0) != 1 && mesh.TextureIndices == null)
                {
                    renderable = mesh.Clone();
                    renderable.TextureIds = new[] { mesh.TextureIds?.Length > 0
                        ? mesh.TextureIds[0]
                        : capi.BlockTextureAtlas.AtlasTextures[0].TextureId };
                }
                r = capi.Render.UploadMultiTextureMesh(renderable);
            }
            catch (Exception) { return false; }
            // Any upload failure returns before the renderer exists, so nothing is registered and
            // nothing needs releasing.
            if (r == null) return false;

            var fir = new FloatingItemRenderer(capi, be, slotId, stack, r, slotMatrix,
                BEUniversalDisplay.MeshBounds(mesh, slotMatrix), ms, heightVoxels);
            capi.Event.RegisterRenderer(fir, EnumRenderStage.Opaque, "universaldisplaylib-float");
            return true;
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            if (done) return;
            elapsed += dt;

            // Only Class and Id are compared, so a change of stack size alone keeps the animation
            // going.
            ItemStack cur = be.StackIn(slotId);
            if (elapsed >= total || be.IsGone || cur == null || cur.Class != stack.Class || cur.Id != stack.Id)
            {
                Finish();
                return;
            }

            bool up = elapsed < RiseSeconds;
            float dropStart = total - DropSeconds;
            float lift, alpha;
            if (up)
            {
                float t = elapsed / RiseSeconds;
                // Ease-out: at t 0.5 the lift is 1 - 0.25 = 0.75 of Height.
                lift = Height * (1f - (1f - t) * (1f - t));          // ease-out
            }
            else if (elapsed < dropStart)
            {
                // The sine starts at zero when the rise ends, so the bob continues from Height
                // without a jump.
                lift = Height + Bob * (float)Math.Sin((elapsed - RiseSeconds) / BobSeconds * Math.PI * 2);
            }
            else
            {
                // The descent starts from where the bob stood when it began.
                float heldBob = Height + Bob * (float)Math.Sin((dropStart - RiseSeconds) / BobSeconds * Math.PI * 2);
                float u = (elapsed - dropStart) / DropSeconds;
                // Ease-in: at u 0.5 the lift is 0.75 of the held value, reaching 0 at total.
                lift = heldBob * (1f - u * u);                      // ease-in
            }

            // Clamp both ways. Negative is an item under the block. Above one is the same mesh in the
            // same place a second time, which reads as a doubling rather than a brighter object.
            alpha = Math.Clamp(elapsed / RiseSeconds, 0f, 1f) * Math.Clamp((total - elapsed) / DropSeconds, 0f, 1f);

            // Up to 7 degrees with a 2.72 s period; scaling by alpha makes the sway grow during
            // the rise and die out during the fall.
            float sway = SwayDeg * GameMath.DEG2RAD * alpha * (float)Math.Sin(elapsed / 2.72f * Math.PI * 2);

            // The floor at 0 keeps the mesh from being drawn below its rest position.
            Draw(Math.Max(0f, lift), sway);
        }

        private void Draw(float lift, float sway)
        {
            IRenderAPI r = capi.Render;
            BlockPos p = be.Pos;
            Vec3d cam = capi.World.Player.Entity.CameraPos;

            IStandardShaderProgram prog = null;
            try
            {
                prog = r.PreparedStandardShader(p.X, p.Y, p.Z);
                // Moves to the block relative to the camera, lifts and pivots to the mesh centre,
                // turns about Y, and undoes the pivot horizontally. The slot matrix applies first,
                // so the sway turns about a vertical axis through the item's centre.
                prog.ModelMatrix = new Matrixf()
                    .Translate((float)(p.X - cam.X), (float)(p.Y - cam.Y), (float)(p.Z - cam.Z))
                    .Translate(centreX, lift, centreZ)
                    .RotateY(sway)
                    .Translate(-centreX, 0f, -centreZ)
                    .Mul(slotMatrix)
                    .Values;
                prog.ViewMatrix = r.CameraMatrixOriginf;
                prog.ProjectionMatrix = r.CurrentProjectionMatrix;

                r.RenderMultiTextureMesh(meshRef, "tex");
            }
            finally
            {
                // Stop runs in finally so the shader is released even when rendering throws.
                prog?.Stop();
            }
        }

        private void Finish()
        {
            // The done flag makes Finish run at most once, and Dispose sets it too, so later
            // frames return immediately.
            if (done) return;
            done = true;
            capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
            meshRef?.Dispose();
            be.EndFloat(slotId);
        }

        /// <summary>Called when the block is gone, so nothing draws on an unloaded block.</summary>
        public void Dispose()
        {
            if (done) return;
            done = true;
            // Unlike Finish, this neither unregisters the renderer nor calls EndFloat.
            meshRef?.Dispose();
        }
    }
}
