using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner
{
    /// <summary>Records which slot establishes the block's chiselled material, if its surface has none yet.</summary>
    void ClaimLockIfFirst(string slotId, ItemSlot placed)
    {
        // Only chiselled (micro-block) items claim a lock; any other item leaves the surface's
        // lock untouched.
        if (placed?.Itemstack?.Block is not BlockMicroBlock) return;
        var sid = DisplaySlotId.Decode(slotId);
        if (sid == null || !IsLockableSurface(sid.SurfaceIndex)) return;

        lockedSlotBySurface ??= new Dictionary<int, string>();
        // A stale entry, whose slot is now empty or holds no chiselled item, does not block the
        // claim and is overwritten below.
        if (lockedSlotBySurface.TryGetValue(sid.SurfaceIndex, out var existing)
            && SlotById(existing)?.Itemstack?.Block is BlockMicroBlock) return;   // already claimed

        lockedSlotBySurface[sid.SurfaceIndex] = slotId;
    }

    /// <summary>
    /// Recovers locks for a block placed before they were per-surface: picks, per surface, the chiselled
    /// item that occupies it from the lowest slot id so a save re-reads to the same lock every time.
    /// </summary>
    void AdoptPreExistingLocks()
    {
        var lockable   = Block?.Attributes?["lockChiselledSurfaces"];
        var surfaces = lockable != null && lockable.Exists ? lockable.AsArray<int>(null) : null;
        if (surfaces == null || surfaces.Length == 0) return;

        bool changed = false;
        foreach (var surface in surfaces)
        {
            if (lockedSlotBySurface != null
                && lockedSlotBySurface.TryGetValue(surface, out var existing)
                && SlotById(existing)?.Itemstack?.Block is BlockMicroBlock) continue;  // already claimed

            string best = null;
            foreach (var kv in SlotsSnapshot())                                         // snapshot: boxes may regenerate mid-walk
            {
                if (kv.Value == null || kv.Value.Empty) continue;
                if (kv.Value.Itemstack?.Block is not BlockMicroBlock) continue;
                var sid = DisplaySlotId.Decode(kv.Key);
                if (sid == null || sid.SurfaceIndex != surface) continue;
                // Ordinal comparison makes the choice independent of culture and dictionary order,
                // so repeated loads pick the same slot.
                if (best == null || string.CompareOrdinal(kv.Key, best) < 0) best = kv.Key;   // lowest encoded id
            }
            if (best == null) continue;

            lockedSlotBySurface ??= new Dictionary<int, string>();
            lockedSlotBySurface[surface] = best;
            changed = true;
        }
        // MarkDirty runs only when a lock was actually adopted, so a block with nothing to recover
        // is not resent.
        if (changed) MarkDirty();
    }

    /// <summary>Drops the box caches so they rebuild on the next request.</summary>
    public void InvalidateBoxes()
    {
        _padOnlyBoxes = null;
        _allBoxes = null;
        _collisionBoxes = null;
        _collisionWithGuests = null;
    }

    CuboidfWithId Rotated(Cuboidf box, string id) =>
        new(box.RotatedCopyRad(0, MeshAngleRad, 0, new Vec3d(0.5, 0, 0.5))) { Id = id ?? (box as CuboidfWithId)?.Id };

    public Cuboidf[] GetSelectionBoxes()
    {
        // A grid generation change means every cached box may be out of date, so the check runs
        // before the caches are read.
        if (_boxesGeneration != BlockBehaviorDisplaySurfaces.GridGeneration) InvalidateBoxes();
        RefreshDirtyGuestBoxes();

        var padOnly = _padOnlyBoxes;
        var all = _allBoxes;
        if (padOnly == null || all == null)
        {
            RegenSelectionBoxes();
            padOnly = _padOnlyBoxes;
            all = _allBoxes;
        }

        // While placing, the pads only, so the cursor lands on the surface; otherwise the item boxes too.
        return (IsPlacingPreview() ? padOnly : all) ?? [];
    }

    /// <summary>Rebuilds the boxes of each guest display whose boxes were invalidated or are from an older grid generation. Each display rebuilds at most once per walk.</summary>
    void RefreshDirtyGuestBoxes()
    {
        var gs = guests;
        // A non-zero regenDepth means this call came from inside a rebuild; refreshing guests
        // there could recurse back into this display.
        if (gs == null || regenDepth != 0 || !CanRebuildBoxesHere()) return;

        regenDepth++;
        try
        {
            foreach (var g in gs)
            {
                if (g == this || g._removed || !g.CanRebuildBoxesHere()) continue;
                // Calling GetSelectionBoxes on the guest rebuilds it through its own path, which
                // also refreshes that guest's guests.
                if (g._padOnlyBoxes == null || g._allBoxes == null || g._boxesGeneration != BlockBehaviorDisplaySurfaces.GridGeneration) g.GetSelectionBoxes();
            }
        }
        finally { regenDepth--; }
    }

    void RegenSelectionBoxes()
    {
        // The depth counter stays raised for the whole rebuild, so nested GetSelectionBoxes calls
        // skip their guest refresh; finally lowers it even when the rebuild throws.
        regenDepth++;
        try { RegenSelectionBoxesNow(); }
        finally { regenDepth--; }
    }

    void RegenSelectionBoxesNow()
    {
        var behavior = SurfaceBehavior;
        var abs = new List<Cuboidf>();

        // Slots may hold unresolved stacks after loading, and the size and category lookups below
        // need the resolved block or item.
        inv.ResolveBlocksOrItems();

        // When stacked, surfaces hidden by the shown ones get no boxes.
        bool stacked = IsStacked;
        int[] shownSurfaces = stacked ? ShownSurfacesWhenStacked() : null;

        if (behavior != null)
        {
            // One thin aiming box per surface pad.
            foreach (var cboxhost in behavior.GridBoxes)
            {
                if (stacked)
                {
                    var sid = DisplaySlotId.Decode(cboxhost.Id);
                    if (sid != null && IsSurfaceHiddenWhenStacked(sid.SurfaceIndex, shownSurfaces)) continue;
                }

                var cbox = Rotated(cboxhost, cboxhost.Id);
                // The pad becomes a 1/16-thick slab whose top sits at the surface's old bottom.
                // For example, a pad with Y1 = 0.5 ends up spanning 0.4375 to 0.5.
                cbox.Y1 -= 0.0625f;
                cbox.Y2 = cbox.Y1 + 0.0625f;
                abs.Add(cbox);
            }

            foreach (var cbox in AutoBoxesAt(Pos)) abs.Add(cbox);

            // Each guest's auto-placed boxes, ids prefixed with the guest's offset.
            foreach (var g in Guests())
            {
                if (g._removed) continue;
                // The offset prefix makes a guest's box ids unique within this block and lets an
                // aimed id be traced back to the guest it came from. For example, a guest one
                // block above gets "…0,1,0:".
                var padId = GuestBoxPrefix + (g.Pos.X - Pos.X) + "," + (g.Pos.Y - Pos.Y) + "," + (g.Pos.Z - Pos.Z) + ":";
                foreach (var cbox in g.AutoBoxesAt(Pos))
                    abs.Add(new CuboidfWithId(cbox) { Id = padId + (cbox as CuboidfWithId)?.Id });
            }
        }

        // The generation is stored before the item boxes are built, and _padOnlyBoxes already
        // holds the pads, so a nested request during the rest of this method does not start
        // another rebuild.
        _boxesGeneration = BlockBehaviorDisplaySurfaces.GridGeneration;
        _padOnlyBoxes = abs.ToArray();

        // The pads plus a box for each placed item.
        var all = new List<Cuboidf>(abs);
        var itemCells = new List<(Cuboidf, Cuboidf)>();

        if (behavior != null)
        {
            var items = SlotsSnapshot();
            foreach (var kv in items)
            {
                var slot = kv.Value;
                if (slot.Empty) continue;
                var sid = DisplaySlotId.Decode(kv.Key);
                var surface = behavior.GetSurface(sid != null ? sid.SurfaceIndex : -1);
                if (surface == null) continue;
                // When sid is null, GetSurface(-1) returns null and the loop has already
                // continued, so sid is known to be non-null here.
                if (stacked && IsSurfaceHiddenWhenStacked(sid.SurfaceIndex, shownSurfaces)) continue;
                var dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory ?? "shelf");
                if (dattr == null) continue;

                var sz = BlockBehaviorDisplaySurfaces.RotatedFootprint(dattr.Size, ItemRotationDeg(kv.Key, dattr, surface));   // the box as drawn and collided
                var cOff = BlockBehaviorDisplaySurfaces.GetCentreOffset(sz);                                // centre the item, not the footprint's corner
                // The item's resting height comes from its own stack column, not from the slot's Y
                // field.
                float restY = SlotRestY(sid, surface, dattr, items);                                       // 16px above base, or above the stack under it
                var slotbox = new Cuboidf(0, 0, 0, sz.Width / 16f, sz.Height / 16f, sz.Length / 16f)
                    .Translate((surface.VoxelPosition.X + sid.X + cOff.X) / 16f, (surface.VoxelPosition.Y + restY) / 16f, (surface.VoxelPosition.Z + sid.Z + cOff.Z) / 16f);

                var roted = Rotated(slotbox, "p-" + kv.Key);
                bool outline = BlockBehaviorDisplaySurfaces.OutlineFromSize(slot, surface.DisplayCategory);
                // An outline item, or one on the server, uses the bare footprint box instead of its drawn shape.
                var wide = capi == null || outline ? null : DrawnItemBox(kv.Key, slot, items);
                if (wide != null)
                {
                    var broad = new CuboidfWithId(wide) { Id = "p-" + kv.Key };
                    all.Add(broad);
                    // Each item cell pairs the footprint box with the box that will be hit-tested;
                    // both are the same when no drawn shape is used.
                    itemCells.Add((roted, broad));
                    continue;
                }
                all.Add(roted);
                itemCells.Add((roted, roted));

                // The item's drawn shape wasn't available yet; a remesh is requested once it is.
                if (capi != null && !outline) _itemBoxNeedsMesh = true;
            }
        }

        _allBoxes = all.ToArray();
        SetItemCells(itemCells);
    }

    bool IsPlacingPreview()
    {
        // Client-only: server-side block entities have no client API.
        if (capi == null) return false;
        var held = capi.World.Player?.InventoryManager?.ActiveHotbarSlot;
        var current = capi.World.Player?.CurrentBlockSelection;

        if (held == null || held.Empty || current?.SelectionBoxId == null) return false;
        // WindowSelection can reach back into selection boxes and so into this check; the guard
        // makes that inner call answer false instead of recursing forever.
        if (inPlacingPreviewCheck) return false;   // already asking from inside
        inPlacingPreviewCheck = true;
        try { current = WindowSelection(capi.World.BlockAccessor, current); }
        finally { inPlacingPreviewCheck = false; }
        // The preview applies only when the redirected aim still lands on this block.
        if (current?.Position == null || !current.Position.Equals(Pos)) return false;

        var sid = DisplaySlotId.Decode(current.SelectionBoxId);
        if (sid == null) return false;

        string category = SurfaceBehavior?.GetDisplayCategory(sid.SurfaceIndex) ?? "shelf";
        var dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(held, category);
        if (dattr == null) return false;

        if (dattr.Behavior == EnumDisplayableBehavior.DoublestackCube)
        {
            var phantom = new Cuboidf(dattr.Size);
            // A doublestack cube aimed at an occupied spot will stack rather than place, so the
            // pads are not shown in place of the item boxes.
            if (GetCollidingSlotId(sid, phantom) != null) return false;
        }

        return true;
    }

    /// <summary>Own collision boxes plus every resting guest's collision at this position.</summary>
    public Cuboidf[] GetCollisionBoxes()
    {
        if (_collisionWithGuests != null) return _collisionWithGuests;

        var own = OwnCollisionBoxes();
        var extra = new List<Cuboidf>();
        foreach (var g in Guests())
        {
            if (g._removed) continue;
            extra.AddRange(g.AutoCollisionAt(Pos));
        }
        // With no guest collision, the own array is returned as is rather than copied.
        _collisionWithGuests = extra.Count == 0 ? own : own.Concat(extra).ToArray();
        return _collisionWithGuests;
    }

    /// <summary>Own collision boxes plus those of every resting guest except the one at the asking position.</summary>
    Cuboidf[] CollisionExcept(BlockPos asker)
    {
        IEnumerable<Cuboidf> boxes = OwnCollisionBoxes();
        foreach (var g in Guests())
        {
            if (g._removed || g.Pos.Equals(asker)) continue;
            boxes = boxes.Concat(g.AutoCollisionAt(Pos));
        }
        return boxes.ToArray();
    }

    /// <summary>Own collision boxes, never any guest's, unlike GetCollisionBoxes.</summary>
    Cuboidf[] OwnCollisionBoxes()
    {
        var autoCollision = AutoCollisionAt(Pos);
        // Auto-placed collision at this position replaces the group and block boxes entirely, and
        // it is not cached.
        if (autoCollision.Length != 0) return autoCollision;

        if (_collisionBoxes != null) return _collisionBoxes;

        var list = new List<Cuboidf>();
        var groups = SurfaceBehavior?.CollisionBoxGroups;

        if (groups != null && groups.Length > 0)
        {
            for (int i = 0; i < groups.Length; i++)
            {
                var group = groups[i];
                if (group.StaticCollisionBoxes != null)
                {
                    foreach (var box in group.StaticCollisionBoxes)
                        list.Add(Rotated(box, null));
                }

                // A group without a pane state (index beyond paneStates) counts as closed.
                var t = i < paneStates.Length && paneStates[i] ? group.OpenCollisionBox : group.ClosedCollisionBox;
                if (t != null)
                    list.Add(Rotated(t, null));
            }
        }
        else if (Block?.CollisionBoxes != null)
        {
            foreach (var box in Block.CollisionBoxes) list.Add(Rotated(box, null));
        }

        _collisionBoxes = list.ToArray();
        return _collisionBoxes;
    }

    /// <summary>Each slot with its encoded id on one surface, boxed with the slot size the mesher draws — one place the vertical placement boundaries are computed.</summary>
    List<KeyValuePair<Cuboidf, string>> ContentCuboids(int surfaceIndex)
    {
        var result = new List<KeyValuePair<Cuboidf, string>>();
        var sb = SurfaceBehavior;
        if (sb == null) return result;

        inv.ResolveBlocksOrItems();
        foreach (var kv in inv.SlotsByslotId)
        {
            if (kv.Value.Empty) continue;

            var id = DisplaySlotId.Decode(kv.Key);
            if (id == null || id.SurfaceIndex != surfaceIndex) continue;

            var size = BlockBehaviorDisplaySurfaces.GetItemSize(kv.Value, sb.GetDisplayCategory(surfaceIndex));
            if (size == null) continue;
            {
                size = BlockBehaviorDisplaySurfaces.RotatedFootprint(size, ItemRotationDeg(kv.Key, BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(kv.Value, sb.GetDisplayCategory(surfaceIndex)), sb.GetSurface(surfaceIndex)));
                // The box is centred on the slot's cell and is one unit tall, for example a 4-wide
                // item at X 6 spans X 4 to 8.
                result.Add(new KeyValuePair<Cuboidf, string>(new Cuboidf(id.X - size.Width / 2, id.Y, id.Z - size.Length / 2, id.X + size.Width / 2, id.Y + 1, id.Z + size.Length / 2), kv.Key));
            }
        }

        return result;
    }

    /// <summary>Encoded slot id of the first content on the given surface whose size box intersects the placing box, or null.</summary>
    public string GetCollidingSlotId(DisplaySlotId at, Cuboidf placeBox)
    {
        if (at == null) return null;
        foreach (var content in ContentCuboids(at.SurfaceIndex))
        {
            // Intersects is given the aimed cell's coordinates, so placeBox is tested as if placed
            // at that cell.
            if (content.Key.Intersects(placeBox, at.X, at.Y, at.Z)) return content.Value;
        }
        return null;
    }

    /// <summary>Encoded slot id of the content on the aimed surface in whose box the aimed point lies, or null.</summary>
    public string GetSelectedNonEmptySlotId(BlockSelection blockSel)
    {
        var at = DisplaySlotId.Decode(blockSel?.SelectionBoxId);
        if (at == null) return null;

        // A placed item's own pick box.
        if (at.IsPlacedItem)
        {
            // Placed-item boxes carry ids of the form "p-" plus the encoded slot id; removing the
            // prefix gives the inventory key.
            var encoded = blockSel.SelectionBoxId.Substring("p-".Length);
            if (inv[encoded] != null && !inv[encoded].Empty) return encoded;
        }

        // Among the contents whose box holds the point, the topmost.
        string containing = null;
        float containingY1 = float.NegativeInfinity;
        foreach (var content in ContentCuboids(at.SurfaceIndex))
        {
            // The point is sampled just above each box's floor, so only X and Z decide the hit;
            // boxes at every height count.
            if (!content.Key.Contains(at.X, content.Key.Y1 + 0.1f, at.Z)) continue;

            // A strictly higher floor is needed to win, so among boxes with the same floor the
            // first one enumerated is kept.
            if (content.Key.Y1 <= containingY1) continue;
            containingY1 = content.Key.Y1;
            containing = content.Value;
        }
        return containing;
    }

    public bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // A hidden part box swallows the click: returning true consumes it without doing anything.
        if (IsHiddenPartBox(AimedBoxId(blockSel))) return true;

        // A denied claim also returns true, so the interaction stops here instead of passing on.
        if (blockSel != null && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use)) return true;

        // The aim passes on to a guest block.
        if (GuestSelection(blockSel, AimedBoxId(blockSel), out var guestSel)) return world.BlockAccessor.GetBlock(guestSel.Position).OnBlockInteractStart(world, byPlayer, guestSel);

        var box = blockSel?.SelectionBoxId;
        var activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
        var controls = byPlayer.WorldData.EntityControls;
        bool rotationWrench = activeSlot?.Itemstack?.Collectible?.GetTool(activeSlot) == EnumTool.Wrench;
        bool ctrlHeld = controls.CtrlKey;

        // The window, its parts, panes and frames open or toggle rather than take part in placement.
        bool usingBlockSelection = box == null
            || box == WindowBoxId
            || box.StartsWith(PartBoxPrefix, StringComparison.Ordinal)
            || box.StartsWith("pane", StringComparison.Ordinal)
            || box.StartsWith("frame", StringComparison.Ordinal);

        // Ctrl with a wrench on a swap point swaps the block.
        if (BlockBehaviorDisplaySurfaces.IsSwapAimPoint(SurfaceBehavior, box) & ctrlHeld & rotationWrench)
            return BlockSwapHelper.TrySwap(world, Pos, byPlayer, this);

        if (usingBlockSelection)
        {
            if (!CanOpen) return false;
            // Part boxes under a window that can open consume the click and toggle nothing.
            if (box != null && box.StartsWith(PartBoxPrefix, StringComparison.Ordinal)) return true;

            int paneIndex = 0;
            if (box != null && box.StartsWith("pane", StringComparison.Ordinal))
            {
                // The index is parsed after the 4-character "pane" prefix; if the parse fails,
                // paneIndex becomes 0.
                int.TryParse(box.Substring(4), out paneIndex);
            }
            else if (box != null && box.StartsWith("frame", StringComparison.Ordinal))
            {
                int dash = box.IndexOf('-');
                // For a "frame<n>-…" id, only the digits between "frame" and the first dash are
                // parsed; with no dash, everything after the prefix is used.
                int.TryParse(dash > 5 ? box.Substring(5, dash - 5) : box.Substring(5), out paneIndex);
            }

            // Toggling happens only on the server, whose state is then synced; the client returns
            // true so the click is still consumed.
            if (world.Side == EnumAppSide.Server)
            { if (box == WindowBoxId) ToggleWindow(byPlayer); else TogglePane(paneIndex, byPlayer); }
            return true;
        }

        string selectedNonEmptySlotId = GetSelectedNonEmptySlotId(blockSel);

        if (selectedNonEmptySlotId != null)
        {
            ItemSlot contentSlot = inv[selectedNonEmptySlotId];
            IContainedInteractable containedInterface = contentSlot.Itemstack?.Collectible?.GetCollectibleInterface<IContainedInteractable>();
            // A contained item that handles the interaction itself takes priority over taking and
            // putting.
            if (containedInterface != null && containedInterface.OnContainedInteractStart(this, contentSlot, byPlayer, blockSel))
            {
                OnContentsChanged();
                return true;
            }
        }

        if (activeSlot == null || activeSlot.Empty) return TryTake(byPlayer, blockSel);

        return TryPut(byPlayer, blockSel);
    }

    protected bool TryPut(IPlayer byPlayer, BlockSelection blockSel)
    {
        var behavior = SurfaceBehavior;
        if (behavior == null) return false;

        var at = DisplaySlotId.Decode(blockSel?.SelectionBoxId);
        if (at == null) return false;
        var surface = behavior.GetSurface(at.SurfaceIndex);
        if (surface == null) return false;
        // An already stacked surface accepts no new placement.
        if (IsSurfaceStacked(at.SurfaceIndex)) return false;

        var held = byPlayer.InventoryManager.ActiveHotbarSlot;
        string category = surface.DisplayCategory ?? "shelf";
        var dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(held, category);
        if (dattr == null) return false;

        // The item's footprint, rotated as placed, must fit within the surface.
        var surfaceSize = surface.Size;
        int rotDeg = PlacementRotation.For(Api, byPlayer);
        if (at.IsPlacedItem && inv.SlotsByslotId.TryGetValue(at.Encoded, out var placedSlot) && !placedSlot.Empty)
        {
            var placedDattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(placedSlot, category);
            // Aiming at an existing item reuses that item's chosen rotation in place of the
            // player's placement rotation.
            if (placedDattr != null)  rotDeg = (int)Math.Round(ChosenRotationDeg(at.Encoded));
        }
        var roted = BlockBehaviorDisplaySurfaces.RotatedFootprint(dattr.Size, rotDeg + SurfaceFacingDeg(surface));
        if (surfaceSize.Width < roted.Width || surfaceSize.Height < roted.Height || surfaceSize.Length < roted.Length)
        {
            (Api as ICoreClientAPI)?.TriggerIngameError(this, "toolarge", Lang.Get("shelfhelp-toolarge-error"));
            // A refused placement still returns true so the click is consumed and does not fall
            // through to other handling.
            return true;
        }
        // The placement stands only on cells inside the surface.
        var centreOffset = BlockBehaviorDisplaySurfaces.GetCentreOffset(roted);
        // The centred footprint must start at 0 or more and end within the surface. For example,
        // with Width 16 and roted.Width 4, at.X + centreOffset.X must be 0 to 12.
        if (at.X + centreOffset.X < 0 || at.Z + centreOffset.Z < 0 || at.X + centreOffset.X > surfaceSize.Width - roted.Width || at.Z + centreOffset.Z > surfaceSize.Length - roted.Length)
        {
            (Api as ICoreClientAPI)?.TriggerIngameError(this, "outofbounds", Lang.Get("shelfhelp-outofbounds-error"));
            return true;
        }

        // Overlap with existing content means the click is a stack or a refusal.
        var placeBox = new Cuboidf(roted);
        string collidingSlotId = GetCollidingSlotId(at, placeBox);

        if (collidingSlotId != null)
        {
            if (dattr.Behavior == EnumDisplayableBehavior.DoublestackCube)
                return TryStack(byPlayer, collidingSlotId, dattr, rotDeg);

            // If overlap is disallowed, or the overlapping item is in the aimed slot itself, the
            // placement is refused.
            if (!ServerRules.ItemOverlapAllowed || collidingSlotId == at.Encoded)
            {
                (Api as ICoreClientAPI)?.TriggerIngameError(this, "shelffull", Lang.Get("shelfhelp-shelffull-error"));
                return true;
            }
        }

        return PlaceItem(byPlayer, held, at.Encoded, rotDeg);
    }

    /// <summary>Stacks the held item on top of the topmost stack member, placing it there with the given rotation.</summary>
    bool TryStack(IPlayer byPlayer, string collidingSlotId, DisplayableAttributes dattr, int rotDeg)
    {
        var collided = DisplaySlotId.Decode(collidingSlotId);
        var surface = SurfaceBehavior?.GetSurface(collided != null ? collided.SurfaceIndex : -1);
        if (surface == null) return false;

        // Walk up to the first empty slot of this column.
        var top = collided;
        // This loop ends only at a missing or empty slot, and each step moves one slot up the
        // column.
        while (true)
        {
            var slot = inv[top.Encoded];
            if (slot == null || slot.Empty) break;
            top = top.UpCopy();
        }

        // No room for the stack in this column.
        if (StackBaseY(top, surface, dattr) >= surface.Size.Height) return false;

        return PlaceItem(byPlayer, byPlayer.InventoryManager.ActiveHotbarSlot, top.Encoded, rotDeg);
    }

    bool PlaceItem(IPlayer byPlayer, ItemSlot heldSlot, string targetSlotId, int rotDeg = 0)
    {
        // Ensure slot exists; infinite inventory auto-creates on lookup but Allocate is explicit.
        inv.Allocate(targetSlotId);
        var target = inv[targetSlotId];
        int moved = heldSlot.TryPutInto(Api.World, target, 1);
        // Nothing is recorded when the transfer moved nothing, for example because the target slot
        // refused the item.
        if (moved <= 0) return false;

        // A zero rotation or height is not stored, so reading a missing entry is expected to mean
        // the default.
        if (rotDeg != 0)
        {
            customRotationDegBySlot ??= new Dictionary<string, float>();
            customRotationDegBySlot[targetSlotId] = rotDeg;
        }

        if (PlacementHeight.For(Api, byPlayer) is var heightDelta && heightDelta != 0f)
        {
            customHeightBySlot ??= new Dictionary<string, float>();
            customHeightBySlot[targetSlotId] = heightDelta;
        }

        // The lock is claimed after the item has moved, because ClaimLockIfFirst checks the
        // target's stack.
        ClaimLockIfFirst(targetSlotId, target);

        // The player's rotation and height choices are reset only after a placement succeeds.
        PlacementRotation.ResetAfterPlacing(Api, byPlayer);
        PlacementHeight.ResetAfterPlacing(Api, byPlayer);
        OnContentsChanged();

        Api.World.PlaySoundAt(target.Itemstack?.Block?.Sounds?.Place ?? GlobalConstants.DefaultBuildSound, byPlayer.Entity, byPlayer);
        Api.World.Logger.Audit("{0} put 1x{1} into window storage at {2}, slot {3}.",
            byPlayer.PlayerName, target.Itemstack?.Collectible?.Code, Pos, targetSlotId);

        return true;
    }
}
