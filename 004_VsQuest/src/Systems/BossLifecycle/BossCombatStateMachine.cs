namespace VsQuest.Systems.BossLifecycle
{
    /// <summary>
    /// Combat state of one boss: spawn, damage, out-of-combat timeout, rebirth and death.
    /// Times are in game hours.
    /// </summary>
    public class BossCombatStateMachine
    {
        private double outOfCombatThresholdHours = 0.25;
        private double lastDamageHours = double.NaN;

        public BossCombatState CurrentState { get; private set; } = BossCombatState.Dormant;

        /// <summary>Game hours of the last damage (or spawn, or rebirth); NaN before the first.</summary>
        public double LastDamageTimeHours => lastDamageHours;

        public void SetOutOfCombatThreshold(double hours)
        {
            if (hours > 0) outOfCombatThresholdHours = hours;
        }

        /// <summary>A fresh boss is not yet engaged: only a fight that went quiet (OutOfCombat) is soft-reset.</summary>
        public void OnSpawn(double nowHours)
        {
            CurrentState = BossCombatState.Spawning;
            lastDamageHours = nowHours;
        }

        public void OnDespawn() => CurrentState = BossCombatState.Dormant;

        public void OnDamageReceived(double nowHours)
        {
            if (CurrentState == BossCombatState.Corpse || CurrentState == BossCombatState.Rebirthing) return;
            lastDamageHours = nowHours;
            CurrentState = BossCombatState.InCombat;
        }

        public void OnDeath() => CurrentState = BossCombatState.Corpse;

        /// <summary>An intermediate stage died; the next stage is being brought back.</summary>
        public void OnRebirthStart() => CurrentState = BossCombatState.Rebirthing;

        public void OnRebirthComplete(double nowHours)
        {
            lastDamageHours = nowHours;
            CurrentState = BossCombatState.InCombat;
        }

        /// <summary>True when the boss was in combat and no damage came within the threshold; it then leaves combat.</summary>
        public bool OnCombatTimeout(double nowHours)
        {
            if (CurrentState != BossCombatState.InCombat || double.IsNaN(lastDamageHours)) return false;
            if (nowHours - lastDamageHours < outOfCombatThresholdHours) return false;
            CurrentState = BossCombatState.OutOfCombat;
            return true;
        }
    }
}
