// Stand-in of the game's type Vintagestory.GameContent.Mechanics.MechanicalNetwork: a connected set of mechanical power blocks.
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

namespace Vintagestory.GameContent.Mechanics
{
    /// <summary>
    /// Plain data for one network; MechanicalPowerMod's tick sets its id, speed, torque, resistance
    /// and angle.
    /// </summary>
    public class MechanicalNetwork
    {
        public bool fullyLoaded = true;
        public long networkId;
        public bool Valid = true;
        public float Speed;
        public float NetworkTorque;
        public float NetworkResistance;
        public float AngleRad;
    }
}
