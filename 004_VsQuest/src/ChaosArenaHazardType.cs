/*
 * Enumerates the hazard kinds a chaos arena can trigger, from shockwaves and lightning to mob
 * waves, teleports and mirrored damage.
 */
namespace VsQuest
{
    public enum ChaosArenaHazardType
    {
        Shockwave = 0,
        LightningStrike = 1,
        PoisonZone = 2,
        GravityPull = 3,
        ArenaShift = 4,
        SpeedBoost = 5,
        MeteorBarrage = 6,
        FloorIsLava = 7,
        Blackout = 8,
        MobWave = 9,
        ItemDrop = 10,
        Freeze = 11,
        Teleport = 12,
        MirrorDamage = 13,
    }
}
