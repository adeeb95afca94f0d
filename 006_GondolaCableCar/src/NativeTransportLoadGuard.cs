/*
 * Lets a VirtualTransportLoadGate veto entity loads on a specific server through a Harmony prefix
 * on ServerMain.LoadEntity(Entity, long). The first guard installs the shared patch and the last
 * one removes it. Servers without a guard load entities as usual. When the gate refuses an entity,
 * the prefix reports false and skips the native load.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common.Entities;
using Vintagestory.Server;

namespace GondolaCableCar;

internal sealed class NativeTransportLoadGuard : IDisposable
{
    private static readonly object RegistrationLock = new();
    /// <summary>
    /// Registers one guard per server instance, and the prefix looks up its guard by __instance.
    /// </summary>
    private static readonly ConcurrentDictionary<ServerMain, NativeTransportLoadGuard> Guards = new();
    private static readonly MethodInfo Load = AccessTools.Method(typeof(ServerMain), "LoadEntity",
        [typeof(Entity), typeof(long)])!;
    private static readonly MethodInfo Prefix = AccessTools.Method(typeof(NativeTransportLoadGuard), nameof(BeforeLoad))!;
    private const string PatchId = "gondolacablecar.virtualtransport.loadguard";
    private readonly ServerMain world;
    private readonly VirtualTransportLoadGate gate;
    private bool disposed;

    internal NativeTransportLoadGuard(ServerMain world, VirtualTransportLoadGate gate)
    {
        this.world = world;
        this.gate = gate;
        lock (RegistrationLock)
        {
            // A second guard for the same world is refused.
            if (Guards.ContainsKey(world)) throw new InvalidOperationException("Transport load guard already registered.");
            if (Guards.IsEmpty)
                new Harmony(PatchId).Patch(original: Load, prefix: new HarmonyMethod(Prefix));
            Guards[world] = this;
        }
    }

    /// <summary>
    /// __0 is the entity argument; returning false skips LoadEntity, with __result set to false.
    /// </summary>
    private static bool BeforeLoad(ServerMain __instance, Entity __0, ref bool __result)
    {
        if (!Guards.TryGetValue(__instance, out var guard) || guard.gate.Allows(__0)) return true;
        __result = false;
        return false;
    }

    public void Dispose()
    {
        lock (RegistrationLock)
        {
            if (disposed) return;
            disposed = true;
            Guards.TryRemove(world, out _);
            // The guard disposes its gate, so the gate should not be reused once the guard is
            // disposed.
            gate.Dispose();
            if (Guards.IsEmpty)
                new Harmony(PatchId).Unpatch(Load, Prefix);
        }
    }
}
