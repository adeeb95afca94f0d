// Stand-in of the game's type Vintagestory.API.Common.SeatConfig: the configuration of one seat of a mountable entity.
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
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public class SeatConfig
    {
        public string SeatId;
        public string APName;
        public string SelectionBox;
        public bool Controllable;
        public float? BodyYawLimit;
        public float EyeHeight = 1.5f;
        public Vec3f RiderOffset = new Vec3f();
        public Vec3f MountRotation = new Vec3f();
        public EnumMountAngleMode AngleMode = EnumMountAngleMode.Unaffected;
        public string Animation;
        public JsonObject Attributes;
    }
}
