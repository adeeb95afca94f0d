/*
 * Maps claim roles to an access level plus management caps and back. It also converts access
 * levels to vanilla block-access flags and back. Roles.From inverts Roles.Of by trying each preset
 * in turn, so any mix matching none of them is Custom.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace LorroTra.Shared;

public enum ClaimRole
{
    Guest,      // use only
    Resident,   // full build+use, no management
    Manager,    // residents + members/settings
    CoOwner,    // all caps
    Custom      // matches no preset
}

public static class Roles
{
    /// <summary>
    /// Custom is left out, so the search in From can only reach it through the fallback.
    /// </summary>
    public static readonly ClaimRole[] All = { ClaimRole.Guest, ClaimRole.Resident, ClaimRole.Manager, ClaimRole.CoOwner };

    public static (AccessLevel Access, ClaimCaps Caps) Of(ClaimRole r) => r switch
    {
        ClaimRole.Guest    => (AccessLevel.Use, ClaimCaps.None),
        ClaimRole.Resident => (AccessLevel.All, ClaimCaps.None),
        ClaimRole.Manager  => (AccessLevel.All, ClaimCaps.Members | ClaimCaps.Settings),
        ClaimRole.CoOwner  => (AccessLevel.All, ClaimCaps.All),
        _                  => (AccessLevel.None, ClaimCaps.None)
    };

    public static ClaimRole From(AccessLevel access, ClaimCaps caps)
    {
        foreach (var r in All)
        {
            var (a, c) = Of(r);
            if (a == access && c == caps) return r;
        }
        // Example: Use access with Members caps matches no preset and yields Custom.
        return ClaimRole.Custom;
    }
}

/// <summary>AccessLevel <-> vanilla block-access flags.</summary>
public static class Access
{
    public static EnumBlockAccessFlags ToFlags(AccessLevel l) => l switch
    {
        AccessLevel.Traverse => EnumBlockAccessFlags.Traverse,
        AccessLevel.Use      => EnumBlockAccessFlags.Traverse | EnumBlockAccessFlags.Use,
        AccessLevel.All      => EnumBlockAccessFlags.BuildOrBreak | EnumBlockAccessFlags.Use | EnumBlockAccessFlags.Traverse,
        _                    => EnumBlockAccessFlags.None
    };

    /// <summary>
    /// The highest flag decides. BuildOrBreak alone reads as All, and ToFlags then returns
    /// BuildOrBreak, Use and Traverse together.
    /// </summary>
    public static AccessLevel FromFlags(EnumBlockAccessFlags f) =>
        (f & EnumBlockAccessFlags.BuildOrBreak) != 0 ? AccessLevel.All :
        (f & EnumBlockAccessFlags.Use) != 0 ? AccessLevel.Use :
        (f & EnumBlockAccessFlags.Traverse) != 0 ? AccessLevel.Traverse : AccessLevel.None;
}
