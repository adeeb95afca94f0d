/*
 * Protobuf contracts for one reputation rank reward's status, tagged implicitly in alphabetical
 * order, and for a promo code redemption request whose only member is the entered code under
 * explicit tag 1.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ReputationRankRewardStatus
    {
        public int min { get; set; }
        public string rankLangKey { get; set; }
        public string status { get; set; }
        public string iconItemCode { get; set; }
        public string customIconKey { get; set; }
        public string titleLangKey { get; set; }
        public string runeCoreId { get; set; }
    }

    [ProtoContract]
    public class RedeemPromoCodeMessage
    {
        [ProtoMember(1)] public string Code { get; set; }
    }
}
