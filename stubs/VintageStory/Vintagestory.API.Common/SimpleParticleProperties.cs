// Stand-in of the game's type Vintagestory.API.Common.SimpleParticleProperties: simple particle properties; the stand-in spawns nothing.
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
    public class SimpleParticleProperties : IParticlePropertiesProvider
    {
        public Vec3d MinPos = new Vec3d(), AddPos = new Vec3d();
        public Vec3f MinVelocity = new Vec3f(), AddVelocity = new Vec3f();
        public float MinQuantity = 1, AddQuantity;
        public float LifeLength = 1;
        public int Color = -1;
        public int VertexFlags;
        public EvolvingNatFloat OpacityEvolve, SizeEvolve;
        public SimpleParticleProperties Clone(IWorldAccessor worldAccessor)
        {
            var c = (SimpleParticleProperties)MemberwiseClone();
            c.MinPos = MinPos.Clone(); c.AddPos = AddPos.Clone(); c.MinVelocity = MinVelocity.Clone(); c.AddVelocity = AddVelocity.Clone();
            return c;
        }
    }
}
