/*
 * Holds server item entities still while the handover interaction lock covers them, by installing
 * Harmony prefixes on item collection, damage, ticking and passive physics. Each ServerMain
 * registers one instance in a static map. The patches are applied when the first world registers
 * and removed when the last is disposed, both under a shared lock. For a frozen item, each freeze
 * prefix skips the original and supplies false or a null stack; CanCollect also gets a prefix that
 * defers to CabinPickupDelivery.
 */
using System;
using HarmonyLib;
using System.Collections.Concurrent;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace GondolaCableCar {
    internal sealed class NativeTransportItemFreeze:IDisposable {
        private const string PatchId="gondolacablecar.virtualtransport.itemfreeze";
        private static readonly object Sync=new object();
        private static readonly ConcurrentDictionary<ServerMain,NativeTransportItemFreeze> Worlds=new();
        private readonly ServerMain world; private bool disposed;
        /// <summary>
        /// A second guard for the same world throws; patches are installed only when no world is
        /// registered yet.
        /// </summary>
        internal NativeTransportItemFreeze(ServerMain world) { this.world=world; lock(Sync){ if(Worlds.ContainsKey(world))throw new InvalidOperationException("Item return guard already registered."); if(Worlds.IsEmpty){ var harmony=new Harmony(PatchId); try {
            foreach(var name in new[]{"CanCollect","ReceiveDamage","ShouldReceiveDamage"}) harmony.Patch(AccessTools.DeclaredMethod(typeof(EntityItem),name),prefix:new HarmonyMethod(typeof(NativeTransportItemFreeze),nameof(BeforeBoolean)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(EntityItem),"OnCollected"),prefix:new HarmonyMethod(typeof(NativeTransportItemFreeze),nameof(BeforeCollected)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(EntityItem),"CanCollect"),prefix:new HarmonyMethod(typeof(NativeTransportItemFreeze),nameof(BeforeCabinCollect)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(EntityItem),"OnGameTick"),prefix:new HarmonyMethod(typeof(NativeTransportItemFreeze),nameof(BeforeTick)));
            foreach(var name in new[]{"OnPhysicsTick","AfterPhysicsTick"}) harmony.Patch(AccessTools.DeclaredMethod(typeof(EntityBehaviorPassivePhysics),name),prefix:new HarmonyMethod(typeof(NativeTransportItemFreeze),nameof(BeforePhysics)));
        } catch { harmony.UnpatchAll(PatchId); throw; } } Worlds[world]=this; } }
        /// <summary>
        /// An item counts as frozen only when its world has a registered guard and the interaction
        /// lock reports it locked.
        /// </summary>
        internal static bool IsFrozen(EntityItem item) { return item.World is ServerMain world && Worlds.ContainsKey(world) && VirtualTransportInteractionLocks.IsLocked(item); }
        private static bool BeforeTick(EntityItem __instance) { return !IsFrozen(__instance); }
        private static bool BeforeCabinCollect(EntityItem __instance,Entity __0,ref bool __result) { if(CabinPickupDelivery.CanCollect(__instance,__0)) return true; __result=false; return false; }
        /// <summary>
        /// Only passive physics owned by an item entity is checked; other entities always run.
        /// </summary>
        private static bool BeforePhysics(EntityBehaviorPassivePhysics __instance) { return __instance.entity is not EntityItem item || !IsFrozen(item); }
        private static bool BeforeBoolean(EntityItem __instance,ref bool __result) { if(!IsFrozen(__instance)) return true; __result=false; return false; }
        private static bool BeforeCollected(EntityItem __instance,ref ItemStack __result) { if(!IsFrozen(__instance)) return true; __result=null; return false; }
        /// <summary>
        /// Repeated Dispose calls do nothing; unpatching happens only once no world remains.
        /// </summary>
        public void Dispose() { lock(Sync){ if(disposed)return; disposed=true; Worlds.TryRemove(world,out _); if(Worlds.IsEmpty)new Harmony(PatchId).UnpatchAll(PatchId); } }
    }
}
