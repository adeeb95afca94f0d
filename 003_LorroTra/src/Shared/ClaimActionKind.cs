/*
 * Lists the kinds of claim action, numbered from 1 so that zero matches no named kind.
 */
namespace LorroTra.Shared;

public enum ClaimActionKind {
    Create = 1,
    /// <summary>
    /// The values after Create count up implicitly, so inserting a member here renumbers every
    /// member after it.
    /// </summary>
    AddChunks,
    RemoveChunks,
    Delete,
    Rename,
    SetEveryone,
    SetMember,
    RemoveMember,
    SetGroup,
    Transfer,
    ConvertToChunks,
    CreatePlot,
    DissolvePlot,
    SetTenant,
    ExtendLease,
    Evict,
    AdminMode,
}
