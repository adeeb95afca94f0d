/*
 * Caches one GUI icon per cache key. The item stack is baked into the item texture atlas once, and
 * later frames draw a single textured quad from it. RenderCachedIcon and WarmIcon each create an
 * entry on first use and start a bake. The bake callback stores the mesh and stamps it with the
 * current generation; until then, RenderCachedIcon draws the stack with the slower item renderer.
 * NewGeneration bumps a shared counter so older meshes are disposed and rebaked on next use, and
 * Clear disposes everything. Only the key identifies an icon, so a different stack passed under an
 * existing key is drawn with the first stack's icon.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsQuest.Utils.UI
{
    /// <summary>
    /// Item/block icons in GUI are baked via <c>RenderItemStackToAtlas</c>, then drawn with
    /// <c>Render2DTexture</c> using a <see cref="MultiTextureMeshRef"/>. Until the bake has
    /// finished, <c>RenderItemstackToGui</c> is used as a fallback.
    /// </summary>
    public static class ItemIconCache
    {
        /// <summary>
        /// This is the size the stack is rendered at in the atlas. The drawn size comes from the
        /// size argument, so the baked texture is scaled to fit.
        /// </summary>
        private const int IconAtlasSize = 96;

        private sealed class CacheEntry
        {
            public MultiTextureMeshRef MeshRef;
            /// <summary>-1 = never baked (show fallback until bake runs)</summary>
            public int BakedAtGeneration = -1;
        }

        /// <summary>
        /// Keys compare without regard to case, so "Foo" and "foo" share one entry.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> entries =
            new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        private static int bakeGeneration;

        /// <summary>Increment to have cached icons rebaked on next use.</summary>
        public static void NewGeneration() => bakeGeneration++;

        public static void RenderCachedIcon(ICoreClientAPI capi, string cacheKey, ItemStack stack, double centerX, double centerY, double size)
        {
            if (capi == null || stack == null || string.IsNullOrEmpty(cacheKey)) return;

            // The entry is stored before its bake finishes. A second call while the bake is
            // pending finds the entry with a null MeshRef, skips the rebake branch and draws the
            // fallback without starting another bake.
            if (!entries.TryGetValue(cacheKey, out CacheEntry entry) || entry == null)
            {
                entry = new CacheEntry();
                entries[cacheKey] = entry;
                BakeAsync(capi, stack, entry);
            }
            else if (entry.BakedAtGeneration != bakeGeneration && entry.MeshRef != null)
            {
                // Only entries that already hold a mesh from an older generation are rebaked. The
                // old mesh is disposed before the new bake replaces the reference.
                try { entry.MeshRef.Dispose(); } catch (Exception ex) { QuestLog.Warning("system/errors", "[ItemIconCache] non-critical GUI operation failed: {0}", ex); }
                entry.MeshRef = null;
                BakeAsync(capi, stack, entry);
            }

            // This branch covers both a pending bake and a failed one. A failed bake leaves
            // MeshRef null, and this method never retries it because rebakes here need a non-null
            // mesh; WarmIcon does retry it.
            if (entry.MeshRef == null)
            {
                DummySlot slot = new DummySlot(stack);
                capi.Render.RenderItemstackToGui(slot, centerX, centerY, 500, (float)size, ColorUtil.WhiteArgb, true, false, false);
                return;
            }

            float pw = (float)size;
            float ph = (float)size;
            // Render2DTexture positions the quad by its top-left corner, so half the size is
            // subtracted on each axis to center it. For example, a 32-pixel icon centered at (100,
            // 60) is drawn from (84, 44).
            capi.Render.Render2DTexture(entry.MeshRef, (float)(centerX - pw * 0.5), (float)(centerY - ph * 0.5), pw, ph, 50f);
        }

        /// <summary>Queue async atlas upload without drawing this frame.</summary>
        public static void WarmIcon(ICoreClientAPI capi, string cacheKey, ItemStack stack)
        {
            if (capi == null || stack == null || string.IsNullOrEmpty(cacheKey)) return;
            if (!entries.TryGetValue(cacheKey, out CacheEntry entry) || entry == null)
            {
                entry = new CacheEntry();
                entries[cacheKey] = entry;
                BakeAsync(capi, stack, entry);
                return;
            }
            // Unlike RenderCachedIcon, this also bakes when MeshRef is null. A failed bake is
            // therefore retried, and a new bake starts even if one is still pending.
            if (entry.BakedAtGeneration != bakeGeneration && entry.MeshRef != null)
            {
                try { entry.MeshRef.Dispose(); } catch (Exception ex) { QuestLog.Warning("system/errors", "[ItemIconCache] non-critical GUI operation failed: {0}", ex); }
                entry.MeshRef = null;
            }
            if (entry.MeshRef == null)
            {
                BakeAsync(capi, stack, entry);
            }
        }

        private static void BakeAsync(ICoreClientAPI capi, ItemStack stack, CacheEntry entry)
        {
            try
            {
                // The callback receives the sub-texture id once the stack is in the atlas, which
                // is not necessarily during this call. Failures in either the request or the
                // callback are logged and leave the entry without a mesh.
                capi.Render.RenderItemStackToAtlas(
                    stack,
                    capi.ItemTextureAtlas,
                    IconAtlasSize,
                    texSubId =>
                    {
                        try
                        {
                            // The quad's texture coordinates are the corners of the icon's atlas
                            // region, so the mesh shows exactly the baked image.
                            TextureAtlasPosition texPos = capi.ItemTextureAtlas.Positions[texSubId];
                            MeshData mesh = QuadMeshUtil.GetCustomQuadModelData(
                                texPos.x1,
                                texPos.y1,
                                texPos.x2,
                                texPos.y2,
                                0f,
                                0f,
                                1f,
                                1f,
                                255,
                                255,
                                255,
                                255
                            );
                            mesh.TextureIds = new int[] { texPos.atlasTextureId };
                            mesh.TextureIndices = new byte[1];
                            entry.MeshRef = capi.Render.UploadMultiTextureMesh(mesh);
                            // The generation is read when the callback runs, not when the bake was
                            // requested.
                            entry.BakedAtGeneration = bakeGeneration;
                        }
                        catch (Exception ex)
                        {QuestLog.Swallow(ex, "system/errors", "[CacheEntry]");}
                    },
                    -1,
                    0f,
                    1f
                );
            }
            catch (Exception ex)
            {QuestLog.Swallow(ex, "system/errors", "[CacheEntry]");}
        }

        public static void Clear()
        {
            foreach (CacheEntry entry in entries.Values)
            {
                try { entry?.MeshRef?.Dispose(); } catch (Exception ex)
            {QuestLog.Swallow(ex, "system/errors", "[CacheEntry]");}
            }
            entries.Clear();
            // Resetting the counter to 0 restores its starting value. New entries start at -1, so
            // they are treated as unbaked until their bake callback stamps them.
            bakeGeneration = 0;
        }
    }
}
