namespace VsQuest.Constants
{
    /// <summary>
    /// Attribute and stat-bag keys written by VSQuest systems.
    /// </summary>
    public static class AttributeKeys
    {
        /// <summary>
        /// Every key below except DashWallSlow, GrabSlow and the boss debuff codes is built from
        /// this exact string; changing it changes those keys for every reader and writer.
        /// </summary>
        public const string ModPrefix = "brinevan:";

        public const string Silenced = ModPrefix + "silenced";
        public const string Blinded = ModPrefix + "blinded";
        public const string Disarmed = ModPrefix + "disarmed";
        public const string CanJump = ModPrefix + "canjump";
        public const string CanShift = ModPrefix + "canshift";
        public const string CanUseItems = ModPrefix + "canuseitems";
        public const string MindControlActive = ModPrefix + "mindcontrol:active";
        public const string BlindFogColor = ModPrefix + "blindfogcolor";

        // DashWallSlow and GrabSlow use the legacy `vsquest:` prefix
        // rather than ModPrefix.
        public const string DashWallSlow = "vsquest:dash-wall-slow";
        public const string GrabSlow = "vsquest:rune-grab";
        public const string SandSlow = ModPrefix + "sandslow";
        public const string SandAnchorSpeed = ModPrefix + "sandanchorspeed";

        // Boss second-chance debuff value and its expiry timestamp.
        public const string SecondChanceDebuff = ModPrefix + "secondchance:debuff";
        public const string SecondChanceDebuffUntil = ModPrefix + "secondchance:debuffuntil";

        // Boss repulse stun and parasite leech windows: expiry, multiplier
        // and affected stat.
        public const string BossRepulseStunUntil = ModPrefix + "bossrepulsestun:until";
        public const string BossRepulseStunMult = ModPrefix + "bossrepulsestun:mult";
        public const string BossRepulseStunStat = ModPrefix + "bossrepulsestun:stat";

        public const string BossParasiteLeechUntil = ModPrefix + "bossparasiteleech:until";
        public const string BossParasiteLeechStat = ModPrefix + "bossparasiteleech:stat";

        // Boss debuff codes.
        public const string BossBlind = "bossblind";
        public const string BossSilence = "bosssilence";

        /// <summary>
        /// Yields "brinevan:attr:"; append a name to form a key.
        /// </summary>
        public const string AttrPrefix = ModPrefix + "attr:";

        /// <summary>
        /// Build a fully-qualified attribute key.
        /// </summary>
        public static string WithPrefix(string key)
        {
            // No separator is inserted: WithPrefix("silenced") equals Silenced. A null key yields
            // ModPrefix alone.
            return ModPrefix + key;
        }
    }
}
