/*
 * Protobuf contract with implicit alphabetical tags, carrying an interacted block's position and
 * block code.
 */
using Vintagestory.API.MathTools;
using ProtoBuf;

namespace VsQuest
{
    
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class VanillaBlockInteractMessage
    {
        public BlockPos Position { get; set; }
        public string BlockCode { get; set; }
    }
}
