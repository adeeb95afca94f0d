using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace zenvonix.Modules.TerrainStitch;

/// <summary>
/// Records the terrain footprint of a player's schematic paste. When someone imports a build, the
/// structure's natural-ground blocks are captured per player so the surrounding landscape can later be
/// smoothed toward the structure's own ground.
///
/// Two paths signal that a paste has landed:
///  - ImportTool.Commit: when the original ran, the paste was placed synchronously.
///  - StaggeredPlacer.FinalizePlacement: only exists with worldedit_optimization loaded; there the
///    completion signal moves to FinalizePlacement, once the staggered writes have been placed.
/// </summary>
public static class SchematicPasteTracker
{
    private static readonly ConcurrentDictionary<string, PasteFootprint> LastPaste = new();
    private static Type? placerType;
    private static FieldInfo? placerUidField;

    public static PasteFootprint? Get(string? playerUid) =>
        playerUid != null && LastPaste.TryGetValue(playerUid, out var fp) ? fp : null;

    public static void Clear()
    {
        LastPaste.Clear();
        // Dropping every subscriber here means listeners must subscribe again after a Clear.
        PasteCompleted = null;
    }

    /// <summary>
    /// A player's paste has set all its blocks. Subscriber exceptions are swallowed.
    /// </summary>
    public static event Action<string>? PasteCompleted;

    /// <summary>Clears Pending on the footprint and raises PasteCompleted.</summary>
    private static void Complete(string uid, PasteFootprint fp)
    {
        fp.Pending = false;
        // This swallow also stops at the first subscriber that throws, so later subscribers on the
        // same event are skipped.
        try { PasteCompleted?.Invoke(uid); } catch (Exception) { }
    }

    public static void Apply(Harmony harmony, ICoreServerAPI sapi)
    {
        var importTool = AccessTools.TypeByName("Vintagestory.ServerMods.WorldEdit.ImportTool");
        var commit = importTool == null ? null : AccessTools.Method(importTool, "Commit");

        if (commit == null)
        {
            sapi.Logger.Warning("[zenvonix] TerrainStitch: ImportTool.Commit not found, paste stitching disabled");
            return;
        }

        // Priority First: the footprint is captured before other prefixes on Commit run.
        harmony.Patch(commit,
            prefix: new HarmonyMethod(typeof(SchematicPasteTracker), nameof(Prefix)) { priority = Priority.First },
            postfix: new HarmonyMethod(typeof(SchematicPasteTracker), nameof(CommitPostfix)));

        // Optional: only with that mod loaded, and its FinalizePlacement is where "landing" belongs there.
        placerType = AccessTools.TypeByName("worldedit_optimization.Modules.StaggeredPlacement.StaggeredPlacer");
        var finalize = placerType == null ? null : AccessTools.Method(placerType, "FinalizePlacement");
        if (finalize != null)
        {
            placerUidField = AccessTools.Field(placerType!, "_playerUid");
            harmony.Patch(finalize, postfix: new HarmonyMethod(typeof(SchematicPasteTracker), nameof(FinalizePostfix)));
        }
        else placerType = null;
    }

