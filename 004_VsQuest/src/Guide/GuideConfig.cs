/*
 * Plain settings classes for guide teleports. GuideConfig holds global defaults (too-close radius,
 * currency, cooldown in seconds, sound asset paths) and the list of GuidePoint entries, each with
 * target coordinates, costs and unlock requirements.
 */
using System.Collections.Generic;

namespace VsQuest.Guide
{
    public class GuideConfig
    {
        public float DefaultTooCloseRadius { get; set; } = 100f;

        public string Currency { get; set; } = "";

        public int CooldownSeconds { get; set; } = 600;

        public string CastSound { get; set; } = "survival:sounds/effect/translocate-active";
        public string ArrivalSound { get; set; } = "survival:sounds/effect/translocate-breakdimension";
        public string JourneySound { get; set; } = "survival:sounds/effect/translocate-idle";

        public List<GuidePoint> Points { get; set; } = new List<GuidePoint>();
    }

    public class GuidePoint
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";

        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Dimension { get; set; } = 0;

        public int Cost { get; set; } = 0;

        public string Currency { get; set; } = "";

        public string ItemCost { get; set; } = "";

        /// <summary>
        /// Defaults to 1, so a point that names ItemCost without a count costs one item.
        /// </summary>
        public int ItemCostCount { get; set; } = 1;

        public string RequiredAttributeKey { get; set; } = "";
        public string RequiredAttributeValue { get; set; } = "";

        public List<string> RequiredCompletedQuests { get; set; } = new List<string>();

        public List<string> RequiredCompletedQuestContains { get; set; } = new List<string>();

        /// <summary>
        /// Null means unset, which is different from an explicit radius of 0.
        /// </summary>
        public float? TooCloseRadius { get; set; }

        public string AnchorBlockCode { get; set; } = "";

        /// <summary>
        /// Defaults to true, so a point read without this property is public.
        /// </summary>
        public bool Public { get; set; } = true;
    }
}
