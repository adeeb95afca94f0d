/*
 * Handles taking, rotating and raising items on a display block, opening and closing its panes,
 * and drawing both the items and the block. Taking an item shifts every item above it down one
 * slot, carrying its rotation and lock entry along. Per-slot rotation and height offsets live in
 * dictionaries that are created when first needed; each change invalidates boxes, meshes and sync
 * so they get rebuilt. Pane toggles pass server-side room checks before SetPaneState flips the
 * state, and that can swap the block's "state" variant. On the client, an animator keyed by shape,
 * materials and mesh angle plays each pane's open or close clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniversalDisplayLib.Materials;
using UniversalDisplayLib.Reach;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

#nullable enable

namespace UniversalDisplayLib
{
    public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner
    {
        /// <summary>Takes the selected item out; returns false if nothing is stored in that slot.</summary>
        protected bool TryTake(IPlayer byPlayer, BlockSelection blockSel)
        {
            // Only a non-empty selected slot can be taken from; items on surface-stacked slots are
            // not taken out here.
            string? slotId = GetSelectedNonEmptySlotId(blockSel);
            if (slotId == null) return false;
            if (IsSlotSurfaceStacked(slotId)) return false;
            if (IsSlotLocked(slotId))
            {
                // Locked items are display-only.
                (Api as ICoreClientAPI)?.TriggerIngameError(
                    this, "displaylocked", Lang.Get("universaldisplaylib:item-locked"));
                // Returns true so the interaction counts as handled even though nothing leaves the
                // slot.
                return true;
            }

            ItemSlot slot = inv[slotId];
            if (slot == null || slot.Empty) return false;

            // Exactly one item is removed; if the player's inventory can't take it, it drops as an
            // entity at the block instead of being lost.
            ItemStack taken = slot.TakeOut(1);
            if (byPlayer.InventoryManager.TryGiveItemstack(taken, false))
            {
                Api.World.PlaySoundAt(taken?.Block?.Sounds?.Place ?? GlobalConstants.DefaultBuildSound, byPlayer.Entity, byPlayer, 1f);
            }
            else if (taken != null && taken.StackSize > 0)
            {
                Api.World.SpawnItemEntity(taken, Pos);
            }

            // The taken slot's chosen rotation and height offset are dropped so a later item there
            // starts from defaults.
            customRotationDegBySlot?.Remove(slotId);
            customHeightBySlot?.Remove(slotId);

            // Slide the rest of the stack down.
            DisplaySlotId start = DisplaySlotId.Decode(slotId);
            // The loop walks upward in pairs, where start is the hole and cursor the slot above
            // it. Each pass moves cursor's stack into start and moves both up one. It ends at the
            // first missing or empty slot, so a column A,B,C with A taken becomes B,C,empty.
            DisplaySlotId cursor = start.UpCopy();
            while (true)
            {
                ItemSlot? up = inv[cursor.Encoded];
                if (up == null || up.Empty) break;

                inv[start.Encoded].Itemstack = up.Itemstack;
                up.Itemstack = null;
                if (customRotationDegBySlot != null)
                {
                    // The rotation moves down a notch with the item.
                    customRotationDegBySlot.Remove(start.Encoded);
                    // The moved item keeps the rotation it had one slot higher; if it had none,
                    // start is left with no entry.
                    if (customRotationDegBySlot.TryGetValue(cursor.Encoded, out float slide))
                    {
                        customRotationDegBySlot[start.Encoded] = slide;
                        customRotationDegBySlot.Remove(cursor.Encoded);
                    }
                }
                // Height offsets are not carried down and are cleared for both slots, so a slid
                // item rests at its default height.
                customHeightBySlot?.Remove(start.Encoded);
                customHeightBySlot?.Remove(cursor.Encoded);

                // A lock follows the item it names.
                if (lockedSlotBySurface != null && start.SurfaceIndex == cursor.SurfaceIndex
                    && lockedSlotBySurface.TryGetValue(cursor.SurfaceIndex, out string? locked)
                    && locked == cursor.Encoded)
                {
                    // The surface's lock is retargeted to the slot the locked item now occupies.
                    lockedSlotBySurface[cursor.SurfaceIndex] = start.Encoded;
                }
                start = start.UpCopy();
                cursor = cursor.UpCopy();
            }

            // Runs once after all shifts so the contents change is handled for the final layout
            // only.
            OnContentsChanged();
            return true;
        }

        /// <summary>
        /// Returns a deterministic yaw offset that spreads evenly around zero. With RandYRotAngle
        /// 10, the hash modulo 11 gives 0 to 10, and subtracting 5 gives -5 to 5 degrees. The same
        /// block position and slot always give the same angle, so re-rendering never makes an item
        /// twitch.
        /// </summary>
        private float PlacementJitterDeg(string slotId, DisplayableAttributes? dattr)
        {
            if (JitterSuppressed) return 0f;
            // A null or non-positive RandYRotAngle means the item gets no jitter.
            if (dattr == null || !(dattr.RandYRotAngle > 0)) return 0f;
            return GameMath.MurmurHash3Mod(Pos.X, Pos.Y + StableHash(slotId), Pos.Z, dattr.RandYRotAngle + 1) - dattr.RandYRotAngle / 2;
        }

        /// <summary>Process-independent string hash, so the jitter is the same on every side and session.</summary>
        private static int StableHash(string value)
        {
            // FNV-1a: each character is XORed in and the result is multiplied by the prime;
            // unchecked lets the multiply wrap. string.GetHashCode can differ per process, so this
            // gives client and server the same value.
            unchecked
            {
                int hash = -2128831035;
                foreach (char ch in value) hash = (hash ^ ch) * 16777619;
                return hash;
            }
        }

        /// <summary>
        /// Overload that looks up the slot's item and its displayable attributes for the slot's
        /// surface category, defaulting to "shelf"; an empty slot or unknown surface yields 0.
        /// </summary>
        private float PlacementJitterDeg(string slotId)
        {
            if (!inv.SlotsByslotId.TryGetValue(slotId, out ItemSlot? slot) || slot.Empty) return 0f;
            DisplaySlotId? id = DisplaySlotId.Decode(slotId);
            DisplaySurface? surface = SurfaceBehavior?.GetSurface(id != null ? id.SurfaceIndex : -1);
            if (surface == null) return 0f;
            return PlacementJitterDeg(slotId, BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory ?? "shelf"));
        }

        /// <summary>
        /// Only the player-chosen rotation; 0 when nothing is stored for the slot.
        /// </summary>
        private float ChosenRotationDeg(string slotId)
            => customRotationDegBySlot != null && customRotationDegBySlot.TryGetValue(slotId, out float rot) ? rot : 0f;

        /// <summary>
        /// Chosen rotation plus placement jitter, in the slot's own frame, before the surface's
        /// facing is added.
        /// </summary>
        private float StoredRotationDeg(string slotId, DisplayableAttributes? dattr)
            => ChosenRotationDeg(slotId) + PlacementJitterDeg(slotId, dattr);

        private float ItemRotationDeg(string slotId, DisplayableAttributes? dattr, DisplaySurface surface)
            => StoredRotationDeg(slotId, dattr) + SurfaceFacingDeg(surface);

        /// <summary>
        /// Checks whether the slot's item would still fit if turned to rotDeg. Empty slots, unknown
        /// surfaces and items with no size all pass. The footprint is rotated by rotDeg plus the
        /// surface facing, but not by jitter.
        /// </summary>
        private bool RotationFits(string slotId, float rotDeg)
        {
            if (!inv.SlotsByslotId.TryGetValue(slotId, out ItemSlot? slot) || slot.Empty) return true;
            DisplaySlotId? id = DisplaySlotId.Decode(slotId);
            DisplaySurface? surface = SurfaceBehavior?.GetSurface(id != null ? id.SurfaceIndex : -1);
            if (id == null || surface == null) return true;

            DisplayableAttributes? dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory ?? "shelf");
            if (dattr?.Size == null) return true;

            Size3f footprint = BlockBehaviorDisplaySurfaces.RotatedFootprint(dattr.Size, rotDeg + SurfaceFacingDeg(surface));
            // A footprint larger than the surface in width or length can never fit, whatever its
            // position.
            if (surface.Size.Width < footprint.Width || surface.Size.Length < footprint.Length) return false;

            Vec3f centre = BlockBehaviorDisplaySurfaces.GetCentreOffset(footprint);
            // The slot's grid position plus the centre offset of the rotated footprint must keep
            // the whole footprint inside 0 to (surface size minus footprint) on both axes.
            if (id.X + centre.X < 0f || id.Z + centre.Z < 0f
                || id.X + centre.X > surface.Size.Width - footprint.Width
                || id.Z + centre.Z > surface.Size.Length - footprint.Length)
            {
                return false;
            }

            // The collision probe uses a box one unit high, so only horizontal overlap counts.
            // Hitting the item itself is fine, and server rules can allow any overlap.
            string? colliding = GetCollidingSlotId(id, new Cuboidf(0f, 0f, 0f, footprint.Width, 1f, footprint.Length));
            return colliding == null || colliding == slotId || ServerRules.ItemOverlapAllowed;
        }

        /// <summary>Turns a stored item by one rotation step. False if the slot is empty or locked.</summary>
        public bool RotateStoredItem(string? slotId, IPlayer? byPlayer, bool reverse, float stepDeg = 0f)
        {
            if (slotId == null || inv[slotId] == null || inv[slotId].Empty) return false;
            if (IsSlotLocked(slotId)) return false; // a locked item doesn't turn
            // byPlayer is passed on with the null-forgiving operator; the rotation path shown
            // never reads it.
            return TryRotateItem(slotId, byPlayer!, reverse, stepDeg);
        }

        /// <summary>Raise/lower a stored item's shelf offset by one <see cref="PlacementHeight.Step"/>. Null-slot safe.</summary>
        public bool AdjustStoredItemHeight(string? slotId, bool down, float stepVoxels = 0f)
        {
            if (slotId == null) return false;
            if (!inv.SlotsByslotId.TryGetValue(slotId, out ItemSlot? slot) || slot == null || slot.Empty) return false;
            if (IsSlotLocked(slotId)) return false; // a locked item doesn't move
            // The dictionary holds only non-zero offsets and is created on first use.
            customHeightBySlot ??= new Dictionary<string, float>();
            customHeightBySlot.TryGetValue(slotId, out float cur);
            // A caller step is clamped to 0.05 to 4 voxels; zero or negative uses the default
            // PlacementHeight.Step.
            float step = stepVoxels > 0f
                ? GameMath.Clamp(stepVoxels, 0.05f, 4f)
                : PlacementHeight.Step;
            float next = PlacementHeight.Clamp(cur + (down ? -step : step));
            // If the new offset clamps back to exactly 0, the entry is removed rather than stored
            // as 0, which keeps the map sparse.
            if (next == 0f) customHeightBySlot.Remove(slotId); else customHeightBySlot[slotId] = next;
            InvalidateBoxes();
            MarkMeshesDirty();
            MarkDirty(true);
            return true;
        }

        /// <summary>
        /// Returns true even when the turn is refused, so the click is consumed while the error is
        /// shown client-side.
        /// </summary>
        private bool TryRotateItem(string slotId, IPlayer byPlayer, bool reverse, float stepDeg = 0f)
        {
            customRotationDegBySlot ??= new Dictionary<string, float>();

            // A caller step is clamped to 5 to 90 degrees; otherwise the configured step is used,
            // or 22.5 without a config.
            float step = stepDeg > 0f
                ? GameMath.Clamp(stepDeg, 5f, 90f)
                : UniversalDisplayLibConfig.Current?.RotationStepDegrees ?? 22.5f;
            customRotationDegBySlot.TryGetValue(slotId, out float cur);
            // Adding 360 before the modulo keeps the result in 0 to 360 when going backwards. For
            // example, 0 reversed by 22.5 gives 337.5, and 350 forward by 22.5 gives 732.5 % 360 =
            // 12.5.
            float next = (cur + (reverse ? -step : step) + 360f) % 360f;

            // The fit is tested with the new chosen angle before storing, so a refused turn leaves
            // the old rotation untouched.
            if (!RotationFits(slotId, next))
            {
                (Api as ICoreClientAPI)?.TriggerIngameError(this, "norotateroom", Lang.Get("universaldisplaylib:rotate-noroom"));
                return true;
            }

            customRotationDegBySlot[slotId] = next;
            InvalidateBoxes();
            MarkMeshesDirty();
            MarkDirty(true);
            return true;
        }

        /// <summary>
        /// Flips one pane's stored state with no room checks; TogglePane does those. Out-of-range
        /// indices and unchanged states return at once, so listeners and the auto-close timer fire
        /// only on a real change.
        /// </summary>
        public void SetPaneState(int index, bool open)
        {
            if (paneStates == null || index < 0 || index >= paneStates.Length) return;
            if (paneStates[index] == open) return;
            paneStates[index] = open;
            AutoBoxesAngleChanged();
            MarkMeshesDirty();
            MarkDirty(true);
            RaisePaneChanged(this, index, open);
            // Only an opening schedules an auto-close; closing does not cancel anything here.
            if (open) ScheduleAutoClose(index);

            bool roomSafe = ServerRules.RoomSafeOpening;
            FrameBoxGroup[]? groups = SurfaceBehavior?.FrameBoxGroups;
            // The block variant is swapped only for panes that seal a room, and only when the
            // room-safe opening rule is off.
            if (groups != null && index < groups.Length && groups[index].SealsRoom && !roomSafe)
            {
                SyncStateVariant();
            }
        }

        /// <summary>Opens every animated pane if any is closed, otherwise closes them all.</summary>
        public void ToggleWindow(IPlayer? byPlayer = null)
        {
            // Blocks without surface behaviour get an empty group list, so nothing toggles.
            FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
            if (paneStates.Length < groups.Length) ClampPaneStatesToBlock();
            // Only panes that have an open animation take part in the window toggle.
            int[] animated = Enumerable.Range(0, Math.Min(groups.Length, paneStates.Length))
                .Where(i => !string.IsNullOrEmpty(groups[i].AnimOpen))
                .ToArray();
            // Any closed animated pane makes this an open-all; only when all are open does it
            // close them. For example, [open, closed] becomes all open. Each change goes through
            // TogglePane, so a blocked pane can stay as it was.
            bool open = animated.Any(i => !paneStates[i]);
            foreach (int i in animated)
            {
                if (paneStates[i] != open) TogglePane(i, byPlayer);
            }
        }

        public void TogglePane(int index, IPlayer? byPlayer = null)
        {
            FrameBoxGroup[]? groups = SurfaceBehavior?.FrameBoxGroups;
            if (groups == null || index < 0 || index >= groups.Length) return;
            FrameBoxGroup group = groups[index];
            // A group with no open box, no closed box and no open animation has nothing to toggle.
            if (group.OpenFrameBox == null && group.ClosedFrameBox == null && string.IsNullOrEmpty(group.AnimOpen)) return;
            // The state array is resized to the block's groups when too short; if the index still
            // falls outside it, the toggle is dropped.
            if (index >= paneStates.Length) ClampPaneStatesToBlock();
            if (index >= paneStates.Length) return;

            // Room checks run only on the server; the client flips the state directly.
            bool isServer = Api?.Side == EnumAppSide.Server;
            if (!paneStates[index] && isServer)
            {
                // Opening first tries the normal animation. If there isn't room, it tries the
                // fallback animation for this pane and records that the fallback is in use. If
                // neither fits, the player gets an error and the pane stays shut.
                var fallback = Block?.GetBehavior<BlockBehaviorUDAutoBoxes>()?.FallbackFor(index);
                if (HasRoomToOpen(index, group.AnimOpen, byPlayer))
                {
                    SetFallback(index, false);
                }
                else if (fallback.HasValue && HasRoomToOpen(index, fallback.Value.Item1, byPlayer))
                {
                    SetFallback(index, true);
                }
                else
                {
                    (byPlayer as IServerPlayer)?.SendIngameError("reach-blocked", Lang.Get("universaldisplaylib:reach-blocked"));
                    return;
                }
            }
            else if (paneStates[index] && isServer && OpenNeighbourInTheWay(index))
            {
                (byPlayer as IServerPlayer)?.SendIngameError("reach-closeblocked", Lang.Get("universaldisplaylib:reach-closeblocked"));
                return;
            }

            SetPaneState(index, !paneStates[index]);
        }

        /// <summary>Swaps the block to its open/closed "state" variant to match the sealing panes, keeping the contents.</summary>
        private void SyncStateVariant()
        {
            // Only the server swaps blocks, and only for blocks that have a "state" variant.
            if (Api?.Side != EnumAppSide.Server || Block.Variant["state"] == null) return;
            string wanted = IsAnySealingPaneOpen ? "open" : "closed";
            if (Block.Variant["state"] == wanted) return;

            // Nothing happens if the open or closed variant doesn't exist or resolves to this same
            // block.
            Block? target = Api.World.GetBlock(Block.CodeWithVariant("state", wanted));
            if (target == null || target.Id == Block.Id) return;

            // The contents are serialized before ExchangeBlock, because the exchange may put a new
            // block entity at Pos. The saved tree is then loaded into that replacement so its
            // items and pane states carry over.
            ITreeAttribute tree = new TreeAttribute();
            ToTreeAttributes(tree);
            IBlockAccessor accessor = Api.World.GetBlockAccessor(false, true, false, false);
            accessor.ExchangeBlock(target.Id, Pos);
            if (accessor.GetBlockEntity(Pos) is BEUniversalDisplay replaced && replaced != this)
            {
                replaced.FromTreeAttributes(tree, Api.World);
                replaced.UpdateLightCache();
                replaced.MarkDirty(true);
            }
            (accessor.GetBlockEntity(Pos) as BEUniversalDisplay ?? this).MatchFillerLight();
        }

        private static string[]? ToSelectiveElementPaths(string[]? elementNames)
        {
            if (elementNames == null || elementNames.Length == 0) return null;
            string[] paths = new string[elementNames.Length];
            for (int i = 0; i < elementNames.Length; i++)
            {
                string name = elementNames[i];
                paths[i] = name.EndsWith("/*", StringComparison.Ordinal) || name == "*" ? name : name + "/*";
            }
            return paths;
        }

        /// <summary>
        /// The key joins the shape path and the materials key, so a change of either forces the
        /// animator to rebuild.
        /// </summary>
        private string ResolveAnimatorShapeKey()
        {
            string materialsKey = GetBehavior<BEBehaviorMaterials>()?.Key ?? "";
            return "block:" + Block.Shape?.Base?.ToString() + "|" + materialsKey;
        }

        /// <summary>
        /// Ready when there are no materials to wait for, when material types have arrived, or once
        /// the wait counter passes its limit. After that limit the animator builds even without
        /// materials.
        /// </summary>
        private bool MaterialsReady
        {
            get
            {
                BEBehaviorMaterials? materials = GetBehavior<BEBehaviorMaterials>();
                if (materials == null) return true;
                if (materials.Types.Count > 0) return true;
                return _variantWaitTicks > MaxVariantWaitTicks;
            }
        }

        /// <summary>Re-initializes the animator when the shape key or the mesh angle changed since the last init.</summary>
        private bool EnsureAnimatorCurrent()
        {
            if (capi == null || Block == null) return false;
            if (!MaterialsReady) return false;
            bool shapeChanged = ResolveAnimatorShapeKey() != _animatorShapeKey;
            // A NaN angle marks an animator that was never built; otherwise a change over 0.001
            // radians counts.
            bool angleChanged = float.IsNaN(_animatorAngleRad) || Math.Abs(_animatorAngleRad - MeshAngleRad) > 0.001f;
            if (!shapeChanged && !angleChanged) return false;
            InitializeAnimator();
            // The next animation update then snaps panes to their current state instead of playing
            // the transition.
            _snapNextAnimationUpdate = true;
            return true;
        }

        private void InitializeAnimator()
        {
            if (capi is null || Block is null) return;
            // Key and angle are recorded before the build is tried, so a missing shape or failed
            // build isn't retried until either of them changes.
            _animatorShapeKey = ResolveAnimatorShapeKey();
            _animatorAngleRad = MeshAngleRad;
            // The old animator is disposed before it is replaced, so only one is alive per block
            // entity.
            animUtil?.Dispose();
            animUtil = new BlockEntityAnimationUtil(capi, this);

            try
            {
                string[]? animatedElements = Block.Attributes?["animatedElements"].AsArray<string>();
                // The shape's base path gets "shapes/" and ".json" added once each to form the
                // asset location.
                AssetLocation? shapeLoc = Block.Shape?.Base?.Clone()
                    .WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
                Shape? shape = shapeLoc == null ? null : capi.Assets.TryGet(shapeLoc, true)?.ToObject<Shape>();
                string animAnimator = "universaldisplaylib-" + Block.Code;

                if (shape == null)
                {
                    Api.Logger.Warning("[UniversalDisplayLib] No animation shape for {0}; panes will not animate.", Block.Code);
                    return;
                }

                ITexPositionSource source = BuildBlockTextureSource(shape, Block.Shape?.Base?.ToString());
                // Surface elements are left out of the animated mesh. When animatedElements is
                // set, only those subtrees are tesselated.
                var meta = new TesselationMetaData
                {
                    TexSource = source,
                    IgnoreElements = SurfaceBehavior?.SurfaceElementNames,
                    SelectiveElements = ToSelectiveElementPaths(animatedElements),
                };
                MeshData animTess = animUtil.CreateMesh(Block.Code.ToString(), shape, out Shape resolvedShape, source, meta);
                // The animator is turned by the block's mesh angle, converted to degrees, so panes
                // line up with the rotated static mesh.
                animUtil.InitializeAnimator(animAnimator, animTess, resolvedShape,
                    new Vec3f(0, MeshAngleRad * GameMath.RAD2DEG, 0),
                    EnumRenderStage.Opaque);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; the block then shows no pane animation
                // instead of erroring during load.
                Api.Logger.Error("[UniversalDisplayLib] Error initializing animation for {0}: {1}", Block?.Code, ex.Message);
            }
        }

        #region panes → paired animations
        // Each FrameBoxGroup's AnimOpen/AnimClose are the animations the mod drives
        // through BlockEntityAnimationUtil on the client: the open clip while the pane
        // is open, the close clip while it is closed.

        private void UpdateAnimationState()
        {
            // Runs only on a client that has an animator; panes with no groups or states are left
            // alone.
            if (animUtil == null) return;
            FrameBoxGroup[]? groups = SurfaceBehavior?.FrameBoxGroups;
            if (groups == null) return;

            // Snaps (freshly initialized animator) play instantly.
            bool snap = _snapNextAnimationUpdate;
            // The snap flag is consumed here, so only the first update after a rebuild plays at
            // speed 1000.
            _snapNextAnimationUpdate = false;
            float speed = snap ? 1000f : UniversalDisplayLibConfig.Current?.AnimationSpeedValue ?? 1f;

            for (int i = 0; i < groups.Length && i < paneStates.Length; i++)
            {
                FrameBoxGroup group = groups[i];
                // Panes missing either the open or the close clip are skipped, since this drives
                // paired clips only.
                if (string.IsNullOrEmpty(group.AnimOpen) || string.IsNullOrEmpty(group.AnimClose)) continue;

                // These names come from OpenAnimFor and CloseAnimFor, which may differ from the
                // group's own AnimOpen and AnimClose.
                string openAnim = OpenAnimFor(i);
                string closeAnim = CloseAnimFor(i);
                string wantAnim = paneStates[i] ? openAnim : closeAnim;
                string otherAnim = paneStates[i] ? closeAnim : openAnim;

                // The opposite clip is stopped before the wanted one starts, so both never play at
                // once.
                if (animUtil.activeAnimationsByAnimCode.ContainsKey(otherAnim))
                    animUtil.StopAnimation(otherAnim);

                // Stop stale variant clips.
                foreach (string alt in AllAnimsFor(i))
                {
                    if (alt != wantAnim && alt != otherAnim && animUtil.activeAnimationsByAnimCode.ContainsKey(alt))
                        animUtil.StopAnimation(alt);
                }

                // A clip is started only when it isn't already active, so repeated calls don't
                // restart it.
                if (!animUtil.activeAnimationsByAnimCode.ContainsKey(wantAnim))
                {
                    // Rattling and slamming shut play five times as fast; haunted opening plays slowed.
                    float animSpeed = !snap && (_rattle || (_slamFast && !paneStates[i])) ? speed * SlamSpeedFactor : speed;
                    if (!snap && !_rattle && _hauntOpenSeen == i && paneStates[i])
                        animSpeed = speed * HauntOpenSpeedFactor;
                    // The group's own speed multiplier applies on top, except during snaps, when
                    // it is 1, or when it is not positive.
                    if (!snap && group.AnimSpeed > 0f && group.AnimSpeed != 1f)
                        animSpeed *= group.AnimSpeed;

                    var meta = new AnimationMetaData
                    {
                        Animation = wantAnim,
                        Code = wantAnim,
                        AnimationSpeed = animSpeed,
                        EaseInSpeed = 10000f / animSpeed,
                        EaseOutSpeed = 10000f / animSpeed,
                        Weight = 1f,
                        BlendMode = EnumAnimationBlendMode.Add,
                    };
                    animUtil.StartAnimation(meta);
                }
            }
        }
        #endregion

        public void MarkMeshesDirty()
        {
            // On the client this also marks the block for retesselation, so the next OnTesselation
            // rebuilds the meshes.
            meshesGenerated = false;
            if (Api?.Side == EnumAppSide.Client) Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // Without a client API this returns false, so the engine's default mesh is used.
            if (capi == null) return false;

            inv.ResolveBlocksOrItems();
            // A different block id, for example after a state-variant swap, forces mesh and box
            // regeneration.
            if (_meshBlockId != Block.Id)
            {
                _meshBlockId = Block.Id;
                meshesGenerated = false;
                InvalidateBoxes();
            }
            if (!meshesGenerated) GenerateMeshes();

            foreach (KeyValuePair<string, ItemSlot> entry in SlotsSnapshot())
            {
                ItemSlot slot = entry.Value;
                if (slot.Empty || slot.Itemstack?.Collectible?.Code == null) continue;
                // Slots listed as floating are left out of the chunk mesh.
                if (_floatingSlots.ContainsKey(entry.Key)) continue;

                // Per-slot transforms are cached in TfMatrices; a slot whose matrix can't be built
                // is not drawn.
                if (!TfMatrices.TryGetValue(entry.Key, out float[]? matrix))
                {
                    matrix = BuildSlotMatrix(entry.Key, slot, out _, null, null, null);
                    if (matrix == null) continue;
                    TfMatrices[entry.Key] = matrix;
                }

                MeshData? mesh = GetCachedItemMesh(slot);
                if (mesh == null)
                {
                    DisplayableAttributes? dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, DisplayCategoryFor(entry.Key));
                    if (dattr != null) mesh = GetOrCreateItemMesh(slot, dattr);
                    // Newly created meshes are measured once, with the category used to look up
                    // their attributes.
                    if (mesh != null) MeasuredNew(slot, DisplayCategoryFor(entry.Key), mesh);
                }
                if (mesh != null) mesher.AddMeshData(mesh, matrix, 1);
            }

            // Once meshes exist, the cached pad and full box sets are dropped so they are rebuilt
            // from the now-available meshes.
            if (_itemBoxNeedsMesh)
            {
                _itemBoxNeedsMesh = false;
                _padOnlyBoxes = null;
                _allBoxes = null;
            }

            if (blockMesh != null)
            {
                // The block mesh is turned by the mesh angle about the block's centre column at
                // (0.5, 0.5).
                float[] blockMatrix = new Matrixf().Translate(0.5f, 0f, 0.5f).RotateY(MeshAngleRad).Translate(-0.5f, 0f, -0.5f).Values;
                mesher.AddMeshData(blockMesh, blockMatrix, 1);
            }
            // Returning true tells the engine not to add the default block mesh, since this block
            // adds its own.
            return true;
        }

        /// <summary>Finds the first free slot at or above <paramref name="aimed"/> and whether the held item may stack there.</summary>
        public bool TryResolveStackTarget(DisplaySlotId aimed, DisplayableAttributes heldAttr, out DisplaySlotId target, out float rotDeg, out bool allowed)
        {
            target = aimed;
            rotDeg = 0f;
            allowed = false;
            // Returns false only when there is no surface or the held item has no size; target and
            // rotDeg then stay at aimed and 0.
            DisplaySurface? surface = SurfaceBehavior?.GetSurface(aimed != null ? aimed.SurfaceIndex : -1);
            if (surface == null || heldAttr?.Size == null) return false;

            DisplaySlotId cursor = aimed!;
            // Climbs from the aimed slot to the first missing or empty slot above it; that slot is
            // the target.
            while (inv.SlotsByslotId.TryGetValue(cursor.Encoded, out ItemSlot? slot) && slot != null && !slot.Empty)
            {
                cursor = cursor.UpCopy();
            }
            target = cursor;
            // The new item takes the chosen rotation of the aimed slot, not of the target slot.
            rotDeg = ChosenRotationDeg(aimed!.Encoded);
            // Stacking is allowed only for stackable items whose base height at the target is
            // still below the surface height.
            allowed = heldAttr.Behavior == EnumDisplayableBehavior.Stackable
                && StackBaseY(cursor, surface, heldAttr, null) < surface.Size.Height;
            return true;
        }

        /// <summary>
        /// Returns the world bounds of an item as drawn, or null if its mesh isn't cached yet or no
        /// matrix can be built.
        /// </summary>
        private Cuboidf? DrawnItemBox(string slotId, ItemSlot slot, KeyValuePair<string, ItemSlot>[] slots)
        {
            MeshData? mesh = GetCachedItemMesh(slot);
            if (mesh == null) return null;
            float[]? matrix = BuildSlotMatrix(slotId, slot, out _, null, slots, null);
            return matrix == null ? null : MeshBounds(mesh, matrix);
        }

        /// <summary>
        /// Stores a precomputed local extent for a mesh, which MeshBounds then uses instead of
        /// scanning vertices.
        /// </summary>
        internal static void SetMeshExtent(MeshData mesh, float[] extent) => meshExtents.AddOrUpdate(mesh, extent);

        /// <summary>World-space bounds of a mesh under a transform, from the mesh's cached local extent.</summary>
        public static Cuboidf? MeshBounds(MeshData? mesh, float[]? matrix)
        {
            // Returns null for a missing mesh, no vertices or no matrix.
            if (mesh?.xyz == null || mesh.VerticesCount == 0 || matrix == null) return null;

            // The local extent is laid out as [minX, minY, minZ, maxX, maxY, maxZ]. It is computed
            // once per mesh instance and cached, so later vertex edits aren't reflected.
            float[] extent = meshExtents.GetValue(mesh, m =>
            {
                float[] bounds = { float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue };
                for (int vertex = 0; vertex < m.VerticesCount; vertex++)
                {
                    for (int axis = 0; axis < 3; axis++)
                    {
                        float value = m.xyz[vertex * 3 + axis];
                        if (value < bounds[axis]) bounds[axis] = value;
                        if (value > bounds[axis + 3]) bounds[axis + 3] = value;
                    }
                }
                return bounds;
            });

            float[] min = { float.MaxValue, float.MaxValue, float.MaxValue };
            float[] max = { float.MinValue, float.MinValue, float.MinValue };
            // All eight corners of the local box are transformed, and the axis-aligned box around
            // them is returned. For example, a unit cube moved by 0.5 on X spans 0.5 to 1.5 on X.
            foreach (float x in new[] { extent[0], extent[3] })
            {
                foreach (float y in new[] { extent[1], extent[4] })
                {
                    foreach (float z in new[] { extent[2], extent[5] })
                    {
                        for (int axis = 0; axis < 3; axis++)
                        {
                            // The matrix is read as a column-major 4x4: indices 0-2, 4-6 and 8-10
                            // are the basis columns, and 12-14 is the translation.
                            float p = matrix[axis] * x + matrix[4 + axis] * y + matrix[8 + axis] * z + matrix[12 + axis];
                            if (p < min[axis]) min[axis] = p;
                            if (p > max[axis]) max[axis] = p;
                        }
                    }
                }
            }
            return new Cuboidf(min[0], min[1], min[2], max[0], max[1], max[2]);
        }

        public Cuboidf? GhostBox(string slotId, ItemSlot heldSlot, DisplayableAttributes dattr, float rotDeg)
        {
            // Items whose outline comes from their size get no mesh-based ghost box.
            if (BlockBehaviorDisplaySurfaces.OutlineFromSize(heldSlot, DisplayCategoryFor(slotId))) return null;
            return TryBuildGhost(slotId, heldSlot, dattr, rotDeg, out MeshData? mesh, out float[]? matrix)
                ? MeshBounds(mesh, matrix)
                : null;
        }

        public bool TryBuildGhost(string slotId, ItemSlot heldSlot, DisplayableAttributes dattr, float rotDeg, out MeshData? mesh, out float[]? matrix)
        {
            mesh = null;
            // The ghost uses the local player's current placement height and the preview rotation,
            // not any stored offsets.
            matrix = BuildSlotMatrix(slotId, heldSlot, out _, rotDeg, null,
                PlacementHeight.For(Api, (Api as ICoreClientAPI)?.World.Player));
            if (matrix == null) return false;

            mesh = GetOrCreateItemMesh(heldSlot, dattr);
            if (mesh != null)
                MeasuredItemSizes.Measure(Api as ICoreClientAPI, heldSlot, DisplayCategoryFor(slotId), mesh, IsStandInMesh(heldSlot));
            return mesh != null;
        }
    }
}
