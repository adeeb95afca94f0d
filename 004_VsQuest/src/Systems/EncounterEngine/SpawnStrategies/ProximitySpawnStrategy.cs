/*
 * Strategy registered under "proximity", the registry's fallback mode, with summon mode off.
 */
namespace VsQuest.Systems.EncounterEngine.SpawnStrategies
{
    public class ProximitySpawnStrategy : IBossSpawnStrategy
    {
        public string Mode => "proximity";
        public bool IsSummonMode => false;
    }
}
