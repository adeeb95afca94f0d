/*
 * Declares in one place what the shop reads from or changes in other systems for a player:
 * reputation, currency balances, purchase counts and times, the pity provider, case progression,
 * kill counts and ranks, stats and records, and completed quests.
 */
using System.Collections.Generic;
using ArcanumLib.Progression;
using VsQuest.Systems.Progression;

namespace VsQuest.Systems.Shop;

/// <summary>
/// 상점에서 외부 시스템(평판, 화폐, 퀘스트 등)을 통합 조회하기 위한 인터페이스.
/// </summary>
public interface IShopContextProvider
{
    int GetReputation(string playerUid);
    int GetCurrency(string playerUid, string currencyKey);
    /// <summary>
    /// The bool result lets a caller branch on whether spending went through; RefundCurrency takes
    /// the same player, key and amount parameters.
    /// </summary>
    bool SpendCurrency(string playerUid, string currencyKey, int amount);
    void RefundCurrency(string playerUid, string currencyKey, int amount);
    int GetPurchaseCount(string playerUid, string itemCode);
    void RecordPurchase(string playerUid, string itemCode);
    void ResetPurchase(string playerUid, string itemCode);
    IPityProvider GetPityProvider();
    CaseProgressionSystem GetCaseProgressionSystem();
    string GetProgressiveBuffText(string playerUid);
    string GetActiveModifierNameKey(string playerUid);
    int GetTotalKillCount(string playerUid);
    string GetRankName(string playerUid);
    (string NextRank, int RequiredKills)? GetNextRankInfo(string playerUid);
    List<string> GetPlayerStats(string playerUid);
    List<string> GetGlobalRecords();
    int GetCompletedQuestCount(string playerUid, string[] questIds);
    /// <summary>
    /// sinceMs has the same long type that GetLastPurchaseTimestamp returns, so a purchase
    /// timestamp can be passed straight in as the cutoff.
    /// </summary>
    int GetCompletedQuestCountSince(string playerUid, string[] questIds, long sinceMs);
    long GetLastPurchaseTimestamp(string playerUid, string itemCode);
}
