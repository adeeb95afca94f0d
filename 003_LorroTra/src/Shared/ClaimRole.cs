/*
 * Ranks claim roles by integer from Guest at 0 to CoOwner at 3, with Custom at -1 outside that
 * range.
 */
namespace LorroTra.Shared;

public enum ClaimRole {
    Custom = -1,
    Guest = 0,
    Resident = 1,
    Manager = 2,
    CoOwner = 3,
}
