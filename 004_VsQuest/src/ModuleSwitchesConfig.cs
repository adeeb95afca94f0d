/*
 * Top-level module switches, thirteen in all. Every switch defaults to true except
 * SeasonPassEnabled, so a config that omits a switch keeps that module's default.
 */
using VsQuest;

namespace VsQuest
{
    public class ModuleSwitchesConfig
    {
        public bool BossCombatEnabled { get; set; } = true;
        public bool ActionItemsEnabled { get; set; } = true;
        public bool WorldEventsEnabled { get; set; } = true;
        public bool ChaosArenaEnabled { get; set; } = true;
        public bool PlayerProfileEnabled { get; set; } = true;
        /// <summary>
        /// This is the only switch here that starts off; it stays false until a config sets it.
        /// </summary>
        public bool SeasonPassEnabled { get; set; } = false;
        public bool RunesEnabled { get; set; } = true;
        public bool ShopEnabled { get; set; } = true;
        public bool PromoCodesEnabled { get; set; } = true;
        public bool TransmogEnabled { get; set; } = true;
        public bool PrivateShopEnabled { get; set; } = true;
        public bool ReputationEnabled { get; set; } = true;
        public bool TemporaryModifiersEnabled { get; set; } = true;
    }
}
