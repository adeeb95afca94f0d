/*
 * Protobuf contracts for the private shop purchase and survey requests, the promo code editor's
 * load, save and result exchange, and a plain promo result. Each property carries a fixed
 * ProtoMember tag, so the tags, not property order or names, define the wire layout and must match
 * on both sides.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract]
    public class BuyPrivateShopItemMessage
    {
        [ProtoMember(1)] public long ShopkeeperEntityId { get; set; }
        [ProtoMember(2)] public string ItemId { get; set; }
        [ProtoMember(3)] public int Quantity { get; set; }
    }

    [ProtoContract]
    public class StartPrivateShopSurveyMessage
    {
        [ProtoMember(1)] public long ShopkeeperEntityId { get; set; }
    }

    [ProtoContract]
    public class PromoCodeEditorDataMessage
    {
        /// <summary>
        /// The whole code list travels as one JSON string rather than as typed members.
        /// </summary>
        [ProtoMember(1)] public string CodesJson { get; set; }
    }

    [ProtoContract]
    public class PromoCodeEditorSaveMessage
    {
        [ProtoMember(1)] public string OriginalCode { get; set; }
        [ProtoMember(2)] public string CodeJson { get; set; }
        [ProtoMember(3)] public bool Delete { get; set; }
    }

    [ProtoContract]
    public class PromoCodeEditorResultMessage
    {
        [ProtoMember(1)] public bool Success { get; set; }
        [ProtoMember(2)] public string Message { get; set; }
        [ProtoMember(3)] public string CodesJson { get; set; }
    }

    [ProtoContract]
    public class PromoCodeResultMessage
    {
        [ProtoMember(1)] public bool Success { get; set; }
        [ProtoMember(2)] public string Message { get; set; }
    }
}
