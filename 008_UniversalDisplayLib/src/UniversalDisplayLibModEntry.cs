/*
 * Per-player placement rotation and height for the next item placed. The client holds its own
 * value in Local and sends each change; the server keeps one entry per player UID from those
 * packets. For reads the value for the current side, and ResetAfterPlacing zeroes it, with the
 * server also sending a zero packet so the client's Local follows.
 */
using System;
using System.Collections.Concurrent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace UniversalDisplayLib {
    public static class PlacementHeight {
        static readonly System.Collections.Generic.Dictionary<string, float> ByPlayer = new();
        /// <summary>
        /// Set from the server's rules packet; while null, Limit uses the local config clamped to
        /// 1..16.
        /// </summary>
        public static float? ServerLimit;
        public static float Local;

        /// <summary>
        /// A configured 0.01 becomes 0.05; a missing config gives 0.25.
        /// </summary>
        public static float Step => Math.Clamp(UniversalDisplayLibConfig.Current?.HeightStepVoxels ?? 0.25f, 0.05f, 4f);

        public static float Limit => ServerLimit ?? Math.Clamp(UniversalDisplayLibConfig.Current?.HeightLimitVoxels ?? 8f, 1f, 16f);

        /// <summary>
        /// With Limit 8, 9.2 becomes 8 and 1.23456 becomes 1.235.
        /// </summary>
        public static float Clamp(float voxels) => (float)Math.Round(Math.Clamp(voxels, -Limit, Limit), 3);

        public static void Remember(string playerUid, float voxels) {
            if (playerUid != null) ByPlayer[playerUid] = Clamp(voxels);
        }

        public static void ResetAfterPlacing(ICoreAPI api, IPlayer player) {
            if (api is { Side: EnumAppSide.Client }) Local = 0f;
            else if (player != null) {
                ByPlayer.Remove(player.PlayerUID);
                if (player is IServerPlayer sp)
                    UniversalDisplayLibMod.ServerChannel?.SendPacket(new PlacementHeightPacket { Voxels = 0f }, sp);
            }
        }

        public static float For(ICoreAPI api, IPlayer player) {
            // Clamped again because Limit may have shrunk since Local was set.
            if (api is { Side: EnumAppSide.Client }) return Clamp(Local);
            return player != null && ByPlayer.TryGetValue(player.PlayerUID, out float v) ? v : 0f;
        }

        public static void ForgetAll() => ByPlayer.Clear();
    }
}

namespace UniversalDisplayLib {
    public static class PlacementRotation {
        static readonly System.Collections.Generic.Dictionary<string, int> ByPlayer = new();
        public static int Local;

        public static int Step => Math.Clamp(UniversalDisplayLibConfig.Current?.RotationStepDegrees ?? 15, 5, 90);

        /// <summary>
        /// Handles negatives too: -15 gives 345, and 725 gives 5.
        /// </summary>
        public static int Normalise(int deg) => (deg % 360 + 360) % 360;

        public static void Remember(string playerUid, int deg) {
            if (playerUid != null) ByPlayer[playerUid] = Normalise(deg);
        }

        public static void ResetAfterPlacing(ICoreAPI api, IPlayer player) {
            if (api is { Side: EnumAppSide.Client }) Local = 0;
            else if (player != null) {
                ByPlayer.Remove(player.PlayerUID);
                if (player is IServerPlayer sp)
                    UniversalDisplayLibMod.ServerChannel?.SendPacket(new PlacementRotationPacket { Deg = 0 }, sp);
            }
        }

        public static int For(ICoreAPI api, IPlayer player) {
            if (api is { Side: EnumAppSide.Client }) return Normalise(Local);
            // A player with no remembered value places at 0 degrees.
            return player != null && ByPlayer.TryGetValue(player.PlayerUID, out int d) ? d : 0;
        }

        public static void ForgetAll() => ByPlayer.Clear();
    }
}
