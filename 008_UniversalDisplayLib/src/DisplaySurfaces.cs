using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib
{
    public enum EnumDisplayableBehavior { Normal, Stackable, DoublestackCube }
    public class DisplayableAttributes { }
    public class DisplaySurface { }
    public class FrameBoxGroup { }
    public class CuboidfWithId : Cuboidf { }
    public class BlockBehaviorDisplaySurfaces : BlockBehavior { public BlockBehaviorDisplaySurfaces(Block b) : base(b) { } }
    public class DisplaySoundHandler { }
    public class PlacementGhostRenderer { }
    public class GuiDialogItemTuner { }
    public class VanillaDisplayBoundsPatch { }
    public class BlockSwapHelper { }
    public class UniversalDisplayLibConfig { }
    public class ItemSlotDisplay : ItemSlot { public ItemSlotDisplay(InventoryBase i, string c) : base(i) { } }
}
