using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    /// <summary>
    /// Central place for the rules that decide whether an ability hit is allowed to
    /// damage an entity. Tamed/owned creatures are immune to every harmful ability so
    /// the character never hurts their own animals.
    /// </summary>
    public static class AbilityDamage
    {
        /// <summary>True for player-owned animals: carry generation > 0
        /// and/or have an "ownedby" attribute. Players themselves are never "tamed".</summary>
        public static bool IsTamed(Entity entity)
        {
            if (entity == null || entity is EntityPlayer)
            {
                return false;
            }

            var attrs = entity.WatchedAttributes;
            if (attrs == null)
            {
                return false;
            }

            // Either marker is enough on its own. A bred animal with generation 1 and no owner
            // still counts as tamed.
            return attrs.GetInt("generation", 0) > 0 || attrs.HasAttribute("ownedby");
        }

        /// <summary>Damage spell: never lands on a tamed owned creature; otherwise it goes
        /// through the engine's normal damage handling.</summary>
        public static bool Hit(Entity target, DamageSource source, float damage)
        {
            // A blocked hit returns false without calling ReceiveDamage, which is the same result
            // a caller sees when the engine rejects damage.
            if (IsTamed(target))
            {
                return false;
            }

            return target.ReceiveDamage(source, damage);
        }
    }
}
