// Stand-in of the game's type Vintagestory.API.Common.SimpleParticleProperties: a burst of particles between two corners with a velocity range (not drawn by the stand-in).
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
        public float MinQuantity = 1, AddQuantity;
        public int Color = -1;
        public Vec3d MinPos = new Vec3d(), AddPos = new Vec3d();
        public Vec3f MinVelocity = new Vec3f(), AddVelocity = new Vec3f();
        public float LifeLength = 1, GravityEffect, MinSize, MaxSize;
        public EnumParticleModel ParticleModel;
        public bool SelfPropelled, ShouldDieInLiquid, WithTerrainCollision = true;
        public int VertexFlags, LightEmission;
        public EvolvingNatFloat OpacityEvolve, SizeEvolve, RedEvolve, GreenEvolve, BlueEvolve;

        public SimpleParticleProperties Clone(IWorldAccessor worldAccessor)
        {
            var c = (SimpleParticleProperties)MemberwiseClone();
            c.MinPos = MinPos.Clone(); c.AddPos = AddPos.Clone(); c.MinVelocity = MinVelocity.Clone(); c.AddVelocity = AddVelocity.Clone();
            return c;
        }

        public SimpleParticleProperties() { }

        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength = 1, float gravityEffect = 1, float minSize = 1, float maxSize = 1, EnumParticleModel model = EnumParticleModel.Cube)
        {
            MinQuantity = minQuantity;
            AddQuantity = maxQuantity - minQuantity;
            Color = color;
            MinPos = minPos;
            AddPos = maxPos.SubCopy(minPos.X, minPos.Y, minPos.Z);
            MinVelocity = minVelocity;
            AddVelocity = maxVelocity - minVelocity;
            LifeLength = lifeLength;
            GravityEffect = gravityEffect;
            MinSize = minSize;
            MaxSize = maxSize;
            ParticleModel = model;
        }
    }
}
