// Stand-in of the game's type Vintagestory.GameContent.IGroundStoredParticleEmitter: a collectible that emits particles while stored.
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

namespace Vintagestory.GameContent
{
    public interface IGroundStoredParticleEmitter
    {
        bool ShouldSpawnGSParticles(IWorldAccessor world, ItemStack stack);
        void DoSpawnGSParticles(IAsyncParticleManager manager, BlockPos pos, Vec3f offset) { }
    }
}
