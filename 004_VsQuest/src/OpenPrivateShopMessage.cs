/*
 * Protobuf contracts for the message that opens a private shop, carrying the shopkeeper id, the
 * player's currency state, survey status, a discount percent and the catalog. The catalog combines
 * fixed items, optional categories, two single configurable entries and a list of configurable
 * custom items. Tags are explicit, so reordering members changes nothing on the wire, but
 * renumbering a tag breaks compatibility with the other side.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract]
    public class OpenPrivateShopMessage
    {
        [ProtoMember(1)] public long ShopkeeperEntityId { get; set; }
        [ProtoMember(2)] public string TitleLangKey { get; set; }
        [ProtoMember(3)] public string CurrencyItemCode { get; set; }
        [ProtoMember(4)] public int CurrencyHeld { get; set; }
        [ProtoMember(5)] public int CurrentAllowance { get; set; }
        [ProtoMember(6)] public int CurrentMaxAreas { get; set; }
        [ProtoMember(7)] public bool SurveyPassed { get; set; }
        [ProtoMember(8)] public string SurveyQuizId { get; set; }
        /// <summary>
        /// The initializer runs in the constructor, so Items is never null after construction;
        /// Categories and CustomItems have no initializer and can be null when nothing was sent.
        /// </summary>
        [ProtoMember(9)] public List<PrivateShopItemData> Items { get; set; } = new List<PrivateShopItemData>();
        /// <summary>
        /// Both single entries reuse PrivateShopCustomEntryData, the same type as each element of
        /// CustomItems, and have no initializer, so either can be null.
        /// </summary>
        [ProtoMember(10)] public PrivateShopCustomEntryData CustomAllowance { get; set; }
        [ProtoMember(11)] public PrivateShopCustomEntryData CustomMaxAreas { get; set; }
        [ProtoMember(12)] public List<ShopCategoryData> Categories { get; set; }
        [ProtoMember(13)] public int DiscountPercent { get; set; }
        [ProtoMember(14)] public List<PrivateShopCustomEntryData> CustomItems { get; set; }
    }

    [ProtoContract]
    public class ShopCategoryData
    {
        [ProtoMember(1)] public string Id { get; set; }
        [ProtoMember(2)] public string TitleLangKey { get; set; }
    }

    /// <summary>
    /// One configurable entry, bundling display keys, a per-unit cost, quantity bounds, and input,
    /// output and extra input item codes with per-unit amounts.
    /// </summary>
    [ProtoContract]
    public class PrivateShopCustomEntryData
    {
        [ProtoMember(1)] public string Id { get; set; }
        [ProtoMember(2)] public string TitleLangKey { get; set; }
        [ProtoMember(3)] public string HintLangKey { get; set; }
        [ProtoMember(5)] public int CostPerUnit { get; set; }
        [ProtoMember(8)] public int MaxQuantity { get; set; }
        [ProtoMember(9)] public string InputItemCode { get; set; }
        [ProtoMember(10)] public string OutputItemCode { get; set; }
        [ProtoMember(11)] public int OutputPerUnit { get; set; }
        [ProtoMember(12)] public string ExtraInputItemCode { get; set; }
        [ProtoMember(13)] public int ExtraInputPerUnit { get; set; }
        /// <summary>
        /// These are declared after the higher tags but use tags 4, 6 and 7. Wire position comes
        /// from the tag number, so this order has no effect on serialization. All three start at 1
        /// on construction, while the other ints start at 0.
        /// </summary>
        [ProtoMember(4)] public int UnitSize { get; set; } = 1;
        [ProtoMember(6)] public int DefaultQuantity { get; set; } = 1;
        [ProtoMember(7)] public int MinQuantity { get; set; } = 1;
    }

    /// <summary>
    /// One fixed shop entry, bundling its display keys, cost, lock state with reason, purchase
    /// limit and count, restock and cooldown hour values, and an optional required item with its
    /// amount.
    /// </summary>
    [ProtoContract]
    public class PrivateShopItemData
    {
        [ProtoMember(1)] public string ItemId { get; set; }
        [ProtoMember(2)] public string TitleLangKey { get; set; }
        [ProtoMember(3)] public string SubtitleLangKey { get; set; }
        [ProtoMember(4)] public string IconItemCode { get; set; }
        [ProtoMember(5)] public int Cost { get; set; }
        [ProtoMember(6)] public bool IsLocked { get; set; }
        [ProtoMember(7)] public string LockReasonLangKey { get; set; }
        [ProtoMember(8)] public string Category { get; set; }
        [ProtoMember(9)] public int MaxPurchases { get; set; }
        [ProtoMember(10)] public int PurchasesMade { get; set; }
        [ProtoMember(11)] public bool ConfirmBeforeBuy { get; set; }
        [ProtoMember(12)] public string TooltipLangKey { get; set; }
        [ProtoMember(13)] public bool IsOwned { get; set; }
        [ProtoMember(14)] public double RestockHours { get; set; }
        [ProtoMember(15)] public double CycleStartTotalHours { get; set; }
        [ProtoMember(16)] public double CooldownHours { get; set; }
        [ProtoMember(17)] public double LastBuyTotalHours { get; set; }
        [ProtoMember(18)] public string IconUcontents { get; set; }
        /// <summary>
        /// Quantity starts at 1 on construction, unlike the other ints in this class, which start
        /// at 0.
        /// </summary>
        [ProtoMember(19)] public int Quantity { get; set; } = 1;
        [ProtoMember(20)] public string RequiredItemCode { get; set; }
        [ProtoMember(21)] public int RequiredItemAmount { get; set; }
    }
}
