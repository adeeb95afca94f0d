/*
 * Turns an item into a pouch that holds a count of one configured item kind, kept as an integer
 * attribute on the pouch's own stack rather than as real stacks inside it. Gear goes in only
 * through direct stack merges onto the pouch, which raise the counter and take the same amount
 * from the source slot. Gear comes out through TryTakeOneInto or a server-side right-click, which
 * create fresh single-item stacks. Capacity comes from item attributes and can vary by a stack's
 * quality id and tier. On the client, each quality with texture overrides is drawn with its own
 * retextured mesh, cached until the item unloads.
 */
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

#nullable disable
namespace VsQuest
{
    public class ItemGearPouch : Item
    {
        /// <summary>
        /// Attribute key for the stored count; a missing key reads as zero.
        /// </summary>
        public const string CountKey = "brinevan:pouchcount";

        /// <summary>
        /// Code of the only item the pouch accepts, read in OnLoaded and compared in Accepts.
        /// </summary>
        AssetLocation heldCode;
        /// <summary>
        /// Capacity used whenever no quality range applies, including for a null stack.
        /// </summary>
        int capacity;
        /// <summary>
        /// Maps a quality id to a capacity range in which index 0 is the lowest tier and index 1
        /// the highest.
        /// </summary>
        Dictionary<string, int[]> capacityByQuality;
        // Per-quality texture overrides for the model, mapping quality id -> texture code -> texture path.
        Dictionary<string, Dictionary<string, string>> texturesByQuality;
        /// <summary>
        /// Filled lazily on the client; a null entry records a shape that failed to load, so it is
        /// not tesselated again.
        /// </summary>
        Dictionary<string, MultiTextureMeshRef> qualityMeshes;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            heldCode = new AssetLocation(Attributes?["pouchItem"].AsString() ?? "game:gear-temporal");
            capacity = Attributes?["pouchCapacity"].AsInt(30) ?? 30;
            capacityByQuality = Attributes?["pouchCapacityByQuality"].AsObject<Dictionary<string, int[]>>();
            texturesByQuality = Attributes?["texturesByQuality"].AsObject<Dictionary<string, Dictionary<string, string>>>();
        }

        // Re-render the base item shape with the quality's texture overrides. Each quality gets its own
        // MultiTextureMeshRef.
        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
            string qualityId = itemstack?.Attributes?.GetString("brinevan:qualityId");
            // Stacks without a quality id, or whose quality has no overrides, keep the default
            // model.
            if (qualityId == null || texturesByQuality == null || !texturesByQuality.TryGetValue(qualityId, out var overrides) || overrides == null) return;

            qualityMeshes ??= new Dictionary<string, MultiTextureMeshRef>(System.StringComparer.Ordinal);
            if (!qualityMeshes.TryGetValue(qualityId, out var mesh))
            {
                mesh = null;
                var shapeAsset = capi.Assets.TryGet(Shape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
                var shape = shapeAsset?.ToObject<Shape>();
                if (shape != null)
                {
                    var texDict = new Dictionary<string, AssetLocation>();
                    // Base textures go in first so that the quality overrides on the next line
                    // replace matching keys and leave the rest unchanged.
                    foreach (var kvp in Textures) texDict[kvp.Key] = kvp.Value.Base;
                    foreach (var kvp in overrides) texDict[kvp.Key] = new AssetLocation(kvp.Value);
                    var src = new ContainedTextureSource(capi, capi.ItemTextureAtlas, texDict, "gear pouch " + qualityId);
                    capi.Tesselator.TesselateShape("gear pouch", shape, out var meshData, src);
                    mesh = capi.Render.UploadMultiTextureMesh(meshData);
                }
                // The result is cached even when null, so a missing shape falls back to the
                // default model from then on.
                qualityMeshes[qualityId] = mesh;
            }
            if (mesh != null) renderinfo.ModelRef = mesh;
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            if (qualityMeshes != null)
            {
                // Releases the uploaded meshes; the field is then cleared so a later render would
                // build them again.
                foreach (var mesh in qualityMeshes.Values) mesh?.Dispose();
            }
            qualityMeshes = null;
            base.OnUnloaded(api);
        }

        public int GetCapacity(ItemStack stack)
        {
            string qualityId = stack?.Attributes?.GetString("brinevan:qualityId");
            if (qualityId != null && capacityByQuality != null && capacityByQuality.TryGetValue(qualityId, out var range) && range != null && range.Length >= 2)
            {
                // Tier defaults to 1 and is clamped to 1..5. For example, with range [20, 40] and
                // tier 3 the result is 20 + round(20 * 2 / 4.0) = 30, and tier 5 gives 40.
                int tier = System.Math.Clamp(stack.Attributes.GetInt("brinevan:qualityTier", 1), 1, 5);
                // Tiers 1–5 step capacity evenly from range[0] (least) to range[1] (most).
                return range[0] + (int)System.Math.Round((range[1] - range[0]) * (tier - 1) / 4.0);
            }
            return capacity;
        }

