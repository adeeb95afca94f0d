/*
 * Grants a player a timed damage reduction by writing the reduction and an expiry time into the
 * caster's watched attributes. Normal casts also play a bell sound and an aura sphere, while procs
 * skip those and write under their own key prefix.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using ArcanumLib.Particles;
using VsQuest.Services;

namespace VsQuest
{
    public class ShieldEffect : ActiveAbilityEffectBase
    {
        public override string Type => "Shield";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            var entity = ctx?.Source as EntityPlayer;
            if (entity == null) return;

            float duration = GetParam<float>(ctx, effect, "duration", 3f);
            float reduction = GetParam<float>(ctx, effect, "reduction", 0.5f);
            bool isProc = ctx.SourceKind == AbilitySource.Proc;

            // Non-proc casts: sound + aura sphere
            var sapi = GetSapi(ctx);
            if (!isProc && sapi != null)
            {
                float pi = GetParam<float>(ctx, effect, "particleIntensity", 1f);
                int color = ParseColor(ctx.ParticleColor ?? effect?.GetArg<string>("particleColor", ""));
                if (color == -1) color = VsQuest.Constants.Colors.DefaultParticle;

                sapi.World.PlaySoundAt(new AssetLocation("sounds/effect/deepbell"), entity, null, 1.5f, 32, 0.35f);

                var origin = entity.Pos.XYZ.AddCopy(0, 1.0, 0);
                ParticleUtils.SpawnAuraSphere(sapi, origin, 1.5f, color, RuneParticles.Count(20, pi, 1f), 0.3f);
            }

            var tree = entity.WatchedAttributes;
            if (tree == null) return;
            // Procs and normal casts use separate prefixes, so a proc shield never overwrites a
            // cast one's values.
            string attrKey = isProc ? "vsquest:rune-proc-shield" : "vsquest:rune-shield";
            tree.SetFloat(attrKey + "-reduction", reduction);
            // The expiry is absolute world time, so a duration of 3 gives 3000 ms after now.
            tree.SetLong(attrKey + "-until", entity.World.ElapsedMilliseconds + (long)(duration * 1000));
        }
    }
}
