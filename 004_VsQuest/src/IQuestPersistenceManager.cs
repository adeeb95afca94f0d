/*
 * Per-player quest store keyed by player UID: get (the result may be null), save, mark dirty,
 * unload, save all and dispose.
 */
using System.Collections.Generic;

namespace VsQuest
{
    public interface IQuestPersistenceManager
    {
        List<ActiveQuest>? GetPlayerQuests(string playerUID);
        void SavePlayerQuests(string playerUID, List<ActiveQuest> activeQuests);
        void MarkDirty(string playerUID);
        void UnloadPlayerQuests(string playerUID);
        void SaveAllPlayerQuests();
        void Dispose();
    }
}
