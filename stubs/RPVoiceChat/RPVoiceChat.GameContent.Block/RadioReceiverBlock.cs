// Stand-in of the mod RP Voice Chat's type RPVoiceChat.GameContent.Block.RadioReceiverBlock: the radio receiver block (its block entity does the work).
namespace RPVoiceChat.GameContent.Block
{
    public class RadioReceiverBlock : Vintagestory.API.Common.Block
    {
    }
}
