/*
 * Protobuf contracts for the reroll window: an empty open signal, an open packet, close and
 * execute requests, and a result flag. Each message with members carries an InventoryId, so both
 * sides name the same reroll inventory.
 */
using ProtoBuf;

namespace VsQuest
{
    /// <summary>
    /// Has no members, so only its message type carries meaning.
    /// </summary>
    [ProtoContract]
    public class OpenRerollGuiMessage
    {
    }

    [ProtoContract]
    public class OpenRerollGuiPacket
    {
        [ProtoMember(1)] public string InventoryId { get; set; }
    }

    [ProtoContract]
    public class RerollCloseMessage
    {
        [ProtoMember(1)] public string InventoryId { get; set; }
    }

    /// <summary>Client → server: reroll the two items in the player's reroll inventory.</summary>
    [ProtoContract]
    public class ExecuteRerollMessage
    {
        [ProtoMember(1)] public string InventoryId { get; set; }
    }

    [ProtoContract]
    public class RerollResultMessage
    {
        [ProtoMember(1)] public string InventoryId { get; set; }
        [ProtoMember(2)] public bool Success { get; set; }
    }
}
