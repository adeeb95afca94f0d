/*
 * Boss entry that exposes its key, a quest id and challenges for each variant, and soft-reset idle
 * hours read from an untyped config object.
 */
using System.Collections.Generic;

namespace VsQuest.Systems.EncounterEngine.Combat
{
    public interface IEncounterBossEntry
    {
        string BossKey { get; }
        string GetQuestId(int variant);
        List<EncounterChallengeCondition> GetChallenges(int variant);
        double GetSoftResetIdleHours(object config);
    }
}
