using ProtoBuf;

namespace VsQuest
{
    /// <summary>
    /// Config data for Temporal Rift Projector.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class TemporalRiftProjectorConfigData
    {
        /// <summary>
        /// Every public field is serialized, tagged by name order; renaming or adding one changes
        /// the layout.
        /// </summary>
        public float riftOffsetY;
        public float riftSize;
        public string riftColor;
        public float riftColorStrength;
    }
}