        /// <summary>
        /// A null stack or a missing attribute counts as 0.
        /// </summary>
        public static int GetCount(ItemStack stack)
            => stack?.Attributes?.GetInt(CountKey, 0) ?? 0;

        static void SetCount(ItemStack stack, int count)
        {
            // An emptied pouch carries no count attribute at all, the same as one that was never
            // filled.
            if (count > 0) stack.Attributes.SetInt(CountKey, count);
            else stack.Attributes.RemoveAttribute(CountKey);
        }

        /// <summary>
        /// The whole code, domain included, must match heldCode.
        /// </summary>
        public bool Accepts(ItemStack stack)
            => stack?.Collectible?.Code != null && stack.Collectible.Code.Equals(heldCode);

        public override int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority)
        {
            if (Accepts(sourceStack))
            {
                // Only direct merges move gear into the pouch.
                if (priority != EnumMergePriority.DirectMerge) return 0;
                // For example, capacity 30, count 25 and a source of 10 allow 5. Max(0, …) keeps a
                // pouch already above its capacity from reporting a negative amount.
                return System.Math.Min(System.Math.Max(0, GetCapacity(sinkStack) - GetCount(sinkStack)), sourceStack.StackSize);
            }
            return base.GetMergableQuantity(sinkStack, sourceStack, priority);
        }

        public override void TryMergeStacks(ItemStackMergeOperation op)
        {
            var source = op.SourceSlot?.Itemstack;
            var sink = op.SinkSlot?.Itemstack;
            // An empty sink or any other source item uses normal stack merging.
            if (sink == null || !Accepts(source)) { base.TryMergeStacks(op); return; }

            int room = System.Math.Max(0, GetCapacity(sink) - GetCount(sink));
            // A requested quantity of 0 or less counts as 1; with 5 free and a source of 10, a
            // request for 64 moves 5.
            int moved = System.Math.Min(room, System.Math.Min(source.StackSize, System.Math.Max(1, op.RequestedQuantity)));
            // When the pouch is full nothing changes and MovedQuantity stays unset.
            if (moved <= 0) return;

            SetCount(sink, GetCount(sink) + moved);
            op.SourceSlot.TakeOut(moved);
            op.MovedQuantity = moved;
            op.SourceSlot.MarkDirty();
            op.SinkSlot.MarkDirty();
        }

        // Pull one piece out of the pouch into an empty slot. Returns false if there was nothing to
        // give or nowhere to put it.
        public bool TryTakeOneInto(ItemSlot pouchSlot, ItemSlot target, IWorldAccessor world)
        {
            // Only an empty target is filled, so the piece never merges into an existing stack.
            if (pouchSlot?.Itemstack == null || target == null || !target.Empty) return false;
            int count = GetCount(pouchSlot.Itemstack);
            if (count <= 0) return false;
            Item gear = world?.GetItem(heldCode);
            // An unregistered item code gives false and leaves the count unchanged.
            if (gear == null) return false;

            target.Itemstack = new ItemStack(gear, 1);
            // The count drops only after the target already holds the new stack.
            SetCount(pouchSlot.Itemstack, count - 1);
            target.MarkDirty();
            pouchSlot.MarkDirty();
            return true;
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Only the first event of an interaction is handled here; repeats and empty hands go
            // to the base item.
            if (!firstEvent || slot?.Itemstack == null) { base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling); return; }
            // Claim the right-click so the hand doesn't then try to *place* the pouch as a block.
            handling = EnumHandHandling.PreventDefault;
            // The client only claims the click; giving items and changing the count happen on the
            // server.
            if (byEntity.Api.Side != EnumAppSide.Server) return;

            int count = GetCount(slot.Itemstack);
            if (count <= 0) return;
            Item gear = byEntity.World.GetItem(heldCode);
            if (gear == null) return;

            // Sneak to empty the whole pouch, otherwise take one.
            int pulls = byEntity.Controls.ShiftKey ? count : 1;
            // Each piece is its own one-item stack; any that the entity cannot take is dropped
            // half a block above its position.
            for (int i = 0; i < pulls; i++)
            {
                var out_ = new ItemStack(gear, 1);
                if (!byEntity.TryGiveItemStack(out_))
                    byEntity.World.SpawnItemEntity(out_, byEntity.Pos.XYZ.AddCopy(0, 0.5, 0));
            }
            // Because pulls is never more than count, the result is at least 0, and 0 removes the
            // attribute.
            SetCount(slot.Itemstack, count - pulls);
            slot.MarkDirty();
            byEntity.World.PlaySoundAt(new AssetLocation("game:sounds/player/build"), byEntity, (byEntity as EntityPlayer)?.Player, true, 8, 0.6f);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            // Ensures the contents line is separated by a blank line from earlier info text.
            if (dsc.Length > 0 && dsc[^1] != '\n') dsc.AppendLine();
            dsc.AppendLine();
            // A null slot shows a count of 0 and the default capacity.
            dsc.AppendLine(Lang.Get("melnevio:gear-pouch-contents", GetCount(inSlot?.Itemstack), GetCapacity(inSlot?.Itemstack)));
        }
    }
}
