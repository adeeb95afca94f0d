using System;
using System.Globalization;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Bridges the legacy ItemEffect system into the new ability framework.
    /// Reads ability args from the effect registration and delegates to AbilitySystem.
    /// The trigger context supplies source/target/slot automatically.
    /// </summary>
    public class AbilityItemEffect : IItemEffect
    {
        /// <summary>Player entity attribute holding the world time (ms) of the
        /// last successful charge-empowered cast.</summary>
        private const string LastChargeReleaseKey = "brinevan:chargerelease";

        public void Execute(ItemEffectContext ctx)
        {
            if (ctx?.sapi == null || ctx.player?.Entity == null) return;

            string abilityId = ctx.GetArgString("abilityId");
            if (string.IsNullOrWhiteSpace(abilityId))
            {
                QuestLog.Warning("system/errors", "[AbilityItemEffect] No abilityId supplied; item effect skipped.");
                return;
            }

            var sys = ctx.sapi.ModLoader
                .GetModSystem<AbilitySystem>(true);
            if (sys == null)
            {
                QuestLog.Warning("system/errors", "[AbilityItemEffect] AbilitySystem not found.");
                return;
            }

            var abilityCtx = new AbilityContext
            {
                Sapi = ctx.sapi,
                Api = ctx.sapi,
                Source = ctx.player.Entity,
                Player = ctx.player,
                Slot = ctx.slot,
                Stack = ctx.stack,
                DamageSource = ctx.damageSource,
                Damage = ctx.damage,
                Target = ctx.otherEntity,
                Trigger = MapTrigger(ctx.trigger)
            };

            // Look up the ability def once for the scaling hooks, then execute.
            var def = sys.GetDef(abilityId);
            // Order matters: quality scaling and the extra-shot roll write ResolvedParams first,
            // and charge scaling then multiplies those runtime values in place. So the bonuses
            // stack. For example, a base of 10 becomes 13 when sunforged (x1.3), then 20.8 at full
            // charge (x1.6).
            ApplyQualityScaling(ctx, def, abilityCtx);
            ApplyQualityExtraShots(ctx, abilityCtx);

            // Charge-based empowerment. Returns the charge used, or -1 when
            // this effect wasn't empowered.
            float chargeApplied = ApplyChargeScaling(ctx, def, abilityCtx);

            // The release time is stamped only after a successful empowered cast, so a failed cast
            // does not reset the charge cap.
            if (sys.TryExecute(abilityId, abilityCtx))
            {
                // Stamp the empowered cast so a cast right after it can't
                // claim a full charge again.
                if (chargeApplied >= 0f)
                    ctx.player.Entity.Attributes.SetLong(LastChargeReleaseKey,
                        ctx.sapi.World.ElapsedMilliseconds);
            }
        }

        /// <summary>Empowers the params listed in the chargeParams="a,b,c" arg
        /// by charge in [0,1]. The charge is capped by the time since the last
        /// empowered cast divided by chargeMaxSec.
        /// Empowerment: empowered = value * (chargeMinMult + (chargeMaxMult -
        /// chargeMinMult) * charge). Params already set at runtime are scaled
        /// in place; otherwise the first def effect that has the param supplies
        /// the base value. Also scales the hunger cost from chargeMinHunger at
        /// charge 0 up to full cost at charge 1. Returns the charge used, or -1
        /// when this effect wasn't empowered.</summary>
        private static float ApplyChargeScaling(
            ItemEffectContext ctx, AbilityDef def, AbilityContext abilityCtx)
        {
            // A negative charge means this trigger is not a charged cast. The -1 return keeps
            // Execute from stamping the release time.
            if (ctx.charge < 0f) return -1f;

            float charge = System.Math.Clamp(ctx.charge, 0f, 1f);
            float maxHoldSec = ctx.GetArgFloatRaw("chargeMaxSec", 2.5f);
            long lastRelease = ctx.player.Entity.Attributes.GetLong(LastChargeReleaseKey, 0L);
            // Zero means no empowered cast has been recorded, so there is no cap. Example: with
            // maxHoldSec 2.5 and 1 s since the last release, charge is capped at 0.4.
            if (lastRelease > 0L && maxHoldSec > 0f)
            {
                float sinceSec = (ctx.sapi.World.ElapsedMilliseconds - lastRelease) / 1000f;
                charge = Math.Min(charge,
                    Math.Max(0f, sinceSec / maxHoldSec));
            }

            float minMult = ctx.GetArgFloatRaw("chargeMinMult", 0.4f);
            float maxMult = ctx.GetArgFloatRaw("chargeMaxMult", 1.6f);
            // With the defaults 0.4 and 1.6, a charge of 0.5 gives 0.4 + 1.2 * 0.5 = 1.0, meaning
            // unscaled.
            float multiplier = minMult + (maxMult - minMult) * charge;

            string paramsArg = ctx.GetArgString("chargeParams");
            if (!string.IsNullOrWhiteSpace(paramsArg) && def?.Effects != null)
            {
                foreach (string raw in paramsArg.Split(','))
                {
                    string param = raw.Trim();
                    if (param.Length == 0) continue;

                    // Already a runtime param — scale that instead of falling
                    // back to the def value.
                    if (abilityCtx.ResolvedParams.TryGetValue(param, out var runtimeValue))
                    {
                        abilityCtx.ResolvedParams[param] = runtimeValue * multiplier;
                        continue;
                    }

                    foreach (var effect in def.Effects)
                    {
                        // NaN marks a param that this effect lacks. The first effect that has the
                        // param supplies the base value.
                        float baseValue = effect?.GetArg<float>(param, float.NaN) ?? float.NaN;
                        if (float.IsNaN(baseValue)) continue;
                        abilityCtx.ResolvedParams[param] = baseValue * multiplier;
                        break;
                    }
                }
            }

            float hungerMinMult = ctx.GetArgFloatRaw("chargeMinHunger", 0.2f);
            // With the default of 0.2, a charge of 0.5 gives a multiplier of 0.6. It multiplies
            // any quality discount applied earlier rather than replacing it.
            abilityCtx.HungerCostMultiplier *=
                hungerMinMult + (1f - hungerMinMult) * charge;
            return charge;
        }

        /// <summary>Forge-quality (sunforgedParams=...): when the bound item
        /// rolled duat-sunforged, scale these params by sunforgedMult.
        /// Quality bonus percent: divides the hunger cost by
        /// 1 + bonus * qualityHungerScale and scales the scaleParams by
        /// 1 + bonus.</summary>
        private static void ApplyQualityScaling(
            ItemEffectContext ctx, AbilityDef def, AbilityContext abilityCtx)
        {
            string sunforgedParams = ctx.GetArgString("sunforgedParams");
            if (!string.IsNullOrWhiteSpace(sunforgedParams) && def?.Effects != null
                && ctx.stack?.Attributes?.GetString(
                    "brinevan:qualityId") == "duat-sunforged")
            {
                float smult = ctx.GetArgFloatRaw("sunforgedMult", 1.3f);
                foreach (string p in sunforgedParams.Split(','))
                {
                    string param = p.Trim();
                    foreach (var effect in def.Effects)
                    {
                        float baseValue = effect?.GetArg<float>(param, float.NaN)
                                        ?? float.NaN;
                        if (float.IsNaN(baseValue)) continue;
                        abilityCtx.ResolvedParams[param] = baseValue * smult;
                        break;
                    }
                }
            }

            float? bonus = ctx.stack?.Attributes?.GetFloat(
                "brinevan:qualityBonusPercent", 0f);
            float bonusPct = bonus ?? 0f;
            // Sunforged scaling has already run at this point, so a stack with no bonus percent
            // keeps it. Only the hunger and scaleParams bonuses are skipped.
            if (bonusPct <= 0f) return;

            float hungerScale = ctx.GetArgFloatRaw("qualityHungerScale", 0f);
            if (hungerScale > 0f)
                abilityCtx.HungerCostMultiplier /= 1f + bonusPct / 100f * hungerScale;

            string scaleParams = ctx.GetArgString("scaleParams");
            if (string.IsNullOrWhiteSpace(scaleParams) || def?.Effects == null)
                return;

            // Like the sunforged pass, this multiplies the def base value rather than any value
            // already resolved.
            float magnitudeMult = 1f + bonusPct / 100f;
            foreach (string raw in scaleParams.Split(','))
            {
                string param = raw.Trim();
                if (param.Length == 0) continue;
                foreach (var effect in def.Effects)
                {
                    float baseValue = effect?.GetArg<float>(param, float.NaN) ?? float.NaN;
                    if (float.IsNaN(baseValue)) continue;
                    abilityCtx.ResolvedParams[param] = baseValue * magnitudeMult;
                    break;
                }
            }
        }

        /// <summary>Forge-quality extra-shots (qualityExtraShots="q:pct/pct3,..."):
        /// for the entry matching the stack's quality, a roll below pct3 sets
        /// count to 3, otherwise a roll below pct3 + pct sets count to 2.</summary>
        private static void ApplyQualityExtraShots(
            ItemEffectContext ctx, AbilityContext abilityCtx)
        {
            string arg = ctx.GetArgString("qualityExtraShots");
            string qid = ctx.stack?.Attributes?.GetString(
                "brinevan:qualityId");
            if (string.IsNullOrWhiteSpace(arg) || string.IsNullOrEmpty(qid)) return;

            foreach (string item in arg.Split(','))
            {
                var parts = item.Split(':');
                // Entries without exactly one colon are ignored. The quality id must match exactly
                // after trimming.
                if (parts.Length != 2 || parts[0].Trim() != qid) continue;
                var pcts = parts[1].Split('/');
                float pct = pcts.Length > 0
                    && float.TryParse(pcts[0].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var p1) ? p1 : 0f;
                float pct3 = pcts.Length > 1
                    && float.TryParse(pcts[1].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var p2) ? p2 : 0f;
                // pct and pct3 are compared against a roll in [0,1), so they act as fractions.
                // Example "q:0.2/0.05": below 0.05 gives 3 shots, below 0.25 gives 2, and
                // otherwise count is left unchanged.
                double roll = ctx.sapi.World.Rand.NextDouble();
                if (roll < pct3) abilityCtx.ResolvedParams["count"] = 3f;
                else if (roll < pct3 + pct) abilityCtx.ResolvedParams["count"] = 2f;
                // Only the first entry for the quality is rolled, once per cast.
                break;
            }
        }

        private static AbilityTrigger MapTrigger(string trigger)
        {
            if (string.IsNullOrWhiteSpace(trigger)) return AbilityTrigger.None;
            // Matching ignores case, and unknown names map to None.
            switch (trigger.ToLowerInvariant())
            {
                case "ondamaged":     return AbilityTrigger.OnDamaged;
                case "ondealdamage":  return AbilityTrigger.OnDealDamage;
                case "onkill":        return AbilityTrigger.OnKill;
                case "onuse":         return AbilityTrigger.OnUse;
                case "ontick":        return AbilityTrigger.OnTick;
                case "onequip":       return AbilityTrigger.OnEquip;
                case "onunequip":     return AbilityTrigger.OnUnequip;
                case "onblockbreak":  return AbilityTrigger.OnBlockBreak;
                case "onhealthbelow": return AbilityTrigger.OnHealthBelow;
                default: return AbilityTrigger.None;
            }
        }
    }
}
