/*
 * Protobuf messages for the mod's network channel: the client reports its held-item rotation and
 * height or asks to turn or raise a stored item, and the server sends its placement rules and
 * zeroed offsets. Field numbers follow the public field names alphabetically, so renaming or
 * adding a field changes the wire format on both sides.
 */
using System.Collections.Concurrent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using ProtoBuf;

namespace UniversalDisplayLib {
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PlacementRotationPacket {
        public int Deg;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class RotateStoredItemPacket {
        /// <summary>
        /// Block position of the display; the server drops the request if that position is more
        /// than 12 blocks from the player.
        /// </summary>
        public int X;
        public int Y;
        public int Z;
        public string SlotId;
        public bool Reverse;
        public float StepDeg;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PlacementHeightPacket {
        public float Voxels;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class AdjustStoredItemHeightPacket {
        public int X;
        public int Y;
        public int Z;
        public string SlotId;
        public bool Down;
        public float StepVoxels;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PlacementLimitsPacket {
        public float HeightLimitVoxels;
        public bool AllowItemOverlap;
        public bool RoomSafeOpening;
        public bool PrecisePlacement;
    }
}
