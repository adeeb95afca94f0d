/*
 * Holds two pieces: a firewood item that, while sneaking, gives up its held interaction on fire
 * and oven blocks, and a renderer that highlights roof beams while the player holds a saw. Each
 * frame the renderer checks whether the selected block, hit point or shift state has changed. Only
 * then does it ask the targeted auto roof block entity for one beam mesh at the hit point, or for
 * its hidden beams mesh when sneaking. The uploaded mesh is drawn every frame with blending until
 * the selection changes or the saw is no longer the active tool.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Client;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace VSRoofing
{
    public class PatchedItemFirewood : ItemFirewood
    {
        /// <summary>
        /// When sneaking at a firepit, pit kiln or clay oven, this returns before the base handler
        /// runs and leaves handling as it was passed in. In every other case the base firewood
        /// behaviour runs.
        /// </summary>
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (blockSel != null && byEntity?.World != null && byEntity.Controls.ShiftKey)
            {
                BlockPos pos = blockSel.Position;
                Block block = byEntity.World.BlockAccessor.GetBlock(pos);
                if (block is BlockFirepit || block is BlockPitkiln || block is BlockClayOven)
                {
                    return;
                }
            }

            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }
    }

    public class AutoRoofBeamHighlightRenderer : IRenderer
    {
        private readonly ICoreClientAPI capi;
        /// <summary>
        /// Reused every frame instead of being allocated anew.
        /// </summary>
        private readonly Matrixf modelMatrix = new Matrixf();
        private BlockPos targetPos;
        private MeshRef activeMeshRef;
        private string activeBeamKey;
        private BlockPos lastSelectedPos;
        private Vec3d lastHitPosition;
        private bool lastShiftKey;

        public double RenderOrder => 0.51;

        public int RenderRange => 24;

        public AutoRoofBeamHighlightRenderer(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        /// <summary>
        /// Clearing the remembered selection makes the next update run its checks again instead of
        /// returning early.
        /// </summary>
        public void Invalidate()
        {
            lastSelectedPos = null;
            lastHitPosition = null;
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            UpdateActiveHighlight();
            if (activeMeshRef == null)
            {
                return;
            }

            IRenderAPI rapi = capi.Render;
            Vec3d camPos = capi.World.Player.Entity.CameraPos;

            modelMatrix.Identity();
            // The translation is camera-relative to match CameraMatrixOriginf, which is used as
            // the view matrix below.
            modelMatrix.Translate(targetPos.X - camPos.X, targetPos.Y - camPos.Y, targetPos.Z - camPos.Z);

            rapi.GlToggleBlend(true, EnumBlendMode.Standard);

            IStandardShaderProgram prog = rapi.PreparedStandardShader(targetPos.X, targetPos.Y, targetPos.Z);
            prog.Tex2D = capi.BlockTextureAtlas.AtlasTextures[0].TextureId;
            // Full extra glow, so the highlight stands out from the lit roof.
            prog.ExtraGlow = 255;
            prog.ModelMatrix = modelMatrix.Values;
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;

            rapi.RenderMesh(activeMeshRef);
            prog.Stop();

            rapi.GlToggleBlend(false, EnumBlendMode.Standard);
        }

        private void UpdateActiveHighlight()
        {
            IClientPlayer player = capi.World.Player;
            BlockSelection selection = player?.CurrentBlockSelection;
            // The highlight shows only while a block is targeted with a hit point and a saw is the
            // active tool. Otherwise the mesh is released and the remembered state is reset.
            if (selection?.HitPosition == null || player.InventoryManager?.ActiveTool != EnumTool.Saw)
            {
                ClearActiveHighlight();
                Invalidate();
                return;
            }

            bool shiftKey = player.Entity.Controls.ShiftKey;
            // When nothing has changed since the last frame, no work is done. While sneaking the
            // hit point is ignored, because the hidden beams mesh does not depend on it.
            if (shiftKey == lastShiftKey && selection.Position.Equals(lastSelectedPos) && (shiftKey || IsSameHitPosition(selection.HitPosition)))
            {
                return;
            }

            lastShiftKey = shiftKey;
            // Stores copies rather than references to the selection's objects.
            lastSelectedPos = selection.Position.Copy();
            lastHitPosition = new Vec3d(selection.HitPosition.X, selection.HitPosition.Y, selection.HitPosition.Z);
            if (capi.World.BlockAccessor.GetBlockEntity(selection.Position) is not IAutoRoofEntity roofEntity)
            {
                ClearActiveHighlight();
                return;
            }

            MeshData meshData = shiftKey
                ? roofEntity.GetHiddenBeamsHighlightMesh(out string hiddenBeamKey)
                : roofEntity.GetBeamHighlightMesh(selection.HitPosition.ToVec3f(), out hiddenBeamKey);
            if (meshData == null)
            {
                ClearActiveHighlight();
                return;
            }

            // The same beam at the same block keeps the mesh already uploaded, and the newly built
            // meshData is dropped.
            if (hiddenBeamKey == activeBeamKey && selection.Position.Equals(targetPos))
            {
                return;
            }

            ClearActiveHighlight();
            targetPos = selection.Position.Copy();
            activeBeamKey = hiddenBeamKey;
            // The uploaded mesh is owned here and released in ClearActiveHighlight.
            activeMeshRef = capi.Render.UploadMesh(meshData);
        }

        private bool IsSameHitPosition(Vec3d hitPosition)
        {
            // Compares the coordinates for exact equality, so any movement of the hit point counts
            // as a change.
            return lastHitPosition != null &&
                lastHitPosition.X == hitPosition.X &&
                lastHitPosition.Y == hitPosition.Y &&
                lastHitPosition.Z == hitPosition.Z;
        }

        /// <summary>
        /// Disposes the GPU mesh before clearing the reference, so no upload is left unreleased
        /// when it is replaced.
        /// </summary>
        private void ClearActiveHighlight()
        {
            targetPos = null;
            activeBeamKey = null;
            activeMeshRef?.Dispose();
            activeMeshRef = null;
        }

        public void Dispose()
        {
            ClearActiveHighlight();
        }
    }
}
