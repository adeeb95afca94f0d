// Stand-in of the maker's warning record that the warn module hands to its listeners.
namespace CyterexServerMods.Modules.Warn
{
    public class WarningIssuedData
    {
        public string TargetPlayerUid;
        public string Action;
        public int DurationMinutes;
        public int EffectiveHeat;
        public string Reason;
    }
}
