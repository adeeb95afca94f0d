// Stand-in of the game's type Vintagestory.API.Common.Entities.EntityControls: what an entity's controller presses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common.Entities
{
    public class EntityControls
    {
        public bool CtrlKey, ShiftKey, Sneak, Sprint, Jump, Forward, Backward, Left, Right, LeftMouseDown, RightMouseDown, FloorSitting;
        public EnumHandInteract HandUse;
        public bool DetachedMode, NoClip, IsFlying, IsClimbing;
        public void StopAllMovement() { Forward = Backward = Left = Right = Jump = Sneak = Sprint = false; WalkVector.Set(0, 0, 0); }
        public Vec3d WalkVector = new Vec3d();
    }
}
