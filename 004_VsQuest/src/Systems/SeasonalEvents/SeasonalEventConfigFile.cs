using System.Collections.Generic;

namespace VsQuest.Systems.SeasonalEvents
{
    /// <summary>One file under config/seasonalevents: a list of event definitions.</summary>
    public class SeasonalEventConfigFile
    {
        public List<SeasonalEventConfig> events { get; set; } = new List<SeasonalEventConfig>();
    }
}
