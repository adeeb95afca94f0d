// Stand-in of the mod RP Voice Chat's type RPVoiceChat.Systems.RadioRfReceiverPresence: one receiver as the radio network sees it.
using Vintagestory.API.MathTools;

namespace RPVoiceChat.Systems
{
    public class RadioRfReceiverPresence
    {
        public BlockPos Pos;
        public int Dimension;
        public string TunedFrequency;
        public int PlaybackRangeBlocks;
        public bool IsEnabled;
    }
}
