// Stand-in of the maker's type CyterexServerMods.Modules.CityTags.CityTagManager: the city tag each player shows, by player uid.
using System.Collections.Generic;

namespace CyterexServerMods.Modules.CityTags
{
    public class CityTagManager
    {
        private readonly Dictionary<string, PlayerCityTag> tags = new Dictionary<string, PlayerCityTag>();

        public void SetPlayerTag(string playerUid, PlayerCityTag tag)
        {
            lock (tags) { if (tag == null) tags.Remove(playerUid); else tags[playerUid] = tag; }
        }

        /// <summary>The player's city tag, or null when the player belongs to no city.</summary>
        public PlayerCityTag GetPlayerTag(string playerUid)
        {
            lock (tags) return playerUid != null && tags.TryGetValue(playerUid, out PlayerCityTag t) ? t : null;
        }
    }
}
