// Stand-in of the game's type Vintagestory.API.Common.AdvancedParticleProperties: a block's particle emitter properties.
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
    /// <summary>
    /// Holds only position, velocity and wind; the game's class also carries quantity, colour, size
    /// and more.
    /// </summary>
    public class AdvancedParticleProperties : IParticlePropertiesProvider
    {
        public Vec3f baseVelocity = new Vec3f();
        public AdvancedParticleProperties Clone() { var c = (AdvancedParticleProperties)MemberwiseClone(); c.basePos = basePos.Clone(); c.baseVelocity = baseVelocity.Clone(); return c; }
        public Vec3d basePos = new Vec3d();
        public float WindAffectednesAtPos;
    }
}
