using ProtoBuf;

namespace VsQuest
{
    /// <summary>One row of a boss fight's damage table.</summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PlayerDamageEntry
    {
        public string PlayerName { get; set; }
        public float DamageDealt { get; set; }
        public float DamageTaken { get; set; }
        public int Deaths { get; set; }
        public float Percent { get; set; }
    }
}
