/*
 * Stops transport-locked supported animals from ticking, being interacted with or taking damage,
 * using Harmony prefixes on EntityAgent that act only in registered server worlds. The static
 * Worlds map, guarded by RegistrationLock, decides when the patches exist: the first registration
 * installs them and the last Dispose removes them.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Server;

namespace GondolaCableCar
{
    /// <summary>Freezes transport-locked supported animals while registered for their world.</summary>
    internal sealed class NativeTransportAnimalFreeze : IDisposable
    {
        private const string PatchId = "gondolacablecar.virtualtransport.animalfreeze";
        private static readonly object RegistrationLock = new object();
        private static readonly ConcurrentDictionary<ServerMain, NativeTransportAnimalFreeze> Worlds =
            new ConcurrentDictionary<ServerMain, NativeTransportAnimalFreeze>();
        private static readonly MethodInfo Tick = AccessTools.DeclaredMethod(typeof(EntityAgent), "OnGameTick");
        private static readonly MethodInfo Damage = AccessTools.DeclaredMethod(typeof(EntityAgent), "ReceiveDamage");
        private static readonly MethodInfo Interact = AccessTools.DeclaredMethod(typeof(EntityAgent), "OnInteract");

        private readonly ServerMain world;
        private bool disposed;

        internal NativeTransportAnimalFreeze(ServerMain world)
        {
            this.world = world;
            lock (RegistrationLock)
            {
                // Each world holds at most one registration; a second one throws before any
                // patching.
                if (Worlds.ContainsKey(world)) throw new InvalidOperationException("Animal freeze already registered for this world.");
                // Patches are installed only while no world is registered, so they are applied
                // once however many worlds register.
                if (Worlds.IsEmpty)
                {
                    var harmony = new Harmony(PatchId);
                    try
                    {
                        harmony.Patch(Tick, prefix: new HarmonyMethod(typeof(NativeTransportAnimalFreeze), nameof(BeforeMutation)));
                        harmony.Patch(Interact, prefix: new HarmonyMethod(typeof(NativeTransportAnimalFreeze), nameof(BeforeMutation)));
                        harmony.Patch(Damage, prefix: new HarmonyMethod(typeof(NativeTransportAnimalFreeze), nameof(BeforeDamage)));
                    }
                    catch
                    {
                        // A partly applied patch set is undone before rethrowing, and the world is
                        // not recorded, so a later attempt starts from no patches.
                        harmony.UnpatchAll(PatchId);
                        throw;
                    }
                }
                Worlds[world] = this;
            }
        }

        internal static bool IsFrozen(EntityAgent entity)
        {
            // Players are never frozen. An animal freezes only while its world is registered, it
            // holds an interaction lock and its code is a supported animal.
            return !(entity is EntityPlayer) &&
                entity.World is ServerMain world && Worlds.ContainsKey(world) &&
                VirtualTransportInteractionLocks.IsLocked(entity) && GondolaAnimalTransport.IsSupportedAnimalCode(entity.Code);
        }

        /// <summary>
        /// Returning false makes Harmony skip the original tick or interaction.
        /// </summary>
        private static bool BeforeMutation(EntityAgent __instance) => !IsFrozen(__instance);
        private static bool BeforeDamage(EntityAgent __instance, ref bool __result)
        {
            if (!IsFrozen(__instance)) return true;
            // Damage is reported as not received, and the original method is skipped.
            __result = false;
            return false;
        }

        public void Dispose()
        {
            lock (RegistrationLock)
            {
                // Repeat calls do nothing, and the patches are removed only once no registered
                // world remains.
                if (disposed) return;
                disposed = true;
                Worlds.TryRemove(world, out _);
                if (Worlds.IsEmpty) new Harmony(PatchId).UnpatchAll(PatchId);
            }
        }
    }
}
