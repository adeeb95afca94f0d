/*
 * Enumerates where an ability activation comes from, with None as the zero default.
 */
namespace VsQuest
{
    public enum AbilitySource
    {
        None = 0,
        Proc = 1,
        PlayerCast = 2,
        Item = 3,
        Boss = 4,
        Command = 5,
        Environment = 6,
    }
}
