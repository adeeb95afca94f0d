/*
 * Bit flags for Doors and Containers; setting both gives the value 3.
 */
namespace LorroTra.Shared;

[Flags]
public enum EveryoneFlags {
    None = 0,
    Doors = 1 << 0,
    Containers = 1 << 1,
}
