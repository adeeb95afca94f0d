/*
 * Client copy of the server's placement rules, set from PlacementLimitsPacket and cleared at each
 * client start; a null field falls back to the local config, then to a fixed default.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace UniversalDisplayLib {
    public static class ServerRules {
        public static bool? AllowOverlap;
        public static bool? RoomSafe;
        public static bool? Precise;

        public static bool ItemOverlapAllowed
            => AllowOverlap ?? UniversalDisplayLibConfig.Current?.AllowItemOverlap ?? false;

        public static bool RoomSafeOpening
            => RoomSafe ?? UniversalDisplayLibConfig.Current?.RoomSafeOpening ?? false;

        /// <summary>
        /// Precise placement defaults to on, the other two rules to off.
        /// </summary>
        public static bool PrecisePlacementOn
            => Precise ?? UniversalDisplayLibConfig.Current?.PrecisePlacement ?? true;

        public static void Forget() {
            AllowOverlap = null;
            RoomSafe = null;
            Precise = null;
        }
    }
}
