// Stand-in of the game's type Vintagestory.API.Common.BlockBrokenParticleProps: the particles of a broken block (not drawn by the stand-in).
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
    /// The particle colour is always 0 in this stub, whereas the game takes it from the damaged
    /// block.
    /// </summary>
    public class BlockBrokenParticleProps : IParticlePropertiesProvider
    {
        public BlockDamage blockdamage;
        public bool boyant;
        protected ICoreAPI api;
        public virtual void Init(ICoreAPI api) { this.api = api; }
        public virtual int GetRgbaColor(ICoreClientAPI capi) => 0;
        public virtual void ToBytes(BinaryWriter writer)
        {
            writer.Write(blockdamage?.Position?.X ?? 0); writer.Write(blockdamage?.Position?.Y ?? 0); writer.Write(blockdamage?.Position?.Z ?? 0);
            writer.Write((byte)(blockdamage?.Facing?.Index ?? 0));
            writer.Write(blockdamage?.Block?.BlockId ?? 0);
            writer.Write(boyant);
        }
        public virtual void FromBytes(BinaryReader reader, IWorldAccessor resolver)
        {
            blockdamage = new BlockDamage { Position = new BlockPos(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()) };
            blockdamage.Facing = BlockFacing.ALLFACES[reader.ReadByte()];
            blockdamage.Block = resolver.GetBlock(reader.ReadInt32());
            boyant = reader.ReadBoolean();
        }
    }
}
