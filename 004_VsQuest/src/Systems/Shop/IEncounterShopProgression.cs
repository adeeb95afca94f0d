using Vintagestory.API.Client;
using Vintagestory.API.Server;
using VsQuest.Systems.BossLifecycle;
using VsQuest.Systems.Progression;
using System.Collections.Generic;
using System.Linq;
using VsQuest.Achievements;
using ArcanumLib.Network;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using ArcanumLib.Progression;
using ArcanumLib.Events.Payloads;
using VsQuest.Events;

namespace VsQuest.Systems.Shop
{
    /// <summary>
    /// Narrow view of the global shop the private shop needs: pity + case + progression accessors.
    /// Kept separate from <see cref="IRerollCaseOpener"/> because the private shop neither opens
    /// cases nor triggers world broadcasts — it sits on top of the same progression data but
    /// drives its own purchase UX, so the open/broadcast surface would be dead weight.
    /// Implemented by <see cref="WorldEncounterControl"/>.
    /// </summary>
    public interface IEncounterShopProgression
    {
        /// <summary>
        /// Both providers are nullable, so check for null before use.
        /// </summary>
        IPityProvider? PityProvider { get; }
        CaseProgressionSystem? CaseProgression { get; }

        /// <summary>
        /// Every per-player accessor here is keyed by player UID.
        /// </summary>
        int GetReputation(string playerUid);
        string GetPlayerRankName(string playerUid);
        (string name, int minReputation)? GetNextRankInfo(int currentReputation);
        string GetProgressiveBuffText(string playerUid);
        string GetActiveModifierNameKey(string playerUid);
        int GetTotalKillCount(string playerUid);
        List<string> GetPlayerStats(string playerUid);
        /// <summary>
        /// This is the only list accessor that takes no player UID.
        /// </summary>
        List<string> GetGlobalRecords();
    }
}
