// Stand-in of the mod RP Voice Chat's type RPVoiceChat.Systems.RadioStationNameResolver: the name of the station heard on a frequency.
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace RPVoiceChat.Systems
{
    public static class RadioStationNameResolver
    {
        /// <summary>The stations that broadcast, by frequency.</summary>
        public static readonly Dictionary<string, string> Stations = new Dictionary<string, string>();

        /// <summary>The station broadcasting on the frequency, or an empty name when none is heard.</summary>
        public static string Resolve(IWorldAccessor world, string frequency) =>
            frequency != null && Stations.TryGetValue(frequency.Trim(), out var name) ? name : "";
    }
}
