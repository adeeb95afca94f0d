// Stand-in of the maker's profile row type of CyterexDbLib.Modules.ProfileModule: the stored profile of one player.
namespace CyterexDbLib.Modules
{
    public class PlayerProfileSnapshot
    {
        public string PlayerUid { get; set; }
        public string PlayerName { get; set; }
    }
}
