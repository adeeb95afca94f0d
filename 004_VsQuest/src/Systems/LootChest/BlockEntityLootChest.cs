/*
 * Runs a loot chest block entity whose server side gates each open, rolls weighted loot and hands
 * it out, and whose client side plays the lid animation, sound and particles. An interaction goes
 * through OnInteract to TryOpen, which checks CanOpen, then any key item, then records the open
 * with RegisterOpen. The loot is granted either at once or later by OnEffectTick, which waits out
 * the configured effect duration for a single pending player. While that effect runs, a packet
 * tells the opening player's client to start StartClientEffect. The config comes from the block's
 * JSON attributes on first use or from the saved tree, and the cooldown and opened state persists
 * in tree attributes under fixed keys. Sneaking players with controlserver privilege instead
 * receive the config for an editing dialog, and the server accepts the edited config back through
 * a save packet.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Inventory;
using ArcanumLib.Particles;
using ArcanumLib.Randomization;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VsQuest.Systems.LootChest
{
    /// <summary>
    /// Holds both sides' state in one instance: config, cooldown and opened maps plus the
    /// pending-loot fields are used on the server, while the animation, loop sound and particle
    /// tick fields are used only on the client.
    /// </summary>
    public class BlockEntityLootChest : BlockEntity
    {
        /// <summary>
        /// Animation code most recently started, kept so a later start with a different code, or
        /// CleanupAnimation, can stop the one that is actually running.
        /// </summary>
        private string currentAnimCode;

        /// <summary>
        /// Resolved on every access from the animatable behavior; it is null when the block has no
        /// such behavior, and every animation method then returns early.
        /// </summary>
        private BlockEntityAnimationUtil AnimUtil => GetBehavior<BEBehaviorAnimatable>()?.animUtil;

        private void InitializeAnimation(ICoreAPI api)
        {
        }

        /// <summary>
        /// Builds the animator lazily during client mesh building, once the config names an open
        /// animation and no animator exists yet, so the first open does not have to wait for it.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            var util = AnimUtil;
            if (util?.animator == null && !string.IsNullOrEmpty(config?.openAnimation))
            {
                InitAnimator(util);
            }
            return base.OnTesselation(mesher, tessThreadTesselator);
        }

        /// <summary>
        /// Loads the block's base shape and initializes the animator rotated by the block's Y
        /// rotation so the lid animation matches the block's facing; the cache key joins shape path
        /// and rotation, so rotateY 90 gives "&lt;path&gt;-90".
        /// </summary>
        private void InitAnimator(BlockEntityAnimationUtil util)
        {
            var capi = Api as ICoreClientAPI;
            var shapeLoc = Block?.Shape?.Base;
            // On the server Api is not a client API, so this returns without touching the
            // animator; a missing behavior or shape also leaves the animator null.
            if (util == null || capi == null || shapeLoc == null) return;

            var shape = Shape.TryGet(capi, shapeLoc);
            float y = Block.Shape.rotateY;
            util.InitializeAnimator($"{shapeLoc.Path}-{y}", shape, null, new Vec3f(0f, y, 0f));
        }

        /// <summary>
        /// Client side: makes sure an animator exists, picks the animation code, stops what is
        /// running, starts the new animation and, when the effect has a duration, schedules its
        /// stop.
        /// </summary>
        private void StartOpenAnimation()
        {
            var capi = Api as ICoreClientAPI;
            if (capi == null || config == null) return;

            var util = AnimUtil;
            if (util == null) return;
            if (util.animator == null)
            {
                InitAnimator(util);
            }
            // Checked again because InitAnimator can return without creating an animator.
            if (util.animator == null) return;

            // A blank openAnimation falls back to "open-lid", the same default
            // LoadFromBlockAttributes uses when the key is missing.
            string animCode = string.IsNullOrWhiteSpace(config.openAnimation) ? "open-lid" : config.openAnimation;

            // If the config changed to a different animation since the last open, the old one is
            // stopped so two lid animations do not play together.
            if (currentAnimCode != null && currentAnimCode != animCode)
            {
                StopOpenAnimation(currentAnimCode);
            }
            currentAnimCode = animCode;

            // Stopping the same code before starting it makes a second open during a running
            // animation start it over from the beginning.
            StopOpenAnimation(animCode);

            // Zero or negative speeds fall back to normal speed, so a stored speed of 0 or -2 both
            // play at 1.0.
            float speed = config.openAnimationSpeed > 0f ? config.openAnimationSpeed : 1.0f;
            util.StartAnimation(new AnimationMetaData
            {
                Animation = animCode,
                Code = animCode,
                AnimationSpeed = speed,
                EaseInSpeed = 1.0f,
                EaseOutSpeed = 2.0f
            });

            // The lid stays open for the effect duration, e.g. 2.5 s becomes a stop after 2500 ms;
            // with no duration nothing is scheduled and the animation only stops on the next start
            // or in CleanupAnimation.
            float dur = config.effect?.durationSeconds ?? 0f;
            if (dur > 0f)
            {
                int holdMs = (int)(dur * 1000f);
                // The key includes Pos so every chest has its own scheduled stop, and
                // CleanupAnimation cancels it with the same key.
                Services.QuestDeferred.Schedule($"lootchest-anim-{Pos}",
                    () => StopOpenAnimation(animCode), holdMs);
            }
        }

        /// <summary>
        /// No-op for an empty code or when the block has no animatable behavior.
        /// </summary>
        private void StopOpenAnimation(string animCode)
        {
            if (string.IsNullOrEmpty(animCode)) return;
            AnimUtil?.StopAnimation(animCode);
        }

        /// <summary>
        /// Client-only teardown when the block is removed: the particle tick and finale, the
        /// scheduled animation stop, the running animation and the loop sound are all ended so no
        /// callback fires for a removed chest.
        /// </summary>
        private void CleanupAnimation()
        {
            if (!(Api?.IsClient() ?? false)) return;
            StopClientParticles();
            Services.QuestDeferred.Cancel($"lootchest-anim-{Pos}");
            if (!string.IsNullOrEmpty(currentAnimCode))
            {
                StopOpenAnimation(currentAnimCode);
                currentAnimCode = null;
            }
            StopClientLoopSound();
        }

        /// <summary>
        /// Starts as a default config so code that reads config before any load sees empty entries
        /// instead of null.
        /// </summary>
        protected LootChestConfig config = new LootChestConfig();

        /// <summary>
        /// Maps PlayerUID to the Unix second at which that player may open again; keys ignore case;
        /// RegisterOpen fills it only in PerPlayer mode and CanOpen reads it only there.
        /// </summary>
        protected Dictionary<string, long> playerCooldowns = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// PlayerUIDs that have opened this chest; written in PerPlayer and
        /// PerPlayerOnceGlobalCooldown modes and read to enforce one open per player.
        /// </summary>
        protected Dictionary<string, bool> playerOpened = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unix second until which nobody may open; written by Global and
        /// PerPlayerOnceGlobalCooldown modes.
        /// </summary>
        protected long globalCooldownUntil;
        /// <summary>
        /// Set by the first open in Global mode and blocks everyone afterwards when oneTime is on.
        /// </summary>
        protected bool globalOpened;

        /// <summary>
        /// Tree attribute keys for the persisted state; FromTreeAttributes only treats a chest as
        /// loaded when one of these keys is present, so renaming them makes saved chests reload
        /// their config from block attributes.
        /// </summary>
        private const string AttrConfig = "brinevan:lootchest:config";
        private const string AttrPlayerCooldowns = "brinevan:lootchest:pcooldowns";
        private const string AttrGlobalCooldown = "brinevan:lootchest:gcooldown";
        private const string AttrPlayerOpened = "brinevan:lootchest:popened";
        private const string AttrGlobalOpened = "brinevan:lootchest:gopened";

        /// <summary>
        /// Packet ids shared by both sides: 2000 carries the config from server to client to open
        /// the dialog, 2001 carries an edited config from client to server, and 2002 tells the
        /// client to start the open effect.
        /// </summary>
        internal const int PacketOpenConfig = 2000;
        internal const int PacketSaveConfig = 2001;
        internal const int PacketOpenEffect = 2002;

        /// <summary>
        /// Server effect state: the tick listener id (0 means none is registered), seconds elapsed
        /// since the pending open, the target duration, and the one player still waiting for loot.
        /// </summary>
        protected long effectTickId;
        protected float effectElapsed;
        protected float effectDuration;
        protected IPlayer pendingLootPlayer;

        /// <summary>
        /// Client config dialog; at most one is kept, and it is disposed and cleared when it
        /// closes.
        /// </summary>
        private LootChestConfigGui dlg;
        public LootChestConfig Config => config;
        /// <summary>
        /// True once config came from the saved tree or from block attributes, so OnBlockPlaced
        /// does not overwrite a config that was already loaded.
        /// </summary>
        private bool _loadedFromTree;

        #region Effect helpers

        /// <summary>
        /// Client-only effect state: the looping open sound, the 50 ms particle tick listener, and
        /// elapsed and total seconds of the particle run.
        /// </summary>
        private ILoadedSound openingLoopSound;
        private long clientFxTickId;
        private float clientFxElapsed;
        private float clientFxDuration;
        private readonly Random fxRand = new Random();

        /// <summary>
        /// Particle origin is the block centre on X and Z at a height picked by the "body" variant:
        /// 0.95 for ashdaub and bluedaub, 0.62 for leather, and 0.58 for any other or a missing
        /// variant.
        /// </summary>
        private Vec3d FxOrigin()
        {
            string body = Block?.Variant?["body"] ?? "";
            double by = (body == "ashdaub" || body == "bluedaub") ? 0.95
                      : (body == "leather" ? 0.62 : 0.58);
            return Pos.ToVec3d().Add(0.5, by, 0.5);
        }

        /// <summary>
        /// Moves each RGB channel of the configured color toward white by lighten and uses the
        /// given alpha instead of the configured one; with the default color and lighten 0.5, red
        /// stays 255, green 200 becomes 227 and blue 100 becomes 177.
        /// </summary>
        private int FxColor(float lighten = 0f, int alpha = 255)
        {
            var pc = config.effect?.particleColor ?? new[] { 255, 200, 100, 255 };
            int r = pc[0] + (int)((255 - pc[0]) * lighten);
            int g = pc[1] + (int)((255 - pc[1]) * lighten);
            int b = pc[2] + (int)((255 - pc[2]) * lighten);
            return ColorUtil.ToRgba(alpha, Math.Min(255, r), Math.Min(255, g), Math.Min(255, b));
        }

        /// <summary>
        /// Lowercased particle style, "glow" when no effect or type is configured; the effect code
        /// compares it against "sparks", "portal" and "smoke".
        /// </summary>
        private string FxStyle() => config.effect?.particleType?.ToLowerInvariant() ?? "glow";


        /// <summary>
        /// Spawns exactly qty quad particles inside the box min to min+add with velocities from
        /// vMin to vMin+vAdd; fade drops opacity linearly by 255 over the lifetime, shrink takes
        /// 90% of sMax off the size, and glow goes into the vertex flags.
        /// </summary>
        private void Fx(ICoreClientAPI capi, int qty, int color, Vec3d min, Vec3d add,
                        Vec3f vMin, Vec3f vAdd, float life, float gravity,
                        float sMin, float sMax, bool fade = true, bool shrink = false,
                        byte glow = 220, bool selfProp = false)
        {
            var pp = new SimpleParticleProperties(qty, qty, color, min, min.AddCopy(add),
                vMin, vMin.AddCopy(vAdd), life, gravity, sMin, sMax, EnumParticleModel.Quad)
            {
                WithTerrainCollision = false,
                VertexFlags = glow,
                SelfPropelled = selfProp
            };
            if (fade) pp.OpacityEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -255f);
            if (shrink) pp.SizeEvolve = new EvolvingNatFloat(EnumTransformFunction.LINEAR, -sMax * 0.9f);
            capi.World.SpawnParticles(pp);
        }

        /// <summary>
        /// Emits n single particles around the origin at even angles, each jittered by up to 0.4 of
        /// a slot, starting 0.12 out and moving outward at speed with the given upward velocity;
        /// with n = 4 the angles are about 0, 90, 180 and 270 degrees plus up to 36 degrees.
        /// </summary>
        private void FxRing(ICoreClientAPI capi, Vec3d o, int n, float speed, float life,
                            float size, float up, float gravity, int color)
        {
            for (int i = 0; i < n; i++)
            {
                double ang = ((i + fxRand.NextDouble() * 0.4) / n) * Math.PI * 2;
                float vx = (float)Math.Cos(ang) * speed;
                float vz = (float)Math.Sin(ang) * speed;
                Fx(capi, 1, color,
                    o.AddCopy(Math.Cos(ang) * 0.12, 0, Math.Sin(ang) * 0.12),
                    new Vec3d(0.02, 0.02, 0.02),
                    new Vec3f(vx, up, vz), new Vec3f(0.1f, 0.2f, 0.1f),
                    life, gravity, size, size * 1.4f, true, true);
            }
        }

        /// <summary>
        /// Starts the client particle run: it ends any earlier run, fires an opening burst, then
        /// ticks every 50 ms until the finale; the duration is at least 0.6 s and 2 s when no
        /// effect is configured, so a configured 0.2 s still runs for 600 ms.
        /// </summary>
        private void StartClientParticles()
        {
            var capi = Api as ICoreClientAPI;
            if (capi == null) return;

            StopClientParticles();
            clientFxElapsed = 0f;
            clientFxDuration = Math.Max(0.6f, config.effect?.durationSeconds ?? 2.0f);

            var o = FxOrigin();
            string style = FxStyle();

            // The opening ring uses 30 particles for the sparks style and 22 for the others.
            FxRing(capi, o, style == "sparks" ? 30 : 22, 1.5f, 0.7f, 0.1f, 0.5f, 0.25f,
                FxColor(0.35f, 255));
            Fx(capi, 5, FxColor(0.2f, 150), o.AddCopy(-0.15, -0.05, -0.15),
                new Vec3d(0.3, 0.1, 0.3), new Vec3f(-0.1f, 0.25f, -0.1f), new Vec3f(0.2f, 0.4f, 0.2f),
                1.0f, -0.05f, 0.5f, 0.9f, true, false, 200);
            // The haze uses a fixed color instead of the configured one and spreads over most of
            // the block footprint measured from Pos, not from FxOrigin.
            Fx(capi, 6, ColorUtil.ToRgba(110, 170, 160, 150), Pos.ToVec3d().AddCopy(0.15, 0.45, 0.15),
                new Vec3d(0.7, 0.2, 0.7), new Vec3f(-0.15f, 0.15f, -0.15f), new Vec3f(0.3f, 0.2f, 0.3f),
                1.3f, -0.02f, 0.3f, 0.6f, true, false, 0);

            clientFxTickId = RegisterGameTickListener(OnClientFxTick, 50);
            int finaleMs = (int)(clientFxDuration * 1000f);
            // The finale callback spawns the finale and also stops the tick, so the run ends even
            // without any other stop call.
            Services.QuestDeferred.Schedule($"lootchest-fxfinale-{Pos}", () =>
            {
                FxFinale();
                StopClientParticles();
            }, finaleMs);
        }

        /// <summary>
        /// Can be called repeatedly: a zero id means no listener is registered, and the finale is
        /// cancelled by its per-position key only on the client.
        /// </summary>
        private void StopClientParticles()
        {
            if (clientFxTickId != 0)
            {
                UnregisterGameTickListener(clientFxTickId);
                clientFxTickId = 0;
            }
            if (Api?.IsClient() ?? false) Services.QuestDeferred.Cancel($"lootchest-fxfinale-{Pos}");
        }

        /// <summary>
        /// Each tick t goes from 0 to 1 over the run and rate grows from 0.35 to 1.0, so every
        /// emitter below gets denser as the effect nears its finale.
        /// </summary>
        private void OnClientFxTick(float dt)
        {
            var capi = Api as ICoreClientAPI;
            if (capi == null) return;

            clientFxElapsed += dt;
            float t = Math.Min(1f, clientFxElapsed / clientFxDuration);
            var o = FxOrigin();
            string style = FxStyle();

            float rate = 0.35f + 0.65f * t;
            int burst = style == "sparks" ? 1 : 2;
            for (int i = 0; i < burst; i++)
            {
                // Inward motes start on a ring 0.9 to 1.4 blocks out with a height offset from
                // -0.1 to 0.9, and get a velocity that carries them to 0.1 above the origin in
                // their 0.9 s life with no gravity; a start 1.2 blocks east gives vx of about
                // -1.33.
                if (fxRand.NextDouble() > rate) continue;
                double ang = fxRand.NextDouble() * Math.PI * 2;
                double r = 0.9 + fxRand.NextDouble() * 0.5;
                double yOff = -0.1 + fxRand.NextDouble() * 1.0;
                var start = o.AddCopy(Math.Cos(ang) * r, yOff, Math.Sin(ang) * r);

                float life = 0.9f;
                var vel = new Vec3f(
                    (float)(o.X - start.X) / life,
                    (float)(o.Y + 0.1 - start.Y) / life,
                    (float)(o.Z - start.Z) / life);
                Fx(capi, 1, FxColor(0.15f + 0.4f * (float)fxRand.NextDouble()), start,
                    new Vec3d(0.02, 0.02, 0.02), vel, new Vec3f(0.05f, 0.05f, 0.05f),
                    life, 0f, 0.07f, 0.12f, true, true, 255, selfProp: true);
            }

            // The swirl angle advances 7 radians per second, with 3 evenly spaced emitters for the
            // portal style and 2 otherwise; the radius widens from 0.12 to 0.22 as t rises, and
            // the (-sin, cos) velocity is tangent to the circle so the particles spiral upward.
            double gang = clientFxElapsed * 7.0;
            int g = style == "portal" ? 3 : 2;
            for (int i = 0; i < g; i++)
            {
                double a = gang + i * Math.PI * 2 / g;
                double rr = 0.12 + 0.1 * t;
                var p = o.AddCopy(Math.Cos(a) * rr, 0, Math.Sin(a) * rr);
                float up = style == "smoke" ? 0.45f : 0.8f;
                var v = new Vec3f((float)(-Math.Sin(a)) * 0.35f,
                                  up * (0.8f + 0.5f * rate),
                                  (float)Math.Cos(a) * 0.35f);
                // The smoke style emits slower, larger, dim grey puffs in place of the colored
                // motes.
                if (style == "smoke")
                    Fx(capi, 1, ColorUtil.ToRgba(130, 150, 140, 135), p, new Vec3d(0.06, 0.02, 0.06), v,
                        new Vec3f(0.1f, 0.15f, 0.1f), 1.8f, -0.02f, 0.35f, 0.7f, true, false, 40);
                else
                    Fx(capi, 1, FxColor(0.25f), p, new Vec3d(0.02, 0.02, 0.02), v,
                        new Vec3f(0.05f, 0.1f, 0.05f), 1.2f, -0.05f, 0.09f, 0.15f, true, true, 255, selfProp: true);
            }

            // An occasional small fountain with chance 0.35 times rate; its positive gravity makes
            // the particles fall back.
            if (fxRand.NextDouble() < 0.35 * rate)
                Fx(capi, 2, FxColor(0.6f, 255), o.AddCopy(-0.25, 0, -0.25), new Vec3d(0.5, 0.1, 0.5),
                    new Vec3f(-0.1f, 0.5f, -0.1f), new Vec3f(0.2f, 0.4f, 0.2f),
                    0.7f, 0.5f, 0.05f, 0.09f, true, true, 255);
        }

        /// <summary>
        /// Closing burst when the run ends: a brief flash, a fast wide ring, a slower taller ring,
        /// an upward spark spray of 36 for the sparks style or 28 otherwise, and a soft haze.
        /// </summary>
        private void FxFinale()
        {
            var capi = Api as ICoreClientAPI;
            if (capi == null) return;
            var o = FxOrigin();
            string style = FxStyle();

            Fx(capi, 3, FxColor(0.5f, 190), o.AddCopy(-0.2, -0.1, -0.2), new Vec3d(0.4, 0.2, 0.4),
                new Vec3f(0, 0.05f, 0), new Vec3f(0, 0.1f, 0), 0.4f, 0f, 1.1f, 1.6f, true, false, 255);

            FxRing(capi, o, 36, 2.6f, 0.65f, 0.11f, 0.3f, 0.2f, FxColor(0.4f, 255));
            FxRing(capi, o, 18, 1.4f, 0.9f, 0.14f, 0.9f, 0.4f, FxColor(0.1f, 255));

            Fx(capi, style == "sparks" ? 36 : 28, FxColor(0.45f), o.AddCopy(-0.1, 0, -0.1), new Vec3d(0.2, 0.1, 0.2),
                new Vec3f(-0.5f, 1.8f, -0.5f), new Vec3f(1f, 1.4f, 1f), 1.2f, 0.7f, 0.06f, 0.13f, true, true, 255);
            Fx(capi, 6, ColorUtil.ToRgba(90, 190, 180, 160), o.AddCopy(-0.2, 0, -0.2), new Vec3d(0.4, 0.1, 0.4),
                new Vec3f(-0.15f, 0.3f, -0.15f), new Vec3f(0.3f, 0.4f, 0.3f), 1.6f, -0.03f, 0.3f, 0.6f, true, false, 60);
        }

        #endregion

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            InitializeAnimation(api);

            // The tick listener is registered here only if the config already holds a positive effect
            // duration when the entity initializes. The delayed loot path in TryOpen depends on
            // this listener to run, so TryOpen registers it when it is missing.
            if (api.IsServer() && config.effect?.durationSeconds > 0)
            {
                effectTickId = RegisterGameTickListener(OnEffectTick, 100, 0);
            }
        }

        /// <summary>
        /// The server effect listener is unregistered before the base removal so OnEffectTick does
        /// not run for a removed chest.
        /// </summary>
        public override void OnBlockRemoved()
        {
            if (effectTickId != 0)
            {
                Api?.Event?.UnregisterGameTickListener(effectTickId);
                effectTickId = 0;
            }
            CleanupAnimation();  // safely no-ops on server
            base.OnBlockRemoved();
        }

        /// <summary>
        /// Server side only: reads defaults from the block's attributes unless a saved tree already
        /// supplied the state, then MarkDirty(true) saves and syncs the config to clients.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            if (Api?.IsServer() != true) return;
            if (!_loadedFromTree)
            {
                LoadFromBlockAttributes();
            }
            MarkDirty(true);
        }

        /// <summary>
        /// Copies the block's JSON attributes into config; a missing key gets the accessor's
        /// default (0, false or null) unless one is passed, so a missing lootMode or accessMode
        /// becomes the enum value 0.
        /// </summary>
        private void LoadFromBlockAttributes()
        {
            var attrs = Block?.Attributes;
            // Returns before _loadedFromTree is set, so a block without attributes will be read
            // again at the next placement or load.
            if (attrs == null) return;

            config.lootMode = (LootChestLootMode)attrs["lootMode"].AsInt();
            config.itemLimit = attrs["itemLimit"].AsInt();
            config.oneTime = attrs["oneTime"].AsBool();
            config.cooldownSeconds = attrs["cooldownSeconds"].AsFloat();
            config.accessMode = (LootChestAccessMode)attrs["accessMode"].AsInt();
            config.keyItemCode = attrs["keyItemCode"].AsString(null);
            config.consumeKeyItem = attrs["consumeKeyItem"].AsBool(true);
            config.achievementTriggerCode = attrs["achievementTriggerCode"].AsString(null);
            config.achievementDirectUnlock = attrs["achievementDirectUnlock"].AsString(null);
            config.openAnimation = attrs["openAnimation"].AsString("open-lid");
            config.openAnimationSpeed = attrs["openAnimationSpeed"].AsFloat(1.0f);


            // Effect settings are only touched when the attribute exists; every field falls back
            // to its current value, and particleColor is replaced only by an array with at least
            // four ints.
            var effectAttr = attrs["effect"];
            if (effectAttr != null && effectAttr.Exists)
            {
                var effect = config.effect ?? (config.effect = new LootChestEffectConfig());
                effect.sound = effectAttr["sound"].AsString(effect.sound);
                effect.openLoopSound = effectAttr["openLoopSound"].AsString(effect.openLoopSound);
                effect.openLoopSoundVolume = effectAttr["openLoopSoundVolume"].AsFloat(effect.openLoopSoundVolume);
                effect.finishSound = effectAttr["finishSound"].AsString(effect.finishSound);
                effect.particleType = effectAttr["particleType"].AsString(effect.particleType);
                effect.durationSeconds = effectAttr["durationSeconds"].AsFloat(effect.durationSeconds);
                var colorArr = effectAttr["particleColor"].AsArray<int>(null);
                if (colorArr != null && colorArr.Length >= 4)
                    effect.particleColor = colorArr;
            }

            // Entries / loot pool
            JsonObject[] entryArr = null;
            // A parse failure is logged and leaves entryArr null, so the existing entries are kept
            // instead of being cleared.
            try
            {
                entryArr = attrs["entries"]?.AsArray();
            }
            catch (Exception ex)
            {
                Api?.Logger?.Warning("[LootChest] Failed to parse entries for block '{0}': {1}", Block?.Code, ex.Message);
            }
            if (entryArr != null)
            {
                config.entries.Clear();
                foreach (var item in entryArr)
                {
                    // Each entry defaults to a stack of 1 and a weight of 1; an entry with a blank
                    // itemCode is dropped, and one that throws is logged and skipped without
                    // stopping the others.
                    if (item == null || !item.Exists) continue;
                    try
                    {
                        var entry = new LootChestEntry
                        {
                            itemCode = item["itemCode"].AsString(""),
                            minStack = item["minStack"].AsInt(1),
                            maxStack = item["maxStack"].AsInt(1),
                            weight = item["weight"].AsFloat(1f),
                        };
                        if (!string.IsNullOrWhiteSpace(entry.itemCode)) config.entries.Add(entry);
                    }
                    catch (Exception ex)
                    {
                        Api?.Logger?.Warning("[LootChest] Skipped invalid loot entry for block '{0}': {1}", Block?.Code, ex.Message);
                    }
                }
            }
            _loadedFromTree = true;
        }

        /// <summary>
        /// ToTreeAttributes always writes the config, player-opened and global-opened keys, so any
        /// tree saved by this class marks the chest as loaded even when the config bytes fail to
        /// deserialize; in that case the previous config stays.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            _loadedFromTree = tree.HasAttribute(AttrConfig) || tree.HasAttribute(AttrPlayerOpened) || tree.HasAttribute(AttrGlobalOpened);

            var data = tree.GetBytes(AttrConfig);
            if (data != null && data.Length > 0)
            {
                try
                {
                    config = LootChestConfigSerializer.FromData(SerializerUtil.Deserialize<LootChestConfigData>(data));
                }
                catch (Exception e)
                {
                    QuestLog.Warning("system/errors", "[LootChest] Failed to deserialize config: {0}", e);
                }
            }

            // A tree without any of these keys, such as one written before this class saved
            // anything, falls back to the block's attributes.
            if (!_loadedFromTree)
            {
                LoadFromBlockAttributes();
            }

            // Both maps are rebuilt from scratch so entries missing from the tree do not linger; a
            // non-long cooldown value becomes 0, which is always in the past, and a non-bool
            // opened value becomes false.
            playerCooldowns.Clear();
            var cdTree = tree.GetTreeAttribute(AttrPlayerCooldowns);
            if (cdTree != null)
            {
                foreach (var kv in cdTree)
                    playerCooldowns[kv.Key] = (kv.Value as LongAttribute)?.value ?? 0L;
            }

            playerOpened.Clear();
            var opTree = tree.GetTreeAttribute(AttrPlayerOpened);
            if (opTree != null)
            {
                foreach (var kv in opTree)
                    playerOpened[kv.Key] = (kv.Value as BoolAttribute)?.value ?? false;
            }

            globalCooldownUntil = tree.GetLongSafe(AttrGlobalCooldown, 0);
            globalOpened = tree.GetBool(AttrGlobalOpened, false);
        }

        /// <summary>
        /// Writes the serialized config, then both per-player maps as subtrees and the two global
        /// values; a serialization failure is logged and the remaining state is still written.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            var dto = LootChestConfigSerializer.ToData(config);
            try
            {
                tree.SetBytes(AttrConfig, SerializerUtil.Serialize(dto));
            }
            catch (Exception e)
            {
                QuestLog.Warning("system/errors", "[LootChest] Failed to serialize config: {0}", e);
            }

            var cdTree = new TreeAttribute();
            foreach (var kv in playerCooldowns)
                cdTree.SetLong(kv.Key, kv.Value);
            tree[AttrPlayerCooldowns] = cdTree;

            var opTree = new TreeAttribute();
            foreach (var kv in playerOpened)
                opTree.SetBool(kv.Key, kv.Value);
            tree[AttrPlayerOpened] = opTree;

            tree.SetLong(AttrGlobalCooldown, globalCooldownUntil);
            tree.SetBool(AttrGlobalOpened, globalOpened);
        }

        /// <summary>
        /// Only the server acts: a sneaking player with controlserver privilege gets the current
        /// config sent for editing instead of opening, and anyone else goes through TryOpen.
        /// </summary>
        internal void OnInteract(IPlayer byPlayer)
        {
            if (byPlayer == null) return;

            if (Api.IsServer())
            {
                var sp = byPlayer as IServerPlayer;
                if (sp == null) return;
                if (byPlayer.Entity?.Controls?.Sneak == true && sp.HasPrivilege(Privilege.controlserver))
                {
                    var dto = LootChestConfigSerializer.ToData(config);
                    (Api as ICoreServerAPI).Network.SendBlockEntityPacket(sp, Pos, PacketOpenConfig, SerializerUtil.Serialize(dto));
                }
                else
                {
                    TryOpen(byPlayer);
                }
            }
        }

        /// <summary>
        /// Client side: the config packet refreshes an already open dialog or opens a new one that
        /// disposes itself on close; the effect packet starts the client effects, which read the
        /// config copy this client received through the synced tree attributes.
        /// </summary>
        public override void OnReceivedServerPacket(int packetid, byte[] bytes)
        {
            if (packetid == PacketOpenConfig)
            {
                var dto = SerializerUtil.Deserialize<LootChestConfigData>(bytes);
                var newConfig = LootChestConfigSerializer.FromData(dto);
                if (dlg != null && dlg.IsOpened())
                {
                    dlg.UpdateFromServer(newConfig);
                }
                else
                {
                    dlg = new LootChestConfigGui(Pos, Api as ICoreClientAPI);
                    dlg.Config = newConfig;
                    dlg.TryOpen();
                    dlg.OnClosed += () =>
                    {
                        dlg?.Dispose();
                        dlg = null;
                    };
                }
            }
            else if (packetid == PacketOpenEffect)
            {
                StartClientEffect();
            }
        }

        /// <summary>
        /// The privilege is checked again on the server because the save packet comes from a
        /// client; the received config replaces the whole config, and MarkDirty(true) saves it and
        /// syncs it to clients.
        /// </summary>
        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] bytes)
        {
            var sp = fromPlayer as IServerPlayer;
            if (sp == null) return;

            if (packetid == PacketSaveConfig)
            {
                if (!sp.HasPrivilege(Privilege.controlserver)) return;
                var dto = SerializerUtil.Deserialize<LootChestConfigData>(bytes);
                config = LootChestConfigSerializer.FromData(dto);
                MarkDirty(true);
            }
        }

        /// <summary>
        /// Runs every 100 ms on the server but only counts time while a player is pending; with a 2
        /// s duration the loot is granted on about the twentieth tick, and the listener stays
        /// registered for later opens.
        /// </summary>
        private void OnEffectTick(float dt)
        {
            if (Api?.IsServer() != true) return;
            if (pendingLootPlayer == null) return;

            effectElapsed += dt;
            if (effectElapsed >= effectDuration)
            {
                // The pending fields are cleared before granting so a new open that arrives
                // afterwards starts its own wait.
                var player = pendingLootPlayer;
                pendingLootPlayer = null;
                effectElapsed = 0f;

                PlayFinishSound(Api as ICoreServerAPI);
                GrantLoot(player);
            }
        }

        /// <summary>
        /// Packs the configured RGBA into one int with red in the highest byte, so the default
        /// color becomes 0xFFC864FF, and picks a builder by style; an unknown or missing type
        /// spawns nothing.
        /// </summary>
        private void SpawnServerParticles()
        {
            var sapi = Api as ICoreServerAPI;
            if (sapi == null) return;

            var pos = Pos.ToVec3d().Add(0.5, 0.5, 0.5);
            var color = config.effect?.particleColor ?? new[] { 255, 200, 100, 255 };
            int colorInt = (color[0] << 24) | (color[1] << 16) | (color[2] << 8) | color[3];

            switch (config.effect?.particleType?.ToLowerInvariant())
            {
                case "glow": SpawnGlowParticles(sapi, pos, colorInt); break;
                case "smoke": SpawnSmokeParticles(sapi, pos, colorInt); break;
                case "sparks": SpawnSparkParticles(sapi, pos, colorInt); break;
                case "portal": SpawnPortalParticles(sapi, pos, colorInt); break;
            }
        }

        /// <summary>
        /// Plays the finish sound at the block centre with a 16-block range; a blank finishSound
        /// plays nothing.
        /// </summary>
        private void PlayFinishSound(ICoreServerAPI sapi)
        {
            if (string.IsNullOrWhiteSpace(config.effect?.finishSound)) return;
            sapi.World.PlaySoundAt(
                new AssetLocation(config.effect.finishSound),
                Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, false, 16f, 1f);
        }

        /// <summary>
        /// Glow: few particles, velocities from (-0.2, 0.3, -0.2) to (0.2, 1.1, 0.2), and slight
        /// negative gravity so they drift upward.
        /// </summary>
        private void SpawnGlowParticles(ICoreServerAPI sapi, Vec3d pos, int color)
        {
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(3, 8)
                .Color(color)
                .Position(pos.Add(-0.3, -0.3, -0.3), pos.Add(-0.3, -0.3, -0.3) + new Vec3d(0.6, 0.6, 0.6))
                .Velocity(new Vec3f(-0.2f, 0.3f, -0.2f), new Vec3f(-0.2f, 0.3f, -0.2f) + new Vec3f(0.4f, 0.8f, 0.4f))
                .Life(1.5f)
                .Gravity(-0.05f)
                .Size(0.3f, 0.8f)
                .Build());
        }

        /// <summary>
        /// Smoke: slow, large, long-lived particles rising with velocities up to 1.5 upward.
        /// </summary>
        private void SpawnSmokeParticles(ICoreServerAPI sapi, Vec3d pos, int color)
        {
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(2, 6)
                .Color(color)
                .Position(pos.Add(-0.2, 0, -0.2), pos.Add(-0.2, 0, -0.2) + new Vec3d(0.4, 0.2, 0.4))
                .Velocity(new Vec3f(-0.1f, 0.5f, -0.1f), new Vec3f(-0.1f, 0.5f, -0.1f) + new Vec3f(0.2f, 1.0f, 0.2f))
                .Life(2.0f)
                .Gravity(-0.02f)
                .Size(0.5f, 1.2f)
                .Build());
        }

        /// <summary>
        /// Sparks: many small, short-lived particles with velocities from -1 to 1 on every axis and
        /// slight gravity.
        /// </summary>
        private void SpawnSparkParticles(ICoreServerAPI sapi, Vec3d pos, int color)
        {
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(5, 15)
                .Color(color)
                .Position(pos.Add(-0.1, -0.1, -0.1), pos.Add(-0.1, -0.1, -0.1) + new Vec3d(0.2, 0.2, 0.2))
                .Velocity(new Vec3f(-1f, -1f, -1f), new Vec3f(-1f, -1f, -1f) + new Vec3f(2f, 2f, 2f))
                .Life(0.5f)
                .Gravity(0.1f)
                .Size(0.1f, 0.3f)
                .Build());
        }

        /// <summary>
        /// Portal: medium particles with no gravity and velocities from (-0.5, 0.5, -0.5) to (0.5,
        /// 2.0, 0.5).
        /// </summary>
        private void SpawnPortalParticles(ICoreServerAPI sapi, Vec3d pos, int color)
        {
            sapi.World.SpawnParticles(new ParticleEffectBuilder()
                .Count(4, 12)
                .Color(color)
                .Position(pos.Add(-0.4, -0.4, -0.4), pos.Add(-0.4, -0.4, -0.4) + new Vec3d(0.8, 0.8, 0.8))
                .Velocity(new Vec3f(-0.5f, 0.5f, -0.5f), new Vec3f(-0.5f, 0.5f, -0.5f) + new Vec3f(1f, 1.5f, 1f))
                .Life(1.0f)
                .Gravity(0f)
                .Size(0.2f, 0.6f)
                .Build());
        }

        /// <summary>
        /// The loop sound takes precedence over the one-shot open sound, so at most one of them
        /// plays; the animation and particles start in both cases.
        /// </summary>
        private void StartClientEffect()
        {
            var capi = Api as ICoreClientAPI;
            if (capi == null) return;

            if (!string.IsNullOrWhiteSpace(config.effect?.openLoopSound))
            {
                PlayOpeningLoopSound(capi);
            }
            else if (!string.IsNullOrWhiteSpace(config.effect?.sound))
            {
                capi.World.PlaySoundAt(
                    new AssetLocation(config.effect.sound),
                    Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, false, 8f, 1f);
            }

            StartOpenAnimation();
            StartClientParticles();
        }

        /// <summary>
        /// Any earlier loop is stopped first; the new one starts silent and fades to the configured
        /// volume over 0.2 s, then is stopped after the effect duration, or only at the next open
        /// or cleanup when no duration is set.
        /// </summary>
        private void PlayOpeningLoopSound(ICoreClientAPI capi)
        {
            StopClientLoopSound();
            openingLoopSound = capi.World.LoadSound(new SoundParams
            {
                Location = new AssetLocation(config.effect.openLoopSound),
                ShouldLoop = true,
                Position = Pos.ToVec3f().Add(0.5f, 0.5f, 0.5f),
                DisposeOnFinish = false,
                Volume = 0f,
                Pitch = 1,
                Range = 12,
                SoundType = EnumSoundType.Ambient
            });
            openingLoopSound?.Start();
            openingLoopSound?.FadeTo(config.effect.openLoopSoundVolume, 0.2f, s => { });

            float dur = config.effect?.durationSeconds ?? 0f;
            if (dur > 0f)
            {
                Services.QuestDeferred.Schedule($"lootchest-loopsound-{Pos}", StopClientLoopSound, (int)(dur * 1000f));
            }
        }

        /// <summary>
        /// The field is cleared before the fade so a new loop can start while the old one fades
        /// over 0.3 s and is disposed when the fade ends.
        /// </summary>
        private void StopClientLoopSound()
        {
            if (Api?.IsClient() ?? false)
            {
                Services.QuestDeferred.Cancel($"lootchest-loopsound-{Pos}");
            }
            if (openingLoopSound == null) return;
            var snd = openingLoopSound;
            openingLoopSound = null;
            snd.FadeOut(0.3f, s => s.Dispose());
        }

        /// <summary>
        /// The order matters: access is checked before the key so a denied player keeps their key,
        /// the key is consumed before the open is recorded, and the open is recorded before any
        /// loot is granted.
        /// </summary>
        private void TryOpen(IPlayer byPlayer)
        {
            var sp = byPlayer as IServerPlayer;
            if (sp == null) return;
            var sapi = Api as ICoreServerAPI;
            if (sapi == null) return;

            if (!CanOpen(sp, out var denyReason))
            {

                // A null or empty reason denies silently.
                if (!string.IsNullOrEmpty(denyReason))
                    sapi.SendMessage(sp, GlobalConstants.InfoLogChatGroup, denyReason, EnumChatType.Notification);
                return;
            }


            // Only the hotbar is searched for the key; see HasKeyItem.
            if (!string.IsNullOrWhiteSpace(config.keyItemCode))
            {
                if (!HasKeyItem(byPlayer))
                {
                    sapi.SendMessage(sp, GlobalConstants.InfoLogChatGroup,
                        LocalizationUtils.GetL(sp?.LanguageCode ?? Lang.CurrentLocale, "brinevan:lootchest-needs-key"), EnumChatType.Notification);
                    return;
                }
                if (config.consumeKeyItem)
                    ConsumeKeyItem(byPlayer);
            }

            // Recording the open here starts the cooldown at open time, not at grant time, so a
            // player cannot open again while the effect is still running.
            RegisterOpen(sp);
            MarkDirty(true);


            if (config.effect != null && config.effect.durationSeconds > 0)
            {
                // This holds a single pending player. A second open during the effect grants the
                // first player's loot at once, then replaces them, and the timer restarts from zero.
                if (pendingLootPlayer != null) GrantLoot(pendingLootPlayer);
                pendingLootPlayer = byPlayer;
                effectElapsed = 0f;
                effectDuration = config.effect.durationSeconds;
                if (effectTickId == 0) effectTickId = RegisterGameTickListener(OnEffectTick, 100, 0);
                // The effect packet goes only to the opening player's client, so other players
                // nearby get no animation, sound or particles from this open.
                sapi.Network.SendBlockEntityPacket(sp, Pos, PacketOpenEffect, Array.Empty<byte>());
            }
            else
            {
                GrantLoot(byPlayer);
            }
        }

        #region Access helpers

        /// <summary>
        /// Times are compared in whole UTC Unix seconds; an accessMode outside the three cases is
        /// always allowed.
        /// </summary>
        private bool CanOpen(IServerPlayer sp, out string denyReason)
        {
            denyReason = null;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            switch (config.accessMode)
            {
                case LootChestAccessMode.PerPlayer:
                    {


                        // PerPlayer: oneTime blocks a player who has opened before, and the
                        // cooldown is tracked per UID.
                        if (config.oneTime && playerOpened.GetValueOrDefault(sp.PlayerUID))
                        {
                            denyReason = LocalizationUtils.GetL(sp?.LanguageCode ?? Lang.CurrentLocale, "brinevan:lootchest-already-opened");
                            return false;
                        }
                        // Requiring cooldownSeconds > 0 means stored unlock times are ignored once
                        // the cooldown is set to zero; with an unlock at 1000 and now at 970, the
                        // message gets 30 seconds.
                        if (config.cooldownSeconds > 0 && playerCooldowns.TryGetValue(sp.PlayerUID, out var unlock) && now < unlock)
                        {
                            int remaining = (int)(unlock - now);
                            denyReason = LocalizationUtils.GetL(sp?.LanguageCode ?? Lang.CurrentLocale, "brinevan:lootchest-cooldown", remaining);
                            return false;
                        }
                        break;
                    }

                case LootChestAccessMode.Global:
                    {

                        // Global: with oneTime the first open blocks everyone, and the cooldown is
                        // shared by all players.
                        if (config.oneTime && globalOpened)
                        {
                            denyReason = LocalizationUtils.GetL(sp?.LanguageCode ?? Lang.CurrentLocale, "brinevan:lootchest-already-opened");
                            return false;
                        }
                        if (config.cooldownSeconds > 0 && now < globalCooldownUntil)
                        {
                            int remaining = (int)(globalCooldownUntil - now);
                            denyReason = LocalizationUtils.GetL(sp?.LanguageCode ?? Lang.CurrentLocale, "brinevan:lootchest-cooldown", remaining);
                            return false;
                        }
                        break;
                    }

                case LootChestAccessMode.PerPlayerOnceGlobalCooldown:
                    {

                        // This mode ignores the oneTime flag: every player may open once, and
                        // opens by all players share one cooldown.
                        if (playerOpened.GetValueOrDefault(sp.PlayerUID))
                        {
                            denyReason = LocalizationUtils.GetL(sp?.LanguageCode ?? Lang.CurrentLocale, "brinevan:lootchest-already-opened");
                            return false;
                        }
                        if (config.cooldownSeconds > 0 && now < globalCooldownUntil)
                        {
                            int remaining = (int)(globalCooldownUntil - now);
                            denyReason = LocalizationUtils.GetL(sp?.LanguageCode ?? Lang.CurrentLocale, "brinevan:lootchest-cooldown", remaining);
                            return false;
                        }
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// The cooldown is truncated to whole seconds, so 90.7 s gives now + 90; with a cooldown of
        /// 0 the unlock is now, which CanOpen never checks.
        /// </summary>
        private void RegisterOpen(IServerPlayer sp)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long nextUnlock = now + (long)config.cooldownSeconds;

            switch (config.accessMode)
            {
                case LootChestAccessMode.PerPlayer:
                    {
                        // Opened is recorded even when oneTime is off, so turning oneTime on later
                        // blocks players who already opened.
                        playerOpened[sp.PlayerUID] = true;
                        playerCooldowns[sp.PlayerUID] = nextUnlock;
                        break;
                    }

                case LootChestAccessMode.Global:
                    {
                        globalOpened = true;
                        globalCooldownUntil = nextUnlock;
                        break;
                    }

                case LootChestAccessMode.PerPlayerOnceGlobalCooldown:
                    {
                        playerOpened[sp.PlayerUID] = true;
                        globalCooldownUntil = nextUnlock;
                        break;
                    }
            }
        }

        #endregion

        #region Key item helpers

        /// <summary>
        /// Only hotbar slots are searched; a key elsewhere in the inventory does not count.
        /// </summary>
        private bool HasKeyItem(IPlayer player)
        {
            var inv = player.InventoryManager;
            if (inv == null) return false;

            foreach (var slot in inv.GetHotbarInventory())
            {
                if (slot?.Itemstack == null) continue;
                if (MatchesKeyItem(slot.Itemstack)) return true;
            }
            return false;
        }

        /// <summary>
        /// Takes one item from the first matching hotbar slot only, then marks that slot dirty so
        /// the change reaches the player.
        /// </summary>
        private void ConsumeKeyItem(IPlayer player)
        {
            var inv = player.InventoryManager;
            if (inv == null) return;

            foreach (var slot in inv.GetHotbarInventory())
            {
                if (slot?.Itemstack == null) continue;
                if (MatchesKeyItem(slot.Itemstack))
                {
                    slot.TakeOut(1);
                    slot.MarkDirty();
                    break;
                }
            }
        }

        /// <summary>
        /// Compares the collectible's short code string without regard to case; that string drops
        /// the domain for the default "game" domain, so keyItemCode should be written the same way.
        /// </summary>
        private bool MatchesKeyItem(ItemStack stack)
        {
            return stack?.Collectible?.Code != null
                && stack.Collectible.Code.ToShortString().Equals(config.keyItemCode, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Loot granting

        /// <summary>
        /// An empty roll sends a message and skips the achievements; otherwise Direct mode gives
        /// stacks to the player or drops them one block above the chest, Chest mode spawns them as
        /// item entities at 0.8 above it, and any other lootMode value spawns nothing but still
        /// fires the achievements.
        /// </summary>
        internal void GrantLoot(IPlayer player)
        {
            var sp = player as IServerPlayer;
            if (sp == null) return;
            var sapi = Api as ICoreServerAPI;
            if (sapi == null) return;

            var drops = GenerateLoot(sapi);
            if (drops.Count == 0)
            {
                sapi.SendMessage(sp, GlobalConstants.InfoLogChatGroup,
                    LocalizationUtils.GetL(sp?.LanguageCode ?? Lang.CurrentLocale, "brinevan:lootchest-empty"), EnumChatType.Notification);
                return;
            }


            if (config.lootMode == LootChestLootMode.Direct)
            {
                foreach (var stack in drops)
                {
                    player.TryGiveOrDrop(stack, sapi.World, Pos.ToVec3d().Add(0.5, 1.0, 0.5));
                }
                sapi.SendMessage(sp, GlobalConstants.InfoLogChatGroup,
                    LocalizationUtils.GetL(sp?.LanguageCode ?? Lang.CurrentLocale, "brinevan:lootchest-received", drops.Count), EnumChatType.Notification);
            }
            else if (config.lootMode == LootChestLootMode.Chest)
            {
                foreach (var stack in drops)
                {
                    sapi.World.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 0.8, 0.5));
                }
                sapi.SendMessage(sp, GlobalConstants.InfoLogChatGroup,
                    LocalizationUtils.GetL(sp?.LanguageCode ?? Lang.CurrentLocale, "brinevan:lootchest-dropped", drops.Count), EnumChatType.Notification);
            }


            FireAchievements(sp, sapi);
        }

        /// <summary>
        /// An itemLimit of 0 or less allows up to every entry, e.g. 5 entries and itemLimit 0 give
        /// maxPick 5; negative weights are clamped to zero before picking, and entries whose codes
        /// do not resolve are left out, so the result can be shorter than maxPick.
        /// </summary>
        private List<ItemStack> GenerateLoot(ICoreServerAPI sapi)
        {
            var result = new List<ItemStack>();
            if (config.entries == null || config.entries.Count == 0) return result;

            int maxPick = config.itemLimit > 0 ? config.itemLimit : config.entries.Count;
            var picked = WeightedRandom.PickDistinct(
                config.entries, e => Math.Max(0f, e.weight), sapi.World.Rand, maxPick);

            foreach (var entry in picked)
            {
                var stack = ResolveItem(sapi, entry);
                if (stack != null) result.Add(stack);
            }
            return result;
        }

        /// <summary>
        /// The code is looked up as an item first and then as a block; the quantity is drawn
        /// uniformly from minStack to maxStack inclusive, so 2 and 5 call Next(2, 6) and yield 2 to
        /// 5, while a maxStack not above minStack always gives minStack.
        /// </summary>
        private ItemStack ResolveItem(ICoreServerAPI sapi, LootChestEntry entry)
        {
            var code = new AssetLocation(entry.itemCode);
            var item = sapi.World.GetItem(code);
            if (item != null)
            {
                int qty = entry.minStack;
                if (entry.maxStack > entry.minStack)
                    qty = sapi.World.Rand.Next(entry.minStack, entry.maxStack + 1);
                return new ItemStack(item, qty);
            }

            var block = sapi.World.GetBlock(code);
            if (block != null)
            {
                int qty = entry.minStack;
                if (entry.maxStack > entry.minStack)
                    qty = sapi.World.Rand.Next(entry.minStack, entry.maxStack + 1);
                return new ItemStack(block.Id, EnumItemClass.Block, qty,
                    null, sapi.World);
            }

            // An unknown code yields null, and GenerateLoot skips it.
            return null;
        }

        /// <summary>
        /// The trigger and the direct unlock each run in their own try block, so a failure in one
        /// is logged without stopping the other; the loot has already been handed out by the time
        /// these run.
        /// </summary>
        private void FireAchievements(IServerPlayer sp, ICoreServerAPI sapi)
        {
            if (!string.IsNullOrWhiteSpace(config.achievementTriggerCode))
            {
                try
                {
                    // The trigger code reaches the achievements as an interact event; the
                    // published event carries only the player, not the code.
                    var achSys = sapi.ModLoader.GetModSystem<Achievements.AchievementSystem>(true);
                    achSys?.Events?.OnInteract(sp, config.achievementTriggerCode);
                    Services.QuestEvents.Publish("lootchest", new Events.PlayerEvent
                    {
                        PlayerUid = sp.PlayerUID,
                        PlayerName = sp.PlayerName
                    });
                }
                catch (Exception e)
                {
                    QuestLog.Warning("system/errors", "[LootChest] Failed to fire achievement trigger: {0}", e);
                }
            }

            if (!string.IsNullOrWhiteSpace(config.achievementDirectUnlock))
            {
                try
                {
                    // Runs independently of the trigger code, so a chest may set either one, both
                    // or neither.
                    var achSys = sapi.ModLoader.GetModSystem<Achievements.AchievementSystem>(true);
                    achSys?.AdminUnlock(sp, config.achievementDirectUnlock, false);
                }
                catch (Exception e)
                {
                    QuestLog.Warning("system/errors", "[LootChest] Failed to direct-unlock achievement: {0}", e);
                }
            }
        }

        #endregion
    }
}
