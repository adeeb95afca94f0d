using System;
using ProtoBuf;
using Vintagestory.API.Config;

namespace zenvonix.Modules.Hologram;

/// <summary>
/// Shared configuration data for Hologram and POI Hologram block entities.
/// Serialized via packets when syncing config between client and server.
/// </summary>
[ProtoContract]
public class HologramConfigData
{
    /// <summary>
    /// Protobuf member numbers form the wire format shared by client and server; never renumber or
    /// reuse them. Add new fields with new numbers.
    /// </summary>
    [ProtoMember(1)]  public string Text { get; set; } = Lang.Get("zenvonix:hologram-default-text");
    [ProtoMember(2)]  public float FontSize { get; set; } = 24f;
    [ProtoMember(3)]  public int Color { get; set; } = unchecked((int)0xFFFFFFFF); // white
    [ProtoMember(4)]  public bool Billboard { get; set; } = false;
    [ProtoMember(5)]  public float YOffset { get; set; } = 1.5f;
    [ProtoMember(6)]  public float LineWidth { get; set; } = 200f;
    [ProtoMember(7)]  public float Scale { get; set; } = 1f;
    [ProtoMember(8)]  public float LineHeight { get; set; } = 0.9f;
    /// <summary>
    /// Empty for plain holograms; only the POI variant fills PoiId and KnownPoiIds.
    /// </summary>
    [ProtoMember(9)]  public string PoiId { get; set; } = "";
    [ProtoMember(10)] public string[] KnownPoiIds { get; set; } = Array.Empty<string>();
    [ProtoMember(11)] public float RenderRadius { get; set; } = 64f;
    [ProtoMember(12, IsRequired = true)] public bool SeeThroughWalls { get; set; } = true;
}
