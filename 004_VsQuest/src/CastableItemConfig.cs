namespace VsQuest
{
    /// <summary>
    /// Item-scoped channeled cast: hold use for CastDurationSec, then on completion
    /// fire ActionItemId.
    /// </summary>
    public class CastableItemConfig
    {
        /// <summary>asset-path of the ActionItemItem to fire on completion.</summary>
        public string ActionItemId { get; set; }
        /// <summary>Hold seconds before the cast fires.</summary>
        public float CastDurationSec { get; set; }
        /// <summary>Player walk slow while held, 0..1.</summary>
        public float CastSlowdown { get; set; }
        /// <summary>Charge mode: scales the action item's payload by the held time.</summary>
        public bool IsCharge { get; set; }
        /// <summary>Charge payload floor, 0..1.</summary>
        public float ChargeMinFraction { get; set; }
        /// <summary>Channel mode: tap-toggle (first tap starts, next tap ends).</summary>
        public bool IsChannel { get; set; }

        /// <summary>
        /// Animation played while use is held. Like the fields below, it stays null unless
        /// configured.
        /// </summary>
        public string CastAnimation { get; set; }
        public string ReleaseAnimation { get; set; }
        /// <summary>
        /// Sound looped during the hold.
        /// </summary>
        public string CastLoopSound { get; set; }
    }
}
