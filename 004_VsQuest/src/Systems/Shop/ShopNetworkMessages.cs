/*
 * Defines the protobuf messages that the shop sends between server and client. OpenShopMessage
 * carries everything the shop screen shows, including one ShopItemData for each item on offer.
 * BuyShopItemMessage asks for a purchase. StartCaseOpenAnimationMessage tells the client to play a
 * case opening and hands it a claim token, which the client sends back in ClaimCaseRewardMessage.
 * The ProtoMember numbers, not the field names, identify each field on the wire. A number must not
 * be reused or changed, and any new field needs an unused number.
 */
using Newtonsoft.Json;
using ProtoBuf;

namespace VsQuest.Systems.Shop;

/// <summary>
/// Network message to open shop UI on client
/// </summary>
[ProtoContract]
public class OpenShopMessage
{
    [ProtoMember(1)]
    public string ShopId;

    [ProtoMember(2)]
    public int Reputation;

    [ProtoMember(3)]
    public int Currency;

    [ProtoMember(4)]
    public string CurrencyKey;

    /// <summary>
    /// Holds one entry per item shown in the shop screen.
    /// </summary>
    [ProtoMember(5)]
    public ShopItemData[] ShopItems;

    [ProtoMember(6)]
    public string[] PlayerStats;

    [ProtoMember(7)]
    public string[] GlobalRecords;

    [ProtoMember(8)]
    public int TotalKillCount;

    [ProtoMember(9)]
    public string ProgressiveBuffText;

    [ProtoMember(10)]
    public string RankName;

    [ProtoMember(11)]
    public string NextRankName;

    [ProtoMember(12)]
    public int NextRankRequiredReputation;

    [ProtoMember(13)]
    public int CompletedTrials;

    [ProtoMember(14)]
    public int TotalTrials;

    /// <summary>
    /// Currency keys, parallel to <see cref="CurrencyAmounts"/>.
    /// </summary>
    [ProtoMember(15)]
    public string[] CurrencyKeys;

    /// <summary>
    /// Read by index together with CurrencyKeys, so both arrays must have the same length and
    /// order. For example, CurrencyKeys[1] is paired with CurrencyAmounts[1].
    /// </summary>
    [ProtoMember(16)]
    public int[] CurrencyAmounts;

    [ProtoMember(17)]
    public string[] CurrencyNameKeys;

    [ProtoMember(18)]
    public string[] CurrencyColors;

    /// <summary>Unix ms when the shop event ends.</summary>
    [ProtoMember(19)]
    public long EventEndsAtUnixMs;

    /// <summary>
    /// Has no ProtoMember attribute, so it is not serialized. Reading or writing it goes straight
    /// to Currency.
    /// </summary>
    public int VoidShards
    {
        get => Currency;
        set => Currency = value;
    }
}

/// <summary>
/// Network message to request buying an item
/// </summary>
[ProtoContract]
public class BuyShopItemMessage
{
    [ProtoMember(1)]
    public string ShopId;

    /// <summary>
    /// Together with ShopId, this identifies which offer the purchase request is for.
    /// </summary>
    [ProtoMember(2)]
    public string ItemCode;

    [ProtoMember(3)]
    public int Cost;
}

/// <summary>
/// Data about a shop item sent to client
/// </summary>
[ProtoContract]
public class ShopItemData
{
    [ProtoMember(1)]
    public string ItemCode;

    [ProtoMember(2)]
    public string NameKey;

    [ProtoMember(3)]
    public int Cost;

    [ProtoMember(4)]
    public int RequiredReputation;

    [ProtoMember(5)]
    public bool IsLocked;

    [ProtoMember(6)]
    public int MaxPurchases;

    /// <summary>
    /// Sent next to MaxPurchases, so the client can show both the limit and the count reached so
    /// far.
    /// </summary>
    [ProtoMember(7)]
    public int PurchasesMade;
    [ProtoMember(8)]
    public string[] CasePoolNames;

