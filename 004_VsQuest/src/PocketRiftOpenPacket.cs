using System;
using ProtoBuf;

namespace VsQuest
{
    /// <summary>
    /// Wire payload opening a Pocket Rift container: the slot count, the inventory id
    /// and the serialized item contents. Empty Contents is valid.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PocketRiftOpenPacket
    {
        public int Slots;
        public string InventoryId = "";
        /// <summary>
        /// Both fields start non-null so the packet always serializes, even when nothing is set.
        /// </summary>
        public byte[] Contents = Array.Empty<byte>();
    }
}
