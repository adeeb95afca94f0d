// Stand-in of the game's type Vintagestory.API.Common.Entities.EntityBehavior: a behaviour attached to an entity.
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
    /// <summary>
    /// The game's class has more hooks than this stub, GetInfoText among them.
    /// </summary>
    public abstract class EntityBehavior
    {
        public Entity entity;
        protected EntityBehavior(Entity entity) { this.entity = entity; }
        public abstract string PropertyName();
        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void AfterInitialized(bool onFirstSpawn) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) { }
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
        public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
        public virtual void OnEntitySpawn() { }
        public virtual void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data, ref EnumHandling handled) { }
        public virtual WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player, ref EnumHandling handled) => Array.Empty<WorldInteraction>();
        public virtual void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements) { }
        public virtual void OnTesselated() { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void UpdateColSelBoxes() { }
        public virtual float GetTouchDistance(ref EnumHandling handling) => 0f;
        /// <summary>Asked by the entity's ray test while the entity's trickleDownRayIntersects is set.</summary>
        public virtual bool IntersectsRay(Ray ray, AABBIntersectionTest intersectionTester, out double intersectionDistance, ref int selectionBoxIndex, ref EnumHandling handled) { intersectionDistance = 0; return false; }
    }
}
