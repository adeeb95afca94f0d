/*
 * Spawns a named particle preset for an ability. The preset comes from the context's preset
 * registry, and the effect's own arguments can override its vertical offset, colour, radius, count
 * and intensity. The preset's kind then picks which particle routine runs. A missing preset name,
 * registry, preset or position makes the effect do nothing.
 */
using System;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    public class SpawnPresetParticlesEffect : IAbilityEffect
    {
        public string Type => "SpawnPresetParticles";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            string presetName = effect.GetArg("preset", "");
            if (string.IsNullOrWhiteSpace(presetName) || ctx?.Presets == null) return;

            var preset = ctx.Presets.GetParticle(presetName);
            if (preset == null) return;

            // Source position: explicit targets.position, else primary target, else the source.
            Vec3d pos = ctx.Targets?.Position
                        ?? ctx.Targets?.PrimaryTarget?.Pos?.XYZ
                        ?? ctx.Source?.Pos?.XYZ;
            if (pos == null) return;
            // AddCopy leaves the resolved position untouched. The vertical offset defaults to the
            // preset's OffsetY.
            pos = pos.AddCopy(0, effect.GetArg("offsetY", preset.OffsetY), 0);

            // Color: effect override > preset default > fall back to ability colour.
            string colorArg = effect.GetArg("color", preset.Color);
            int col = string.IsNullOrWhiteSpace(colorArg)
                ? -1
                : ActiveAbilityEffectBase.ParseColor(colorArg);
            // A colour result of -1 counts as no colour, so the context's particle colour is tried
            // next; if that is absent too, -1 is passed on.
            if (col == -1 && ctx.ParticleColor != null) col = ActiveAbilityEffectBase.ParseColor(ctx.ParticleColor);

            float radius = effect.GetArg("radius", preset.Radius);
            // Count is read through the float overload and truncated, so an argument of 7.9 yields
            // 7.
            int count = (int)effect.GetArg("count", (float)preset.Count);
            float intensity = effect.GetArg("intensity", preset.Intensity);

            // Kind is compared lower-cased, and a null or unmatched kind spawns nothing. The fire,
            // poison and shadow explosions take no colour, and impact uses the source entity
            // instead of pos and radius.
            switch (preset.Kind?.ToLowerInvariant())
            {
                case "shockwave":      ParticleUtils.SpawnShockwave(ctx.Sapi, pos, radius, col, count, intensity); break;
                case "explosion":      ParticleUtils.SpawnExplosion(ctx.Sapi, pos, radius, col, count); break;
                case "fireexplosion":  ParticleUtils.SpawnFireExplosion(ctx.Sapi, pos, radius, count); break;
                case "poisonexplosion":ParticleUtils.SpawnPoisonExplosion(ctx.Sapi, pos, radius, count); break;
                case "shadowexplosion":ParticleUtils.SpawnShadowExplosion(ctx.Sapi, pos, radius, count); break;
                case "auraring":       ParticleUtils.SpawnAuraRing(ctx.Sapi, pos, radius, col, count, intensity); break;
                case "aurasphere":     ParticleUtils.SpawnAuraSphere(ctx.Sapi, pos, radius, col, count, intensity); break;
                case "impact":         ParticleUtils.SpawnImpact(ctx.Sapi, ctx.Source, col, count, intensity); break;
            }
        }
    }
}
