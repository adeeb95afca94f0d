/*
 * Combat event kinds stored in a byte; ten are defined, numbered 0 to 9.
 */
using VsQuest.Achievements;

namespace VsQuest.Systems.Combat
{
    public enum CombatEventType : byte
    {
        PlayerDamagedBoss,
        BossDamagedPlayer,
        PlayerDeath,
        FoodEaten,
        PotionUsed,
        ShieldBlock,
        BossEnraged,
        AbilityHit,
        HealthStatus,
        BossHitPlayer
    }
}
