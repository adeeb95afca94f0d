/*
 * Ranks access levels by integer value, from None at 0 up to All at 3.
 */
namespace LorroTra.Shared;

public enum AccessLevel {
    None = 0,
    Traverse = 1,
    Use = 2,
    All = 3,
}
