/*
 * Defines the protobuf messages passed between the claims client and server, and registers them on
 * a typed channel. ClaimViewPacket bundles claim views around a centre with the player's own
 * claims, limits and roles. ClaimAction carries a kind plus fields used by different kinds.
 * ClaimActionResult reports success with a language key and its arguments. RegisterTypes adds
 * seven top-level messages. Nested views such as ClaimView, MemberView and TenantView travel only
 * inside them.
 */
using ArcanumLib.Network;
using ProtoBuf;

namespace LorroTra.Shared;

/// <summary>
/// With implicit public fields, protobuf-net numbers members in alphabetical order of their names.
/// Adding or renaming a public field can therefore renumber others and break peers running a
/// different build.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class OpenClaimsGuiPacket { public bool Open = true; }

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClaimViewRequest { public int CenterX; public int CenterZ; public int Radius; public string? FocusClaimId; }

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClaimAction
{
    public ClaimActionKind Kind;
    public ClaimViewRequest View = new();
    /// <summary>Selected chunk keys.</summary>
    public List<long> Chunks = new();
    public string? ClaimId, Text, Uid;
    public AccessLevel Access;
    public ClaimCaps Caps;
    public bool Trusted, Use, Traverse;
    public EveryoneFlags Everyone;
    public int Days;
    public string? Price;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClaimActionResult 
{ 
    public bool Ok; 
    public string LangKey = "";
    /// <summary>
    /// Values here fill the placeholders of LangKey on the receiving side.
    /// </summary>
    public List<string> Args = new();
    public string? BlockerId; 
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MemberView
{
    public string Uid = "";
    public string Name = "";
    public AccessLevel Access;
    public ClaimCaps Caps;
    public bool Trusted, Online;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class TenantView
{
    public string Uid = "", Name = "";
    public long Until;
    public string Price = "";
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class GroupView
{
    public int Id;
    public string Name = "";
    public AccessLevel Access;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClaimView
{
    public string Id = "";
    public string Name = "";
    public string OwnerUid = "";
    public string OwnerName = "";
    /// <summary>
    /// Chunk keys in the same layout as ClaimAction.Chunks.
    /// </summary>
    public List<long> Chunks = new();
    public List<long> Partial = new();
    /// <summary>The claim's own boundary.</summary>
    public List<int> Rects = new();
    public ClaimRelation Relation;
    public bool KeepAway;
    public int Gap;
    public bool ChunkAligned;
    public int TotalChunks;

    public bool HasDetails;
    public int AreaBlocks;
    public AccessLevel MyAccess;
    public ClaimCaps MyCaps;
    public List<TenantView> Tenants = new();
    public bool EveryoneUse;
    public bool EveryoneTraverse;
    public EveryoneFlags Everyone;
    public List<MemberView> Members = new();
    public List<GroupView> Groups = new();
    public string? ParentId;
    public string ParentName = "";
    public int PlotCount;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClaimSummary
{
    public string Id = "", Name = "", OwnerName = "";
    public int CenterX, CenterZ, Chunks;
    public ClaimRelation Relation;
}

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class GroupRef { public int Id; public string Name = ""; }

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class ClaimViewPacket
{
    public int CenterX, CenterZ, Radius;
    public long NowUnix;
    public List<ClaimView> Claims = new();
    public List<ClaimSummary> Mine = new();
    public List<string> OnlinePlayers = new();
    public List<GroupRef> MyGroups = new();
    public int UsedChunks, MaxChunks;
    public int ClaimCount, MaxClaims, MaxDistance, ForeignGap;
    /// <summary>The player's chunk, where the server measured distance from.</summary>
    public int PlayerChunkX, PlayerChunkZ;
    public bool CanClaim, IsAdmin, IsStaff;
    public string? FocusClaimId;
}

public static class ClaimsNet
{
    /// <summary>
    /// Returns the same channel so registration can sit inside a chain. Both sides need the same
    /// message set for their traffic to decode.
    /// </summary>
    public static TypedNetworkChannel RegisterTypes(TypedNetworkChannel ch) => ch
        .AddMessageType<OpenClaimsGuiPacket>()
        .AddMessageType<ClaimViewRequest>().AddMessageType<ClaimAction>().AddMessageType<ClaimViewPacket>().AddMessageType<ClaimActionResult>()
        .AddMessageType<MapPolicyPacket>().AddMessageType<ClaimFlagsPacket>();
}
