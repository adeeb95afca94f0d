/*
 * Implements each challenge rule as an IChallengeHandler, which ChallengeEngine calls by key.
 * ResolveParams merges the spec, the optional definition and the core config into a private Params
 * object for that handler. OnEvent and OnTick may return Failed, and null means no change.
 * EvaluateFinal gives the verdict at fight end. Most rules read per-player maps kept by
 * FightSession. Each handler casts the IChallengeParams it receives to its own Params type, so
 * passing params resolved by a different handler throws InvalidCastException.
 */
using System;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest.Systems.Combat.Challenges.Handlers
{
    public class DeathlessHandler : IChallengeHandler
    {
        public string Key => "deathless";
        public ChallengeStatus InitialStatus => ChallengeStatus.OnTrack;

        public IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition? def, IChallengeConfigProvider coreConfig)
        {
            return new EmptyParams();
        }

        public ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid)
        {
            // Fails at once on this player's own death event. Deaths of other players do not
            // affect this player's status.
            if (ev.Type == CombatEventType.PlayerDeath && ev.PlayerUid == playerUid)
                return ChallengeStatus.Failed;
            return null;
        }

        public ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid) => null;

        public bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid)
        {
            // Passes when the player has no death entry or a recorded count of zero.
            return !session.DeathsByPlayer.TryGetValue(playerUid, out var deaths) || deaths == 0;
        }

        public string GetFailureReason(FightSession session, IChallengeParams p, string playerUid)
        {
            int deaths = session.DeathsByPlayer.TryGetValue(playerUid, out var d) ? d : 0;
            return $"({deaths} deaths)";
        }

        private class EmptyParams : IChallengeParams { }
    }

    public class SpeedkillHandler : IChallengeHandler
    {
        public string Key => "speedkill";
        public ChallengeStatus InitialStatus => ChallengeStatus.OnTrack;

        public IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition? def, IChallengeConfigProvider coreConfig)
        {
            // The spec threshold wins when it is positive, then a positive definition limit, and
            // then 3 minutes. For example, a spec of 0 and a definition of 5 gives 5, while 0 and
            // 0 gives 3.
            float limit = (float)spec.ThresholdMinutes > 0 ? (float)spec.ThresholdMinutes : (def?.timeLimitMinutes > 0 ? def.timeLimitMinutes : 3f);
            return new Params { ThresholdMinutes = limit };
        }

        public ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid)
        {
            return null;
        }

        public ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            float elapsed = (float)session.GetElapsedMinutes();
            // Fails only once elapsed time is strictly past the limit. EvaluateFinal still passes
            // a fight that ends at exactly the limit.
            if (elapsed > p2.ThresholdMinutes)
                return ChallengeStatus.Failed;
            return null;
        }

        public bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            return session.GetElapsedMinutes() <= p2.ThresholdMinutes;
        }

        public string GetFailureReason(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            // Shows elapsed time and the limit with one decimal place, for example "(3.4 / 3.0
            // min)".
            return $"({session.GetElapsedMinutes():F1} / {p2.ThresholdMinutes:F1} min)";
        }

        private class Params : IChallengeParams
        {
            public float ThresholdMinutes;
        }
    }

    public class LowGearHandler : IChallengeHandler
    {
        public string Key => "lowgear";
        public ChallengeStatus InitialStatus => ChallengeStatus.OnTrack;

        public IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition? def, IChallengeConfigProvider coreConfig)
        {
            // Uses the spec tier when it is positive, otherwise a positive definition tier, and
            // otherwise 2.
            int maxTier = spec.MaxArmorTier > 0 ? spec.MaxArmorTier : (def?.maxArmorTier > 0 ? def.maxArmorTier : 2);
            return new Params { MaxArmorTier = maxTier };
        }

        public ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid)
        {
            return null;
        }

        public ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            // Reads the highest armor tier that the session recorded for the player. A player with
            // no entry, or one at or below the limit, stays on track.
            if (session.MaxArmorTierByPlayer.TryGetValue(playerUid, out var maxTier) && maxTier > p2.MaxArmorTier)
                return ChallengeStatus.Failed;
            return null;
        }

        public bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            // A player with no recorded tier passes.
            if (!session.MaxArmorTierByPlayer.TryGetValue(playerUid, out var maxTier)) return true;
            return maxTier <= p2.MaxArmorTier;
        }

        public string GetFailureReason(FightSession session, IChallengeParams p, string playerUid)
        {
            return "(armor tier exceeded)";
        }

        private class Params : IChallengeParams
        {
            public int MaxArmorTier;
        }
    }

    public class NoFoodHandler : IChallengeHandler
    {
        public string Key => "nofood";
        public ChallengeStatus InitialStatus => ChallengeStatus.OnTrack;

        public IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition? def, IChallengeConfigProvider coreConfig)
        {
            return new Params();
        }

        public ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid)
        {
            // Fails on this player's own FoodEaten event. OnTick also catches saturation gain
            // recorded by the session.
            if (ev.Type == CombatEventType.FoodEaten && ev.PlayerUid == playerUid)
                return ChallengeStatus.Failed;
            return null;
        }

        public ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            if (session.SaturationGainedByPlayer.TryGetValue(playerUid, out var gained) && gained)
            {
                return ChallengeStatus.Failed;
            }
            return null;
        }

        public bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid)
        {
            // Passes unless the session marked a saturation gain for this player.
            if (session.SaturationGainedByPlayer.TryGetValue(playerUid, out var gained) && gained)
            {
                return false;
            }
            return true;
        }

        public string GetFailureReason(FightSession session, IChallengeParams p, string playerUid)
        {
            return "(ate food during fight)";
        }

        private class Params : IChallengeParams
        {
            public System.Collections.Generic.Dictionary<string, float> BaselineSaturation = new System.Collections.Generic.Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public class NoPotionsHandler : IChallengeHandler
    {
        public string Key => "nopotions";
        public ChallengeStatus InitialStatus => ChallengeStatus.OnTrack;

        public IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition? def, IChallengeConfigProvider coreConfig)
        {
            var p = new Params();
            // Each setting uses the definition first, then the core config, then a built-in
            // default. Because ?? only skips null, an empty array from the definition is kept as
            // it is.
            p.Patterns = def?.potionPatterns ?? coreConfig?.PotionItemCodePatterns ?? Array.Empty<string>();
            p.Suffixes = def?.potionAttributeSuffixes ?? coreConfig?.PotionAttributeSuffixes ?? new[] { "potionid" };
            p.FailOnPreexisting = def?.failOnPreexistingPotions ?? coreConfig?.NopotionsFailOnPreexisting ?? true;
            return p;
        }

        public ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid)
        {
            // A PotionUsed event for this player fails at once. OnTick also fails on the session's
            // potion-used flag.
            if (ev.Type == CombatEventType.PotionUsed && ev.PlayerUid == playerUid)
                return ChallengeStatus.Failed;
            return null;
        }

        public ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            if (session.PotionUsedByPlayer.TryGetValue(playerUid, out var used) && used)
                return ChallengeStatus.Failed;
            return null;
        }

        public bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid)
        {
            if (session.PotionUsedByPlayer.TryGetValue(playerUid, out var used) && used)
                return false;
            return true;
        }

        public string GetFailureReason(FightSession session, IChallengeParams p, string playerUid)
        {
            return "(used potions during fight)";
        }

        private class Params : IChallengeParams
        {
            public string[] Patterns;
            public string[] Suffixes;
            public bool FailOnPreexisting;
        }
    }

    public class NoShieldHandler : IChallengeHandler
    {
        public string Key => "noshield";
        public ChallengeStatus InitialStatus => ChallengeStatus.OnTrack;

        public IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition? def, IChallengeConfigProvider coreConfig)
        {
            return new EmptyParams();
        }

        public ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid)
        {
            // Fails on the player's own ShieldBlock event or on the session's shield-blocked flag.
            // Missing entries count as no block.
            if (ev.Type == CombatEventType.ShieldBlock && ev.PlayerUid == playerUid)
                return ChallengeStatus.Failed;
            return null;
        }

        public ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid)
        {
            if (session.ShieldBlockedByPlayer.TryGetValue(playerUid, out var blocked) && blocked)
                return ChallengeStatus.Failed;
            return null;
        }

        public bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid)
        {
            return !session.ShieldBlockedByPlayer.TryGetValue(playerUid, out var blocked) || !blocked;
        }

        public string GetFailureReason(FightSession session, IChallengeParams p, string playerUid)
        {
            return "(shield used during fight)";
        }

        private class EmptyParams : IChallengeParams { }
    }

    public class PerfectDodgeHandler : IChallengeHandler
    {
        public string Key => "perfectdodge";
        public ChallengeStatus InitialStatus => ChallengeStatus.OnTrack;

        public IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition? def, IChallengeConfigProvider coreConfig)
        {
            // Unlike the other handlers, the definition's ability code takes precedence over the
            // spec's. When both are null the code is blank.
            string ability = def?.abilityCode ?? spec.AbilityCode ?? "";
            return new Params { AbilityCode = ability };
        }

        public ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid)
        {
            if (ev.Type == CombatEventType.AbilityHit && ev.PlayerUid == playerUid)
            {
                var p2 = (Params)p;
                // A blank ability code means a hit from any ability fails. Otherwise only a hit
                // whose Detail matches the code, ignoring case, fails the challenge.
                if (string.IsNullOrWhiteSpace(p2.AbilityCode) || string.Equals(ev.Detail, p2.AbilityCode, StringComparison.OrdinalIgnoreCase))
                    return ChallengeStatus.Failed;
            }
            return null;
        }

        public ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            if (HitByTarget(session, p2, playerUid))
                return ChallengeStatus.Failed;
            return null;
        }

        public bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            return !HitByTarget(session, p2, playerUid);
        }

        public string GetFailureReason(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            return string.IsNullOrWhiteSpace(p2.AbilityCode) ? "(hit by a boss ability)" : $"(hit by ability {p2.AbilityCode})";
        }

        /// <summary>
        /// Returns true when the session recorded ability damage for the player and either no
        /// ability is configured or one recorded name matches it, ignoring case. A missing or empty
        /// list returns false.
        /// </summary>
        private static bool HitByTarget(FightSession session, Params p, string playerUid)
        {
            if (!session.AbilityDamageByPlayer.TryGetValue(playerUid, out var names) || names == null || names.Count == 0)
                return false;
            if (string.IsNullOrWhiteSpace(p.AbilityCode)) return true;

            foreach (var n in names)
            {
                if (string.Equals(n, p.AbilityCode, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private class Params : IChallengeParams
        {
            public string AbilityCode;
        }
    }

    public class LowMaxHpHandler : IChallengeHandler
    {
        public string Key => "lowmaxhp";
        public ChallengeStatus InitialStatus => ChallengeStatus.OnTrack;

        public IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition? def, IChallengeConfigProvider coreConfig)
        {
            // The threshold comes only from a positive definition value, otherwise 16. Spec fields
            // are not consulted.
            float threshold = def?.maxHpThreshold > 0 ? def.maxHpThreshold : 16f;
            return new Params { Threshold = threshold };
        }

        public ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid)
        {
            return null;
        }

        /// <summary>
        /// Returns no status on events or ticks, so the status stays OnTrack until the final
        /// evaluation.
        /// </summary>
        public ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid)
        {
            return null;
        }

        public bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            if (!session.InitialMaxHpByPlayer.TryGetValue(playerUid, out var maxHp)) return true;
            // Passes when the max HP recorded at the start is at or below the threshold, so 16
            // passes with the default limit. A player with no recorded value passes.
            return maxHp <= p2.Threshold;
        }

        public string GetFailureReason(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            // Shows 0 when no max HP was recorded.
            float maxHp = session.InitialMaxHpByPlayer.TryGetValue(playerUid, out var mh) ? mh : 0f;
            return $"(HP {maxHp:F0} > {p2.Threshold:F0})";
        }

        private class Params : IChallengeParams
        {
            public float Threshold;
        }
    }

    public class MinimalHitsHandler : IChallengeHandler
    {
        public string Key => "minimalhits";
        public ChallengeStatus InitialStatus => ChallengeStatus.OnTrack;

        public IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition? def, IChallengeConfigProvider coreConfig)
        {
            // A "maxHits" spec parameter that parses as an int wins, even if it is 0 or negative.
            // Otherwise a positive definition value is used, and otherwise 5.
            int max = 5;
            if (spec.Parameters != null && spec.Parameters.TryGetValue("maxHits", out var mh) && int.TryParse(mh, out var parsed))
                max = parsed;
            else if (def?.maxHits > 0)
                max = def.maxHits;
            return new Params { MaxHits = max };
        }

        public ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid)
        {
            if (ev.Type == CombatEventType.BossHitPlayer && ev.PlayerUid == playerUid)
            {
                // The hit is recorded in the session before it is counted. The count checked next
                // already includes this hit.
                session.RecordHitTaken(playerUid);
                var p2 = (Params)p;
                int hits = session.HitsTakenByPlayer.TryGetValue(playerUid, out var h) ? h : 0;
                // The count must go above the limit to fail. With a limit of 5 the fifth hit still
                // passes and the sixth fails.
                if (hits > p2.MaxHits)
                    return ChallengeStatus.Failed;
            }
            return null;
        }

        public ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            if (session.HitsTakenByPlayer.TryGetValue(playerUid, out var hits) && hits > p2.MaxHits)
                return ChallengeStatus.Failed;
            return null;
        }

        public bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            int hits = session.HitsTakenByPlayer.TryGetValue(playerUid, out var h) ? h : 0;
            // A player with no recorded hits counts as 0 and passes.
            return hits <= p2.MaxHits;
        }

        public string GetFailureReason(FightSession session, IChallengeParams p, string playerUid)
        {
            var p2 = (Params)p;
            int hits = session.HitsTakenByPlayer.TryGetValue(playerUid, out var h) ? h : 0;
            return $"(hits {hits} > {p2.MaxHits})";
        }

        private class Params : IChallengeParams
        {
            public int MaxHits;
        }
    }

    public class EnrageBeatHandler : IChallengeHandler
    {
        public string Key => "enragebeat";
        /// <summary>
        /// Starts as PendingEnd, with no event or tick logic. The result is set only by
        /// EvaluateFinal.
        /// </summary>
        public ChallengeStatus InitialStatus => ChallengeStatus.PendingEnd;

        public IChallengeParams ResolveParams(ChallengeSpec spec, ChallengeDefinition? def, IChallengeConfigProvider coreConfig)
        {
            return new EmptyParams();
        }

        public ChallengeStatus? OnEvent(in CombatEvent ev, FightSession session, IChallengeParams p, string playerUid)
        {
            return null;
        }

        public ChallengeStatus? OnTick(FightSession session, IChallengeParams p, string playerUid)
        {
            return null;
        }

        public bool EvaluateFinal(FightSession session, IChallengeParams p, string playerUid)
        {
            // Enragebeat is boss-level, not player-specific.
            // Evaluate the same way for all participants.
            return session.BossEnraged;
        }

        public string GetFailureReason(FightSession session, IChallengeParams p, string playerUid)
        {
            return "(boss was not enraged)";
        }

        private class EmptyParams : IChallengeParams { }
    }
}
