using VsQuest.Altars.Network;

namespace MelneVio.Gui.Data
{
    /// <summary>
    /// Wire contract for altar panel data. The ProtoMember numbers fix the serialized layout, so an
    /// existing number must not be reused or renumbered.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class TemporalAltarGuiData
    {
        /// <summary>Altar is currently powered and buff active.</summary>
        [ProtoBuf.ProtoMember(1)]
        public bool isActive { get; set; }

        /// <summary>Effect radius in blocks.</summary>
        [ProtoBuf.ProtoMember(2)]
        public float radius { get; set; }

        /// <summary>Remaining days of fuel.</summary>
        [ProtoBuf.ProtoMember(3)]
        public double daysRemaining { get; set; }

        /// <summary>Maximum days of fuel capacity.</summary>
        [ProtoBuf.ProtoMember(4)]
        public double maxDays { get; set; } = 700;

        /// <summary>Localized message to show the player.</summary>
        [ProtoBuf.ProtoMember(5)]
        public string message { get; set; } = "";

        /// <summary>
        /// Block code of the altar, e.g "vsquest:altar-temporal" or
        /// "vsquest:altar-healing".
        /// </summary>
        [ProtoBuf.ProtoMember(6)]
        public string blockCode { get; set; } = "";
    }
}
