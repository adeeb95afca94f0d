/*
 * Protobuf message that carries the teleporter's target to the client's dialog.
 */
using ProtoBuf;

namespace zenvonix.Modules.Teleporter;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class TeleporterGuiData
{
    public string teleportTarget = string.Empty;
}
