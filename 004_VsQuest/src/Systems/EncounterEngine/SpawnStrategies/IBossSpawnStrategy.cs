using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Systems.EncounterEngine.Combat;

namespace VsQuest.Systems.EncounterEngine.SpawnStrategies
{
    /// <summary>
    /// Polymorphic boss-spawn mode. Instances are stateless and resolved once per encounter via
    /// <see cref="BossSpawnStrategyRegistry"/>; per-spawn flavor like the summoner UID is passed as a
    /// parameter rather than stored.
    /// </summary>
    public interface IBossSpawnStrategy
    {
        /// <summary>String key matching the value of <see cref="EncounterAttrKeys.DefaultPrefix"/>'s mode segment.</summary>
        string Mode { get; }

        /// <summary>
        /// When true, the host block entity in <see cref="WorldEncounterControl"/> should keep the encounter in
        /// <see cref="EncounterStatus.Idle"/> at placement; the encounter is started by
        /// <see cref="WorldEncounterControl.OnStartSummonedEncounter"/> with an actual summoner player UID supplied
        /// from the reaction context.
        /// </summary>
        bool IsSummonMode { get; }
    }
}
