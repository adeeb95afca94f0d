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
        /// <summary>One flag per EnumEntityAction; the named properties read and write these.</summary>
        public bool[] Flags = new bool[15];
        public bool TriesToMove => Forward || Backward || Left || Right;
        /// <summary>
        /// These setters write the flag straight away and never raise OnAction. In the game,
        /// changing a control goes through OnAction first, and a handler can block the change.
        /// </summary>
        public bool Forward { get => Flags[(int)EnumEntityAction.Forward]; set => Flags[(int)EnumEntityAction.Forward] = value; }
        public bool Backward { get => Flags[(int)EnumEntityAction.Backward]; set => Flags[(int)EnumEntityAction.Backward] = value; }
        public bool Left { get => Flags[(int)EnumEntityAction.Left]; set => Flags[(int)EnumEntityAction.Left] = value; }
        public bool Right { get => Flags[(int)EnumEntityAction.Right]; set => Flags[(int)EnumEntityAction.Right] = value; }
        public bool Jump { get => Flags[(int)EnumEntityAction.Jump]; set => Flags[(int)EnumEntityAction.Jump] = value; }
        public bool Sneak { get => Flags[(int)EnumEntityAction.Sneak]; set => Flags[(int)EnumEntityAction.Sneak] = value; }
        public bool Sprint { get => Flags[(int)EnumEntityAction.Sprint]; set => Flags[(int)EnumEntityAction.Sprint] = value; }
        public bool FloorSitting { get => Flags[(int)EnumEntityAction.FloorSit]; set => Flags[(int)EnumEntityAction.FloorSit] = value; }
        public bool LeftMouseDown { get => Flags[(int)EnumEntityAction.LeftMouseDown]; set => Flags[(int)EnumEntityAction.LeftMouseDown] = value; }
        public bool RightMouseDown { get => Flags[(int)EnumEntityAction.RightMouseDown]; set => Flags[(int)EnumEntityAction.RightMouseDown] = value; }
        public bool CtrlKey { get => Flags[(int)EnumEntityAction.CtrlKey]; set => Flags[(int)EnumEntityAction.CtrlKey] = value; }
        public bool ShiftKey { get => Flags[(int)EnumEntityAction.ShiftKey]; set => Flags[(int)EnumEntityAction.ShiftKey] = value; }
        public EnumHandInteract HandUse;
        /// <summary>Told of each control pressed or released (a mounted seat's controls pass the rider's on).</summary>
        public OnEntityAction OnAction;
        public bool DetachedMode, NoClip, IsFlying, IsClimbing;
        public void StopAllMovement() { Forward = Backward = Left = Right = Jump = Sneak = Sprint = false; WalkVector.Set(0, 0, 0); }
        public Vec3d WalkVector = new Vec3d();
    }
}
