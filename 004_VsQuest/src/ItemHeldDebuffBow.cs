/*
 * Makes a bow that also applies debuffs to whoever holds it. The debuff settings are read through
 * HeldDebuffHelper on the first idle tick while held and reused afterwards. Every idle tick then
 * passes the cached values to HeldDebuffHelper.ApplyHeldDebuffs. Shooting behaviour is inherited
 * from ItemBow unchanged.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace VsQuest
{
    /// <summary>
    /// Held debuff source (same as <see cref="ItemHeldDebuff"/>) that is also a bow.
    /// </summary>
    public class ItemHeldDebuffBow : ItemBow
    {
        // Same caching as ItemHeldDebuff.
        private System.Collections.Generic.List<HeldDebuffHelper.HeldDebuffConfig> _cachedDebuffs;
        private float _cachedLingerSec;
        private string _abilityCode;
        /// <summary>
        /// Set only after all three cached values are stored. They live on the item object rather
        /// than on a stack, so all stacks of this item share one parse.
        /// </summary>
        private bool _initialized;

        private void EnsureInitialized()
        {
            if (_initialized) return;
            _cachedDebuffs = HeldDebuffHelper.ParseDebuffs(this);
            _cachedLingerSec = HeldDebuffHelper.GetLingerSeconds(this);
            _abilityCode = $"helddebuff:{Code}";
            _initialized = true;
        }

        public override void OnHeldIdle(ItemSlot slot, EntityAgent byEntity)
        {
            // Runs the bow's own idle handling first. The ability code passed below is
            // "helddebuff:" followed by this item's code.
            base.OnHeldIdle(slot, byEntity);
            EnsureInitialized();
            HeldDebuffHelper.ApplyHeldDebuffs(slot, byEntity, _cachedDebuffs, _cachedLingerSec, _abilityCode);
        }
    }
}
