/*
 * Declares the protobuf-net contracts for bounty board traffic. Small request messages name a
 * contract, inventory, shop item or fund retag. Larger packets carry a board page, the settings
 * for the posting and funding forms, an action's outcome and a list of contracts. Each field is
 * identified on the wire by its ProtoMember number, so renumbering or reusing a number makes peers
 * built from different copies read each other's fields wrongly.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest.Systems.ProceduralBounty
{
    [ProtoContract]
    public class BountyOpenBoardMessage
    {
        /// <summary>Board id, "global" by default.</summary>
        [ProtoMember(1)] public string BoardKey = "global";
    }

    [ProtoContract]
    public class BountyAcceptMessage
    {
        [ProtoMember(1)] public string ContractId;
    }

    [ProtoContract]
    public class BountyTurnInMessage
    {
        [ProtoMember(1)] public string ContractId;
    }

    [ProtoContract]
    public class BountyAbandonMessage
    {
        [ProtoMember(1)] public string ContractId;
    }

    [ProtoContract]
    public class BountyCancelPostMessage
    {
        [ProtoMember(1)] public string ContractId;
    }

    [ProtoContract]
    public class BountyCollectMessage
    {
        [ProtoMember(1)] public string ContractId;
    }

    /// <summary>
    /// With no members it serializes to an empty payload, so only the message type itself carries
    /// meaning.
    /// </summary>
    [ProtoContract]
    public class BountyOpenPostGuiMessage
    {
    }

    [ProtoContract]
    public class BountySubmitPostMessage
    {
        [ProtoMember(1)] public string InventoryId;
        /// <summary>
        /// Kind, TargetCode, Demand, Title and Description line up with the arguments of
        /// BountyPostValidator.Validate. That method rejects an unlisted kind, kill_player, a
        /// demand outside its range, a target the world cannot track, and an overlong title or
        /// description.
        /// </summary>
        [ProtoMember(2)] public string Kind;
        [ProtoMember(3)] public string TargetCode;
        [ProtoMember(4)] public int Demand;
        [ProtoMember(5)] public double ExpireDays;
        [ProtoMember(6)] public string Title;
        [ProtoMember(7)] public string Description;
        [ProtoMember(8)] public string TargetPlayerName;
    }

    [ProtoContract]
    public class BountyCloseEscrowMessage
    {
        [ProtoMember(1)] public string InventoryId;
    }

    [ProtoContract]
    public class BountyOpenFundGuiMessage
    {
    }

    [ProtoContract]
    public class BountyDonateMessage
    {
        [ProtoMember(1)] public string InventoryId;
        [ProtoMember(2)] public string Rarity;
    }

    [ProtoContract]
    public class BountyShopBuyMessage
    {
        [ProtoMember(1)] public string ItemId;
    }

    [ProtoContract]
    public class BountyFundRetagMessage
    {
        [ProtoMember(1)] public string ItemCode;
        [ProtoMember(2)] public string CurrentTag;
        [ProtoMember(3)] public string NewTag;
    }

    [ProtoContract]
    public class BountyBoardPagePacket
    {
        /// <summary>
        /// protobuf-net writes nothing for a null string, so if the sender leaves this null the
        /// receiver keeps the "global" initializer.
        /// </summary>
        [ProtoMember(1)] public string BoardKey = "global";
        /// <summary>
        /// Every list starts empty, so an empty list on the sender arrives as an empty list rather
        /// than null.
        /// </summary>
        [ProtoMember(2)] public List<BountyContract> Contracts = new List<BountyContract>();
        /// <summary>
        /// The fund values are kept as separate lists, including FundItemRarityTags in field 28.
        /// Entries at the same index describe one fund item only if the sender fills every list in
        /// the same order, and nothing here checks that their lengths match.
        /// </summary>
        [ProtoMember(3)] public List<string> FundItemCodes = new List<string>();
        [ProtoMember(4)] public List<int> FundItemAmounts = new List<int>();
        [ProtoMember(5)] public List<int> FundReservedAmounts = new List<int>();
        [ProtoMember(6)] public List<string> FundCurrencyKeys = new List<string>();
        [ProtoMember(7)] public List<int> FundCurrencyAmounts = new List<int>();
        [ProtoMember(8)] public List<int> FundCurrencyReservedAmounts = new List<int>();
        [ProtoMember(9)] public string RewardCurrencyKey;
        [ProtoMember(10)] public string ReputationKey;
        [ProtoMember(11)] public int ReputationAmount;
        [ProtoMember(12)] public List<string> RarityIds = new List<string>();
        [ProtoMember(13)] public List<string> RarityColorHexes = new List<string>();
        [ProtoMember(14)] public List<string> ShopCategoryIds = new List<string>();
        [ProtoMember(15)] public List<string> ShopCategoryNameKeys = new List<string>();
        [ProtoMember(16)] public List<int> ShopCategoryRequiredReputation = new List<int>();
        [ProtoMember(17)] public List<string> ShopCategoryColorHexes = new List<string>();
        [ProtoMember(18)] public double ShopRestockDays;
        [ProtoMember(19)] public List<string> ShopItemIds = new List<string>();
        [ProtoMember(20)] public List<string> ShopItemCategoryIds = new List<string>();
        [ProtoMember(21)] public List<string> ShopItemCodes = new List<string>();
        [ProtoMember(22)] public List<string> ShopItemNameKeys = new List<string>();
        [ProtoMember(23)] public List<int> ShopItemCosts = new List<int>();
        [ProtoMember(24)] public List<int> ShopItemStackSizes = new List<int>();
        [ProtoMember(25)] public List<int> ShopItemPurchasesLeft = new List<int>();
        [ProtoMember(26)] public List<int> ShopItemRequiredReputation = new List<int>();
        [ProtoMember(27)] public List<bool> ShopItemLockedByReputation = new List<bool>();
        [ProtoMember(28)] public List<string> FundItemRarityTags = new List<string>();
    }

    [ProtoContract]
    public class BountyOpenPostGuiPacket
    {
        [ProtoMember(1)] public string InventoryId;
        [ProtoMember(2)] public List<string> AllowedKinds = new List<string>();
        /// <summary>
        /// Validate does not read these lists; it checks the submitted target through
        /// BountyTargetValidator.CanTrackTarget against the world's items, blocks, entity types or
        /// encounters.
        /// </summary>
        [ProtoMember(3)] public List<string> KillTargets = new List<string>();
        [ProtoMember(4)] public List<string> GatherTargets = new List<string>();
        [ProtoMember(5)] public List<string> BlockTargets = new List<string>();
        /// <summary>
        /// Validate accepts a demand from 1 up to MaxDemand, and a MaxDemand of 0 or less removes
        /// the upper limit.
        /// </summary>
        [ProtoMember(6)] public int MaxDemand;
        /// <summary>
        /// ValidateEscrow refuses an escrow inventory with no filled slots, and also one with more
        /// filled slots than RewardSlotCount.
        /// </summary>
        [ProtoMember(7)] public int RewardSlotCount;
        [ProtoMember(8)] public double PostCooldownHours;
        /// <summary>
        /// Validate measures the cooldown in days. With PostCooldownHours 12, a post made 0.4 days
        /// after the author's last one is refused, because 0.4 is less than 12 / 24 = 0.5.
        /// </summary>
        [ProtoMember(9)] public double PostCooldownRemainingHours;
        /// <summary>
        /// Validate counts the author's player-sourced contracts that are open or claimed and
        /// refuses a new post at the limit. A limit of 0 or less disables the check.
        /// </summary>
        [ProtoMember(10)] public int MaxActivePosts;
        [ProtoMember(11)] public int ActivePosts;
        [ProtoMember(12)] public double ExpireDaysMin;
        [ProtoMember(13)] public double ExpireDaysMax;
        [ProtoMember(14)] public double ExpireDaysDefault;
        [ProtoMember(15)] public List<string> PlayerNames = new List<string>();
    }

    [ProtoContract]
    public class BountyOpenFundGuiPacket
    {
        [ProtoMember(1)] public string InventoryId;
        [ProtoMember(2)] public int SlotCount;
        [ProtoMember(3)] public List<string> RarityIds = new List<string>();
    }

    [ProtoContract]
    public class BountyResultPacket
    {
        [ProtoMember(1)] public bool Success;
        [ProtoMember(2)] public string ErrorKey;
        [ProtoMember(3)] public string InfoKey;
    }

    [ProtoContract]
    public class BountyBoardChangedPacket
    {
        /// <summary>
        /// As in the page packet, a null key from the sender arrives as "global".
        /// </summary>
        [ProtoMember(1)] public string BoardKey = "global";
    }

    [ProtoContract]
    public class BountyActiveQuestsPacket
    {
        [ProtoMember(1)] public List<BountyContract> Contracts = new List<BountyContract>();
    }
}
