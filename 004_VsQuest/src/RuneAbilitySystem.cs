/*
 * Runs rune-granted active abilities and auras on both the server and the client. On the server, a
 * cast request coming in on the network channel is checked against the player's current rune build
 * and mapped to an AbilityDef and context. An ability with no cast time executes at once. An
 * ability with a cast time is stored as a PendingCast, which the 100 ms OnCastTick advances until
 * it fires, repeats or is cancelled. Every phase change is broadcast as a cast-effect packet, and
 * clients turn it into sounds, animations, a cast bar, particles and jump blocking. A one-second
 * tick sends each player a HUD packet of cooldowns and charges, and resends only when its
 * signature changes or ten seconds pass. The client rebuilds a local cooldown tracker from those
 * packets to drive the radial ability menu. Per-player state is kept in dictionaries keyed by
 * player UID; these are emptied on disconnect, and all tick listeners are released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ArcanumLib.Gui.RadialMenu;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using ArcanumLib.Particles;
using ArcanumLib.Network;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Services;
using Cairo;

namespace VsQuest
{
    /// <summary>
    /// ShouldLoad returns true, so one instance exists per side. Server-only fields (sapi,
    /// serverCh, pending casts, HUD caches) and client-only fields (capi, clientCh, HUD widgets,
    /// cast sounds, trail state) share this class, and each side only fills its own half.
    /// </summary>
    public class RuneAbilitySystem : ModSystem
    {
        /// <summary>
        /// Records the last value given to SetHudVisible. The HUD itself receives the value
        /// directly from that method.
        /// </summary>
        bool _hudVisible = true;
        /// <summary>
        /// Game tick listener id for OnHudBroadcast. Zero means it is not registered, and Dispose
        /// uses this to decide whether to unregister.
        /// </summary>
        private long _hudBroadcastTickId;

        /// <summary>
        /// Created lazily by the first HUD packet, so it stays null until the server sends one.
        /// </summary>
        private AbilityHud _clientHud;
        private RuneCastBarHud _castBarHud;
        /// <summary>
        /// Copy of CooldownsDisabled from the latest HUD packet. While true,
        /// GetClientCooldownRemaining reports zero and both client trackers are emptied.
        /// </summary>
        private bool _clientCooldownsDisabled;

        /// <summary>
        /// Particle color taken from the last start or execute packet for the local player.
        /// OnClientCastTick uses the default cast color when this is zero.
        /// </summary>
        private int _castFlashColor;
        private long _castFlashStartMs;

        /// <summary>
        /// Cast style of the running local cast, passed to the client charge particles on every
        /// client tick.
        /// </summary>
        private string _castStyle;
        /// <summary>
        /// One looping cast sound per caster UID. StartCastSound stops any existing entry before
        /// adding a new one, so a caster never has two. This map compares keys ordinally, unlike
        /// the case-insensitive maps below.
        /// </summary>
        private readonly Dictionary<string, ILoadedSound> _castSounds = new Dictionary<string, ILoadedSound>(StringComparer.Ordinal);
        /// <summary>
        /// Deferred-callback keys for instant repeat casts, stored per player so that a new cast, a
        /// disconnect or Dispose can cancel repeats that have not fired yet.
        /// </summary>
        private readonly Dictionary<string, List<string>> _instantRepeatCallbackKeys = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Client-clock start of the local cast, set from the start packet and used with
        /// _castTimeSec to compute charge progress and the self-heal timeout.
        /// </summary>
        private long _castStartMs;
        private float _castTimeSec;
        private const float CastFlashDurationMs = 600f;
        /// <summary>
        /// Id of the 100 ms client cast listener. Zero means none is running, which keeps a second
        /// start packet from registering a duplicate.
        /// </summary>
        private long _castEffectTickId;

        /// <summary>
        /// Id of the dash trail listener. Zero means no trail is running.
        /// </summary>
        private long _dashTrailTickId;
        /// <summary>
        /// Reset on each StartDashTrail call, so a new dash extends the running trail instead of
        /// adding a second one.
        /// </summary>
        private long _dashTrailStartMs;
        private int _dashTrailColor;
        /// <summary>
        /// Length of the dash trail after its last restart. The trail stops once this much time has
        /// passed.
        /// </summary>
        private const long DashTrailDurationMs = 500;

        protected ICoreServerAPI sapi;
        protected ICoreClientAPI capi;
        protected IServerNetworkChannel serverCh;
        protected IClientNetworkChannel clientCh;
        /// <summary>
        /// Client cooldowns as total seconds plus a wall-clock start time in Unix milliseconds.
        /// Remaining time is worked out on demand, so the entry never needs updating while it
        /// counts down.
        /// </summary>
        protected readonly Dictionary<string, (int cooldownSeconds, long startTimeMs)> _clientCdTracker = new Dictionary<string, (int, long)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Current and maximum charges per ability from the HUD packet. The radial menu reads it to
        /// keep an ability on cooldown clickable while it still has charges.
        /// </summary>
        protected readonly Dictionary<string, (int currentCharges, int charges)> _clientChargesTracker = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-player nested map of long values. In this class it is only ever removed, on
        /// disconnect.
        /// </summary>
        protected readonly Dictionary<string, Dictionary<string, long>> _procCooldowns = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resolved rune builds per player. Filled lazily by GetCachedBuild and OnHudBroadcast and
        /// dropped only by InvalidateBuildCache or disconnect, so it stays stale until invalidated.
        /// </summary>
        protected readonly Dictionary<string, ResolvedRuneBuild> _cachedBuilds = new Dictionary<string, ResolvedRuneBuild>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The radial menu opened by the hotkey. While it reports itself open, further hotkey
        /// presses are swallowed.
        /// </summary>
        protected ArcanumLib.Gui.RadialMenu.RadialMenuGui _openAbilityMenu;
        /// <summary>
        /// Longest time an unchanged HUD packet goes without being resent.
        /// </summary>
        private const int HudResendIntervalMs = 10_000;
        /// <summary>
        /// Static, so it is shared by every instance in the process, server and client alike.
        /// Membership means the player's costs are refunded and cooldowns are reported as zero.
        /// </summary>
        private static readonly HashSet<string> _cooldownsDisabledPlayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Signature and Environment.TickCount64 timestamp of the last HUD packet sent to each
        /// player, used by SendHudIfChanged to suppress duplicates.
        /// </summary>
        private readonly Dictionary<string, (long signature, long lastSent)> _hudLastSent = new Dictionary<string, (long, long)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last built HUD packet per player, tied to the build object it was made from. A different
        /// build reference forces the packet to be rebuilt.
        /// </summary>
        private readonly Dictionary<string, (ResolvedRuneBuild build, AbilityHudPacket packet)> _hudPacketCache = new Dictionary<string, (ResolvedRuneBuild build, AbilityHudPacket packet)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One fixed signature used for every empty HUD send, so repeated empty packets are
        /// suppressed just like unchanged full ones.
        /// </summary>
        private const long EmptyHudSignature = long.MinValue;

        /// <summary>
        /// Set through ApplyConfig and possibly null. FailSound and AbilityNamePrefix are read
        /// through null-conditional access.
        /// </summary>
        public static RunesConfig Config { get; private set; }


        /// <summary>
        /// Maps a resolved rune ability to a definition and context, then runs it as the first link
        /// of a chain. As a result, a failure also clears the cooldown.
        /// </summary>
        private bool ExecuteResolvedAbility(IServerPlayer player, ResolvedAbility ability)
        {
            if (player?.Entity == null || ability == null) return false;
            var mapped = RuneAbilityMapper.Map(ability, player, sapi);
            var def = mapped.Item1;
            var ctx = mapped.Item2;
            if (def == null || ctx == null) return false;
            ctx.Def = def;
            return ExecuteResolvedAbility(player, def, ctx, isFirstInChain: true);
        }

        /// <summary>
        /// Shared execution path for instant casts, finished timed casts and scheduled repeats. It
        /// returns false without side effects when the AbilitySystem or the ability state cannot be
        /// found.
        /// </summary>
        private bool ExecuteResolvedAbility(IServerPlayer player, AbilityDef def, AbilityContext ctx, bool isFirstInChain)
        {
            if (player?.Entity == null || def == null || ctx == null) return false;
            var sys = sapi?.ModLoader.GetModSystem<AbilitySystem>(true);
            if (sys == null)
            {
                QuestLog.Warning("system/errors", "[RuneAbilitySystem] AbilitySystem not available for mapped ability {0}", def.Id);
                return false;
            }

            var state = sys.GetState(player.Entity, def.Id, def);
            if (state == null) return false;

            // Snapshot of the charges taken before any change, so a failed execute can restore
            // them exactly.
            int charges = state.GetCharges();
            // For a repeat link of a charged ability, one charge is added before Execute runs.
            // Example: with 2 charges the state holds 3 during the call, and a failure sets it
            // back to 2.
            if (!isFirstInChain && def.MaxCharges > 0) state.AddCharges(1);

            bool ok = sys.Execute(def, ctx);
            if (!ok)
            {
                // Only the first link clears the cooldown on failure. A cooldown started by an
                // earlier successful link of the same chain stays in place.
                state.SetCharges(charges);
                if (isFirstInChain) state.ClearCooldown();
                return false;
            }

            // Players with cooldowns disabled get charges and cooldown restored after every
            // successful execute.
            if (IsCooldownsDisabled(player.PlayerUID)) RefundAbilityCost(state, def);
            return true;
        }

        /// <summary>
        /// Tops charges up to MaxCharges and clears the cooldown, each only when the definition
        /// actually uses charges or a cooldown.
        /// </summary>
        private void RefundAbilityCost(AbilityState state, AbilityDef def)
        {
            if (def.MaxCharges > 0) state.SetCharges(def.MaxCharges);
            if (def.CooldownSeconds > 0) state.ClearCooldown();
        }

        /// <summary>
        /// Parses "r,g,b" or "r,g,b,a" decimal components into a packed RGBA int, and returns -1
        /// for empty or malformed input. Example: "255,128,0" gives alpha 255 and those three
        /// channels. Callers treat -1 as "use the default cast color".
        /// </summary>
        private static int ParseParticleColor(string colorStr)
        {
            if (string.IsNullOrWhiteSpace(colorStr)) return -1;
            var parts = colorStr.Split(',');
            if (parts.Length >= 3 && int.TryParse(parts[0], out int r) && int.TryParse(parts[1], out int g) && int.TryParse(parts[2], out int b))
            {
                // Alpha defaults to 255 when the fourth part is absent or not an integer.
                int a = parts.Length >= 4 && int.TryParse(parts[3], out int alpha) ? alpha : 255;
                return ColorUtil.ToRgba((byte)a, (byte)r, (byte)g, (byte)b);
            }
            return -1;
        }

        /// <summary>
        /// Registers one 1000 ms aura listener per player. A second call for the same UID does
        /// nothing, so auras never stack. The lambda keeps the player object it was given.
        /// </summary>
        public void StartAuras(IServerPlayer player)
        {
            if (_auraListenerIds.ContainsKey(player.PlayerUID)) return;
            long listenerId = sapi.Event.RegisterGameTickListener(dt => TickAuras(player), 1000);
            _auraListenerIds[player.PlayerUID] = listenerId;
        }

        /// <summary>
        /// Unregisters and forgets the player's aura listener. UIDs with no listener are ignored.
        /// </summary>
        public void StopAuras(string playerUid)
        {
            if (_auraListenerIds.TryGetValue(playerUid, out var listenerId))
            {
                sapi.Event.UnregisterGameTickListener(listenerId);
                _auraListenerIds.Remove(playerUid);
            }
        }

        /// <summary>
        /// Runs once a second per player and applies each aura in the cached build, scaled by core
        /// level. Level 1 uses the base values unchanged.
        /// </summary>
        void TickAuras(IServerPlayer player)
        {
            var entity = player.Entity;
            if (entity == null) return;

            var build = GetCachedBuild(player);
            // Uses the cached build, so equipment changes only affect auras after
            // InvalidateBuildCache drops the cache.
            if (build?.Auras == null || build.Auras.Count == 0) return;

            int coreLevel = build.CoreLevel;
            foreach (var aura in build.Auras)
            {
                // Linear scaling from level 1. Example: Radius 4, RadiusPerLevel 0.5, core level 3
                // gives 4 + 0.5 × 2 = 5 blocks.
                float radius = aura.Radius + aura.RadiusPerLevel * (coreLevel - 1);
                var scaledParams = new Dictionary<string, float>();
                foreach (var kvp in aura.Params)
                {
                    // Parameters with no per-level entry, or auras with no per-level map, keep
                    // their base value at every level.
                    float perLevel = aura.ParamsPerLevel == null ? 0f : aura.ParamsPerLevel.GetValueOrDefault(kvp.Key);
                    scaledParams[kvp.Key] = kvp.Value + perLevel * (coreLevel - 1);
                }

                // Matching ignores case. Null or unknown aura types are skipped silently.
                switch (aura.AuraType?.ToLowerInvariant())
                {
                    case "repulsion":
                        ApplyRepulsionAura(entity, radius, scaledParams);
                        break;
                    case "oxygendrain":
                        ApplyOxygenDrainAura(entity, radius, scaledParams);
                        break;
                    case "despair":
                        ApplyDespairAura(entity, radius, scaledParams);
                        break;
                    case "voidgrasp":
                        ApplyVoidGraspAura(entity, radius, scaledParams);
                        break;
                    case "decay":
                        ApplyDecayAura(entity, radius, scaledParams);
                        break;
                }
            }
        }

        /// <summary>
        /// Adds outward motion to every other agent in a box reaching radius blocks from the
        /// source, players included, once per aura tick. Default strength is 0.15.
        /// </summary>
        void ApplyRepulsionAura(EntityAgent source, float radius, Dictionary<string, float> p)
        {
            float pushStrength = p.GetValueOrDefault("pushStrength", 0.15f);
            foreach (var e in source.World.GetEntitiesAround(source.Pos.XYZ, radius, radius, null))
            {
                if (e == source) continue;
                if (e is EntityAgent agent)
                {
                    var dir = agent.Pos.XYZ - source.Pos.XYZ;
                    // Agents almost exactly on the source position are skipped, since they have no
                    // usable direction to be pushed in.
                    if (dir.Length() < 0.01f) continue;
                    dir.Normalize();
                    agent.Pos.Motion.Add((float)(dir.X * pushStrength), (float)(dir.Y * pushStrength), (float)(dir.Z * pushStrength));
                }
            }
        }

        /// <summary>
        /// Removes oxygen from nearby players that have a breathe behavior, clamping at zero.
        /// Non-player agents are unaffected. The default is 1 per tick.
        /// </summary>
        void ApplyOxygenDrainAura(EntityAgent source, float radius, Dictionary<string, float> p)
        {
            float drain = p.GetValueOrDefault("drain", 1f);
            foreach (var e in source.World.GetEntitiesAround(source.Pos.XYZ, radius, radius, null))
            {
                if (e == source) continue;
                if (e is EntityPlayer target)
                {
                    var breathe = target.GetBehavior<EntityBehaviorBreathe>();
                    if (breathe != null)
                    {
                        breathe.Oxygen -= drain;
                        if (breathe.Oxygen < 0f) breathe.Oxygen = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Slows nearby agents by adding slowMult − 1 to walkspeed under one fixed modifier key, so
        /// repeated ticks overwrite rather than stack. Example: the default 0.85 becomes −0.15.
        /// </summary>
        void ApplyDespairAura(EntityAgent source, float radius, Dictionary<string, float> p)
        {
            float slowMult = p.GetValueOrDefault("slowMult", 0.85f);
            foreach (var e in source.World.GetEntitiesAround(source.Pos.XYZ, radius, radius, null))
            {
                if (e == source) continue;
                if (!(e is EntityAgent agent)) continue;

                agent.Stats.Set("walkspeed", "vsquest:rune-despair", slowMult - 1f, false);
                // Removal is queued under a per-entity key with a 1600 ms delay, which is longer
                // than the 1000 ms aura tick.
                QuestDeferred.Coalesce($"rune-despair-{agent.EntityId}", () =>
                {
                    agent?.Stats?.Remove("walkspeed", "vsquest:rune-despair");
                }, 1600);
            }
        }

        /// <summary>
        /// Pulls nearby agents horizontally toward the source. Y is zeroed so that height
        /// differences neither lift nor sink them.
        /// </summary>
        void ApplyVoidGraspAura(EntityAgent source, float radius, Dictionary<string, float> p)
        {
            float pullStrength = p.GetValueOrDefault("pullStrength", 0.1f);
            foreach (var e in source.World.GetEntitiesAround(source.Pos.XYZ, radius, radius, null))
            {
                if (e == source) continue;
                if (e is EntityAgent agent)
                {
                    var dir = source.Pos.XYZ - agent.Pos.XYZ;
                    dir.Y = 0;
                    // Agents within half a block horizontally are left alone. The direction is
                    // measured without its Y part.
                    if (dir.Length() < 0.5) continue;
                    dir.Normalize();
                    agent.Pos.Motion.Add((float)(dir.X * pullStrength), 0, (float)(dir.Z * pullStrength));
                }
            }
        }

        /// <summary>
        /// Deals dps damage once per aura tick, so the value acts as damage per second. It only
        /// runs when dps is positive and the source is a player, because the damage source is built
        /// from that player.
        /// </summary>
        void ApplyDecayAura(EntityAgent source, float radius, Dictionary<string, float> p)
        {
            float dps = p.GetValueOrDefault("dps", 1f);
            if (dps <= 0f) return;
            if (!(source is EntityPlayer attacker)) return;

            foreach (var e in source.World.GetEntitiesAround(source.Pos.XYZ, radius, radius, null))
            {
                if (e == source) continue;
                if (e is EntityAgent target && target.Alive)
                {
                    // NPCs are exempt. Dead agents are skipped by the Alive check above.
                    if (AbilityConditionHelper.IsNpc(target)) continue;
                    AbilityDamage.Hit(target, ArcanumLib.Common.DamageHelper.CreatePlayer(attacker, EnumDamageType.PiercingAttack, true), dps);
                }
            }
        }

        /// <summary>
        /// Stops only the player's auras. The disconnect event handler OnPlayerDisconnect clears
        /// every other per-player map as well.
        /// </summary>
        public void OnPlayerDisconnected(IServerPlayer player)
        {
            StopAuras(player.PlayerUID);
        }

        /// <summary>
        /// Server handler for cast requests. Messages with a blank ability id are dropped before
        /// any lookup.
        /// </summary>
        void OnCastRequest(IServerPlayer fromPlayer, RuneAbilityCastMessage msg)
        {
            if (msg == null || string.IsNullOrWhiteSpace(msg.AbilityId)) return;
            CastAbility(fromPlayer, msg.AbilityId);
        }

        /// <summary>
        /// Silence is read from a boolean watched attribute on the player entity. A missing entity
        /// or attribute counts as not silenced.
        /// </summary>
        bool IsSilenced(IServerPlayer player) => player?.Entity?.WatchedAttributes?.GetBool("brinevan:silenced", false) == true;

        /// <summary>
        /// Validates and starts a cast. Returns false for rejections such as a dead player, unknown
        /// ability, silence, an existing pending cast, missing mapping or CanExecute refusing.
        /// Returns true once a timed cast is queued, or once an instant cast has been attempted,
        /// even if that attempt fizzled.
        /// </summary>
        public bool CastAbility(IServerPlayer player, string abilityId)
        {
            if (player?.Entity?.Alive != true) return false;

            var runeSys = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            var runeState = runeSys?.GetPlayerState(player);
            if (runeState == null) return false;

            // Resolves afresh instead of using _cachedBuilds, so the check always reflects the
            // player's current rune state.
            var resolved = runeSys.ResolveAbilities(runeState);
            var ability = resolved.Abilities.FirstOrDefault(a => string.Equals(a.Id, abilityId, StringComparison.OrdinalIgnoreCase));
            if (ability == null) return false;
            if (IsSilenced(player))
            {
                PlayFailSound(player.Entity);
                SendAbilityDiscovery(player, "brinevan:rune-ability-silenced");
                return false;
            }

            // Only one timed cast can be pending per player. Requests made while one is charging
            // are rejected.
            if (_pendingCasts.ContainsKey(player.PlayerUID)) return false;

            var abilitySys = sapi?.ModLoader.GetModSystem<AbilitySystem>(true);
            if (abilitySys == null) return false;
            var mapped = RuneAbilityMapper.Map(ability, player, sapi);
            var def = mapped.Item1;
            var ctx = mapped.Item2;
            if (def == null || ctx == null) return false;
            ctx.Def = def;

            var state = abilitySys.GetState(player.Entity, def.Id, def);
            if (state == null) return false;
            // For players with cooldowns disabled, charges and cooldown are reset before
            // CanExecute, so that check cannot fail on cost.
            if (IsCooldownsDisabled(player.PlayerUID))
            {
                if (def.MaxCharges > 0) state.SetCharges(def.MaxCharges);
                state.ClearCooldown();
            }

            if (!abilitySys.CanExecute(def, ctx)) return false;

            string playerUid = player.PlayerUID;
            string castSound = ResolveCastSound(ability);

            if (_pendingCasts.TryGetValue(playerUid, out var oldPending))
            {
                bool oldJump = oldPending.Resolved != null && oldPending.Resolved.Params.GetValueOrDefault("allowJumpDuringCast", 0f) > 0.5f;
                BroadcastCastEffect(oldPending.PlayerUID, oldPending.AbilityId, oldPending.AbilityType, oldPending.ParticleColor, "cancel", oldPending.CastTimeSec, nameLangKey: oldPending.NameLangKey, castStyle: oldPending.CastStyle, allowJumpDuringCast: oldJump, iconAsset: oldPending.Resolved?.IconAsset, resolved: oldPending.Resolved);
                _pendingCasts.Remove(playerUid);
            }

            // Cancels instant repeats scheduled by an earlier cast, so they do not interleave with
            // the new one.
            CancelInstantRepeatCallbacks(playerUid);

            // castCount is truncated to an int with a minimum of 1. Example: castCount 3 gives two
            // extra casts. A negative castRepeatDelayMs becomes 0.
            int repeatTotal = Math.Max(1, (int)ability.Params.GetValueOrDefault("castCount", 1f));
            int repeatDelay = Math.Max(0, (int)ability.Params.GetValueOrDefault("castRepeatDelayMs", 0f));

            // Timed path: nothing executes yet. OnCastTick fires the ability once CastTimeSec has
            // passed.
            if (ability.CastTimeSec > 0f)
            {
                // RemainingCasts counts the repeats after the first cast. NextCastStartMs of 0
                // means no repeat delay is being waited out.
                var pending = new PendingCast
                {
                    PlayerUID = playerUid,
                    Player = player,
                    AbilityId = abilityId,
                    AbilityType = ability.AbilityType,
                    ParticleColor = ability.ParticleColor,
                    CastStyle = ability.CastStyle,
                    CastTimeSec = ability.CastTimeSec,
                    StartMs = sapi.World.ElapsedMilliseconds,
                    CooldownSeconds = (int)def.CooldownSeconds,
                    NameLangKey = ability.NameLangKey,
                    Resolved = ability,
                    Def = def,
                    Ctx = ctx,
                    RemainingCasts = repeatTotal - 1,
                    CastIndex = 0,
                    RepeatDelayMs = repeatDelay,
                    NextCastStartMs = 0L
                };
                _pendingCasts[playerUid] = pending;

                // Params are floats, so any value above 0.5 counts as true.
                bool jumpDuring = ability.Params.GetValueOrDefault("allowJumpDuringCast", 0f) > 0.5f;
                BroadcastCastEffect(playerUid, abilityId, ability.AbilityType, ability.ParticleColor, "start", ability.CastTimeSec, nameLangKey: ability.NameLangKey, castStyle: ability.CastStyle, castSound: castSound, allowJumpDuringCast: jumpDuring, iconAsset: ability.IconAsset, resolved: ability);
                return true;
            }

            // Instant path: the execute packet, carrying the full cooldown, is broadcast before
            // the outcome of the execution is known.
            BroadcastCastEffect(playerUid, abilityId, ability.AbilityType, ability.ParticleColor, "execute", 0f, (int)def.CooldownSeconds, nameLangKey: ability.NameLangKey, castStyle: ability.CastStyle, iconAsset: ability.IconAsset, resolved: ability);
            bool ok = ExecuteResolvedAbility(player, def, ctx, isFirstInChain: true);
            if (!ok)
            {
                // A failed instant cast shows a fizzle and sends the no-target notification, but
                // the method still returns true.
                SpawnFizzleEffect(player.Entity.Pos.XYZ, ParseParticleColor(ability.ParticleColor));
                PlayFailSound(player.Entity);
                SendAbilityDiscovery(player, "brinevan:rune-ability-no-target");
            }
            else if (repeatTotal > 1)
            {
                // Repeats only follow a successful first cast and run through deferred callbacks,
                // not through _pendingCasts.
                ScheduleInstantRepeatCasts(player, def, ctx, repeatTotal - 1, repeatDelay);
            }
            return true;
        }

        /// <summary>
        /// Server tick, every 100 ms, for timed casts. A cast whose caster is dead, or who became
        /// silenced, is cancelled. Otherwise the tick waits out any repeat delay, spawns charge
        /// particles scaled by progress, and executes once the cast time is reached. It then either
        /// finishes the cast or re-arms it for the next repeat.
        /// </summary>
        void OnCastTick(float dt)
        {
            if (_pendingCasts.Count == 0) return;

            long nowMs = sapi.World.ElapsedMilliseconds;
            // Finished UIDs are collected here and removed after the loop, since the dictionary
            // cannot change while it is being enumerated.
            List<string> completed = new List<string>();

            foreach (var kvp in _pendingCasts)
            {
                var p = kvp.Value;
                // A dead or disconnected caster cancels the cast with no fizzle or sound, because
                // no usable entity may remain.
                if (p.Player?.Entity?.Alive != true)
                {
                    bool jumpDuringDead = p.Resolved != null && p.Resolved.Params.GetValueOrDefault("allowJumpDuringCast", 0f) > 0.5f;
                    BroadcastCastEffect(p.PlayerUID, p.AbilityId, p.AbilityType, p.ParticleColor, "cancel", p.CastTimeSec, nameLangKey: p.NameLangKey, castStyle: p.CastStyle, allowJumpDuringCast: jumpDuringDead, iconAsset: p.Resolved?.IconAsset, resolved: p.Resolved);
                    completed.Add(kvp.Key);
                    continue;
                }

                if (IsSilenced(p.Player))
                {
                    if (p.Resolved != null)
                    {
                        bool jumpDuring = p.Resolved.Params.GetValueOrDefault("allowJumpDuringCast", 0f) > 0.5f;
                        BroadcastCastEffect(p.PlayerUID, p.AbilityId, p.AbilityType, p.ParticleColor, "cancel", p.CastTimeSec, nameLangKey: p.NameLangKey, castStyle: p.CastStyle, allowJumpDuringCast: jumpDuring, iconAsset: p.Resolved?.IconAsset, resolved: p.Resolved);
                    }
                    if (p.Player?.Entity != null)
                    {
                        SpawnFizzleEffect(p.Player.Entity.Pos.XYZ, ParseParticleColor(p.ParticleColor));
                        PlayFailSound(p.Player.Entity);
                        SendAbilityDiscovery(p.Player, "brinevan:rune-ability-silenced");
                    }
                    completed.Add(kvp.Key);
                    continue;
                }

                // During a repeat delay the cast is skipped entirely, with no particles and no
                // progress.
                if (p.NextCastStartMs > 0L && nowMs < p.NextCastStartMs) continue;
                // Once the delay has passed, the clock restarts and a new start packet is sent, so
                // clients show a fresh cast bar for the repeat.
                if (p.NextCastStartMs > 0L)
                {
                    p.NextCastStartMs = 0L;
                    p.StartMs = nowMs;
                    bool jumpDuring2 = p.Resolved != null && p.Resolved.Params.GetValueOrDefault("allowJumpDuringCast", 0f) > 0.5f;
                    string castSound2 = p.Resolved != null ? ResolveCastSound(p.Resolved) : ResolveCastSound(p.AbilityType);
                    BroadcastCastEffect(p.PlayerUID, p.AbilityId, p.AbilityType, p.ParticleColor, "start", p.CastTimeSec, nameLangKey: p.NameLangKey, castStyle: p.CastStyle, castSound: castSound2, allowJumpDuringCast: jumpDuring2, iconAsset: p.Resolved?.IconAsset, resolved: p.Resolved);
                }

                long elapsedMs = nowMs - p.StartMs;
                // Example: CastTimeSec 1.5 gives castMs 1500. At 600 ms elapsed, progress is 0.4.
                long castMs = (long)(p.CastTimeSec * 1000f);
                float progress = Math.Clamp((float)elapsedMs / castMs, 0f, 1f);

                int color = ParseParticleColor(p.ParticleColor);
                var charEntPos = p.Player?.Entity?.Pos?.XYZ;
                // Charge particles are placed one block above the entity position, at roughly
                // chest height.
                if (charEntPos != null) RuneCastStyles.SpawnChargeServer(sapi, charEntPos.AddCopy(0, 1, 0), p.CastStyle, color, progress, p.Player);

                if (elapsedMs >= castMs)
                {
                    if (p.Def != null && p.Ctx != null)
                    {
                        bool jumpDuring = p.Resolved != null && p.Resolved.Params.GetValueOrDefault("allowJumpDuringCast", 0f) > 0.5f;
                        // Only the first cast of the chain counts as first, so repeats get the
                        // extra-charge handling in ExecuteResolvedAbility.
                        bool ok = ExecuteResolvedAbility(p.Player, p.Def, p.Ctx, isFirstInChain: p.CastIndex == 0);
                        // A failed execution broadcasts a cooldown of 0, so clients do not show a
                        // cooldown for a fizzle.
                        int cdSent = ok ? (int)p.Def.CooldownSeconds : 0;
                        BroadcastCastEffect(p.PlayerUID, p.AbilityId, p.AbilityType, p.ParticleColor, "execute", 0f, cdSent, nameLangKey: p.NameLangKey, castStyle: p.CastStyle, allowJumpDuringCast: jumpDuring, iconAsset: p.Resolved?.IconAsset, resolved: p.Resolved);
                        if (!ok)
                        {
                            if (p.Player?.Entity != null)
                            {
                                SpawnFizzleEffect(p.Player.Entity.Pos.XYZ, ParseParticleColor(p.ParticleColor));
                                PlayFailSound(p.Player.Entity);
                                SendAbilityDiscovery(p.Player, "brinevan:rune-ability-no-target");
                            }
                            // A failed link ends the chain, and any remaining repeats are dropped.
                            completed.Add(kvp.Key);
                        }
                        else if (p.RemainingCasts > 0)
                        {
                            // Re-arms the same PendingCast for the next repeat. The entry stays in
                            // _pendingCasts, so new cast requests are still rejected.
                            p.RemainingCasts--;
                            p.CastIndex++;
                            if (p.RepeatDelayMs > 0)
                            {
                                // With a delay, the restart happens in a later tick through the
                                // NextCastStartMs branch above.
                                p.NextCastStartMs = nowMs + p.RepeatDelayMs;
                            }
                            else
                            {
                                // With no delay, the next charge starts on this same tick.
                                p.StartMs = nowMs;
                                bool jumpDuring2 = p.Resolved != null && p.Resolved.Params.GetValueOrDefault("allowJumpDuringCast", 0f) > 0.5f;
                                string castSound2 = p.Resolved != null ? ResolveCastSound(p.Resolved) : ResolveCastSound(p.AbilityType);
                                BroadcastCastEffect(p.PlayerUID, p.AbilityId, p.AbilityType, p.ParticleColor, "start", p.CastTimeSec, nameLangKey: p.NameLangKey, castStyle: p.CastStyle, castSound: castSound2, allowJumpDuringCast: jumpDuring2, iconAsset: p.Resolved?.IconAsset, resolved: p.Resolved);
                            }
                        }
                        else
                        {
                            completed.Add(kvp.Key);
                        }
                    }
                    else
                    {
                        // Logs and drops a cast that has no mapped definition or context.
                        QuestLog.Warning("system/errors", "[RuneAbilitySystem] {0} cast {1} completed but mapped ability was null", p.Player?.PlayerName, p.AbilityId);
                        completed.Add(kvp.Key);
                    }
                }
            }

            foreach (var key in completed) _pendingCasts.Remove(key);
        }

        /// <summary>
        /// Builds and broadcasts one cast-effect packet. Cast and release animations come from the
        /// definition found by the resolved DefId, falling back to the ability id. Players with
        /// cooldowns disabled always send a cooldown of 0. Clients play the sound and animation for
        /// any caster, but apply the cast bar and particles only when the UID is their own.
        /// </summary>
        void BroadcastCastEffect(string playerUID, string abilityId, string abilityType, string particleColor, string phase, float castTimeSec, int cooldownSeconds = 0, string nameLangKey = null, string castStyle = null, string castSound = null, bool allowJumpDuringCast = false, string iconAsset = null, ResolvedAbility resolved = null)
        {
            var abilitySys = sapi?.ModLoader.GetModSystem<AbilitySystem>(true);
            var def = abilitySys?.GetDef(!string.IsNullOrWhiteSpace(resolved?.DefId) ? resolved.DefId : abilityId);

            var pkt = new RuneAbilityCastEffectPacket
            {
                PlayerUID = playerUID,
                AbilityId = abilityId,
                AbilityType = abilityType,
                ParticleColor = particleColor,
                Phase = phase,
                CastTimeSec = castTimeSec,
                CooldownSeconds = IsCooldownsDisabled(playerUID) ? 0 : cooldownSeconds,
                NameLangKey = nameLangKey,
                CastStyle = castStyle,
                CastSound = castSound,
                AllowJumpDuringCast = allowJumpDuringCast,
                IconAsset = iconAsset,
                CastAnimation = def?.CastAnimation,
                ReleaseAnimation = def?.ReleaseAnimation
            };
            ArcanumLib.Network.ServerBroadcaster.BroadcastPacket(sapi, serverCh, pkt);
        }

        /// <summary>
        /// Remaining cooldown in whole seconds, rounded up. Example: 1200 ms remaining gives 2.
        /// Returns 0 when cooldowns are disabled, the base cooldown is not positive, or no state
        /// exists yet.
        /// </summary>
        public int GetAbilityCooldownRemaining(IServerPlayer player, string abilityId, int cooldownSeconds)
        {
            if (IsCooldownsDisabled(player.PlayerUID)) return 0;
            if (cooldownSeconds <= 0) return 0;
            var sys = sapi?.ModLoader.GetModSystem<AbilitySystem>(true);
            if (sys == null || player?.Entity == null) return 0;
            var state = sys.TryGetState(player.Entity, abilityId);
            if (state == null) return 0;
            long ms = state.GetCooldownRemainingMs();
            return (int)Math.Max(0, Math.Ceiling(ms / 1000.0));
        }

        /// <summary>
        /// Total cooldown in seconds, taken from the state's total when it is positive and rounded
        /// up with a minimum of 1. Example: 2500 ms gives 3. Otherwise the base value passed in is
        /// returned unchanged.
        /// </summary>
        public int GetAbilityCooldownTotalSeconds(IServerPlayer player, string abilityId, int baseCooldownSeconds)
        {
            if (IsCooldownsDisabled(player.PlayerUID)) return baseCooldownSeconds;
            if (baseCooldownSeconds <= 0) return baseCooldownSeconds;
            var sys = sapi?.ModLoader.GetModSystem<AbilitySystem>(true);
            if (sys == null || player?.Entity == null) return baseCooldownSeconds;
            var state = sys.TryGetState(player.Entity, abilityId);
            if (state == null) return baseCooldownSeconds;
            long total = state.GetTotalCooldownMs();
            if (total > 0) return (int)Math.Max(1, Math.Ceiling(total / 1000.0));
            return baseCooldownSeconds;
        }

        /// <summary>
        /// Sends a notification language key to one player on a separate named channel. When that
        /// channel is not registered, the null-conditional call sends nothing.
        /// </summary>
        protected void SendAbilityDiscovery(IServerPlayer player, string langKey)
        {
            sapi.Network.GetChannel("brinevan")?.SendPacket(new ShowDiscoveryMessage
            {
                Notification = langKey
            }, player);
        }

        /// <summary>
        /// Spawns a small particle sphere one block above the given position. A color of -1 is
        /// replaced by the default cast color.
        /// </summary>
        protected void SpawnFizzleEffect(Vec3d pos, int color)
        {
            int c = color == -1 ? Constants.Colors.DefaultCast : color;
            ParticleUtils.SpawnAuraSphere(sapi, pos.AddCopy(0, 1, 0), 0.8f, c, 8, 0.2f);
        }

        /// <summary>
        /// Plays the configured fail sound at the entity, audible within 32 blocks, at fixed volume
        /// 0.3 and pitch 0.8. Nothing plays when the config or its FailSound is missing.
        /// </summary>
        protected void PlayFailSound(Entity entity)
        {
            if (string.IsNullOrWhiteSpace(Config?.FailSound)) return;
            var soundAttrs = new SoundAttributes
            {
                Location = new AssetLocation(Config.FailSound),
                Range = 32f,
                Volume = new NatFloat(0.3f, 0f, EnumDistribution.UNIFORM),
                Pitch = new NatFloat(0.8f, 0f, EnumDistribution.UNIFORM),
                Type = EnumSoundType.Sound
            };
            sapi.World.PlaySoundAt(soundAttrs, entity, null, 1.0f);
        }

        /// <summary>
        /// Returns 0 for abilities without charges. A charged ability with no state yet reports
        /// full charges, since it has never been used.
        /// </summary>
        protected int GetCurrentCharges(IServerPlayer player, string abilityId, int maxCharges)
        {
            if (maxCharges <= 0) return 0;
            var sys = sapi?.ModLoader.GetModSystem<AbilitySystem>(true);
            if (sys == null || player?.Entity == null) return 0;
            var state = sys.TryGetState(player.Entity, abilityId);
            if (state != null) return state.GetCharges();
            return maxCharges;
        }

        /// <summary>
        /// Called from the HUD tick before charges are read. Players with cooldowns disabled are
        /// always refilled.
        /// </summary>
        protected void RefillChargesIfReady(IServerPlayer player, string abilityId, int maxCharges)
        {
            if (maxCharges <= 0) return;
            var sys = sapi?.ModLoader.GetModSystem<AbilitySystem>(true);
            if (sys == null || player?.Entity == null) return;

            var state = sys.TryGetState(player.Entity, abilityId);
            if (state == null) return;

            if (IsCooldownsDisabled(player.PlayerUID))
            {
                state.SetCharges(maxCharges);
                state.ClearLastChargeRechargeMs();
            }
            else
            {
                var def = sys.GetDef(abilityId);
                // Definitions with a per-charge recharge time are skipped here, so that recharge
                // is left to other code.
                if (def != null && def.ChargeCooldownSeconds > 0f) return;
                // Otherwise every charge comes back at once when the cooldown has ended and any
                // charge is missing.
                if (!state.IsOnCooldown && state.GetCharges() < maxCharges)
                {
                    state.SetCharges(maxCharges);
                    state.ClearLastChargeRechargeMs();
                }
            }
        }

        /// <summary>
        /// Cancels each stored key and empties the player's list. The list itself stays in the map
        /// for reuse.
        /// </summary>
        void CancelInstantRepeatCallbacks(string uid)
        {
            if (!_instantRepeatCallbackKeys.TryGetValue(uid, out var keys)) return;
            foreach (var key in keys)
            {
                if (!string.IsNullOrEmpty(key)) QuestDeferred.Cancel(key);
            }
            keys.Clear();
        }

        /// <summary>
        /// Schedules the extra casts of an instant ability at multiples of the step, which defaults
        /// to 100 ms when no delay is set. Example: remaining 2 with delay 0 fires at 100 ms and
        /// 200 ms. Every callback reuses the same def and ctx.
        /// </summary>
        void ScheduleInstantRepeatCasts(IServerPlayer player, AbilityDef def, AbilityContext ctx, int remaining, int repeatDelayMs)
        {
            if (player?.Entity == null || remaining <= 0) return;
            int stepMs = repeatDelayMs > 0 ? repeatDelayMs : 100;
            if (!_instantRepeatCallbackKeys.TryGetValue(player.PlayerUID, out var keys))
            {
                keys = new List<string>();
                _instantRepeatCallbackKeys[player.PlayerUID] = keys;
            }

            for (int i = 1; i <= remaining; i++)
            {
                int delay = i * stepMs;
                // Keys depend only on UID and index, so a later cast reuses the same keys.
                // CastAbility cancels the old callbacks before new ones are scheduled.
                string cbKey = $"rune-instantrepeat-{player.PlayerUID}-{i}";
                keys.Add(cbKey);
                QuestDeferred.Schedule(cbKey, () => ExecuteResolvedAbility(player, def, ctx, isFirstInChain: false), delay);
            }
        }

        /// <summary>
        /// Picks the cast sound in this order: the resolved ability's own sound, then the
        /// definition's sound, then a default chosen by ability type.
        /// </summary>
        string ResolveCastSound(ResolvedAbility resolved)
        {
            if (resolved == null) return null;
            if (!string.IsNullOrWhiteSpace(resolved.CastSound)) return resolved.CastSound;

            var sys = sapi?.ModLoader.GetModSystem<AbilitySystem>(true);
            var def = string.IsNullOrWhiteSpace(resolved.DefId) ? null : sys?.GetDef(resolved.DefId);
            if (def != null && !string.IsNullOrWhiteSpace(def.CastSound)) return def.CastSound;

            return ResolveCastSound(resolved.AbilityType);
        }

        /// <summary>
        /// Type-based fallback, matched without regard to case. Null and unknown types get the
        /// default effect sound.
        /// </summary>
        string ResolveCastSound(string abilityType)
        {
            switch ((abilityType ?? "").ToLowerInvariant())
            {
                case "trackboss":
                case "trackduatgate":
                    return "sounds/effect/translocate";
                case "tracktrial":
                    return "sounds/effect/translocate-idle";
                default:
                    return "sounds/effect/echochamber";
            }
        }

        /// <summary>
        /// Registers the client side of the channel. The name and message-type order match
        /// StartServerSide, which the platform requires for both ends to understand each other.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI capi)
        {
            this.capi = capi;
            clientCh = capi.Network.RegisterChannel("vsquest:runeabilities")
                .RegisterMessageType<RuneAbilityCastMessage>()
                .RegisterMessageType<AbilityHudPacket>()
                .RegisterMessageType<RuneAbilityCastEffectPacket>()
                .SetMessageHandler<AbilityHudPacket>(OnHudPacket)
                .SetMessageHandler<RuneAbilityCastEffectPacket>(OnCastEffectPacket);

            // Active-ability hotkey: default "R".
            capi.Input.RegisterHotKey("runesability", "Cyterex Quest Framework: Runes & Abilities", GlKeys.R, HotkeyType.CharacterControls, ctrlPressed: false, shiftPressed: false, altPressed: false);
            // The hotkey either casts the only ability directly or opens the radial menu.
            capi.Input.SetHotKeyHandler("runesability", OnAbilityHotkey);
        }

        /// <summary>
        /// Redraws the HUD if it exists. Before the first HUD packet this does nothing.
        /// </summary>
        public void RefreshRuneHud()
        {
            _clientHud?.Refresh();
        }

        /// <summary>
        /// Applies a HUD packet and rebuilds the client trackers. If cooldowns are disabled or the
        /// packet has no entries, both trackers are emptied. Otherwise each entry's charges are
        /// stored, and its cooldown is either removed or re-based on the local clock.
        /// </summary>
        void OnHudPacket(AbilityHudPacket packet)
        {
            if (packet == null) return;
            if (_clientHud == null) _clientHud = new AbilityHud(capi);
            _clientHud.UpdateFromPacket(packet);
            _clientCooldownsDisabled = packet.CooldownsDisabled;

            if (_clientCooldownsDisabled)
            {
                _clientCdTracker.Clear();
                _clientChargesTracker.Clear();
            }
            else if (packet.Entries == null || packet.Entries.Length == 0)
            {
                _clientCdTracker.Clear();
                _clientChargesTracker.Clear();
            }
            else
            {
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                foreach (var entry in packet.Entries)
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.AbilityId)) continue;
                    // CD3: Always update charges tracker
                    _clientChargesTracker[entry.AbilityId] = (entry.CurrentCharges, entry.Charges);

                    if (entry.CooldownRemainingSec <= 0)
                    {
                        _clientCdTracker.Remove(entry.AbilityId);
                    }
                    else
                    {
                        // The total is clamped to at least 1 second, and elapsed time is never
                        // negative.
                        int total = Math.Max(1, entry.CooldownSeconds);
                        int elapsed = Math.Max(0, total - entry.CooldownRemainingSec);
                        // The start time is back-dated from the remaining time. Example: total 30
                        // and remaining 12 give elapsed 18, so start is now − 18000 ms and the
                        // tracker then counts down from 12.
                        long start = nowMs - elapsed * 1000L;
                        _clientCdTracker[entry.AbilityId] = (total, start);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the visibility and forwards it to the HUD when one exists.
        /// </summary>
        public void SetHudVisible(bool visible)
        {
            _hudVisible = visible;
            _clientHud?.SetVisible(visible);
        }

        /// <summary>
        /// Drives player animations for any caster. Start passes only the cast animation. Execute
        /// passes the release animation with the cast animation in the second argument. Cancel
        /// passes only the cast animation in the second argument. Packets with neither animation
        /// are ignored.
        /// </summary>
        void PlayCastAnimation(RuneAbilityCastEffectPacket packet)
        {
            if (string.IsNullOrWhiteSpace(packet.CastAnimation) && string.IsNullOrWhiteSpace(packet.ReleaseAnimation)) return;

            EntityPlayer ent = capi.World.PlayerByUid(packet.PlayerUID)?.Entity;
            if (ent == null) return;

            var animSys = capi.ModLoader.GetModSystem<PlayerAnimationSystem>(true);
            switch (packet.Phase)
            {
                case "start":
                    animSys?.Apply(ent, packet.CastAnimation, null);
                    break;
                case "execute":
                    animSys?.Apply(ent, packet.ReleaseAnimation, new string[] { packet.CastAnimation });
                    break;
                case "cancel":
                    animSys?.Apply(ent, null, new string[] { packet.CastAnimation });
                    break;
            }
        }

        /// <summary>
        /// Client handler for cast-effect packets. Sound and animation are applied for every
        /// caster, and everything after the local-player check only for the caster's own client.
        /// </summary>
        void OnCastEffectPacket(RuneAbilityCastEffectPacket packet)
        {
            if (packet == null || capi == null) return;

            switch (packet.Phase)
            {
                case "start":
                    // Start begins a looping sound, which execute or cancel later stops.
                    StartCastSound(packet.PlayerUID, packet.CastSound, packet.CastTimeSec);
                    break;
                case "execute":
                case "cancel":
                    StopCastSound(packet.PlayerUID);
                    break;
            }

            PlayCastAnimation(packet);

            var localPlayer = capi.World.Player;
            // Cast bar, particles, cooldown tracking and motion changes are skipped for other
            // players' casts.
            if (localPlayer == null || localPlayer.PlayerUID != packet.PlayerUID) return;

            int color = ParseParticleColor(packet.ParticleColor);
            // A missing or malformed color falls back to the default cast color.
            if (color == -1) color = Constants.Colors.DefaultCast;

            switch (packet.Phase)
            {
                case "start":
                    _castFlashColor = color;
                    _castStyle = packet.CastStyle;
                    _castStartMs = capi.World.ElapsedMilliseconds;
                    _castTimeSec = packet.CastTimeSec;
                    // The charge-particle listener runs at 100 ms and is registered only if none
                    // is running.
                    if (_castEffectTickId == 0) _castEffectTickId = capi.Event.RegisterGameTickListener(OnClientCastTick, 100);
                    if (_castBarHud == null) _castBarHud = new RuneCastBarHud(capi);
                    // With no language key, the name key is built as prefix + id + "-name".
                    // Example: prefix "p:" and id "nova" give "p:nova-name".
                    string castBarNameKey = packet.NameLangKey ?? (Config?.AbilityNamePrefix + packet.AbilityId + "-name");
                    string castBarName = LocalizationUtils.GetSafe(castBarNameKey);
                    _castBarHud.StartCast(packet.CastTimeSec, castBarName, packet.AbilityType, packet.ParticleColor, packet.IconAsset);

                    // Local jumping is blocked for the cast unless the ability allows it.
                    VsQuest.Harmony.Players.JumpControlPatch.BlockJumpLocal = !packet.AllowJumpDuringCast;
                    break;
                case "execute":
                    _castFlashColor = color;
                    _castFlashStartMs = capi.World.ElapsedMilliseconds;
                    // The client cooldown starts at the moment the packet arrives. The next HUD
                    // packet corrects it if needed.
                    if (packet.CooldownSeconds > 0)
                        _clientCdTracker[packet.AbilityId] = (packet.CooldownSeconds, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

                    if (_castEffectTickId != 0)
                    {
                        capi.Event.UnregisterGameTickListener(_castEffectTickId);
                        _castEffectTickId = 0;
                    }
                    _castBarHud?.StopCast();

                    var burstPos = localPlayer.Entity?.Pos?.XYZ;
                    if (burstPos != null) RuneCastStyles.SpawnBurstClient(capi, burstPos.AddCopy(0, 1, 0), packet.CastStyle, color);

                    // After a dash, jumping stays blocked for another 500 ms. Any other ability
                    // releases the block at once.
                    bool isDash = "dash".Equals(packet.AbilityType, StringComparison.OrdinalIgnoreCase);
                    if (isDash) RegisterJumpBlockCallback(capi, 500);
                    else VsQuest.Harmony.Players.JumpControlPatch.BlockJumpLocal = false;
                    break;
                case "cancel":
                    if (_castEffectTickId != 0)
                    {
                        capi.Event.UnregisterGameTickListener(_castEffectTickId);
                        _castEffectTickId = 0;
                    }
                    _castBarHud?.StopCast();
                    VsQuest.Harmony.Players.JumpControlPatch.BlockJumpLocal = false;
                    break;
                // Applies server-chosen motion to the local player, starts the dash trail and
                // blocks jumping for 500 ms.
                case "dash":
                    if (localPlayer.Entity != null)
                    {
                        localPlayer.Entity.Pos.Motion.Add(packet.MotionX, packet.MotionY, packet.MotionZ);
                    }
                    int tcolor = ParseParticleColor(packet.ParticleColor);
                    if (tcolor == -1) tcolor = Constants.Colors.DefaultCast;
                    StartDashTrail(tcolor);
                    VsQuest.Harmony.Players.JumpControlPatch.BlockJumpLocal = true;
                    RegisterJumpBlockCallback(capi, 500);
                    break;
                // Lifts upward speed to at least MotionY without ever reducing speed already above
                // it, and clears the jump block.
                case "jump":
                    if (localPlayer.Entity != null)
                    {
                        VsQuest.Harmony.Players.JumpControlPatch.BlockJumpLocal = false;
                        localPlayer.Entity.Pos.Motion.Y = Math.Max(localPlayer.Entity.Pos.Motion.Y, packet.MotionY);
                    }
                    break;
            }
        }

        /// <summary>
        /// Starts a looping cast sound for a caster, replacing any sound that caster already had.
        /// The local player's sound is attached to the listener. A remote caster's sound is placed
        /// one block above their position at the moment of the call, and does not follow them.
        /// </summary>
        void StartCastSound(string playerUID, string castSound, float castTimeSec)
        {
            if (capi == null || string.IsNullOrWhiteSpace(castSound)) return;
            StopCastSound(playerUID);

            var localPlayer = capi.World.Player;
            var player = (localPlayer != null && localPlayer.PlayerUID == playerUID) ? (IPlayer)localPlayer : capi.World.PlayerByUid(playerUID);
            // No sound plays when the caster's entity is not loaded on this client.
            if (player?.Entity?.Pos == null) return;

            bool isLocal = player == localPlayer;
            var p = new SoundParams(new AssetLocation(castSound))
            {
                Volume = 0.35f,
                Pitch = 1.0f,
                Range = 32f,
                ReferenceDistance = 3f,
                ShouldLoop = true,
                DisposeOnFinish = false,
                SoundType = EnumSoundType.Sound
            };

            if (isLocal)
            {
                p.RelativePosition = true;
                p.Position = new Vec3f(0f, 0f, 0f);
            }
            else
            {
                p.RelativePosition = false;
                var pPos = player.Entity.Pos.XYZ;
                p.Position = new Vec3f((float)pPos.X, (float)pPos.Y + 1.0f, (float)pPos.Z);
            }

            ILoadedSound snd;
            // If loading fails, the error is logged and no entry is stored, so the matching
            // StopCastSound later finds nothing to stop.
            try
            {
                snd = capi.World.LoadSound(p);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[RuneAbilitySystem] Failed to load cast sound {0}: {1}", castSound, ex);
                return;
            }
            snd.Start();
            _castSounds[playerUID] = snd;
        }

        /// <summary>
        /// Stops and disposes the caster's sound. A failure is logged, and the entry is removed
        /// anyway so it cannot linger.
        /// </summary>
        void StopCastSound(string playerUID)
        {
            if (!_castSounds.TryGetValue(playerUID, out var snd)) return;
            try
            {
                snd.Stop();
                snd.Dispose();
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[RuneAbilitySystem] Failed to stop cast sound for {0}: {1}", playerUID, ex);
            }
            _castSounds.Remove(playerUID);
        }

        /// <summary>
        /// Releases the jump block after the delay. Every call uses the same fixed key, which
        /// Dispose cancels.
        /// </summary>
        void RegisterJumpBlockCallback(ICoreClientAPI capi, int ms)
        {
            if (capi == null) return;
            QuestDeferred.Schedule("rune-ability-jumpblock", () =>
            {
                VsQuest.Harmony.Players.JumpControlPatch.BlockJumpLocal = false;
            }, ms);
        }

        /// <summary>
        /// Client 100 ms tick for the local cast. It spawns charge particles by progress, and tears
        /// itself down if no execute or cancel packet arrives within two seconds after the cast
        /// should have ended.
        /// </summary>
        void OnClientCastTick(float dt)
        {
            var player = capi.World.Player;
            if (player == null) return;

            var entPos = player.Entity?.Pos?.XYZ;
            if (entPos == null) return;

            // The default cast color is used when no flash color has been set.
            int color = _castFlashColor != 0 ? _castFlashColor : Constants.Colors.DefaultCast;

            long elapsedMs = capi.World.ElapsedMilliseconds - _castStartMs;
            long castMs = (long)(_castTimeSec * 1000f);

            // Self-heal: if we've been running way too long (cast time + 2s grace), server probably died/canceled
            if (_castTimeSec > 0 && elapsedMs > castMs + 2000)
            {
                capi.Event.UnregisterGameTickListener(_castEffectTickId);
                _castEffectTickId = 0;
                _castBarHud?.StopCast();
                VsQuest.Harmony.Players.JumpControlPatch.BlockJumpLocal = false;
                return;
            }

            // Zero cast time gives progress 0 instead of dividing by zero.
            float progress = _castTimeSec > 0 ? Math.Clamp((float)elapsedMs / castMs, 0f, 1f) : 0f;

            RuneCastStyles.SpawnChargeClient(capi, entPos.AddCopy(0, 1, 0), _castStyle, color, progress);
        }

        /// <summary>
        /// Starts or restarts the trail timer. At most one roughly 30 Hz listener exists, however
        /// many dashes happen.
        /// </summary>
        void StartDashTrail(int color)
        {
            _dashTrailColor = color;
            _dashTrailStartMs = capi.World.ElapsedMilliseconds;
            if (_dashTrailTickId == 0) _dashTrailTickId = capi.Event.RegisterGameTickListener(OnDashTrailTick, 33);
        }

        /// <summary>
        /// Spawns trail particles until DashTrailDurationMs has passed since the last restart, then
        /// unregisters itself.
        /// </summary>
        void OnDashTrailTick(float dt)
        {
            if (capi == null) return;
            long elapsed = capi.World.ElapsedMilliseconds - _dashTrailStartMs;
            if (elapsed > DashTrailDurationMs)
            {
                capi.Event.UnregisterGameTickListener(_dashTrailTickId);
                _dashTrailTickId = 0;
                return;
            }

            var player = capi.World.Player?.Entity;
            if (player == null) return;

            var playerPos = player.Pos.XYZ;
            var viewVec = player.Pos.GetViewVector();
            int color = _dashTrailColor;

            // Spawn wind ribbon particles behind the player
            for (int i = 0; i < 2; i++)
            {
                // Two particles per tick are placed behind the player, opposite the view direction
                // at 0.5 and 0.9 blocks, with up to ±0.3 blocks of random spread sideways.
                double offsetX = -viewVec.X * (0.5 + i * 0.4) + (capi.World.Rand.NextDouble() - 0.5) * 0.6;
                double offsetY = 0.8 + (capi.World.Rand.NextDouble() - 0.5) * 0.8;
                double offsetZ = -viewVec.Z * (0.5 + i * 0.4) + (capi.World.Rand.NextDouble() - 0.5) * 0.6;

                var trailPos = playerPos.AddCopy(offsetX, offsetY, offsetZ);

                capi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(color)
                    .Position(trailPos.AddCopy(-0.15, -0.15, -0.15), trailPos.AddCopy(0.15, 0.15, 0.15))
                    .Velocity(new Vec3f(-0.1f, 0.05f, -0.1f), new Vec3f(0.1f, 0.2f, 0.1f))
                    .Life(0.4f)
                    .Gravity(0.1f)
                    .Size(0.3f, 0.15f)
                    .Quad()
                    .Build());
            }

            // Spawn a few tiny sparkles orbiting
            for (int i = 0; i < 2; i++)
            {
                // Two sparkles per tick are placed at a random angle, 0.4 to 0.7 blocks out, and
                // drift outward along that angle.
                double angle = capi.World.Rand.NextDouble() * Math.PI * 2;
                float radius = 0.4f + (float)capi.World.Rand.NextDouble() * 0.3f;
                float offsetX = (float)Math.Cos(angle) * radius;
                float offsetZ = (float)Math.Sin(angle) * radius;
                var sparklePos = playerPos.AddCopy(0, 0.8 + capi.World.Rand.NextDouble() * 0.4, 0);

                capi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 1)
                    .Color(color)
                    .Position(sparklePos.AddCopy(-0.1, -0.1, -0.1), sparklePos.AddCopy(0.1, 0.1, 0.1))
                    .Velocity(new Vec3f(offsetX * 0.5f, 0.02f, offsetZ * 0.5f), new Vec3f(offsetX, 0.1f, offsetZ))
                    .Life(0.3f)
                    .Gravity(0.05f)
                    .Size(0.2f, 0.1f)
                    .Quad()
                    .Build());
            }
        }

        /// <summary>
        /// Counts an agent as an NPC when it is a bot type, is tamed, has a quest-giver behavior,
        /// or has an entity code path containing "npc" in any case.
        /// </summary>
        static bool IsNpc(EntityAgent agent)
        {
            if (agent is EntityPlayerBot) return true;
            if (agent is EntityAnimalBot) return true;
            if (AbilityDamage.IsTamed(agent)) return true;
            if (agent.GetBehavior<EntityBehaviorQuestGiver>() != null) return true;
            if (agent.Code?.Path != null && agent.Code.Path.Contains("npc", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Hotkey handler. It does nothing without a channel, client rune state or any usable
        /// ability, returning false so the key is not consumed.
        /// </summary>
        bool OnAbilityHotkey(KeyCombination comb)
        {
            if (clientCh == null) return false;
            // While the menu is open, the press is consumed so that a second menu is not stacked
            // on top.
            if (_openAbilityMenu?.IsOpened() == true) return true;

            _openAbilityMenu = null;
            var runeSys = capi.ModLoader.GetModSystem<RuneSystem>(true);
            var state = runeSys?.ClientState;
            if (state == null) return false;

            var abilities = GetClientAbilities(state);
            if (abilities.Count == 0) return false;

            // With exactly one ability, a cast request is sent straight away and no menu is shown.
            if (abilities.Count == 1)
            {
                clientCh.SendPacket(new RuneAbilityCastMessage { AbilityId = abilities[0].Id });
                return true;
            }

            var secUnit = LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");
            var items = abilities.Select(a =>
            {
                int cd = GetClientCooldownRemaining(a.Id);

                // An ability on cooldown stays usable only while the client tracker shows a
                // charged ability with charges left.
                bool hasCharges = _clientChargesTracker.TryGetValue(a.Id, out var ci) && ci.charges > 0 && ci.currentCharges > 0;
                bool disabled = cd > 0 && !hasCharges;

                // The description shows the remaining cooldown while disabled, otherwise the base
                // cooldown. Abilities without a cooldown get no description.
                return new RadialMenuItem
                {
                    Label = LocalizationUtils.GetSafe(a.NameLangKey ?? a.Id),
                    Description = disabled ? $"{LocalizationUtils.GetSafe("brinevan:rune-tooltip-cd", "CD")}: {cd}{secUnit}" : (a.CooldownSeconds > 0 ? $"{LocalizationUtils.GetSafe("brinevan:rune-tooltip-cd", "CD")}: {a.CooldownSeconds}{secUnit}" : null),
                    CustomIconDraw = (ctx2, cx, cy, size) =>
                    {
                        var textPrimary = ArcanumGuiTheme.TextPrimary;
                        RuneAbilityIconRenderer.DrawIcon(ctx2, a, cx, cy, size, textPrimary);
                    },
                    Action = disabled ? null : () => {
                        // A disabled item has no action, so clicking it sends nothing.
                        clientCh?.SendPacket(new RuneAbilityCastMessage { AbilityId = a.Id });
                    },
                    CloseAfterClick = true,
                    Disabled = disabled
                };
            }).ToList();

            var menu = new ArcanumLib.Gui.RadialMenu.RadialMenuGui(capi, "Rune Abilities", items, 200f, 48f);
            // Holding R matches the hotkey that opened the menu.
            menu.SetHoldKey(GlKeys.R);
            menu.SetStyle(GetRadialStyleForCore(state, runeSys));

            menu.TryOpen();
            _openAbilityMenu = menu;
            return true;
        }

        /// <summary>
        /// Chooses the menu style from the equipped core's attunement, matched without regard to
        /// case. No core, no registry, an unknown core or an unknown attunement all give "runic".
        /// </summary>
        static string GetRadialStyleForCore(RuneState state, RuneSystem runeSystem)
        {
            if (state == null || string.IsNullOrWhiteSpace(state.EquippedCore) || runeSystem?.Registry == null) return "runic";
            if (runeSystem.Registry.TryGetValue(state.EquippedCore, out var core))
            {
                return core?.Attunement?.ToLowerInvariant() switch
                {
                    "void" => "runic",
                    "bone" => "bone",
                    "sand" => "sand",
                    "fire" or "ember" => "default",
                    "nature" or "verdant" => "default",
                    "ice" or "frost" => "default",
                    "neutral" => "warden",
                    _ => "runic"
                };
            }
            return "runic";
        }

        /// <summary>
        /// Client-side list of the abilities the equipped core offers, in core order. Shards add
        /// level bonuses and can unlock or lock abilities. The list is cut to the slot count for
        /// the effective level.
        /// </summary>
        List<RuneActiveAbilityDef> GetClientAbilities(RuneState state)
        {
            var result = new List<RuneActiveAbilityDef>();
            var runeSys = capi.ModLoader.GetModSystem<RuneSystem>(true);
            var reg = runeSys?.Registry;
            if (reg == null) return result;

            if (!string.IsNullOrWhiteSpace(state.EquippedCore) && reg.TryGetValue(state.EquippedCore, out var core) && core?.ActiveAbilities != null)
            {
                // Collect level bonuses and modifier unlock/lock from equipped shards
                var unlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int levelBonus = 0;
                // Shard bonuses add up. Unlock and lock modifiers need a target ability to count.
                foreach (var id in state.EquippedShards)
                {
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    if (reg.TryGetValue(id, out var shard))
                    {
                        if (shard.CoreLevelBonus > 0) levelBonus += shard.CoreLevelBonus;
                        foreach (var m in shard.Modifiers ?? new List<RuneModifierDef>())
                        {
                            if (string.Equals(m.Type, "unlock", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(m.TargetAbility)) unlocked.Add(m.TargetAbility);
                            if (string.Equals(m.Type, "lock", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(m.TargetAbility)) locked.Add(m.TargetAbility);
                        }
                    }
                }

                int coreLevel = state.GetLevel(state.EquippedCore);
                // Effective level is capped at the core's MaxLevel. Example: level 4 plus a bonus
                // of 2 with MaxLevel 5 gives 5.
                int effectiveLevel = Math.Min(core.MaxLevel, coreLevel + levelBonus);
                int maxSlots = RuneSystem.GetMaxAbilitySlotsForDef(core, effectiveLevel);

                foreach (var ability in core.ActiveAbilities)
                {
                    // Once the slots are full, later abilities in the core list are dropped even
                    // if they are unlocked.
                    if (result.Count >= maxSlots) break;
                    // A shard lock wins over every unlock rule below.
                    if (locked.Contains(ability.Id)) continue;
                    
                    // An UnlockLevel of zero or less counts as level 1.
                    int unlockLvl = ability.UnlockLevel > 0 ? ability.UnlockLevel : 1;
                    // Aspect cores include an ability if it is not flagged Locked or a shard
                    // unlocks it, ignoring level. Other cores include it in that same case, and
                    // also when the effective level reaches its unlock level.
                    if (core.AbilitiesFromAspects ? (!ability.Locked || unlocked.Contains(ability.Id)) : (!(ability.Locked && !unlocked.Contains(ability.Id)) || effectiveLevel >= unlockLvl)) result.Add(ability);
                }
            }

            return result;
        }

        // --- CLIENT-SIDE CD HELPER ---
        public int GetClientCooldownRemaining(string abilityId)
        {
            // Remaining seconds use whole elapsed seconds. Example: a 30-second entry 12.7 s old
            // gives 30 − 12 = 18.
            if (_clientCooldownsDisabled) return 0;
            if (!_clientCdTracker.TryGetValue(abilityId, out var cdInfo)) return 0;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long elapsedMs = nowMs - cdInfo.startTimeMs;
            int remaining = cdInfo.cooldownSeconds - (int)(elapsedMs / 1000L);
            return Math.Max(0, remaining);
        }

        /// <summary>
        /// A blank UID never counts as exempt.
        /// </summary>
        public static bool IsCooldownsDisabled(string playerUid)
            => !string.IsNullOrWhiteSpace(playerUid) && _cooldownsDisabledPlayers.Contains(playerUid);

        /// <summary>
        /// Flips the player's exemption and returns the new state: true if it is now on, false if
        /// it was removed or the UID is blank.
        /// </summary>
        public static bool ToggleCooldownsDisabled(string playerUid)
        {
            if (string.IsNullOrWhiteSpace(playerUid)) return false;
            if (_cooldownsDisabledPlayers.Remove(playerUid)) return false;
            _cooldownsDisabledPlayers.Add(playerUid);
            return true;
        }

        public override bool ShouldLoad(EnumAppSide side) => true;

        public static void ApplyConfig(RunesConfig config) => Config = config;

        /// <summary>
        /// Registers the server end of the channel and the disconnect cleanup, plus a 1000 ms HUD
        /// listener and a 100 ms timed-cast listener.
        /// </summary>
        public override void StartServerSide(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            serverCh = sapi.Network.RegisterChannel("vsquest:runeabilities")
                .RegisterMessageType<RuneAbilityCastMessage>()
                .RegisterMessageType<AbilityHudPacket>()
                .RegisterMessageType<RuneAbilityCastEffectPacket>()
                .SetMessageHandler<RuneAbilityCastMessage>(OnCastRequest);

            sapi.Event.PlayerDisconnect += OnPlayerDisconnect;
            _hudBroadcastTickId = sapi.Event.RegisterGameTickListener(OnHudBroadcast, 1000);
            _castTickId = sapi.Event.RegisterGameTickListener(OnCastTick, 100);
        }

        /// <summary>
        /// Sends HUD state every second. The first pass sends empty HUDs to players with no core or
        /// no abilities, resolving and caching builds on the way. The second pass fills per-ability
        /// cooldowns and charges into a cached packet and sends it when its signature has changed.
        /// </summary>
        void OnHudBroadcast(float dt)
        {
            // ── Drive HUD cooldown accounting server-side ─────────────────
            RuneCooldownProvider.UpdateAll(sapi);

            var runeSys = sapi.ModLoader.GetModSystem<RuneSystem>(true);
            if (runeSys == null) return;

            var players = VsQuest.Services.QuestOnlinePlayers.All;
            if (players == null || players.Count == 0) return;

            // One shared empty packet is used for every player this tick.
            var emptyPacket = new AbilityHudPacket { Entries = Array.Empty<AbilityHudEntry>() };

            // ── First pass: broadcast empty HUDs ─────────────────────────
            for (int i = 0; i < players.Count; i++)
            {
                var sp = players[i];
                if (sp == null) continue;
                var st = runeSys.GetPlayerState(sp);
                if (st == null) continue;

                if (string.IsNullOrWhiteSpace(st.EquippedCore))
                {
                    SendHudIfChanged(sp, emptyPacket, EmptyHudSignature);
                    continue;
                }

                // Builds are resolved only when missing, so HUD contents follow equipment changes
                // only after the cache is invalidated.
                var build = _cachedBuilds.GetValueOrDefault(sp.PlayerUID);
                if (build == null)
                {
                    build = runeSys.ResolveAbilities(st);
                    _cachedBuilds[sp.PlayerUID] = build;
                }

                if (build == null || build.Abilities.Count == 0)
                {
                    SendHudIfChanged(sp, emptyPacket, EmptyHudSignature);
                }
            }

            // ── Second pass: HUD payloads with cached-dirty detection ─────
            for (int i = 0; i < players.Count; i++)
            {
                var sp = players[i];
                if (sp == null) continue;

                var st = runeSys.GetPlayerState(sp);
                if (st == null || string.IsNullOrWhiteSpace(st.EquippedCore)) continue;

                var build = _cachedBuilds.GetValueOrDefault(sp.PlayerUID);
                if (build == null)
                {
                    build = runeSys.ResolveAbilities(st);
                    _cachedBuilds[sp.PlayerUID] = build;
                }

                if (build == null || build.Abilities.Count == 0) continue;

                // ── Reuse cached HUD packet if build unchanged ────────────
                var cached = _hudPacketCache.GetValueOrDefault(sp.PlayerUID);
                AbilityHudPacket packet;
                // The static part of the packet is rebuilt when the build object changes, no
                // packet exists yet, or the entry count no longer matches.
                if (cached.build != build || cached.packet == null || cached.packet.Entries == null || cached.packet.Entries.Length != build.Abilities.Count)
                {
                    var entries = new AbilityHudEntry[build.Abilities.Count];
                    for (int j = 0; j < build.Abilities.Count; j++)
                    {
                        var a = build.Abilities[j];
                        entries[j] = new AbilityHudEntry
                        {
                            AbilityId = a.Id,
                            AbilityType = a.AbilityType,
                            NameLangKey = a.NameLangKey,
                            DescriptionLangKey = a.DescriptionLangKey,
                            IconAsset = a.IconAsset,
                            CooldownSeconds = a.CooldownSeconds,
                            CastTimeSec = a.CastTimeSec,
                            ParticleColor = a.ParticleColor,
                            CastStyle = a.CastStyle,
                            ParamKeys = a.ParamKeys ?? Array.Empty<string>(),
                            ParamValues = a.ParamValues ?? Array.Empty<float>(),
                            Charges = a.Charges
                        };
                    }
                    // The cooldown flag is set only when the packet is built. The else branch
                    // keeps it current afterwards.
                    packet = new AbilityHudPacket { Entries = entries, CooldownsDisabled = IsCooldownsDisabled(sp.PlayerUID) };
                    _hudPacketCache[sp.PlayerUID] = (build, packet);
                }
                else
                {
                    packet = cached.packet;
                    if (packet.CooldownsDisabled != IsCooldownsDisabled(sp.PlayerUID))
                        packet.CooldownsDisabled = IsCooldownsDisabled(sp.PlayerUID);
                }

                // ── Update dynamic cooldown/charge state ──────────────────
                long signature = (packet.CooldownsDisabled ? 17 : 13);
                // Folds each total, remaining cooldown and charge count into a running hash,
                // multiplying by 31 each time. The start value differs with the cooldown flag, so
                // toggling it also changes the signature.
                for (int j = 0; j < build.Abilities.Count; j++)
                {
                    var a = build.Abilities[j];
                    // Charges are refilled before they are read, so the packet shows the refilled
                    // count on the same tick.
                    if (a.Charges > 0) RefillChargesIfReady(sp, a.Id, a.Charges);

                    int total = GetAbilityCooldownTotalSeconds(sp, a.Id, a.CooldownSeconds);
                    int remaining = GetAbilityCooldownRemaining(sp, a.Id, a.CooldownSeconds);
                    packet.Entries[j].CooldownSeconds = total;
                    packet.Entries[j].CooldownRemainingSec = remaining;
                    packet.Entries[j].CurrentCharges = a.Charges > 0 ? GetCurrentCharges(sp, a.Id, a.Charges) : 0;

                    signature = (signature * 31) + total;
                    signature = (signature * 31) + remaining;
                    signature = (signature * 31) + packet.Entries[j].CurrentCharges;
                }
                // Adds the build's reference identity, so a newly resolved build forces a send
                // even if every number matches.
                signature = (signature * 31) + RuntimeHelpers.GetHashCode(build);

                SendHudIfChanged(sp, packet, signature);
            }
        }

        /// <summary>
        /// Skips the send only when the signature matches the last one and fewer than 10 s have
        /// passed. Example: an unchanged signature sent 4 s ago is skipped, and the same one at 11
        /// s is resent.
        /// </summary>
        private void SendHudIfChanged(IServerPlayer sp, AbilityHudPacket packet, long signature)
        {
            long now = Environment.TickCount64;
            if (_hudLastSent.TryGetValue(sp.PlayerUID, out var sent) && sent.signature == signature && (now - sent.lastSent) < HudResendIntervalMs)
            {
                return;
            }
            _hudLastSent[sp.PlayerUID] = (signature, now);
            serverCh.SendPacket(packet, sp);
        }

        /// <summary>
        /// Unregisters every listener and event this side registered, cancels scheduled repeats and
        /// the jump-block callback, drops pending casts and closes both HUD dialogs.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (sapi != null)
            {
                sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
                if (_hudBroadcastTickId != 0)
                {
                    sapi.Event.UnregisterGameTickListener(_hudBroadcastTickId);
                    _hudBroadcastTickId = 0;
                }
                if (_castTickId != 0)
                {
                    sapi.Event.UnregisterGameTickListener(_castTickId);
                    _castTickId = 0;
                }
                foreach (var id in _auraListenerIds.Values)
                    if (id != 0) sapi.Event.UnregisterGameTickListener(id);
                _auraListenerIds.Clear();

                // Cancels every player's queued instant repeats, so none fire after disposal.
                foreach (var playerUid in _instantRepeatCallbackKeys.Keys.ToList()) CancelInstantRepeatCallbacks(playerUid);
                _pendingCasts.Clear();
            }
            if (capi != null)
            {
                if (_castEffectTickId != 0)
                {
                    capi.Event.UnregisterGameTickListener(_castEffectTickId);
                    _castEffectTickId = 0;
                }
                if (_dashTrailTickId != 0)
                {
                    capi.Event.UnregisterGameTickListener(_dashTrailTickId);
                    _dashTrailTickId = 0;
                }
                // Cancels any pending jump-block release. The same fixed key is used everywhere it
                // is scheduled.
                VsQuest.Services.QuestDeferred.Cancel("rune-ability-jumpblock");
            }
            _clientHud?.TryClose();
            _castBarHud?.TryClose();
        }

        /// <summary>
        /// Disconnect event handler. It stops auras, drops the pending cast and queued repeats, and
        /// clears every per-player cache, so a reconnecting player starts with a freshly resolved
        /// build and an immediate HUD send.
        /// </summary>
        void OnPlayerDisconnect(IServerPlayer player)
        {
            StopAuras(player.PlayerUID);
            _pendingCasts.Remove(player.PlayerUID);
            CancelInstantRepeatCallbacks(player.PlayerUID);
            _procCooldowns.Remove(player.PlayerUID);
            _cachedBuilds.Remove(player.PlayerUID);
            _hudPacketCache.Remove(player.PlayerUID);
            _hudLastSent.Remove(player.PlayerUID);
        }

        /// <summary>
        /// Returns the cached build, or resolves and caches one. Null results are not cached, so
        /// the next call tries again.
        /// </summary>
        public ResolvedRuneBuild GetCachedBuild(IServerPlayer player)
        {
            if (player == null) return null;
            if (_cachedBuilds.TryGetValue(player.PlayerUID, out var cached) && cached != null) return cached;
            var sys = sapi?.ModLoader.GetModSystem<RuneSystem>(true);
            var state = sys?.GetPlayerState(player);
            var build = sys?.ResolveAbilities(state);
            if (build != null) _cachedBuilds[player.PlayerUID] = build;
            return build;
        }

        /// <summary>
        /// After removal, the next GetCachedBuild or HUD tick resolves a new build. Its new
        /// reference also forces the HUD packet to be rebuilt and resent.
        /// </summary>
        public void InvalidateBuildCache(string playerUID) => _cachedBuilds.Remove(playerUID);


        /// <summary>
        /// Aura listener ids per player, written by StartAuras and released by StopAuras or
        /// Dispose.
        /// </summary>
        protected readonly Dictionary<string, long> _auraListenerIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // Cast-time tracking
        protected readonly Dictionary<string, PendingCast> _pendingCasts = new Dictionary<string, PendingCast>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Id of the server OnCastTick listener, unregistered in Dispose.
        /// </summary>
        protected long _castTickId;
    }
}
