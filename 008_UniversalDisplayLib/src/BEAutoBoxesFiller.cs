using System;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;

namespace UniversalDisplayLib
{
    /// <summary>
    /// Occupies a decomposed whole's bounding volume, invisible: holds its owner, the sharers of its cell
    /// and, for legacy owners, the carried box it collides and selects through.
    /// </summary>
    public class BEAutoBoxesFiller : BlockEntity
    {
        /// <summary>The owning block — a decomposed whole, or a universal display folded into a filler.</summary>
        public BlockPos Owner { get; private set; }

        /// <summary>Decomposed wholes and universal displays sharing this one block's cell — many wholes can
        /// occupy the same block's volume in small separate places.</summary>
        public List<BlockPos> Sharers { get; } = new();

        public bool HasSharer(BlockPos p) => p != null && Sharers.Any(s => s.Equals(p));

        public void AddSharer(BlockPos p) {
            // The owner is never kept as its own sharer, and each position is kept once; a copy is
            // stored so the caller's position can't change it.
            if (p == null || HasSharer(p) || p.Equals(Owner)) return;
            Sharers.Add(p.Copy());
            MarkDirty(true);
        }

        public void RemoveSharer(BlockPos p) {
            if (Sharers.RemoveAll(s => s.Equals(p)) > 0) MarkDirty(true);
        }

        /// <summary>The next sharer to become owner when this block can't be one itself.</summary>
        public BlockPos TakeFirstSharer() {
            // Returns null when empty. The removal does not mark the entity dirty; SetOwner does
            // that when CheckOwner hands over.
            if (Sharers.Count == 0) return null;
            var p = Sharers[0];
            Sharers.RemoveAt(0);
            return p;
        }

        /// <summary>The owner first, then the sharers.</summary>
        public IEnumerable<BlockPos> AllOwners() {
            // The same order GetSelectionBoxes and AimedOwner count boxes in.
            if (Owner != null) yield return Owner;
            foreach (var s in Sharers) yield return s;
        }

        public Cuboidf Carried { get; private set; }

        /// <summary>Whether the whole collides through the filler.</summary>
        public bool Solid { get; private set; }

        private Cuboidf[] piece;
        /// <summary>
        /// The carried box's piece at this cell, cached until the owner or carried box changes or the filler reloads.
        /// </summary>
        public Cuboidf[] CollisionPiece() => piece ??= Owner == null ? Array.Empty<Cuboidf>() : AutoBoxes.PieceAt(Carried, (Pos.X - Owner.X, Pos.Y - Owner.Y, Pos.Z - Owner.Z));

        // The owner invokes this.
        public void SetOwner(BlockPos owner, Cuboidf carried = null, bool solid = false) {
            Owner = owner.Copy();
            Carried = carried?.Clone();
            Solid = solid;
            // The cached piece depends on owner and carried box, so it is dropped on every change.
            piece = null;
            MarkDirty(true);
        }

        public override void Initialize(ICoreAPI api) {
            base.Initialize(api);
            // The first check waits two seconds, presumably so the owner and sharers have loaded
            // first; only the server reconciles.
            if (api.Side == EnumAppSide.Server) RegisterDelayedCallback(_ => CheckOwner(), 2000);
        }

        // Reconciles the claimed cell: keeps it while the owner still occupies here, hands off to a sharer when the owner doesn't, clears when
        // none is left, and keeps rechecking while a carried box is held.
        private void CheckOwner() {
            // An owner behind an unloaded chunk can't be checked; retrying until it loads keeps its cell from being cleared while it's out of view.
            if (Owner != null && Api.World.BlockAccessor.GetChunkAtBlockPos(Owner) == null) { RegisterDelayedCallback(_ => CheckOwner(), 2000); return; }
            var ba = Api.World.BlockAccessor;
            // An owner that is an IAutoBoxesOwner must still claim a box or collision here; a
            // legacy owner is kept only while it holds a carried box and passes AutoBoxes.Valid.
            bool owned = Owner != null && (ba.GetBlockEntity(Owner) is IAutoBoxesOwner io ? io.AutoBoxesAt(Pos).Length > 0 || io.AutoCollisionAt(Pos).Length > 0 : Carried != null && AutoBoxes.Valid(ba, Owner));
            // Sharers in loaded chunks that are no owner any more, or have nothing here, are dropped.
            if (Sharers.RemoveAll(s => { if (ba.GetChunkAtBlockPos(s) == null) return false; return ba.GetBlockEntity(s) is not IAutoBoxesOwner so || (so.AutoBoxesAt(Pos).Length == 0 && so.AutoCollisionAt(Pos).Length == 0); }) > 0) MarkDirty(true);
            // The first remaining sharer takes over as owner, with no carried box and not solid.
            if (!owned && Sharers.Count > 0) SetOwner(TakeFirstSharer());
            else if (!owned) { if (ba.GetBlock(Pos) is BlockAutoBoxesFiller) ba.SetBlock(0, Pos); }
            else if (Carried != null) RegisterDelayedCallback(_ => CheckOwner(), 2000);
        }

        public override void ToTreeAttributes(ITreeAttribute tree) {
            base.ToTreeAttributes(tree);
            if (Owner != null) { tree.SetInt("ownerX", Owner.X); tree.SetInt("ownerY", Owner.Y); tree.SetInt("ownerZ", Owner.Z); }
            // Stored as "x,y,z" joined by ";", the form read back by AutoBoxes.Read.
            if (Sharers.Count > 0) tree.SetString("sharers", string.Join(";", Sharers.Select(s => $"{s.X},{s.Y},{s.Z}")));
            if (Carried != null) { tree.SetFloat("boxX1", Carried.X1); tree.SetFloat("boxY1", Carried.Y1); tree.SetFloat("boxZ1", Carried.Z1); tree.SetFloat("boxX2", Carried.X2); tree.SetFloat("boxY2", Carried.Y2); tree.SetFloat("boxZ2", Carried.Z2); tree.SetBool("solid", Solid); }
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Positions are saved without a dimension, so the filler's own dimension is applied.
            Owner = tree.HasAttribute("ownerX") ? new BlockPos(tree.GetInt("ownerX"), tree.GetInt("ownerY"), tree.GetInt("ownerZ"), Pos.dimension) : null;
            Carried = tree.HasAttribute("boxX1") ? new Cuboidf(tree.GetFloat("boxX1"), tree.GetFloat("boxY1"), tree.GetFloat("boxZ1"), tree.GetFloat("boxX2"), tree.GetFloat("boxY2"), tree.GetFloat("boxZ2")) : null;
            // A missing "solid" key reads as false, matching fillers saved without a carried box.
            Solid = tree.GetBool("solid");
            // Cleared first so a resync from the server replaces the list instead of adding to it.
            Sharers.Clear();
            foreach (var (x, y, z) in AutoBoxes.Read(tree.GetString("sharers"))) Sharers.Add(new BlockPos(x, y, z, Pos.dimension));
            piece = null;
            if (Owner != null && Carried != null) AutoBoxes.CarriedSeen?.Invoke(Owner, Carried, Solid);
            if (Api?.Side == EnumAppSide.Client) Api.World.BlockAccessor.MarkBlockDirty(Pos); // Redraw on the client.
        }
    }
}
