// Stand-in of ArcanumLib's type ArcanumLib.Common.BlockEntityAction: what a player wants to do with a block entity.
namespace ArcanumLib.Common
{
    public enum BlockEntityAction
    {
        Open,
    }
}
