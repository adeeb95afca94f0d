/*
 * Keeps chosen chunk columns loaded by rewriting the server's chunk-unload code so that its check
 * of the engine's force-loaded set also consults a per-world table of reference counts. The
 * constructor finds that engine set by reflection, patches the three unload methods once per
 * process, and attaches a shared count dictionary to the set. Acquire and Release add or remove
 * this instance's single count for a column, and Dispose drops every count the instance still
 * holds. The patched unload code then calls IsRetained, which treats a column as retained if it is
 * force-loaded or still has a count.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using HarmonyLib;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace GondolaCableCar;

internal sealed class GondolaChunkRetention : IDisposable
{
    /// <summary>
    /// Keyed weakly by the engine's set, so every instance on the same server shares one
    /// dictionary, and that dictionary lives only as long as the set.
    /// </summary>
    private static readonly ConditionalWeakTable<HashSet<long>, ConcurrentDictionary<long, int>> Pins = new();
    private static bool patched;
    private static readonly object PatchLock = new();
    private readonly ServerMain server;
    private readonly ConcurrentDictionary<long, int> worldPins;
    /// <summary>
    /// Columns this instance has pinned, so that a repeated Acquire adds only one count per column.
    /// </summary>
    private readonly HashSet<long> owned = new();

    internal GondolaChunkRetention(ICoreServerAPI api)
    {
        server = api.World as ServerMain ?? throw new NotSupportedException("Gondola chunk retention requires the Vintage Story server world.");
        var field = AccessTools.Field(typeof(ServerMain), "forceLoadedChunkColumns");
        if (field?.GetValue(server) is not HashSet<long> vanilla) throw new NotSupportedException("Missing engine chunk-retention set.");
        EnsurePatched();
        worldPins = Pins.GetValue(vanilla, _ => new ConcurrentDictionary<long, int>());
    }

    internal void Acquire(ChunkColumn chunk)
    {
        long index = server.WorldMap.MapChunkIndex2D(chunk.X, chunk.Z);
        // If two instances acquire the same column, its count is 2. When one of them releases it,
        // the count drops to 1 and the column stays retained.
        if (owned.Add(index)) worldPins.AddOrUpdate(index, 1, (_, count) => count + 1);
    }

    internal void Release(ChunkColumn chunk) => Release(server.WorldMap.MapChunkIndex2D(chunk.X, chunk.Z));

    private void Release(long index)
    {
        if (!owned.Remove(index)) return;
        // A count of 1, or a missing entry, removes the key entirely, so IsRetained stops matching
        // the column.
        if (worldPins.TryGetValue(index, out int count) && count > 1) worldPins[index] = count - 1;
        else worldPins.TryRemove(index, out _);
    }

    public void Dispose()
    {
        // Iterates over a copy because Release removes entries from owned.
        foreach (long index in new List<long>(owned)) Release(index);
    }

    internal static bool IsRetained(HashSet<long> vanilla, long index) =>
        vanilla.Contains(index) || (Pins.TryGetValue(vanilla, out ConcurrentDictionary<long, int> pins) && pins.ContainsKey(index));

    internal static void EnsurePatched()
    {
        lock (PatchLock)
        {
            // The static flag makes patching happen once per process, whichever server instance
            // triggers it.
            if (patched) return;
            var harmony = new Harmony("gondolacablecar.safe-chunk-retention");
            try
            {
                Type type = typeof(ServerMain).Assembly.GetType("Vintagestory.Server.ServerSystemUnloadChunks", true)!;
                foreach (string name in new[] { "UnloadChunkColumns", "UnloadGeneratingChunkColumns", "FindUnloadableChunkColumnCandidates" })
                {
                    var target = AccessTools.Method(type, name) ?? throw new MissingMethodException(type.FullName, name);
                    harmony.Patch(target,
                        transpiler: new HarmonyMethod(typeof(GondolaChunkRetention), nameof(Transpile)));
                }
                patched = true;
            }
            catch
            {
                // Undoes any method already patched under this id if a later lookup or transpile
                // fails, and then rethrows.
                harmony.UnpatchAll(harmony.Id);
                throw;
            }
        }
    }

    /// <summary>
    /// The static IsRetained(HashSet&lt;long&gt;, long) consumes the same stack values as the
    /// instance call to Contains and returns the same bool. The call can therefore be swapped in
    /// place, but only for the first Contains call after a load of the force-loaded field.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        FieldInfo retention = AccessTools.Field(typeof(ServerMain), "forceLoadedChunkColumns");
        MethodInfo contains = AccessTools.Method(typeof(HashSet<long>), nameof(HashSet<long>.Contains));
        MethodInfo helper = AccessTools.Method(typeof(GondolaChunkRetention), nameof(IsRetained));
        bool sawRetention = false;
        int replacements = 0;
        for (int i = 0; i < code.Count; i++)
        {
            if (code[i].opcode == OpCodes.Ldfld && Equals(code[i].operand, retention)) sawRetention = true;
            if (sawRetention && code[i].Calls(contains))
            {
                code[i].opcode = OpCodes.Call;
                code[i].operand = helper;
                sawRetention = false;
                replacements++;
            }
        }
        // Each patched method must contain exactly one such check. Otherwise the exception makes
        // EnsurePatched unpatch everything and fail.
        if (replacements != 1) throw new NotSupportedException("Engine retention check changed; expected exactly one match.");
        return code;
    }
}