    [ProtoMember(9)]
    public int PityRadiantCap;

    [ProtoMember(10)]
    public int PityAbyssalCap;

    [ProtoMember(11)]
    public int PityRadiantCurrent;

    /// <summary>
    /// The pity values come as cap/current pairs: PityRadiantCap with PityRadiantCurrent, and
    /// PityAbyssalCap with PityAbyssalCurrent.
    /// </summary>
    [ProtoMember(12)]
    public int PityAbyssalCurrent;

    [ProtoMember(13)]
    public string QualityChancesText;

    [ProtoMember(14)]
    public int CaseOpens;

    [ProtoMember(15)]
    public float ProgressionShimmeringBonus;

    [ProtoMember(16)]
    public float ProgressionAbyssalBonus;

    [ProtoMember(17)]
    public float ProgressionShimmeringCap;

    [ProtoMember(18)]
    public float ProgressionAbyssalCap;

    [ProtoMember(19)]
    public string EffectiveChancesText;

    /// <summary>
    /// Added after fields 15 to 18 under a new number, which keeps the existing numbers unchanged.
    /// </summary>
    [ProtoMember(20)]
    public float ProgressionRadiantBonus;

    [ProtoMember(21)]
    public float ProgressionRadiantCap;

    [ProtoMember(22)]
    public string DisplayName;

    [ProtoMember(23)]
    public string CaseLoreDescription;

    [ProtoMember(24)]
    public string CostCurrency;

    [ProtoMember(25)]
    public string CustomIconKey;

    [ProtoMember(26)]
    public string StatusText;

    /// <summary>Per-case-pool base chances (parallel to CasePoolNames).</summary>
    [ProtoMember(27)]
    public float[] CasePoolChances;

    [ProtoMember(28)]
    public string BorderColor;

    /// <summary>
    /// CostItem and CostItemCount are sent as separate fields next to Cost and CostCurrency.
    /// </summary>
    [ProtoMember(29)]
    public string CostItem;

    [ProtoMember(30)]
    public int CostItemCount;

    [ProtoMember(31)]
    public string BonusDropText;
}

/// <summary>Client → server when the player claims a case reward.</summary>
[ProtoContract]
public class ClaimCaseRewardMessage
{
    /// <summary>
    /// Must be the same ClaimToken value that the server sent in StartCaseOpenAnimationMessage.
    /// That token is the only thing linking the claim to the case that was opened.
    /// </summary>
    [ProtoMember(1)]
    public string ClaimToken;
}

/// <summary>Server → client: play the case opening animation; the result is claimed with <see cref="ClaimCaseRewardMessage"/>.</summary>
[ProtoContract]
public class StartCaseOpenAnimationMessage
{
    [ProtoMember(1)] public string[] PoolItemIds;
    [ProtoMember(2)] public string[] PoolItemNames;
    [ProtoMember(3)] public string[] PoolItemCodes;
    [ProtoMember(4)] public string ResultItemId;
    [ProtoMember(5)] public string ResultItemName;
    [ProtoMember(6)] public string ResultItemCode;
    [ProtoMember(7)] public string ResultQualityName;
    [ProtoMember(8)] public string ResultQualityColor;
    /// <summary>
    /// The client keeps this value and returns it in ClaimCaseRewardMessage.
    /// </summary>
    [ProtoMember(9)] public string ClaimToken;
    [ProtoMember(10)] public int CaseTier;
    [ProtoMember(11)] public string CaseOpenSound;
    [ProtoMember(12)] public string CaseTickSound;
    [ProtoMember(13)] public string CaseResultSound;
    [ProtoMember(14)] public string CaseTheme;
    [ProtoMember(15)] public float CaseDuration;
    /// <summary>
    /// Sent as its own field, apart from the item ID, name and code.
    /// </summary>
    [ProtoMember(16)] public int ResultItemQuantity;
    [ProtoMember(17)] public string[] CurrencyCodes;
}
