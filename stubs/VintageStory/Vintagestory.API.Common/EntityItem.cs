// Stand-in of the game's type Vintagestory.API.Common.EntityItem: a dropped item stack lying in the world.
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

namespace Vintagestory.API.Common
{
    public class EntityItem : Entity
    {
        public static EntityItem FromItemstack(ItemStack itemstack, Vec3d position, Vec3d velocity, IWorldAccessor world)
        {
            var item = new EntityItem { Itemstack = itemstack, Properties = new EntityProperties { Code = new AssetLocation("item") } };
            item.Pos.SetPos(position); item.ServerPos.SetPos(position);
            if (velocity != null) { item.Pos.Motion.Set(velocity.X, velocity.Y, velocity.Z); item.ServerPos.Motion.Set(velocity.X, velocity.Y, velocity.Z); }
            return item;
        }
        public ItemStack Itemstack;
        public override void ToBytes(BinaryWriter writer, bool forClient) { base.ToBytes(writer, forClient); writer.Write(Itemstack != null); Itemstack?.ToBytes(writer); }
        public override void FromBytes(BinaryReader reader, bool isSync) { base.FromBytes(reader, isSync); Itemstack = reader.ReadBoolean() ? new ItemStack(reader) : null; }
        /// <summary>A stack read from bytes knows only its code until the world it enters resolves it.</summary>
        public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            base.Initialize(properties, api, InChunkIndex3d);
            if (Itemstack?.Collectible == null) Itemstack?.ResolveBlockOrItem(api.World);
        }
        public ItemSlot Slot => new DummySlot(Itemstack);
        /// <summary>True when the entity may pick this item up: it is alive and the item holds a stack.</summary>
        public virtual bool CanCollect(Entity byEntity) => Alive && Itemstack != null && byEntity != null && byEntity.Alive;
        // Declared overrides (as in the game), so the item entity's own behavior can be patched.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override ItemStack OnCollected(Entity byEntity) => Itemstack;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool ShouldReceiveDamage(DamageSource damageSource, float damage) => base.ShouldReceiveDamage(damageSource, damage);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool ReceiveDamage(DamageSource damageSource, float damage) => ShouldReceiveDamage(damageSource, damage) && base.ReceiveDamage(damageSource, damage);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnGameTick(float dt) { base.OnGameTick(dt); }
    }
}
