// Stand-in of the maker's entry of the top duelists (CyterexServerMods.Modules.Duel.Services): one duelist's record, read by field name.
namespace CyterexServerMods.Modules.Duel.Services
{
    public class DuelistStats
    {
        public string PlayerUid;
        public string PlayerName;
        /// <summary>Distinct opponents beaten.</summary>
        public int UniqueWins;
        /// <summary>Wins in percent of all duels.</summary>
        public double WinRate;
        public int Wins;
        public int Losses;
    }
}
