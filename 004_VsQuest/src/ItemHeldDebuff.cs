using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    /// <summary>
    /// Item that applies its configured debuffs to the entity holding it.
    /// </summary>
    public class ItemHeldDebuff : Item
    {
        // Parsed once on the first OnHeldIdle and reused afterwards.
        private List<HeldDebuffHelper.HeldDebuffConfig> _cachedDebuffs;
        private float _cachedLingerSec;
        private string _abilityCode;
        private bool _initialized;

        /// <summary>
        /// Runs on every idle tick but parses only once. Attribute changes made to the item after
        /// the first tick are not picked up.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_initialized) return;
            _cachedDebuffs = HeldDebuffHelper.ParseDebuffs(this);
            _cachedLingerSec = HeldDebuffHelper.GetLingerSeconds(this);
            // The ability code is unique per item code, so each held item is applied under its own
            // key.
            _abilityCode = $"helddebuff:{Code}";
            _initialized = true;
        }

        public override void OnHeldIdle(ItemSlot slot, EntityAgent byEntity)
        {
            base.OnHeldIdle(slot, byEntity);
            EnsureInitialized();
            HeldDebuffHelper.ApplyHeldDebuffs(slot, byEntity, _cachedDebuffs, _cachedLingerSec, _abilityCode);
        }
    }
}
