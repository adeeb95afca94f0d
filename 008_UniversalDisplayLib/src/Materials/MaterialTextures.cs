using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib.Materials;

/// <summary>
/// Turns material texture names into block atlas positions for meshers and recipe renders.
/// Names that resolve to no asset are remembered once so they fall back perpetually.
/// </summary>
public static class MaterialTextures
{
    private static readonly ConcurrentDictionary<string, TextureAtlasPosition> Positions = new();
    private static readonly ConcurrentDictionary<string, bool> Missing = new();
    private static readonly ConcurrentDictionary<string, ConcurrentBag<BlockPos>> Waiting = new();

    /// <summary>
    /// Canonical lookup key for an atlas texture, overlays keeping their blending order.
    /// </summary>
    public static string KeyOf(
        string texture,
        IReadOnlyCollection<string> overlays
    )
    {
        // For example texture "a" with overlays "b" and "c" gives "a++b++c", so the same overlays
        // in another order are a separate entry.
        return overlays == null || overlays.Count <= 0
            ? texture
            : texture + "++" + string.Join("++", overlays);
    }

    /// <summary>
    /// All three caches are emptied together so no key stays marked missing or waiting for an atlas
    /// that's gone.
    /// </summary>
    public static void Clear()
    {
        Positions.Clear();
        Missing.Clear();
        Waiting.Clear();
    }

    // True only for a key already known to be unresolvable.
    public static bool IsMissing(
        string texture,
        IReadOnlyCollection<string> overlays = null
    )
    {
        return !string.IsNullOrEmpty(texture) && Missing.ContainsKey(KeyOf(texture, overlays));
    }

    // Resolves each material's blended texture before the client mesher goes looking, so the placeholder is
    // settled up front and players see the material they chose on their first apply.
    public static void Prepare(
        ICoreClientAPI capi,
        IEnumerable<string> textures
    )
    {
        foreach (string texture in textures)
        {
            TryGet(capi, texture, null, null, out _);
        }
    }

    /// <summary>
    /// Resolves the atlas position of a material texture and its overlays. Main thread lookups insert as needed.
    /// Off thread requests are deferred to the next tick, where concurrent faults are grouped and the affected
    /// chunks are remeshed, while callers get false meanwhile.
    /// </summary>
    /// <returns>
    /// True when the position is available, false when it is missing or still loading off thread.
    /// </returns>
    public static bool TryGet(
        ICoreClientAPI capi,
        string texture,
        IReadOnlyCollection<string> overlays,
        BlockPos redrawAt,
        out TextureAtlasPosition position
    )
    {
        position = null;

        if (string.IsNullOrEmpty(texture))
        {
            return false;
        }

        string key = KeyOf(texture, overlays);

        if (Positions.TryGetValue(key, out position))
        {
            return true;
        }

        if (Missing.ContainsKey(key))
        {
            return false;
        }

        AssetLocation location = new(texture);

        if (overlays == null || overlays.Count <= 0)
        {
            // Tries the name as given, then as a textures/ path ending in .png, since the atlas
            // may hold either form.
            position = capi.BlockTextureAtlas[location] ??
                       capi.BlockTextureAtlas[
                           location
                            .Clone()
                            .WithPathPrefixOnce("textures/")
                            .WithPathAppendixOnce(".png")
                       ];

            if (position != null)
            {
                Positions[key] = position;

                return true;
            }
        }

        // Only the main thread may insert into the atlas; other threads defer the work to it.
        if (Environment.CurrentManagedThreadId == RuntimeEnv.MainThreadId)
        {
            Insert(capi, key, texture, overlays);

            return Positions.TryGetValue(key, out position);
        }

        ConcurrentBag<BlockPos> mine = new();
        ConcurrentBag<BlockPos> waiting = Waiting.GetOrAdd(key, mine);

        if (redrawAt != null)
        {
            // Copied because the caller may reuse its position object before the queued task runs.
            waiting.Add(redrawAt.Copy());
        }

        // Only the first waiter for a key queues the insert; later callers just add where to
        // redraw.
        if (waiting != mine)
        {
            return false;
        }

        capi.Event.EnqueueMainThreadTask(
            () =>
            {
                Insert(capi, key, texture, overlays);

                // Removing the bag first means a later miss on this key queues a fresh task.
                if (!Waiting.TryRemove(key, out ConcurrentBag<BlockPos> spots))
                {
                    return;
                }

                // Several callers may have asked for the same block; each is marked dirty once.
                foreach (BlockPos spot in spots.Distinct())
                {
                    capi.World.BlockAccessor.MarkBlockDirty(spot);
                }
            },
            "materialskit-texture"
        );

        return false;
    }

    // Gets or adds the atlas position for a texture and its overlays. Called on the main thread only.
    private static void Insert(
        ICoreClientAPI capi,
        string key,
        string texture,
        IReadOnlyCollection<string> overlays
    )
    {
        // A queued task can run after a main-thread lookup has already settled the key.
        if (Positions.ContainsKey(key) || Missing.ContainsKey(key))
        {
            return;
        }

        IEnumerable<AssetLocation> locations = new[] { texture }
            .Concat(overlays ?? Array.Empty<string>())
            .Select(t => new AssetLocation(t));

        if (locations.Any(
                l => !capi.Assets.Exists(
                    l.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png")
                )
            ))
        {
            // One absent base or overlay marks the whole combination missing for good, until
            // Clear.
            Missing[key] = true;

            return;
        }

        //? Create a atlas texture and insert it into the block atlas.
        CompositeTexture composite = new(new AssetLocation(texture));

        if (overlays != null && overlays.Count > 0)
        {
            composite.BlendedOverlays = overlays
                .Select(o => new BlendedOverlayTexture { Base = new AssetLocation(o) })
                .ToArray();
        }

        capi.BlockTextureAtlas.GetOrInsertTexture(
            composite,
            out _,
            out TextureAtlasPosition position
        );

        if (position != null)
        {
            Positions[key] = position;
        }
        else
        {
            // Recorded as missing so the failed insert isn't retried on every lookup.
            Missing[key] = true;

            capi.Logger.Warning("[Materials Kit] Material texture {0} could not be put in the block atlas", key);
        }
    }
}
