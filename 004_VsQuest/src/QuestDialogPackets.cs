/*
 * Protobuf contracts for quest dialog details: quests locked behind reputation, reward groups for
 * rerolls, and quests on cooldown. All three use implicit AllPublic tags assigned in alphabetical
 * member order, so adding or renaming a member can renumber the others.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class LockedQuestInfo
    {
        public string questId;
        public int requiredReputation;
        public string lockReasonLangKey;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class RerollGroupInfo
    {
        public string id { get; set; }
        public string name { get; set; }
        public string iconItemCode { get; set; }
        public List<string> rewardItemCodes { get; set; } = new List<string>();
        public int itemsRequired { get; set; }
    }


    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class CooldownQuestInfo
    {
        public string questId { get; set; }
        public int daysLeft { get; set; }
    }
}
