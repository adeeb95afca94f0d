// Stand-in of the maker's type ArcanumLib.Progression.IPityProvider: records case opens and answers the guaranteed quality.
namespace ArcanumLib.Progression
{
    public interface IPityProvider
    {
        void RecordOpen(string playerUid, string definitionId, int qualityTier);
        int GetGuaranteedQuality(string playerUid, string definitionId);
        PityCounters GetCounters(string playerUid, string definitionId);
        bool TryGetDefinition(string definitionId, out PityDefinition definition);
    }
}
