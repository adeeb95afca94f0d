/*
 * Damages every agent within radius of the casting player, horizontally and vertically, and heals
 * the caster in proportion to how many agents were hit. It runs only when the source is a player
 * and a server API is present. Cast sources skip NPCs and, on any hit, play a sound and an aura
 * ring. Proc sources hit all agents and show no sound or particles, but still heal.
 */
using System;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using VsQuest.Constants;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Area burst that damages and lifesteals.
    /// Params: radius(float,8), damage(float,3), healPercent(float,0.3),
    /// particleColor(string), particleIntensity(float,1).
    /// </summary>
    public class LifeDrainEffect : ActiveAbilityEffectBase
    {
        public override string Type => "LifeDrain";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            var player = ctx?.Source as EntityPlayer;
            if (player == null || ctx.Sapi == null) return;
            bool isProc = ctx.SourceKind == AbilitySource.Proc;
            float radius = GetParam(ctx, effect, "radius", 8f);
            float damage = GetParam(ctx, effect, "damage", 3f);
            float healPercent = GetParam(ctx, effect, "healPercent", 0.3f);

            // One damage source is built once and reused for every target of this burst.
            var dmgSource = DamageHelper.CreatePlayer(player, EnumDamageType.PiercingAttack, true);

            // Damage every agent in radius.
            int hit = 0;
            foreach (var e in player.World.GetEntitiesAround(player.Pos.XYZ, radius, radius))
            {
                if (e == player) continue;
                if (!(e is EntityAgent agent)) continue;
                // Cast abilities skip NPCs; procs hit every agent.
                if (!isProc && IsNpc(agent)) continue;
                AbilityDamage.Hit(agent, dmgSource, damage);
                hit++;
            }

            // When nothing was hit, there is no sound, no particles and no healing.
            if (hit > 0)
            {
                if (!isProc)
                {
                    float intensity = GetParam(ctx, effect, "particleIntensity", 1f);
                    // The context color wins over the effect's particleColor arg, and a parse
                    // result of -1 falls back to the default color.
                    string colorStr = ctx.ParticleColor ?? effect?.GetArg("particleColor", "");
                    int color = ParseColor(colorStr);
                    if (color == -1) color = VsQuest.Constants.Colors.DefaultParticle;
                    var sapi = ctx.Sapi;
                    sapi.World.PlaySoundAt(
                        new AssetLocation("sounds/player/death1"), player, null,
                        pitch: 1.2f, range: 48, volume: 0.35f);
                    ParticleUtils.SpawnAuraRing(sapi, player.Pos.XYZ.AddCopy(0, 1.0, 0), radius,
                        color, RuneParticles.Count(20, intensity), 0.35f);
                }
                var beh = player.GetBehavior<EntityBehaviorHealth>();
                if (beh != null)
                {
                    // Healing uses the nominal damage per target, not the damage actually dealt:
                    // damage 3, 4 hits and healPercent 0.3 give 3.6, which is then clamped to
                    // MaxHealth.
                    float heal = damage * hit * healPercent;
                    beh.Health = Math.Min(beh.MaxHealth, beh.Health + heal);
                }
            }
        }
    }
}
