using System.Collections.Generic;
using Vintagestory.API.Datastructures;

namespace VsQuest.Systems.NightSpawns
{
    public class NightSpawnRule
    {
        public string id { get; set; }
        public NightSpawnRule() { }
        public string eventId { get; set; }
        public string entityCode { get; set; }
        /// <summary>
        /// fromHour greater than toHour describes a window that wraps past midnight, 19:00 to 06:00
        /// by default.
        /// </summary>
        public float fromHour { get; set; } = 19f;
        public float toHour { get; set; } = 6f;
        public int maxPerPlayer { get; set; } = 3;
        public float intervalSeconds { get; set; } = 20f;
        /// <summary>
        /// chance is a fraction of the range 0..1; the default 0.5 is one in two.
        /// </summary>
        public float chance { get; set; } = 0.5f;
        /// <summary>
        /// Distances are whole blocks; minDistance should stay at or below maxDistance for a valid
        /// ring, default 10 to 32.
        /// </summary>
        public int minDistance { get; set; } = 10;
        public int maxDistance { get; set; } = 32;
        public float minHeight { get; set; } = 1f;
        public float maxHeight { get; set; } = 3f;
        /// <summary>
        /// Entity codes listed here are extra codes that count toward the cap next to entityCode.
        /// </summary>
        public List<string> alsoCount { get; set; } = new List<string>();

        /// <summary>Vertical tolerance for "is a player around" checks. Default 32.</summary>
        public float regionMargin { get; set; } = 32f;

        /// <summary>How long a spawn stays before it is removed.</summary>
        public float lifetimeHours { get; set; } = 0f;

        /// <summary>Seconds a player must be out of combat for a spawn event to fire.</summary>
        public float afkSeconds { get; set; } = 0f;

        /// <summary>Radius for counting this rule's own mobs near a spawn site.</summary>
        public int capRadius { get; set; }

        /// <summary>Minimum seconds between this rule's firings for a player.</summary>
        public float playerCooldownSeconds { get; set; } = 0f;

        /// <summary>Minimum seconds between this rule's firings for all players.</summary>
        public float globalCooldownSeconds { get; set; } = 0f;

        /// <summary>Firing cap for this rule per night. <c>0</c> = uncapped.</summary>
        public int maxPerNight { get; set; } = 0;

        /// <summary>Optional night-surge override for the events loaded from this spawn file.</summary>
        public NightSpawnSurge surge { get; set; }
    }

    /// <summary>Night-surge tuning for a spawn file.</summary>
    public class NightSpawnSurge
    {
        /// <summary>Fraction (0..1) of nights that get a surge.</summary>
        public double chancePerNight { get; set; } = 0.10;

        /// <summary>Surge intensity.</summary>
        public float multiplier { get; set; } = 1.3f;

        /// <summary>Language key shown when a surge starts.</summary>
        public string startLangKey { get; set; }

        /// <summary>Language key shown when a surge ends.</summary>
        public string endLangKey { get; set; }

        /// <summary>Optional language key for a Discord announcement of a surge.</summary>
        public string discordLangKey { get; set; }
    }

    /// <summary>A rules file: <c>{ "rules": [ <see cref="NightSpawnRule"/>, ... ] }</c>.</summary>
    public class NightSpawnFile
    {
        /// <summary>
        /// Initialised to an empty list so that a file with no "rules" key still gives a usable
        /// collection.
        /// </summary>
        public List<NightSpawnRule> rules { get; set; } = new List<NightSpawnRule>();
    }
}
