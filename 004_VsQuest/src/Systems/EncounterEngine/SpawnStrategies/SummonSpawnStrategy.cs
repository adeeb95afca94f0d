/*
 * Strategy registered under "summon", with IsSummonMode set to true.
 */
namespace VsQuest.Systems.EncounterEngine.SpawnStrategies
{
    public class SummonSpawnStrategy : IBossSpawnStrategy
    {
        public string Mode => "summon";
        public bool IsSummonMode => true;
    }
}
