/*
 * Bit flags for claim capabilities, which combine with bitwise OR.
 */
namespace LorroTra.Shared;

[Flags]
public enum ClaimCaps {
    None = 0,
    Members = 1 << 0,
    Area = 1 << 1,
    Settings = 1 << 2,
    Delegate = 1 << 3,
    /// <summary>
    /// All sets bits 0 through 3, giving the value 15.
    /// </summary>
    All = Members | Area | Settings | Delegate,
}
