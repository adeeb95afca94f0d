using ProtoBuf;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    /// <summary>
    /// Sent by the client after it placed a frame, so the server can check the spot holds a roof.
    /// </summary>
    [ProtoContract]
    public class FramePlacementCheck
    {
        [ProtoMember(1)]
        public BlockPos Position;
    }
}
