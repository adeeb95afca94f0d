/*
 * Entity behavior registered as "invulnerablenpc" that lets the base damage handling run, then
 * clears the knockback of any non-null damage source and forces the incoming damage to zero.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    /// <summary>
    /// Behavior for quest / NPC dialogue entities: zero damage and no knockback from any source.
    /// </summary>
    public class EntityBehaviorInvulnerableNpc : EntityBehavior
    {
        public EntityBehaviorInvulnerableNpc(Entity entity)
            : base(entity)
        {
        }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
        }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            base.OnEntityReceiveDamage(damageSource, ref damage);
            if (damageSource != null)
            {
                damageSource.KnockbackStrength = 0f;
            }

            // This zeroing comes after the base call, so the final damage is 0 whatever the base
            // did to it, and a null source still deals nothing.
            damage = 0f;
        }

        public override string PropertyName() => "invulnerablenpc";
    }
}
