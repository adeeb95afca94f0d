/*
 * Runs the server side of a guide-point teleport as a 3-second timed sequence. Begin slows the
 * player, plays cast effects and sends a start packet to the client. It then schedules charge-tick
 * particle bursts and a final callback that teleports the player. Each callback looks the player
 * up again by UID, because the player may have died or disconnected during the hold. The final
 * step clears the slow modifier and sends an end packet. Particle colours and the client fog
 * colour are keyed by the guide point's id.
 */
using System;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Theme;
using ArcanumLib.Network;
using ArcanumLib.Particles;
using Cairo;
using VsQuest.Gui.Theme;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Services;
using VsQuest.Systems.Reputation;

namespace VsQuest.Guide
{
    /// <summary>
    /// Server side effects for guide-point teleports.
    /// Layered circle/ring/pillar particle composition per GuideDestinationTheme palette,
    /// cast sound and arrival sound, slow walk during the charge hold, plus a packet so
    /// the client renders the camera fog/overlay pulse in sync.
    /// </summary>
    public static class GuideTeleportEffects
    {
        /// <summary>
        /// Total hold time before the teleport; the start packet also uses it as the client overlay
        /// duration.
        /// </summary>
        private const int ChargeDelayMs = 3000;
        private const int ChargeTickMs = 200;
        /// <summary>
        /// Modifier key on the walkspeed stat; ApplySlow and RemoveSlow share it, so removal takes
        /// off only this modifier.
        /// </summary>
        private const string SlowKey = "brinevan:guide-teleport-slow";

        /// <summary>
        /// Read on every use, so config changes take effect without a restart; a null config or a
        /// null entry falls back to the built-in sound path.
        /// </summary>
        private static AssetLocation CastSound => new AssetLocation(GuidePointManager.Config?.CastSound ?? "survival:sounds/effect/translocate-active");
        private static AssetLocation ArrivalSound => new AssetLocation(GuidePointManager.Config?.ArrivalSound ?? "survival:sounds/effect/translocate-breakdimension");

        public static void Begin(ICoreServerAPI sapi, IServerPlayer player, GuidePoint point, EntityPos target)
        {
            if (sapi == null || player?.Entity == null || point == null || target == null) return;

            string playerUid = player.PlayerUID;
            Vec3d start = player.Entity.Pos.XYZ;

            ApplySlow(player);
            PlayStart(sapi, start, point);
            SendFxPacket(sapi, player, point, true);

            // 3000 / 200 gives 15 ticks. The loop schedules ticks 1..14 at 200..2800 ms, so the
            // teleport callback at 3000 ms follows the last tick.
            int ticks = Math.Max(1, ChargeDelayMs / ChargeTickMs);
            for (int i = 1; i < ticks; i++)
            {
                // Copied into a local so each closure keeps its own tick number.
                int tick = i;
                sapi.Event.RegisterCallback(_ =>
                {
                    var alive = GetPlayer(sapi, playerUid);
                    // Particles follow the player's current position, which moves slowly during
                    // the hold, rather than the start point.
                    if (alive?.Entity != null) PlayChargeTick(sapi, alive.Entity.Pos.XYZ, point, tick);
                }, tick * ChargeTickMs);
            }

            sapi.Event.RegisterCallback(_ =>
            {
                var alive = GetPlayer(sapi, playerUid);
                // A player who died or left during the hold gets no teleport; the slow modifier is
                // still removed on this path when the player can be resolved.
                if (alive?.Entity == null || !alive.Entity.Alive) { RemoveSlow(alive); return; }
                DoTeleportAndArrive(sapi, alive, point, target);
            }, ChargeDelayMs);
        }

        private static void DoTeleportAndArrive(ICoreServerAPI sapi, IServerPlayer player, GuidePoint point, EntityPos target)
        {
            try
            {
                Vec3d departure = player.Entity.Pos.XYZ;
                // Break effects are spawned at the departure point before the move, so they stay
                // behind.
                PlayBreakEffects(sapi, departure, point);

                player.Entity.TeleportTo(target);

                // Arrival effects are raised 0.2 blocks above the landing position.
                Vec3d arrival = player.Entity.Pos.XYZ.AddCopy(0.0, 0.2, 0.0);
                RemoveSlow(player);
                SendFxPacket(sapi, player, point, false);
                PlayArrival(sapi, arrival, point);

                // The location name is tried in order: a nested localisation for the player's
                // language, then the global language table, then the raw point id.
                string locationName = LocalizationUtils.GetFromNested(point.Name, player.LanguageCode)
                                      ?? Lang.GetIfExists(point.Name)
                                      ?? point.Id;
                // The point with id "spawn" (any case) uses the "-on" message key; every other
                // point uses "-in".
                bool isLobby = string.Equals(point.Id, "spawn", StringComparison.OrdinalIgnoreCase);
                string messageKey = isLobby ? "guidepoints-teleport-success-on" : "guidepoints-teleport-success-in";
                string tmpl = LocalizationUtils.GetFromNested(messageKey, player.LanguageCode)
                              ?? Lang.GetIfExists(messageKey)
                              ?? (isLobby ? "Welcome to {0}." : "Welcome to {0}.");
                string msg = string.Format(tmpl, locationName);

                sapi.SendMessage(player, GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification);
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[GuideTeleport] Failed for {0}: {1}", player.PlayerUID, ex);
                // Clears the slow even when the teleport throws, so a failure does not leave the
                // player slowed.
                RemoveSlow(player);
            }
        }

