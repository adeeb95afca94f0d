// Stand-in of the maker's city tag of a player as CityTagManager.GetPlayerTag gives it: the city's short tag, its name and the tag colour.
namespace CyterexServerMods.Modules.CityTags
{
    public class PlayerCityTag
    {
        public string CityTag;
        public string CityName;
        public string TagColor;
    }
}
