/*
 * Implements the "underhp" fight challenge, which stays on track while a player's health is at or
 * below a threshold and fails once it is seen above it. ResolveParams builds the threshold once
 * per challenge. OnEvent and OnTick both test against it: OnEvent uses the value carried by health
 * events, and OnTick uses the session's last known health. EvaluateFinal and GetFailureReason read
 * that same cached health at the end.
 */
using System;

namespace VsQuest.Systems.Combat.Challenges.Handlers
{
    /// <summary>
    /// Fails when the player's health rises above a threshold
    /// (per-challenge <see cref="ChallengeDefinition.hpThreshold"/>, default 10).
    /// </summary>
    public class UnderHpHandler : IChallengeHandler
    {
        private class Params : IChallengeParams
        {
            public float Threshold;
        }

        /// <inheritdoc />
        public string Key { get => "underhp"; }

        /// <inheritdoc />
        public ChallengeStatus InitialStatus { get => ChallengeStatus.OnTrack; }

        /// <inheritdoc />
        public IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition def, IChallengeConfigProvider coreConfig)
        {
            // A missing definition or a non-positive threshold falls back to 10; for example
            // hpThreshold 0 gives 10, while hpThreshold 25 gives 25.
            float t = (def != null && def.hpThreshold > 0f) ? def.hpThreshold : 10f;
            return new Params { Threshold = t };
        }

        /// <inheritdoc />
        public ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid)
        {
            // Only health-status events for this handler's own player matter, and null means the
            // status does not change.
            if (ev.Type != CombatEventType.HealthStatus || ev.PlayerUid != playerUid) return null;
            var prm = (Params)p;
            // The test is strictly greater than, so with a threshold of 10, health of exactly 10
            // still passes.
            if (ev.Value > prm.Threshold) return ChallengeStatus.Failed;
            return null;
        }

        /// <inheritdoc />
        public ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid)
        {
            var prm = (Params)p;
            // A player with no recorded health yet is never failed on a tick.
            if (session.LastKnownHealthByPlayer.TryGetValue(playerUid, out float h))
            {
                if (h > prm.Threshold)
                {
                    return ChallengeStatus.Failed;
                }
            }
            return null;
        }

        /// <inheritdoc />
        public bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid)
        {
            var prm = (Params)p;
            if (session.LastKnownHealthByPlayer.TryGetValue(playerUid, out float h))
            {
                return h <= prm.Threshold;
            }
            // A player with no recorded health counts as a pass at the end.
            return true;
        }

        /// <inheritdoc />
        public string GetFailureReason(FightSession session, IChallengeParams p, string playerUid)
        {
            var prm = (Params)p;
            // Missing health is shown as 0, giving a message such as "(HP 0 > 10)".
            float h = session.LastKnownHealthByPlayer.TryGetValue(playerUid, out float v) ? v : 0;
            return $"(HP {h:F0} > {prm.Threshold:F0})";
        }
    }
}
