/*
 * Stops the client's background packet processing and its chunk unloading from running at the same
 * time for map-chunk packets. Harmony patches both methods with a prefix that enters a Monitor on
 * the world map's MapChunks object and a shared finalizer that exits it. The lock object passes
 * from prefix to finalizer through __state. Apply finds the game's internal types and members by
 * name, and if any is missing neither method is patched.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;

namespace zenvonix.Modules.MapChunkRaceSafety
{
    internal static class MapChunkRaceSafetyPatch
    {
        private const int MapChunkPacketId = 17;

        /// <summary>
        /// Apply sets these fields once, and the prefixes read them on every call. The patches
        /// exist only if all of them were resolved.
        /// </summary>
        private static FieldInfo netGameField;
        private static FieldInfo unloadGameField;
        private static FieldInfo worldMapField;
        private static FieldInfo mapChunksField;
        private static FieldInfo packetIdField;

        internal static void Apply(Harmony harmony, ICoreClientAPI capi)
        {
            var networkType = AccessTools.TypeByName("Vintagestory.Client.NoObf.SystemNetworkProcess");
            var unloadType = AccessTools.TypeByName("Vintagestory.Client.NoObf.SystemUnloadChunks");
            var clientMainType = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientMain");
            var clientWorldMapType = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientWorldMap");
            var packetType = AccessTools.TypeByName("Packet_Server");

            var processMethod = networkType == null ? null : AccessTools.Method(networkType, "ProcessInBackground");
            var unloadMethod = unloadType == null ? null : AccessTools.Method(unloadType, "HandleChunkUnload");

            netGameField = networkType == null ? null : AccessTools.Field(networkType, "game");
            unloadGameField = unloadType == null ? null : AccessTools.Field(unloadType, "game");
            worldMapField = clientMainType == null ? null : AccessTools.Field(clientMainType, "WorldMap");
            mapChunksField = clientWorldMapType == null ? null : AccessTools.Field(clientWorldMapType, "MapChunks");
            packetIdField = packetType == null ? null : AccessTools.Field(packetType, "Id");

            if (processMethod == null || unloadMethod == null || netGameField == null || unloadGameField == null ||
                worldMapField == null || mapChunksField == null || packetIdField == null)
            {
                capi.Logger.Warning("[MapChunkRaceSafety] Failed to resolve members, patch skipped");
                return;
            }

            var finalizer = new HarmonyMethod(typeof(MapChunkRaceSafetyPatch), nameof(Finalizer));
            harmony.Patch(processMethod,
                prefix: new HarmonyMethod(typeof(MapChunkRaceSafetyPatch), nameof(ProcessPrefix)),
                finalizer: finalizer);
            harmony.Patch(unloadMethod,
                prefix: new HarmonyMethod(typeof(MapChunkRaceSafetyPatch), nameof(UnloadPrefix)),
                finalizer: finalizer);
        }

        /// <summary>
        /// Follows system.game.WorldMap.MapChunks; a null at any step returns null, and the caller
        /// then takes no lock. Mutual exclusion depends on both paths reaching the same MapChunks
        /// instance.
        /// </summary>
        private static object LockOf(object system, FieldInfo gameField)
        {
            var game = gameField.GetValue(system);
            var worldMap = game == null ? null : worldMapField.GetValue(game);
            return worldMap == null ? null : mapChunksField.GetValue(worldMap);
        }

        private static void ProcessPrefix(object __instance, object packet, out object __state)
        {
            __state = null;
            // Only packets whose Id equals MapChunkPacketId take the lock; all other packets run
            // unlocked with __state null.
            if (packet == null || (int)packetIdField.GetValue(packet) != MapChunkPacketId) return;
            __state = LockOf(__instance, netGameField);
            if (__state != null) System.Threading.Monitor.Enter(__state);
        }

        private static void UnloadPrefix(object __instance, out object __state)
        {
            __state = LockOf(__instance, unloadGameField);
            if (__state != null) System.Threading.Monitor.Enter(__state);
        }

        /// <summary>
        /// Harmony runs this whether the original method returned or threw, so a monitor that was
        /// entered is released. Without it, an exception would leave MapChunks locked and the other
        /// thread would block forever. Returning __exception rethrows the original unchanged; a
        /// null value means a normal return.
        /// </summary>
        private static Exception Finalizer(object __state, Exception __exception)
        {
            if (__state != null) System.Threading.Monitor.Exit(__state);
            return __exception;
        }
    }
}
