/*
 * Enumerates the events that can set off an ability, from damage and kills to ticks, timers, cast
 * stages and thresholds.
 */
namespace VsQuest
{
    public enum AbilityTrigger
    {
        /// <summary>
        /// Zero means no trigger, so an enum field that is never assigned reads as None.
        /// </summary>
        None = 0,
        OnDamaged = 1,
        OnLethalDamage = 2,
        OnDealDamage = 3,
        OnTick = 4,
        OnUse = 5,
        OnEquip = 6,
        OnUnequip = 7,
        OnKill = 8,
        OnDeath = 9,
        OnRespawn = 10,
        OnBlockBreak = 11,
        OnHealthBelow = 12,
        OnTimer = 13,
        OnCastStart = 14,
        OnCastComplete = 15,
        OnStackThreshold = 16,
        OnChargeReady = 17,
        EveryTick = 18,
    }
}
