/*
 * Spawns one particle effect, chosen by the kind arg, with no damage. The center is the target
 * position, else the primary target, else the source. Color comes from the color arg, then from
 * the context's particle color. Kinds match case-insensitively, and an empty or unknown kind
 * spawns nothing.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using static VsQuest.ActiveAbilityEffectBase;

namespace VsQuest
{
    /// <summary>
    /// Spawn any kind of particle as a standalone step (no damage). Use when a
    /// preset doesn't cover your visual. Args: kind (string — shockwave /
    /// explosion / fireExplosion / poisonExplosion / shadowExplosion /
    /// auraRing / auraSphere / impact), color (string), radius (float), count (int), intensity
    /// (float).
    /// </summary>
    public class ParticleEffect : IAbilityEffect
    {
        public string Type => "Particle";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            var kind = effect.GetArg<string>("kind", "");
            if (string.IsNullOrWhiteSpace(kind)) return;
            var center = ctx.Targets?.Position
                ?? ctx.Targets?.PrimaryTarget?.Pos?.XYZ
                ?? ctx.Source?.Pos?.XYZ;
            if (center == null) return;
            // An explicit color arg is tried first, and the context color applies only if the arg
            // is absent or cannot be parsed.
            int? color = TryParseColor(effect.GetArg<string>("color", ""));
            if (color == null && !string.IsNullOrWhiteSpace(ctx?.ParticleColor))
                color = ParseColor(ctx.ParticleColor);
            float radius = effect.GetArg<float>("radius", 1f);
            int count = effect.GetArg<int>("count", 12);
            float intensity = effect.GetArg<float>("intensity", 1f);
            // Where no color resolved, the colored kinds default to opaque white. The fire and
            // poison kinds take neither color nor intensity, and impact ignores radius.
            switch (kind.ToLowerInvariant())
            {
                case "shockwave":
                    ArcanumLib.Particles.ParticleUtils.SpawnShockwave(ctx.Sapi, center, radius, color ?? ColorUtil.ToRgba(255, 255, 255, 255), count, intensity);
                    break;
                case "explosion":
                    ArcanumLib.Particles.ParticleUtils.SpawnExplosion(ctx.Sapi, center, radius, color ?? ColorUtil.ToRgba(255, 255, 255, 255), count);
                    break;
                case "fireexplosion":
                    ArcanumLib.Particles.ParticleUtils.SpawnFireExplosion(ctx.Sapi, center, radius, count);
                    break;
                case "poisonexplosion":
                    ArcanumLib.Particles.ParticleUtils.SpawnPoisonExplosion(ctx.Sapi, center, radius, count);
                    break;
                case "shadowexplosion":
                    // Intensity is truncated to an int for the shadow kind, so 1.7 becomes 1, and
                    // 0 is passed as the color when none resolved.
                    if (color == null)
                        ArcanumLib.Particles.ParticleUtils.SpawnShadowExplosion(ctx.Sapi, center, radius, (int) intensity, 0);
                    else
                        ArcanumLib.Particles.ParticleUtils.SpawnShadowExplosion(ctx.Sapi, center, radius, (int) intensity, color.Value);
                    break;
                case "auraring":
                    ArcanumLib.Particles.ParticleUtils.SpawnAuraRing(ctx.Sapi, center, radius, color ?? ColorUtil.ToRgba(255, 255, 255, 255), count, intensity);
                    break;
                case "aurasphere":
                    ArcanumLib.Particles.ParticleUtils.SpawnAuraSphere(ctx.Sapi, center, radius, color ?? ColorUtil.ToRgba(255, 255, 255, 255), count, intensity);
                    break;
                case "impact":
                    ArcanumLib.Particles.ParticleUtils.SpawnImpact(ctx.Sapi, center, color ?? ColorUtil.ToRgba(255, 255, 255, 255), count, intensity);
                    break;
            }
        }

        /// <summary>
        /// Returns null rather than -1 on failure, so callers can tell a missing color apart from a
        /// parsed one.
        /// </summary>
        private static int? TryParseColor(string colorStr)
        {
            if (string.IsNullOrWhiteSpace(colorStr)) return null;
            int parsed = ParseColor(colorStr);
            if (parsed != -1) return parsed;
            // Falls back to '#' hex when ParseColor rejects the string; the length check
            // guarantees at least six characters after the '#'.
            if (colorStr.Length >= 7 && colorStr[0] == '#')
            {
                var hex = colorStr.Substring(1);
                // Six digits are read as RGB with alpha forced opaque, so "#336699" becomes
                // 0xFF336699; unchecked is needed because 0xFF000000 exceeds the int range.
                if (hex.Length == 6 && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int rgb))
                    return unchecked((int) 0xFF000000) | rgb;
                // Eight digits are taken as ARGB as they stand, and hex parsing into an int gives
                // a negative value when alpha is 0x80 or above.
                if (hex.Length == 8 && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int argb))
                    return argb;
            }
            // Any other digit count, or non-hex characters, gives null.
            return null;
        }
    }
}
