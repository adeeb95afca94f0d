using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    /// <summary>
    /// "Marca do Ferido": aplica uma marca de bônus de dano no próprio conjurador por 5 segundos.
    /// </summary>
    public class WoundedMarkEffect : IAbilityEffect
    {
        public string Type => "WoundedMark";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            if (ctx?.Source is not EntityPlayer player) return;

            // The mark's bonus only lasts 5 seconds. Recasting overwrites both the bonus and the
            // expiry instead of stacking them.
            float bonusDamage = effect.GetArg<float>("bonusDamage", 0.2f);
            SyncedTreeAttribute attrs = player.WatchedAttributes;
            // Stored in watched attributes, so whichever code applies the damage bonus must
            // compare the until value against ElapsedMilliseconds.
            attrs.SetFloat("vsquest:rune-woundedmark-bonus", bonusDamage);
            attrs.SetLong("vsquest:rune-woundedmark-until", player.World.ElapsedMilliseconds + 5000L);
        }
    }
}
