using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    /// <summary>
    /// An item that can be worn - armour, a backpack - has no mesh of its own. Its look lives on the
    /// wearer: the gear is laid onto the wearer's shape. A display holds the stack itself, so there is
    /// nothing to put the item on and it came out as its plain inventory icon.
    /// 
    /// This supplies the missing half: the wearer's shape with the item laid over it, the wearer's own
    /// elements blanked out, tesselated into one static mesh.
    /// 
    /// The mesh depends on the stack's attributes, so the key meshes are cached under carries them in a
    /// look hash.
    /// 
    /// Without the wearer's rig there is nothing to build on, and the item keeps its plain model.
    /// </summary>
    public static class WornShapeMesh
    {
        /// <summary>Only an item somebody could wear, that has no contained mesh of its own.</summary>
        private static readonly ConcurrentDictionary<string, bool> appliesByCode = new ConcurrentDictionary<string, bool>();

        /// <summary>Built meshes, keyed by the full key - stacks of one item whose attributes differ must
        /// not share one - so a row the client already has is handed over rather than built again.</summary>
        private static readonly ConcurrentDictionary<string, MeshData> built = new ConcurrentDictionary<string, MeshData>();

        /// <summary>Where each build is still running, with the positions of the displays waiting for it.
        /// Only the first caller queues the build; the others are added to its list and are marked dirty
        /// once it is done.</summary>
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<BlockPos, byte>> waiting = new ConcurrentDictionary<string, ConcurrentDictionary<BlockPos, byte>>();

        /// <summary>Items already reported, whether or not they built anything.</summary>
        private static readonly ConcurrentDictionary<string, byte> logged = new ConcurrentDictionary<string, byte>();

        public static void ForgetAll()
        {
            appliesByCode.Clear();
            built.Clear();
            waiting.Clear();
            logged.Clear();
        }

        public static bool Applies(CollectibleObject c)
        {
            // The interface check runs first, so collectibles that cannot be worn never enter the
            // cache.
            if (c?.Code == null || !(c is IWearableShapeSupplier)) return false;
            return appliesByCode.GetOrAdd(c.Code.ToString(), _ =>
                c.GetCollectibleInterface<IContainedMeshSource>() == null && IAttachableToEntity.FromCollectible(c) != null
            );
        }

        /// <summary>The part of the mesh key that a worn-shape stack contributes: its look, marked as still
        /// waiting while the mesh for that look has not been built yet.</summary>
        public static string MeshKeyPart(ItemStack stack)
        {
            string look = LookKey(stack);
            if (look == null) return null;

            string key = stack.Collectible.Code + "|" + look;
            // The "|wait" suffix drops once the build is stored, so the key changes and a display
            // that drew without the mesh builds its meshes again.
            return built.ContainsKey(key) ? "worn:" + look : "worn:" + look + "|wait";
        }

        /// <summary>Attributes that change on their own without changing the look, left out of the key.</summary>
        private static readonly HashSet<string> Volatile = new HashSet<string>
        {
            "transitionstate", "temperature"
        };

        /// <summary>Same content, same key - the tree's attributes are read in ordinal order, and the
        /// result is hashed so the key stays short.</summary>
        public static string LookKey(ItemStack stack)
        {
            if (stack == null || !Applies(stack.Collectible)) return null;

            StringBuilder sb = new StringBuilder();
            Append(sb, stack.Attributes);
            // x16 always gives 16 hex digits, so every key is "look" plus 16 characters.
            return "look" + Fnv(sb.ToString()).ToString("x16");
        }

        private static void Append(StringBuilder sb, ITreeAttribute tree)
        {
            if (tree == null) return;

            sb.Append('{');
            foreach (KeyValuePair<string, IAttribute> kv in tree.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                // Without this skip, a stack that warms, cools or ages would get a new key and a
                // fresh build for the same look.
                if (Volatile.Contains(kv.Key)) continue;

                sb.Append(kv.Key).Append(':');
                // Nested trees are walked too, so the ordinal order holds at every level.
                if (kv.Value is ITreeAttribute inner) Append(sb, inner);
                else sb.Append(kv.Value?.ToJsonToken());
                sb.Append(',');
            }
            sb.Append('}');
        }

        private static ulong Fnv(string s)
        {
            unchecked
            {
                // FNV-1a over 64 bits with its standard offset basis and prime. It hashes UTF-16
                // chars, not bytes.
                ulong hash = 14695981039346656037UL;
                foreach (char c in s) { hash ^= c; hash *= 1099511628211UL; }
                return hash;
            }
        }

        /// <summary>Hands out the built mesh for the stack's look, or queues its build on the main thread
        /// and returns null with pending set. Every display that asked while the build was running is
        /// marked dirty when it finishes.</summary>
        public static MeshData TryGet(ICoreClientAPI capi, ItemStack stack, BlockPos pos, out bool pending)
        {
            pending = false;

            string look = LookKey(stack);
            if (capi == null || look == null) return null;

            string key = stack.Collectible.Code + "|" + look;
            // Handed out as a clone, so a caller that moves or changes its copy never alters the
            // cached mesh.
            if (built.TryGetValue(key, out MeshData mesh)) return mesh?.Clone();

            // Nothing is handed out yet - the caller draws without the mesh for now.
            pending = true;
            // The gear is laid on with the player's entity, so without one nothing is queued. The
            // caller stays pending and can ask again later.
            if (capi.World?.Player?.Entity == null) return null;

            ConcurrentDictionary<BlockPos, byte> queued = waiting.GetOrAdd(key, _ => new ConcurrentDictionary<BlockPos, byte>());
            // The first caller is judged by the list being empty before its own position goes in,
            // so a caller with no position leaves the list empty and does not stop the next caller
            // from queuing a build as well.
            bool first = queued.IsEmpty;
            // BlockPos is mutable, so a copy is kept rather than the caller's instance.
            if (pos != null) queued[pos.Copy()] = 0;
            if (!first) return null;   // somebody is already building it, and their build will announce it

            // The build runs later, so it works on a copy that cannot change under it.
            ItemStack copy = stack.Clone();
            capi.Event.EnqueueMainThreadTask(() =>
            {
                MeshData result = null;
                try { result = Build(capi, copy); }
                catch (Exception e)
                {
                    capi.Logger.Warning("[UniversalDisplayLib] worn shape of {0} could not be built, showing its plain model: {1}", copy.Collectible.Code, e.Message);
                }
                // A failed or empty build is stored as null too, so it is not tried again until
                // ForgetAll. Later calls then get null with pending false, and the item keeps its
                // plain model.
                built[key] = result;

                if (logged.TryAdd(copy.Collectible.Code.ToString(), 0))
                    capi.Logger.Notification("[UniversalDisplayLib] worn shape for {0}: {1}", copy.Collectible.Code,
                        result == null ? "nothing extra - plain model used" : $"{result.VerticesCount} vertices (look {look})");

                if (waiting.TryRemove(key, out ConcurrentDictionary<BlockPos, byte> queued))
                    foreach (BlockPos p in queued.Keys)
                    {
                        // Both the display's meshes and the block are marked dirty, so the next
                        // draw picks up the stored mesh.
                        if (capi.World.BlockAccessor.GetBlockEntity(p) is BEUniversalDisplay d) d.MarkMeshesDirty();
                        capi.World.BlockAccessor.MarkBlockDirty(p);
                    }
            }, "universaldisplaylib-wornshape");

            return null;
        }

        private static MeshData Build(ICoreClientAPI capi, ItemStack stack)
        {
            IAttachableToEntity attachable = IAttachableToEntity.FromCollectible(stack.Collectible);
            if (attachable == null) return null;

            // The wearer's own rig. A wearer that is not loaded gets none: there is nothing to lay the
            // item on, and the item stays as it was.
            string wearer = stack.Collectible.Attributes?["wearerEntityCode"].AsString() ?? "player";
            Shape shape = capi.World.GetEntityType(new AssetLocation(wearer))?.Client?.LoadedShape;
            if (shape?.Elements == null) return null;

            // A copy of the rig, so the gear laid over it does not touch the wearer's loaded shape.
            Shape rig = new Shape
            {
                Elements = shape.CloneElements(),
                Animations = shape.CloneAnimations(),
                AnimationsByCrc32 = shape.AnimationsByCrc32,
                JointsById = shape.JointsById,
                TextureWidth = shape.TextureWidth,
                TextureHeight = shape.TextureHeight,
                Textures = null
            };

            // Elements are compared by reference, so a gear element equal in value to a body
            // element is not mistaken for the wearer's.
            HashSet<ShapeElement> own = new HashSet<ShapeElement>(ReferenceEqualityComparer.Instance);
            // This must run before the gear is added, so that only the rig's own elements are
            // recorded.
            Collect(rig.Elements, own);

            string[] disabled = Array.Empty<string>();
            Dictionary<string, CompositeTexture> codes = new Dictionary<string, CompositeTexture>();
            string model = "universaldisplaylib worn " + stack.Collectible.Code;
            EntityBehaviorContainer.addGearToShape(capi, capi.World.Player?.Entity, capi.BlockTextureAtlas, rig, stack, attachable, "default", model, ref disabled, codes);

            // Only the wearer's own elements are blanked; whatever the gear added stays.
            bool content = false;
            Strip(rig.Elements, own, ref content);
            // Nothing but the wearer's own elements means nothing to show, and the item keeps its
            // plain model.
            if (!content) return null;

            Textures textures = new Textures(capi, codes);
            capi.Tesselator.TesselateShape("universaldisplaylib worn shape", rig, out MeshData full, textures, null);
            if (full == null || full.VerticesCount == 0) return null;

            if (textures.Missing.Count > 0)
                capi.Logger.Debug("[UniversalDisplayLib] worn shape of {0}: no texture for {1}", stack.Collectible.Code, string.Join(", ", textures.Missing));

            // The identity matrix reads the bounds in the mesh's own space.
            Cuboidf body = BEUniversalDisplay.MeshBounds(full, Identity);
            Cuboidf plain = PlainBounds(capi, stack);
            // For example, a plain model spanning X 0.2 to 0.8 has centre 0.5, and a body spanning
            // X -0.3 to 0.3 has centre 0, so the mesh moves +0.5 in X. A plain Y1 of 0 and a body
            // Y1 of -0.1 move it +0.1 in Y.
            if (body != null)
            {
                // The worn mesh is centred on the item's plain model horizontally and set on its bottom;
                // without a plain model it is centred on the block with its bottom at 0.
                full.Translate(
                    (plain == null ? 0.5f : (plain.X1 + plain.X2) / 2f) - (body.X1 + body.X2) / 2f,
                    (plain?.Y1 ?? 0f) - body.Y1,
                    (plain == null ? 0.5f : (plain.Z1 + plain.Z2) / 2f) - (body.Z1 + body.Z2) / 2f
                );
            }

            full.RenderPassesAndExtraBits.Fill((short)EnumChunkRenderPass.OpaqueNoCull);
            return full;
        }

        /// <summary>The bounds of the item's plain model, or null where it has none.</summary>
        private static Cuboidf PlainBounds(ICoreClientAPI capi, ItemStack stack)
        {
            MeshData plain = null;
            // Blocks reuse their default mesh, while items are tesselated here.
            if (stack.Class == EnumItemClass.Block) plain = capi.TesselatorManager.GetDefaultBlockMesh(stack.Block);
            else if (stack.Item != null) capi.Tesselator.TesselateItem(stack.Item, out plain);
            return plain == null || plain.VerticesCount == 0 ? null : BEUniversalDisplay.MeshBounds(plain, Identity);
        }

        private static readonly float[] Identity = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1f };

        private static void Collect(ShapeElement[] elements, HashSet<ShapeElement> into)
        {
            if (elements == null) return;
            foreach (ShapeElement el in elements)
            {
                if (el == null) continue;
                into.Add(el);
                Collect(el.Children, into);
            }
        }

        /// <summary>Blanks the faces of the wearer's own elements and reports whether anything else - the
        /// gear - is in the shape.</summary>
        private static void Strip(ShapeElement[] elements, HashSet<ShapeElement> own, ref bool gear)
        {
            if (elements == null) return;
            foreach (ShapeElement el in elements)
            {
                if (el == null) continue;
                // The element stays with six empty faces rather than being removed, so its
                // children keep their place in the hierarchy. Children are still walked, so gear
                // hung under a body element counts.
                if (own.Contains(el)) el.FacesResolved = new ShapeElementFace[6];
                else gear = true;
                Strip(el.Children, own, ref gear);
            }
        }

        /// <summary>Looks up the texture codes the gear supplied in the block atlas. A code it was not
        /// given, or one not baked yet, gets the atlas's unknown texture.</summary>
        private sealed class Textures : ITexPositionSource
        {
            private readonly ICoreClientAPI capi;
            private readonly Dictionary<string, CompositeTexture> codes;

            /// <summary>Codes that had no texture, for the log.</summary>
            public readonly HashSet<string> Missing = new HashSet<string>();

            public Textures(ICoreClientAPI capi, Dictionary<string, CompositeTexture> codes)
            {
                this.capi = capi;
                this.codes = codes;
            }

            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

            public TextureAtlasPosition this[string code]
            {
                get
                {
                    if (code != null && codes.TryGetValue(code, out CompositeTexture baked) && baked.Baked != null)
                    {
                        // Positions is indexed by the baked sub-id. A slot with nothing in it
                        // falls through to the unknown texture.
                        TextureAtlasPosition got = capi.BlockTextureAtlas.Positions[baked.Baked.TextureSubId];
                        if (got != null) return got;
                    }
                    Missing.Add(code ?? "?");
                    return capi.BlockTextureAtlas.UnknownTexturePosition;
                }
            }
        }
    }
}
