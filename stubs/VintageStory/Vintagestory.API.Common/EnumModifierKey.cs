// Stand-in of the game's type Vintagestory.API.Common.EnumModifierKey: the modifier key names a slot click tests its EnumModifierBit flags against.
namespace Vintagestory.API.Common
{
    public static class EnumModifierKey
    {
        public const EnumModifierBit SHIFT = EnumModifierBit.Shift;
    }
}