        private static void PlayStart(ICoreServerAPI sapi, Vec3d center, GuidePoint point)
        {
            int pillar = GuideDestinationTheme.GetParticleColor(point.Id);
            TryPlaySound(sapi, CastSound, center);
            ParticleUtils.SpawnSpiral(sapi, center, 1.4f, 2.8f, pillar, 28, 0.22f);
            ParticleUtils.SpawnAuraRing(sapi, center, 1.4f, pillar, 18, 0.32f);
            ParticleUtils.SpawnShockwave(sapi, center, 1.2f, pillar, 14, 0.25f);
        }

        private static void PlayChargeTick(ICoreServerAPI sapi, Vec3d center, GuidePoint point, int tick)
        {
            // Hold phase: alternate pillar/lightning accents while player is slowed.
            int pillar = GuideDestinationTheme.GetParticleColor(point.Id);
            int lightning = ParticleUtils.Colors.Lightning;
            // Even ticks use the destination colour and odd ticks use lightning, so the colours
            // alternate every 200 ms.
            int accent = (tick % 2 == 0) ? pillar : lightning;
            ParticleUtils.SpawnAuraSphere(sapi, center, 0.9f, accent, 12, 0.22f);
            ParticleUtils.SpawnRising(sapi, center, 0.8f, 2.2f, accent, 6, 0.22f, 0.06f);
            if (tick % 2 == 0)
            {
                // The ring widens with the tick: 1.3 at tick 2 up to 1.9 at tick 14.
                float ring = 1.2f + tick * 0.05f;
                ParticleUtils.SpawnAuraRing(sapi, center, ring, accent, 12, 0.2f);
            }
        }

        private static void PlayBreakEffects(ICoreServerAPI sapi, Vec3d center, GuidePoint point)
        {
            int pillar = GuideDestinationTheme.GetParticleColor(point.Id);
            ParticleUtils.SpawnPillar(sapi, center, 3.5f, 0.7f, pillar, 32);
            ParticleUtils.SpawnShockwave(sapi, center, 2.2f, pillar, 20, 0.45f);
            ParticleUtils.SpawnExplosion(sapi, center, 1.6f, pillar, 1);
        }

        private static void PlayArrival(ICoreServerAPI sapi, Vec3d center, GuidePoint point)
        {
            int pillar = GuideDestinationTheme.GetParticleColor(point.Id);
            TryPlaySound(sapi, ArrivalSound, center);
            ParticleUtils.SpawnPillar(sapi, center, 2.8f, 0.6f, pillar, 24);
            ParticleUtils.SpawnShockwave(sapi, center, 1.8f, pillar, 18, 0.4f);
            ParticleUtils.SpawnAuraRing(sapi, center, 1.3f, pillar, 16, 0.3f);
        }

        private static void TryPlaySound(ICoreServerAPI sapi, AssetLocation loc, Vec3d pos)
        {
            if (sapi == null || pos == null) return;
            try { sapi.World.PlaySoundAt(loc, pos.X, pos.Y, pos.Z, null, true, 32, 0.8f); }
            catch (Exception e) { sapi.Logger.Warning("[GuideTeleport] Failed to play sound {0}: {1}", loc, e.Message); }
        }

        private static void SendFxPacket(ICoreServerAPI sapi, IServerPlayer player, GuidePoint point, bool isStart)
        {
            // If the "cyterexguide" channel is not registered, no packet is sent and the client
            // shows no fog pulse; the server effects still run.
            var channel = sapi.Network.GetChannel("cyterexguide");
            if (channel == null) return;
            var fog = GuideDestinationTheme.GetFogColor(point.Id);
            var packet = new GuideTeleportFxPacket
            {
                IsStart = isStart,
                Color = fog,
                FogDensity = 0.22f,
                DurationMs = isStart ? ChargeDelayMs : 1200
            };
            channel.SendPacket(packet, player);
        }

        private static IServerPlayer GetPlayer(ICoreServerAPI sapi, string uid)
            => sapi.World.PlayerByUid(uid) as IServerPlayer ?? QuestOnlinePlayers.GetByUid(uid);

        private static void ApplySlow(IServerPlayer player)
        {
            if (player?.Entity == null) return;
            EntityFloatStats stat = null;
            // Finds the walkspeed stat by a linear scan of the stat categories; if none is found,
            // stat stays null.
            foreach (var kv in player.Entity.Stats)
            {
                if (kv.Key == "walkspeed") { stat = kv.Value; break; }
            }
            // A FlatMultiply stat gets a 0.35 multiplier. Any other blend type gets an additive
            // modifier of minus half the current blended speed; for example, a blended speed of
            // 1.0 gets -0.5.
            if (stat != null && stat.BlendType == EnumStatBlendType.FlatMultiply)
            {
                player.Entity.Stats.Set("walkspeed", SlowKey, 0.35f, false);
                return;
            }
            float current = stat?.GetBlended() ?? 1f;
            player.Entity.Stats.Set("walkspeed", SlowKey, -current * 0.5f, false);
        }

        private static void RemoveSlow(IServerPlayer player)
        {
            // Accepts null so callbacks can pass an unresolved player directly.
            if (player == null) return;
            player.Entity?.Stats.Remove("walkspeed", SlowKey);
        }
    }
}
