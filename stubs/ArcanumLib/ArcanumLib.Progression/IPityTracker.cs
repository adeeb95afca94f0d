// Stand-in of the maker's type ArcanumLib.Progression.IPityTracker: the shared, saved pity tracker.
namespace ArcanumLib.Progression
{
    public interface IPityTracker : IPityProvider
    {
        void AddLegacyFallbackKey(string saveKey);
        void Initialize();
        void Save();
        void RegisterDefinition(PityDefinition def);
        void RegisterPityDefinitions(string prefix, int radiantCap, int abyssalCap, string radiantNameKey = null, string abyssalNameKey = null);
        void ResetPlayerData(string playerUid);
    }
}
