using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib
{
    /// <summary>
    /// Client: each frame, builds the held item's ghost where it would be placed on the aimed display
    /// cell, at the placement rotation and height. The engine draws it; here the pose is kept in
    /// <see cref="LastSlotId"/> / <see cref="LastMatrix"/>.
    /// </summary>
    public class PlacementGhostRenderer : IRenderer
    {
        private static volatile bool stale = true;
        private readonly ICoreClientAPI capi;
        private (string, int, float, ItemStack) lastPose;

        public string LastSlotId { get; private set; }
        public float[] LastMatrix { get; private set; }
        public MeshData LastMesh { get; private set; }

        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        public PlacementGhostRenderer(ICoreClientAPI capi) { this.capi = capi; }

        /// <summary>Transforms were edited: the next frame rebuilds the ghost.</summary>
        public static void MarkStale() => stale = true;

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            var player = capi.World.Player;
            var sel = player?.CurrentBlockSelection;
            var held = player?.InventoryManager?.ActiveHotbarSlot;
            var sid = DisplaySlotId.Decode(sel?.SelectionBoxId);
            if (sid == null || held == null || held.Empty ||
                capi.World.BlockAccessor.GetBlockEntity(sel.Position) is not BEUniversalDisplay be || be.SurfaceBehavior == null)
            {
                LastSlotId = null; LastMatrix = null; LastMesh = null;
                return;
            }
            string slotId = sid.Encoded;
            var pose = (slotId, PlacementRotation.For(capi, player), PlacementHeight.For(capi, player), held.Itemstack);
            if (!stale && pose == lastPose && LastMatrix != null) return;
            var dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(held, be.SurfaceBehavior.GetDisplayCategory(sid.SurfaceIndex));
            if (dattr == null) { LastSlotId = null; LastMatrix = null; LastMesh = null; return; }
            stale = false;
            LastSlotId = slotId; lastPose = pose;
            be.TryBuildGhost(slotId, held, dattr, pose.Item2, out MeshData mesh, out float[] matrix);
            LastMesh = mesh;
            LastMatrix = matrix;
        }

        public void Dispose()
        {
            LastMesh = null;
            LastMatrix = null;
        }
    }
}
