namespace VsQuest
{
    /// <summary>Item stack attribute keys of action items (effects, quality).</summary>
    public static class CyterexAttributes
    {
        /// <summary>JSON list of the stack's ItemEffect entries.</summary>
        public const string Effects = "brinevan:effects";
        /// <summary>Quality tier of the stack (ItemQualityService.MinTier..MaxTier).</summary>
        public const string QualityTier = "brinevan:qualityTier";
    }
}
