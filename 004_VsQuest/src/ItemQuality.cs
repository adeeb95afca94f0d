namespace VsQuest
{
    /// <summary>One item quality tier (config/itemquality.json, "qualities").</summary>
    public class ItemQuality
    {
        public string id { get; set; }
        public int tier { get; set; }
        /// <summary>Multiplier of the item's effect values at this tier.</summary>
        public float multiplier { get; set; } = 1f;
        /// <summary>Highest stat bonus, in percent, that an item of this quality can roll.</summary>
        public float maxBonusPercent { get; set; }
        /// <summary>Colour of the quality's name (hex), shown on the case result.</summary>
        public string color { get; set; }
        /// <summary>Weight of this quality in a plain quality roll.</summary>
        public float weight { get; set; } = 1f;
    }
}
