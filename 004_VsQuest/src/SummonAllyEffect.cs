using System;
using System.Collections.Generic;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    // Summons a temporary assist entity for the casting player and ties it to them:
    // EntityBehaviorSummonedAlly crumbles it at its lifetime, once the player dies or
    // logs out, or when the player's cap is reached.
    // params:
    //   entityCode: asset location of the ally's entity type (required)
    //   lifetimeSec: hard time limit in seconds (default 30)
    //   maxActive: oldest allies crumble on cast once the player reaches this many (default 1)
    //   particleColor: ARGB hex of the crumble ash (default grey ash)
    public class SummonAllyEffect : ActiveAbilityEffectBase
    {
        public override string Type => "SummonAlly";

        public override void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            // Only server-side players can summon, since the ally is owned by a player UID.
            if (!(ctx?.Source is EntityPlayer player) || !(player.Player is IServerPlayer sp) || ctx.Sapi == null) return;
            var sapi = ctx.Sapi;

            string code = effect?.GetArg("entityCode", "");
            EntityProperties type = string.IsNullOrWhiteSpace(code)
                ? null : sapi.World.GetEntityType(new AssetLocation(code));
            if (type == null) return;

            float lifetime = GetParam(ctx, effect, "lifetimeSec", 30f);
            // Fractional maxActive values are truncated, and anything below 1 still allows one
            // ally.
            int maxActive = Math.Max(1, (int)GetParam(ctx, effect, "maxActive", 1f));
            int ash = ParseColor(effect?.GetArg("particleColor", ""));
            if (ash == -1) ash = ColorUtil.ToRgba(200, 120, 112, 104); // grey ash

            // Keeps maxActive - 1 existing allies so that, with the new one, the cap is met; with
            // the default of 1 every earlier ally crumbles.
            EntityBehaviorSummonedAlly.CrumbleOldest(sapi, sp.PlayerUID, maxActive - 1);

            Vec3f look = player.Pos.GetViewVector();
            // Spawns 1.6 blocks ahead of the player on the horizontal plane only, at the player's
            // height.
            Vec3d at = player.Pos.XYZ.Add(look.X * 1.6, 0, look.Z * 1.6);
            Entity ally = sapi.World.ClassRegistry.CreateEntity(type);
            ally.Pos.SetPos(at);
            ally.Pos.Yaw = player.Pos.Yaw;
            ally.WatchedAttributes.SetString("guardedPlayerUid", sp.PlayerUID);
            ally.WatchedAttributes.SetLong("guardedEntityId", player.EntityId);
            ally.Attributes.SetString(EntityBehaviorSummonedAlly.OwnerKey, sp.PlayerUID);
            // Expiry and birth use server elapsed time, the same clock the behaviour compares
            // against.
            ally.Attributes.SetLong(EntityBehaviorSummonedAlly.ExpireKey, sapi.World.ElapsedMilliseconds + (long)(lifetime * 1000f));
            ally.Attributes.SetLong(EntityBehaviorSummonedAlly.BornKey, sapi.World.ElapsedMilliseconds);
            sapi.World.SpawnEntity(ally);

            EntityBehaviorSummonedAlly.Ash(sapi, at, ash, 30);
        }
    }

    // Keeps a summoned ally bound to its owner. The ally stands while the owner is
    // online, alive, in the same dimension and within maxOwnerDistance, and until
    // its expiry; otherwise it crumbles.
    // Owner and expiry are kept in plain entity attributes.
    public class EntityBehaviorSummonedAlly : EntityBehavior
    {
        public const string BehaviorCode = "cyterexsummonedally";
        public const string OwnerKey = "brinevan:summonowner";
        public const string ExpireKey = "brinevan:summonexpire";
        public const string BornKey = "brinevan:summonborn";

        private float acc;
        private float maxOwnerDistance = 48f;
        private int ashColor = ColorUtil.ToRgba(200, 120, 112, 104);

        public EntityBehaviorSummonedAlly(Entity entity) : base(entity) { }

        public override string PropertyName() => BehaviorCode;

        public override void Initialize(EntityProperties properties, Vintagestory.API.Datastructures.JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            // Per-entity-type leash distance from the behaviour's JSON attributes, 48 blocks when
            // not given.
            maxOwnerDistance = attributes["maxOwnerDistance"].AsFloat(48f);
        }

        public override void OnGameTick(float dt)
        {
            if (entity.Api.Side != EnumAppSide.Server || !entity.Alive) return;
            // Checks run at most every half second to keep the loaded-entity scan cheap.
            if ((acc += dt) < 0.5f) return;
            acc = 0f;

            var sapi = (ICoreServerAPI)entity.Api;
            string ownerUid = entity.Attributes.GetString(OwnerKey);
            IServerPlayer op = ownerUid == null ? null : sapi.World.PlayerByUid(ownerUid) as IServerPlayer;
            // A missing expire attribute reads as 0, so such an entity counts as expired on its
            // first check.
            bool expired = sapi.World.ElapsedMilliseconds >= entity.Attributes.GetLong(ExpireKey);
            // Any of offline, dead, other dimension or too far away crumbles the ally.
            bool orphaned = op?.Entity == null
                         || op.ConnectionState != EnumClientState.Playing
                         || !op.Entity.Alive
                         || op.Entity.Pos.Dimension != entity.Pos.Dimension
                         || op.Entity.Pos.DistanceTo(entity.Pos) > maxOwnerDistance;

            if (expired || orphaned) Crumble(sapi, entity);
        }

        public override void OnEntityDeath(DamageSource damageSourceForDeath)
        {
            // Any death, including Crumble's Die call, spawns ash here, so crumbling shows two
            // bursts.
            if (entity.Api is ICoreServerAPI sapi) Ash(sapi, entity.Pos.XYZ, ashColor, 20);
        }

        // Visible break-up: the ally collapses to drifting ash rather than vanishing.
        public static void Crumble(ICoreServerAPI sapi, Entity e)
        {
            // Uses the fixed grey ash colour, not the particleColor chosen at summon time.
            Ash(sapi, e.Pos.XYZ, ColorUtil.ToRgba(200, 120, 112, 104), 24);
            e.Die(EnumDespawnReason.Expire);
        }

        // Keeps at most `keep` of this player's allies, oldest summons crumble first.
        public static void CrumbleOldest(ICoreServerAPI sapi, string ownerUid, int keep)
        {
            var mine = new List<Entity>();
            foreach (Entity e in sapi.World.LoadedEntities.Values)
                if (e.Alive && e.HasBehavior<EntityBehaviorSummonedAlly>()
                    && e.Attributes.GetString(OwnerKey) == ownerUid) mine.Add(e);
            // Sorted by birth time ascending so the oldest come first; a missing birth time reads
            // as 0 and sorts first.
            mine.Sort((a, b) => a.Attributes.GetLong(BornKey).CompareTo(b.Attributes.GetLong(BornKey)));
            // When the list is no longer than keep the loop does not run; keep 0 crumbles all of
            // them.
            for (int i = 0; i < mine.Count - keep; i++) Crumble(sapi, mine[i]);
        }

        public static void Ash(ICoreServerAPI sapi, Vec3d at, int color, int count)
        {
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(count, count + 6)
                .Color(color)
                .Position(at.AddCopy(-0.4, 0, -0.4), at.AddCopy(0.4, 1.2, 0.4))
                .Velocity(new Vec3f(-0.3f, 0.2f, -0.3f), new Vec3f(0.3f, 0.9f, 0.3f))
                .Life(1.2f)
                .Gravity(-0.02f)
                .Size(0.5f, 0.2f)
                .Quad().Build());
            sapi.World.PlaySoundAt(new AssetLocation("melnevio:sounds/runes/bone-crack"),
                at.X, at.Y, at.Z, null, true, 24f, 0.7f);
        }
    }
}
