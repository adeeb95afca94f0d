// Stand-in of the game's type Vintagestory.API.Common.Entities.Entity: a world entity.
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
    public abstract class Entity
    {
        public EntityBehavior GetBehavior(string name) => Behaviors.FirstOrDefault(b => b.PropertyName() == name);
        public void AddBehavior(EntityBehavior behavior) { if (behavior != null) Behaviors.Add(behavior); }
        public void RemoveBehavior(EntityBehavior behavior) => Behaviors.Remove(behavior);
        /// <summary>Set while the entity is moved by a teleport, so the move is not taken as walking.</summary>
        public bool IsTeleport;
        public virtual void FromBytes(BinaryReader reader, bool isSync, Dictionary<string, string> serversideRemaps) => FromBytes(reader, isSync);
        public virtual byte[] LightHsv { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get => lightHsv; set => lightHsv = value; }
        private byte[] lightHsv;
        public Cuboidf OriginSelectionBox;
        public Cuboidf OriginCollisionBox;
        public virtual void MarkShapeModified() { }
        public IAnimationManager AnimManager { get; set; } = new AnimationManager();
        public bool CollidedVertically;
        public bool CollidedHorizontally;
        public bool OnGround;
        /// <summary>Distance at which other entities count as touching this one.</summary>
        public double touchDistance;
        public double touchDistanceSq;
        /// <summary>When set, the ray test asks the behaviours first.</summary>
        public bool trickleDownRayIntersects;
        /// <summary>Recomputes the collision and selection boxes; the behaviours adjust them after.</summary>
        public virtual void UpdateColSelBoxes() { foreach (var b in Behaviors.ToArray()) b.UpdateColSelBoxes(); }
        /// <summary>The touch distance; a behaviour that handles it gives its own.</summary>
        public virtual double GetTouchDistance()
        {
            foreach (var b in Behaviors.ToArray()) { EnumHandling h = EnumHandling.PassThrough; float d = b.GetTouchDistance(ref h); if (h != EnumHandling.PassThrough) return d; }
            return touchDistance;
        }
        /// <summary>The name shown for a creature: its name tag or its code's name.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual string GetPrefixAndCreatureName(string hurtByNameOverride = null) => GetName();
        public TagSetFast Tags => Properties?.Tags ?? default;
        public virtual bool IsCreature => false;
        public long InChunkIndex3d;
        public Vec3d PositionBeforeFalling = new Vec3d();
        public virtual Vec3d LocalEyePos { get; set; } = new Vec3d(0, 1.5, 0);
        public long EntityId;
        public IWorldAccessor World;
        public ICoreAPI Api;
        public EntityProperties Properties = new EntityProperties();
        public EntityPos Pos = new EntityPos();
        public EntityPos ServerPos = new EntityPos();
        public EntityPos SidedPos => World?.Side == EnumAppSide.Client ? Pos : ServerPos;
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public ITreeAttribute Attributes = new TreeAttribute();
        public EnumEntityState State;
        public bool Alive = true;
        /// <summary>Whether the client draws the entity this frame (the stand-in draws nothing, so set by whoever needs it).</summary>
        public bool IsRendered;
        public EntityStats Stats = new EntityStats();
        public Cuboidf CollisionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public Cuboidf SelectionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public AssetLocation Code => Properties?.Code;
        public List<EntityBehavior> SidedProperties_Behaviors => Behaviors;
        public EntitySidedProperties SidedProperties => new EntitySidedProperties { Behaviors = Behaviors };
        public List<EntityBehavior> Behaviors = new List<EntityBehavior>();
        public readonly HashSet<string> ActiveAnimations = new HashSet<string>();
        public virtual void StartAnimation(string code) => ActiveAnimations.Add(code);
        public virtual void StopAnimation(string code) => ActiveAnimations.Remove(code);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual string GetName() => WatchedAttributes.GetTreeAttribute("nametag")?.GetString("name") ?? Code?.ToShortString();
        public virtual bool IsInteractable => true;
        public T GetBehavior<T>() where T : EntityBehavior => Behaviors.OfType<T>().FirstOrDefault();
        public bool HasBehavior<T>() where T : EntityBehavior => GetBehavior<T>() != null;
        public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            Properties = properties ?? Properties; Api = api; World = api.World;
            // Behaviours named in the entity type are created once, from the registered behaviour classes.
            if (Behaviors.Count == 0)
                foreach (var bj in Properties.BehaviorsAsJsonObj)
                    if (api.ClassRegistry.GetEntityBehaviorClass(bj["code"].AsString()) is Type bt)
                    {
                        var b = (EntityBehavior)Activator.CreateInstance(bt, this);
                        b.Initialize(Properties, bj);
                        Behaviors.Add(b);
                    }
        }
        /// <summary>Runs once the entity is initialized and spawned in its world: each behaviour's AfterInitialized.</summary>
        public virtual void AfterInitialized(bool onFirstSpawn) { foreach (var b in Behaviors.ToArray()) b.AfterInitialized(onFirstSpawn); }
        public virtual void OnGameTick(float dt) { foreach (var b in Behaviors.ToArray()) b.OnGameTick(dt); }
        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
        {
            // A hit deals the held item's attack power (half a point bare-handed), on the server, where health is kept.
            if (mode == EnumInteractMode.Hurt && World?.Side == EnumAppSide.Server)
                ReceiveDamage(new DamageSource { Source = byEntity is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity, SourceEntity = byEntity, Type = EnumDamageType.BluntAttack },
                    itemslot?.Itemstack?.Collectible.GetAttackPower(itemslot.Itemstack) ?? 0.5f);
            foreach (var b in Behaviors.ToArray()) { EnumHandling h = EnumHandling.PassThrough; b.OnInteract(byEntity, itemslot, hitPosition, mode, ref h); if (h == EnumHandling.PreventSubsequent) break; }
        }
        /// <summary>Whether byEntity may pick this entity up (only item entities can be collected).</summary>
        public virtual bool CanCollect(Entity byEntity) => false;
        /// <summary>The stack byEntity gets on collecting this entity; null when nothing is collected.</summary>
        public virtual ItemStack OnCollected(Entity byEntity) => null;
        public virtual bool ShouldReceiveDamage(DamageSource damageSource, float damage) => Alive;
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive) return false;
            foreach (var b in Behaviors.ToArray()) b.OnEntityReceiveDamage(damageSource, ref damage);
            return damage > 0;
        }
        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            if (!Alive) return;
            Alive = false;
            foreach (var b in Behaviors.ToArray()) b.OnEntityDeath(damageSourceForDeath);
            World?.DespawnEntity(this, new EntityDespawnData { Reason = reason, DamageSourceForDeath = damageSourceForDeath });
        }
        /// <summary>Brings a dead entity back to life, healed in full.</summary>
        public virtual void Revive() { Alive = true; ReceiveDamage(new DamageSource { Source = EnumDamageSource.Revive, Type = EnumDamageType.Heal }, 9999); }
        public virtual void OnEntitySpawn() { foreach (var b in Behaviors.ToArray()) b.OnEntitySpawn(); }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { foreach (var b in Behaviors.ToArray()) b.OnEntityDespawn(despawn); }
        public virtual void TeleportTo(Vec3d position) { Pos.SetPos(position); ServerPos.SetPos(position); }
        public virtual void TeleportTo(BlockPos position) => TeleportTo(position.ToVec3d());
        public virtual void TeleportTo(EntityPos position, Action onTeleported) { TeleportTo(position); onTeleported?.Invoke(); }
        public virtual void TeleportTo(EntityPos position) { TeleportTo(position.XYZ); Pos.Yaw = ServerPos.Yaw = position.Yaw; Pos.Pitch = ServerPos.Pitch = position.Pitch; }
        public virtual void TeleportToDouble(double x, double y, double z, Action onTeleported = null) { TeleportTo(new Vec3d(x, y, z)); onTeleported?.Invoke(); }
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer) => Array.Empty<ItemStack>();
        public virtual bool ApplyGravity => true;
        /// <summary>Whether the entity is saved with its chunk.</summary>
        public virtual bool StoreWithChunk => true;
        public virtual bool ShouldDespawn => !Alive;
        /// <summary>Ticks even far from players.</summary>
        public bool AlwaysActive;
        /// <summary>The entity, or its first behavior, as the interface (null when neither is).</summary>
        public T GetInterface<T>() where T : class => this as T ?? Behaviors.OfType<T>().FirstOrDefault();
        /// <summary>Plays one of the entity's sounds (no sound device here: nothing is heard).</summary>
        public virtual void PlayEntitySound(string type, IPlayer dualCallByPlayer = null) { }
        public virtual double FrustumSphereRadius => Math.Max(3, Math.Max(SelectionBox.X2 - SelectionBox.X1, SelectionBox.Y2 - SelectionBox.Y1));
        /// <summary>The renderer's tesselation: handed on to the behaviours, then the elements they named for deletion leave the shape (a clone, unless a behaviour cloned it already).</summary>
        public virtual void OnTesselation(ref Shape entityShape, string shapePathForLogging)
        {
            bool cloned = false; string[] willDeleteElements = null;
            foreach (var b in Behaviors.ToArray()) b.OnTesselation(ref entityShape, shapePathForLogging, ref cloned, ref willDeleteElements);
            if (willDeleteElements == null || willDeleteElements.Length == 0 || entityShape == null) return;
            if (!cloned) { entityShape = entityShape.Clone(); entityShape.Elements = entityShape.CloneElements(); }
            var names = willDeleteElements;
            ShapeElement[] Keep(ShapeElement[] elements) => elements?.Where(e => !names.Contains(e.Name)).Select(e => { e.Children = Keep(e.Children); return e; }).ToArray();
            entityShape.Elements = Keep(entityShape.Elements);
        }
        public virtual string GetInfoText() => GetName();
        /// <summary>Handed on to the behaviours, in order, until one prevents the rest.</summary>
        public virtual void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data)
        {
            foreach (var b in Behaviors.ToArray()) { EnumHandling h = EnumHandling.PassThrough; b.OnReceivedClientPacket(player, packetid, data, ref h); if (h == EnumHandling.PreventSubsequent) break; }
        }
        /// <summary>Handed on to the behaviours, in order, until one prevents the rest.</summary>
        public virtual void OnReceivedServerPacket(int packetid, byte[] data)
        {
            foreach (var b in Behaviors.ToArray()) { EnumHandling h = EnumHandling.PassThrough; b.OnReceivedServerPacket(packetid, data, ref h); if (h == EnumHandling.PreventSubsequent) break; }
        }
        /// <summary>The entity's saved form: id, type code, position and both attribute trees.</summary>
        const string GameVersionWritten = "1.21.0";
        public virtual void ToBytes(BinaryWriter writer, bool forClient)
        {
            // The record starts with the game version that wrote it, then the entity id.
            writer.Write(GameVersionWritten); writer.Write(EntityId); writer.Write(Code?.ToString() ?? "");
            writer.Write(ServerPos.X); writer.Write(ServerPos.Y); writer.Write(ServerPos.Z); writer.Write(ServerPos.Dimension); writer.Write(ServerPos.Yaw);
            WatchedAttributes.ToBytes(writer);
            (Attributes as TreeAttribute ?? new TreeAttribute()).ToBytes(writer);
        }
        public virtual void FromBytes(BinaryReader reader, bool isSync)
        {
            reader.ReadString(); EntityId = reader.ReadInt64(); string code = reader.ReadString();
            if (Properties.Code == null && code.Length > 0) Properties.Code = new AssetLocation(code);
            ServerPos.SetPos(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()); ServerPos.Dimension = reader.ReadInt32(); ServerPos.Yaw = reader.ReadSingle();
            Pos.SetFrom(ServerPos);
            WatchedAttributes.FromBytes(reader);
            var attributes = new TreeAttribute(); attributes.FromBytes(reader); Attributes = attributes;
        }
        /// <summary>The ray against the selection box around the entity's position.</summary>
        public virtual bool IntersectsRay(Ray ray, AABBIntersectionTest interesectionTester, out double intersectionDistance, ref int selectionBoxIndex)
        {
            intersectionDistance = 0;
            if (trickleDownRayIntersects)
            {
                bool hitByBehavior = false;
                foreach (var b in Behaviors.ToArray())
                {
                    EnumHandling handled = EnumHandling.PassThrough;
                    bool bhit = b.IntersectsRay(ray, interesectionTester, out double dist, ref selectionBoxIndex, ref handled);
                    if (handled == EnumHandling.PassThrough) continue;
                    hitByBehavior = bhit; intersectionDistance = dist;
                    if (handled == EnumHandling.PreventSubsequent) return bhit;
                }
                if (hitByBehavior) return true;
            }
            var box = new Cuboidd(SelectionBox.X1 + Pos.X, SelectionBox.Y1 + Pos.Y, SelectionBox.Z1 + Pos.Z, SelectionBox.X2 + Pos.X, SelectionBox.Y2 + Pos.Y, SelectionBox.Z2 + Pos.Z);
            interesectionTester.ray = ray;
            BlockFacing face = null; Vec3d hit = null;
            if (!interesectionTester.RayIntersectsWithCuboid(box, ref face, ref hit)) return false;
            intersectionDistance = hit.DistanceTo(ray.origin);
            return true;
        }
    }
}
