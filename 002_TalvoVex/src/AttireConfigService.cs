/*
 * Keeps the live config in one static slot: the server fills it from disk, and each client
 * replaces it from a JSON packet.
 */
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Client;


namespace TalvoVex;

[ProtoContract]
public class AttireConfigPacket
{
    [ProtoMember(1)] public string Json = "";
}

public static class AttireConfigService
{
    public static AttireConfig Current { get; internal set; } = new AttireConfig();
    public static TailoringSettings Tailoring => Current.Tailoring;
}
