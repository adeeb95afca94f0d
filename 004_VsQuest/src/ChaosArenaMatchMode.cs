/*
 * Enumerates chaos arena match formats, with free-for-all as zero.
 */
namespace VsQuest
{
    public enum ChaosArenaMatchMode
    {
        FreeForAll = 0,
        TeamDeathmatch = 1,
        Rounds = 2,
        KingOfTheHill = 3,
        Survival = 4,
    }
}
