using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest
{
    /// <summary>Sent on "brinevan:combat" to the players near a boss when it dies: name, tier, fight time and damage table.</summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class BossDefeatedPacket
    {
        public string BossName { get; set; }
        public string BossNameLangKey { get; set; }
        public string BossTrialKey { get; set; }
        public int Tier { get; set; }
        public float FightDurationMinutes { get; set; }
        public List<PlayerDamageEntry> Players { get; set; } = new List<PlayerDamageEntry>();
        public string Source { get; set; }
    }
}
