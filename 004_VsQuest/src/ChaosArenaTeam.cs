/*
 * Enumerates arena teams; None, the zero default, means no team.
 */
namespace VsQuest
{
    public enum ChaosArenaTeam
    {
        None = 0,
        Red = 1,
        Blue = 2,
    }
}
