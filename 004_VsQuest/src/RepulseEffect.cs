/*
 * Knocks agents around the source away horizontally with a small upward lift and, for cast
 * sources, records a stun expiry time on them. Cast sources also play a sound and a shockwave and
 * skip NPCs. Proc sources are silent, never stun, and push every agent.
 */
using ArcanumLib.Particles;
using VsQuest.Constants;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Shockwave 击飞 pushing nearby entities with a brief stun.
    /// Params: radius(float,6), knockback(float,0.6), stunMs(int,600), particleColor(string).
    /// Particles: a wide shockwave at the source burst. Intensity makes the burst thicker.
    /// </summary>
    public class RepulseEffect : ActiveAbilityEffectBase
    {
        public override string Type => "Repulse";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (ctx?.Source == null) return;
            bool isProc = ctx.SourceKind == AbilitySource.Proc;
            float radius = GetParam(ctx, effect, "radius", 6f);
            float knockback = GetParam(ctx, effect, "knockback", 0.6f);
            // Procs force stunMs to 0, which turns off the stun write below.
            int stunMs = isProc ? 0 : GetParam(ctx, effect, "stunMs", 600);

            var sapi = GetSapi(ctx);
            var source = ctx.Source;
            var sourcePos = GetSourcePos(ctx);
            if (sourcePos == null) return;

            if (!isProc)
            {
                float intensity = GetParam(ctx, effect, "particleIntensity", 1f);
                string colorStr = ctx.ParticleColor ?? effect?.GetArg("particleColor", "");
                int color = ParseColor(colorStr);
                if (color == -1) color = VsQuest.Constants.Colors.DefaultParticle;
                sapi?.World?.PlaySoundAt(
                    new AssetLocation("sounds/effect/mediumexplosion"), source, null,
                    pitch: 1.2f, range: 48, volume: 0.35f);
                ParticleUtils.SpawnShockwave(sapi, sourcePos.AddCopy(0, 0.1, 0), radius,
                    color, RuneParticles.Count(32, intensity), 0.4f);
            }

            // Fall back to the source's world when no server API is available.
            var world = sapi?.World ?? source.World;
            if (world == null) return;

            foreach (var e in world.GetEntitiesAround(sourcePos, radius, radius))
            {
                if (e == source) continue;
                if (!(e is EntityAgent agent)) continue;
                if (!isProc && IsNpc(agent)) continue;
                var dir = (agent.Pos.XYZ - sourcePos);
                // The direction is flattened before normalizing so the push is purely horizontal,
                // and agents almost directly above or below the source are skipped.
                dir.Y = 0;
                if (dir.Length() < 0.01) continue;
                dir.Normalize();
                // Set after normalizing, so the vector has horizontal length 1 and height 0.3:
                // knockback 0.6 gives 0.6 outward and 0.18 up.
                dir.Y = 0.3; // small lift so they tumble backward
                // Set replaces the agent's current motion rather than adding to it.
                agent.Pos.Motion.Set((float) (dir.X * knockback),
                    (float) (dir.Y * knockback),
                    (float) (dir.Z * knockback));

                // Stun metadata for AI / particles
                if (stunMs > 0 && agent.WatchedAttributes != null)
                {
                    // Stores an absolute deadline in world milliseconds, such as now + 600, rather
                    // than a duration.
                    agent.WatchedAttributes.SetLong("vsquest:runestununtil",
                        agent.World.ElapsedMilliseconds + stunMs);
                }
            }
        }
    }
}
