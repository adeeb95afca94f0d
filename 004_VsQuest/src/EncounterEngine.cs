using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Channels;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// Per-player position marker for placing encounter altars.
/// </summary>
[ProtoContract]
public class SavedAltar
{
    /// <summary>
    /// Protobuf member numbers fix the stored format; renumbering breaks existing saves.
    /// </summary>
    [ProtoMember(1)] public int X { get; set; }
    [ProtoMember(2)] public int Y { get; set; }
    [ProtoMember(3)] public int Z { get; set; }
    [ProtoMember(4)] public int Dim { get; set; }
    [ProtoMember(5)] public string BlockCode { get; set; } = null!;
    [ProtoMember(6)] public string EncounterId { get; set; } = null!;
    /// <summary>
    /// Cached set of EncounterIds that this altar's block references in its
    /// attributes. Empty/null if the altar references no encounter ids.
    /// </summary>
    [ProtoMember(7)] public string[]? BlockEncounterIds { get; set; }
}

/// <summary>
/// An active altar with cached info for fast proximity checks.
/// </summary>
public sealed class AltarInfo
{
    public BlockPos Pos { get; }
    public AssetLocation BlockCode { get; }
    public string BlockCodePath { get; }
    public string EncounterId { get; }
    /// <summary>Set of EncounterIds referenced by this block's attributes.</summary>
    public System.Collections.Generic.HashSet<string> BlockEncounterIds { get; }
    /// <summary>
    /// With no position, the dimension is reported as 0.
    /// </summary>
    public int Dimension => Pos?.dimension ?? 0;

    public AltarInfo(BlockPos pos, AssetLocation blockCode, string encounterId, string[]? blockEncounterIds)
    {
        Pos = pos;
        BlockCode = blockCode;
        // BlockCodePath is null when blockCode is null, despite its non-nullable type.
        BlockCodePath = blockCode?.Path!;
        EncounterId = encounterId;
        BlockEncounterIds = blockEncounterIds != null
            ? new System.Collections.Generic.HashSet<string>(blockEncounterIds, System.StringComparer.OrdinalIgnoreCase)
            : new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    }
}