    /// <summary>The staggered placement has finished.</summary>
    private static void FinalizePostfix(object __instance)
    {
        try
        {
            var uid = placerUidField?.GetValue(__instance) as string;
            // A finalize for a player with no recorded footprint is ignored.
            if (uid != null && LastPaste.TryGetValue(uid, out var fp)) Complete(uid, fp);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The original ran, so the paste is placed synchronously and there is nothing left to wait for.
    /// </summary>
    private static void CommitPostfix(object __instance, bool __runOriginal)
    {
        // If another prefix skipped Commit, nothing was placed, so no completion is signalled and
        // the footprint stays as Prefix left it.
        if (!__runOriginal) return;
        try
        {
            // The workspace and ba fields are looked up on the base type, so this assumes
            // __instance is a direct subclass that declares them.
            var baseType = __instance.GetType().BaseType!;
            var workspace = AccessTools.Field(baseType, "workspace")?.GetValue(__instance);
            if (workspace == null) return;
            var uid = AccessTools.Field(workspace.GetType(), "PlayerUID")?.GetValue(workspace) as string;
            if (uid != null && LastPaste.TryGetValue(uid, out var fp)) Complete(uid, fp);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs before ImportTool.Commit places the build, while the workspace's PreviewBlockData and
    /// PreviewPos are still set. Everything is read through reflection.
    /// </summary>
    private static void Prefix(object __instance)
    {
        try
        {
            var baseType = __instance.GetType().BaseType!;
            var workspace = AccessTools.Field(baseType, "workspace")?.GetValue(__instance);
            if (workspace == null) return;

            var uid = AccessTools.Field(workspace.GetType(), "PlayerUID")?.GetValue(workspace) as string;
            var schem = AccessTools.Property(workspace.GetType(), "PreviewBlockData")?.GetValue(workspace) as BlockSchematic;
            var origin = AccessTools.Property(workspace.GetType(), "PreviewPos")?.GetValue(workspace) as BlockPos;
            var world = AccessTools.Field(baseType, "ba")?.GetValue(__instance) as IBlockAccessor;

            // If any of these could not be read, the previous footprint for this player is left in
            // place.
            if (uid == null || schem == null || origin == null || world == null) return;

            var fp = Build(schem, origin, world);
            // With the staggered placer, blocks are still being written after Commit, so the
            // footprint stays pending until FinalizePlacement. Without it, CommitPostfix clears
            // the flag.
            fp.Pending = placerType != null;
            // A newer paste replaces the player's previous footprint.
            LastPaste[uid] = fp;
        }
        catch (Exception) { }
    }

    private static PasteFootprint Build(BlockSchematic schem, BlockPos origin, IBlockAccessor world)
    {
        var fp = new PasteFootprint
        {
            OriginX = origin.X, OriginY = origin.Y, OriginZ = origin.Z, Dimension = origin.dimension,
            SizeX = Math.Max(1, schem.SizeX), SizeZ = Math.Max(1, schem.SizeZ)
        };
        fp.Top = new int[fp.SizeX * fp.SizeZ];
        Array.Fill(fp.Top, -1);

        // Only remember natural ground; crafted blocks and everything else are ignored.
        var building = new Dictionary<int, bool>();
        foreach (var kv in schem.BlockCodes)
        {
            var block = kv.Value == null ? null : world.GetBlock(kv.Value);
            building[kv.Key] = block != null && IsNaturalGround(block);
        }

        const uint Mask = (1 << 10) - 1;
        var indices = schem.Indices;
        var ids = schem.BlockIds;
        for (int i = 0; i < indices.Count; i++)
        {
            if (!building.TryGetValue(ids[i], out bool b) || !b) continue;

            uint p = indices[i];
            // Each index packs three 10-bit fields: x in bits 0-9, z in bits 10-19, y in bits
            // 20-29. For example, 0x00501403 decodes to x=3, z=5, y=5.
            int x = (int)(p & Mask), y = (int)((p >> 20) & Mask), z = (int)((p >> 10) & Mask);
            // Columns outside the schematic's stated size are dropped so that col always stays
            // inside Top.
            if (x >= fp.SizeX || z >= fp.SizeZ) continue;

            int col = z * fp.SizeX + x;
            int wy = origin.Y + y;
            // Top starts at -1, so the first natural block in a column is what counts it as land.
            // A later, higher block in the same column does not count it again.
            if (fp.Top[col] < 0) fp.LandColumns++;
            // Top stores the world Y of the highest natural block in each column. For example,
            // with origin.Y=60, hits at y=2 and y=7 leave 67.
            if (wy > fp.Top[col]) fp.Top[col] = wy;
        }

        return fp;
    }

    internal static bool IsNaturalGround(Block block)
    {
        switch (block.BlockMaterial)
        {
            case EnumBlockMaterial.Soil:
            case EnumBlockMaterial.Gravel:
            case EnumBlockMaterial.Sand:
                return !IsCrafted(block.Code?.Path);
            case EnumBlockMaterial.Stone:
            case EnumBlockMaterial.Ore:
                var path = block.Code?.Path ?? "";
                // For stone and ore, only raw rock, ore and cracked rock by code prefix count as
                // ground. Crafted or polished variants are excluded.
                return path.StartsWith("rock-") || path.StartsWith("ore-") || path.StartsWith("crackedrock-");
            default:
                return false;
        }
    }

    /// <summary>
    /// This is a substring match, so any code containing one of these words, for example "path", is
    /// treated as crafted.
    /// </summary>
    private static bool IsCrafted(string? path) =>
        path != null && (path.Contains("slab") || path.Contains("stair") || path.Contains("brick") || path.Contains("path"));
}
