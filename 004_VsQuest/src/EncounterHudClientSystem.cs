/*
 * Drives the client side of encounters: it receives encounter HUD snapshots over a network
 * channel, decides whether to open, update or close the HUD dialog, and passes each snapshot on to
 * encounter altar block entities near the player unless it matches the previous one. Two extra
 * packet types trigger local effects, each only when the player is close to the packet's position:
 * a camera shake driven by a 25 ms tick listener, aura-sphere particles, and for drops a sound. A
 * timeout tick closes the dialog once no shown snapshot has arrived for HudTimeoutMs. Startup also
 * attaches a hologram renderer for altar text and a chat command that counts nearby loaded
 * entities, and disposal removes the shake listener and the renderer.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Hud;
using ArcanumLib.Hologram;
using ArcanumLib.Particles;
using VsQuest.Systems.EncounterEngine;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    public class EncounterHudClientSystem : HudClientSystem<EncounterHudSnapshot, EncounterDefinition,
        EncounterHudTheme, EncounterHudPanel, EncounterHud>
    {
        /// <summary>
        /// Most recent snapshot, used to detect passive transitions on the same altar and by the
        /// timeout tick; null after a remove or a timeout.
        /// </summary>
        private EncounterHudSnapshot _lastSnapshot;
        /// <summary>
        /// Composite key of the last snapshot passed to altars; an identical key skips the chunk
        /// scan.
        /// </summary>
        private string _lastAltarSnapshotKey;
        private AreaHologramRenderer _hologramRenderer;
        /// <summary>
        /// Shake state: intensity is capped at 1, the end time is in world elapsed milliseconds,
        /// and a listener id of 0 means no tick listener is registered.
        /// </summary>
        private float _spawnAnimShakeIntensity;
        private double _spawnAnimShakeUntilMs;
        private long _spawnAnimShakeListenerId;

        public EncounterHudSnapshot LastSnapshot => _lastSnapshot;

        protected override string DefinitionAssetPath => "config/encounters";
        protected override string ThemeAssetPath => "config/gui/hud-themes";
        protected override string NetworkChannelName => "brinevan-encounter-hud";

        protected override string GetDefinitionId(EncounterDefinition definition) => definition?.encounterId;
        protected override string GetSnapshotId(EncounterHudSnapshot snapshot) => snapshot?.encounterId;
        /// <summary>
        /// OnHudTimeoutTick closes the HUD once more than this many milliseconds have passed since
        /// the last shown snapshot.
        /// </summary>
        protected override long HudTimeoutMs => 15_000L;

        protected override EncounterHudTheme ResolveBuiltInTheme(string name)
            => EncounterHudTheme.CreateBuiltIn(name);

        protected override EncounterHudTheme CreateDefaultTheme()
            => EncounterHudTheme.CreateDefault();

        protected override EncounterHud CreateHud()
            => new EncounterHud(_capi, _hudThemes);

        /// <summary>
        /// Both packet types arrive on the same channel as the snapshots, and each handler drops
        /// its packet if the player is too far from the packet's position.
        /// </summary>
        protected override void RegisterExtraMessageTypes(IClientNetworkChannel channel)
        {
            channel.RegisterMessageType<AmbientSpawnAnimationPacket>()
                .SetMessageHandler<AmbientSpawnAnimationPacket>(OnSpawnAnimationReceived);
            channel.RegisterMessageType<EncounterDropAnimationPacket>()
                .SetMessageHandler<EncounterDropAnimationPacket>(OnDropAnimationReceived);
        }

        protected override void OnStarted()
        {
            // The filter passes only encounter altar block entities to the renderer as text
            // sources; any other block entity maps to null. The renderer is drawn in the Ortho
            // stage, and OnDisposed unregisters it from that stage.
            _hologramRenderer = new AreaHologramRenderer(_capi,
                be => be is BlockEntityEncounterControl ? be as IHologramTextSource : null,
                new HologramTextureOptions
                {
                    FontSize = 18f,
                    LineWidth = 520f,
                    PaddingTop = 8,
                    PaddingBottom = 8,
                    PaddingX = 12,
                    DrawBackground = false,
                    TextColor = new ArcanumLib.Gui.Theme.RGBA(0.95, 0.8, 0.25, 1.0)
                },
                48, 8, 20, null);
            _capi?.Event.RegisterRenderer(_hologramRenderer, EnumRenderStage.Ortho, "brinevan-encounter-hologram");
            // Registration is wrapped so that a failure is logged as a warning and the rest of
            // startup still runs.
            try
            {
                _capi?.ChatCommands.Create("encdiag")
                    .WithDescription("Dump client-loaded entities near the player for encounter lag diagnostics")
                    .HandleWith(_ => OnEncounterDiag());
            }
            catch (Exception ex)
            {
                VsQuest.QuestLog.Warning("system/errors",
                    "[EncounterHudClientSystem] Failed to register .encdiag: {0}", ex);
            }
        }

        /// <summary>
        /// Counts loaded entities within a 60-block sphere around the player. Example reply:
        /// "Entities within 60m: 5 (alive 3, dead 2)", then one line per entity code, then a
        /// section listing only the dead ones if there are any.
        /// </summary>
        private TextCommandResult OnEncounterDiag()
        {
            if (_capi?.World == null) return TextCommandResult.Error("no world");
            EntityPlayer pl = _capi.World.Player?.Entity;
            if (pl?.Pos == null) return TextCommandResult.Error("no player");
            const double searchRadius = 60.0;
            double playerX = pl.Pos.X;
            double playerY = pl.Pos.Y;
            double playerZ = pl.Pos.Z;
            int loaded = 0, alive = 0, dead = 0;
            var byCode = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var deadByCode = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Entity e in _capi.World.LoadedEntities.Values)
            {
                if (e?.Pos == null) continue;
                double dx = e.Pos.X - playerX, dy = e.Pos.Y - playerY, dz = e.Pos.Z - playerZ;
                // Compares squared distances to avoid a square root; 60 squared is 3600.
                if (dx * dx + dy * dy + dz * dz > searchRadius * searchRadius) continue;
                loaded++;
                // Codes are grouped case-insensitively through the dictionaries' comparer, and an
                // entity with no code is counted under "?".
                string code = e.Code?.ToString() ?? "?";
                byCode[code] = byCode.TryGetValue(code, out int c) ? c + 1 : 1;
                if (e.Alive) alive++; else { dead++; deadByCode[code] = deadByCode.TryGetValue(code, out int d) ? d + 1 : 1; }
            }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Entities within {searchRadius}m: {loaded} (alive {alive}, dead {dead})");
            foreach (var kv in byCode)
                sb.AppendLine($"  {kv.Key} x{kv.Value}");
            if (deadByCode.Count > 0)
            {
                sb.AppendLine("Dead corpses still loaded:");
                foreach (var kv in deadByCode)
                    sb.AppendLine($"  {kv.Key} x{kv.Value}");
            }
            return TextCommandResult.Success(sb.ToString());
        }

        /// <summary>
        /// Order matters here. Passive transitions on the same altar, and snapshots with no
        /// encounter id, only reach the altars and leave the HUD itself untouched.
        /// </summary>
        protected override void OnSnapshotReceived(EncounterHudSnapshot snapshot)
        {
            if (snapshot == null || _capi == null) return;

            // Two snapshots share an altar when their encounter definitions name the same
            // activation block, compared case-insensitively.
            bool sameAltar = SnapshotsShareAltar(_lastSnapshot, snapshot);
            bool passiveTransition = false;

            // A passive transition is a same-altar change either into passive mode from Waiting or
            // Idle, or out of passive mode into a status other than Waiting or Idle.
            if (_lastSnapshot != null && sameAltar)
            {
                if (snapshot.passive && !_lastSnapshot.passive && (_lastSnapshot.status == (int)EncounterStatus.Waiting || _lastSnapshot.status == (int)EncounterStatus.Idle))
                {
                    passiveTransition = true;
                }
                if (!snapshot.passive && _lastSnapshot.passive && snapshot.status != (int)EncounterStatus.Waiting && snapshot.status != (int)EncounterStatus.Idle)
                {
                    passiveTransition = true;
                }
            }

            // A snapshot without an encounter id has no definition to show. A remove clears the
            // last snapshot and stamps the time, so an open HUD closes through the timeout tick's
            // null-snapshot branch after HudTimeoutMs; with no HUD open, the stamp is reset to 0.
            if (string.IsNullOrWhiteSpace(snapshot.encounterId))
            {
                if (snapshot.remove)
                {
                    _lastSnapshot = null;
                    _lastSnapshotMs = _capi.World.ElapsedMilliseconds;
                    if (_hud == null)
                    {
                        _lastSnapshotMs = 0;
                        NotifyAltarsOfSnapshot(snapshot);
                        return;
                    }
                }
                NotifyAltarsOfSnapshot(snapshot);
                return;
            }

            // The passive transition is stored so the next comparison sees it, but the HUD keeps
            // its current state.
            if (passiveTransition)
            {
                _lastSnapshot = snapshot;
                NotifyAltarsOfSnapshot(snapshot);
                return;
            }

            _definitions.TryGetValue(snapshot.encounterId, out var definition);
            // A missing definition or a missing hud block leaves the HUD allowed; only an explicit
            // enabled of false disables it.
            bool hudAllowed = definition?.hud?.enabled != false;
            // Reduced, the HUD shows when it is allowed, the snapshot is not a remove, and the
            // snapshot is either passive or has status Waiting, Idle, Paused or Active. For
            // example, a non-passive snapshot with any other status hides the HUD.
            bool shouldShow = hudAllowed && !snapshot.remove &&
                              (!(!snapshot.passive && snapshot.status != (int)EncounterStatus.Waiting &&
                                 snapshot.status != (int)EncounterStatus.Idle && snapshot.status != (int)EncounterStatus.Paused) ||
                               snapshot.status == (int)EncounterStatus.Active);

            if (!shouldShow)
            {
                // Hiding keeps the snapshot for later comparisons unless it is a remove. The
                // timestamp is not refreshed on this path.
                _lastSnapshot = snapshot.remove ? null : snapshot;
                _hud?.TryClose();
                _hud?.Dispose();
                _hud = null;
            }
            else
            {
                _lastSnapshot = snapshot;
                // Only shown snapshots refresh the timeout clock.
                _lastSnapshotMs = _capi.World.ElapsedMilliseconds;
                if (_hud == null)
                {
                    // The HUD is created and registered on the first show, then reused until it is
                    // closed and disposed.
                    _hud = CreateHud();
                    _capi.Gui.RegisterDialog(_hud);
                }
                // The definition is set before the snapshot is handed over, so the HUD works from
                // the matching definition.
                _hud.SetDefinition(definition);
                _hud.OnSnapshotReceived(snapshot);
            }

            NotifyAltarsOfSnapshot(snapshot);
        }

        /// <summary>
        /// Returns false for any null snapshot, blank id, unknown definition or blank activation
        /// block, so such pairs never count as a passive transition.
        /// </summary>
        private bool SnapshotsShareAltar(EncounterHudSnapshot a, EncounterHudSnapshot b)
        {
            if (a == null || b == null) return false;
            if (string.IsNullOrWhiteSpace(a.encounterId) || string.IsNullOrWhiteSpace(b.encounterId)) return false;
            if (!GetDefinition(a.encounterId, out var defA) && defA == null) return false;
            if (!GetDefinition(b.encounterId, out var defB) && defB == null) return false;
            if (string.IsNullOrWhiteSpace(defA.activationBlock) || string.IsNullOrWhiteSpace(defB.activationBlock)) return false;
            return string.Equals(defA.activationBlock, defB.activationBlock, StringComparison.OrdinalIgnoreCase);
        }

        private bool GetDefinition(string id, out EncounterDefinition def)
        {
            // Unknown ids yield null and false.
            def = _definitions.TryGetValue(id, out var d) ? d : null;
            return def != null;
        }

        private void NotifyAltarsOfSnapshot(EncounterHudSnapshot snapshot)
        {
            if (_capi?.World?.BlockAccessor == null || snapshot == null) return;
            // The key is built from the encounter id, status, wave counts, passive, remove and
            // difficulty. If it matches the previous call the scan is skipped, even if the player
            // has moved since then.
            string key = $"{snapshot.encounterId}|{snapshot.status}|{snapshot.currentWave}|{snapshot.totalWaves}|{snapshot.passive}|{snapshot.remove}|{snapshot.difficultyId}";
            if (string.Equals(key, _lastAltarSnapshotKey, StringComparison.Ordinal)) return;
            _lastAltarSnapshotKey = key;
            EntityPos ep = _capi.World.Player?.Entity?.Pos;
            if (ep == null) return;
            int radius = 64;
            int playerX = (int)Math.Floor(ep.X);
            int playerY = (int)Math.Floor(ep.Y);
            int playerZ = (int)Math.Floor(ep.Z);
            // Chunk ranges assume 32-block chunks and reach 64 blocks each way horizontally and 16
            // blocks vertically. Example: a player at x 100 covers chunks (100-64)/32 = 1 through
            // (100+64)/32 = 5.
            int chunkXMin = (playerX - radius) / 32;
            int chunkXMax = (playerX + radius) / 32;
            int chunkYMin = (playerY - 16) / 32;
            int chunkYMax = (playerY + 16) / 32;
            int chunkZMin = (playerZ - radius) / 32;
            int chunkZMax = (playerZ + radius) / 32;
            for (int cx = chunkXMin; cx <= chunkXMax; cx++)
            for (int cy = chunkYMin; cy <= chunkYMax; cy++)
            for (int cz = chunkZMin; cz <= chunkZMax; cz++)
            {
                IWorldChunk chunk = _capi.World.BlockAccessor.GetChunk(cx, cy, cz);
                // Unloaded or disposed chunks are skipped, and only encounter altar block entities
                // in the remaining chunks receive the snapshot.
                if (chunk == null || chunk.Disposed) continue;
                foreach (KeyValuePair<BlockPos, BlockEntity> kvp in chunk.BlockEntities)
                {
                    if (kvp.Value is BlockEntityEncounterControl encounter)
                        encounter.OnSnapshotUpdate(snapshot);
                }
            }
        }

        private void OnSpawnAnimationReceived(AmbientSpawnAnimationPacket packet)
        {
            if (packet == null || _capi == null) return;

            var center = new Vec3d(packet.posX, packet.posY, packet.posZ);
            var playerPos = _capi.World.Player?.Entity?.Pos;
            if (playerPos == null) return;

            double dx = playerPos.X - center.X;
            double dy = playerPos.Y - center.Y;
            double dz = playerPos.Z - center.Z;
            double distSq = dx * dx + dy * dy + dz * dz;
            // Ambient spawn effects play only within 64 blocks (4096 squared); drop effects below
            // use 80 blocks.
            if (distSq > 64 * 64) return;

            // Shake and particles are independent, so a packet can carry either, both or neither.
            if (packet.screenShake > 0f)
                StartSpawnAnimShake(packet.screenShake, packet.durationSeconds);

            if (!string.IsNullOrWhiteSpace(packet.particleType))
                SpawnClientAnimationParticles(packet, center);
        }

        private void OnDropAnimationReceived(EncounterDropAnimationPacket packet)
        {
            if (packet == null || _capi == null) return;

            var center = new Vec3d(packet.posX, packet.posY, packet.posZ);
            var playerPos = _capi.World.Player?.Entity?.Pos;
            if (playerPos == null) return;

            double dx = playerPos.X - center.X;
            double dy = playerPos.Y - center.Y;
            double dz = playerPos.Z - center.Z;
            double distSq = dx * dx + dy * dy + dz * dz;
            if (distSq > 80 * 80) return;

            if (packet.screenShake > 0f)
                StartSpawnAnimShake(packet.screenShake, packet.shakeDurationSeconds);

            if (!string.IsNullOrWhiteSpace(packet.particleType))
                SpawnClientDropParticles(packet, center);

            if (!string.IsNullOrWhiteSpace(packet.sound))
            {
                try
                {
                    // The packet's soundVolume is halved before being passed on. Failures are
                    // logged and swallowed, so a bad sound code does not stop the handler.
                    _capi.World.PlaySoundAt(
                        new AssetLocation(packet.sound),
                        center.X, center.Y, center.Z,
                        null, true, packet.soundVolume * 0.5f, packet.soundPitch);
                }
                catch (Exception ex) { VsQuest.QuestLog.Swallow(ex, "system/errors", "[EncounterHudClientSystem]", _capi); }
            }
        }

        /// <summary>
        /// A new shake replaces the intensity and end time of any running one instead of adding to
        /// them, and it reuses the single registered listener. Example: intensity 3 for 1.5 s is
        /// capped to 1 and ends 1500 ms from now.
        /// </summary>
        private void StartSpawnAnimShake(float intensity, double durationSeconds)
        {
            _spawnAnimShakeIntensity = Math.Min(intensity, 1f);
            _spawnAnimShakeUntilMs = _capi.World.ElapsedMilliseconds + durationSeconds * 1000.0;
            if (_spawnAnimShakeListenerId == 0)
                _spawnAnimShakeListenerId = _capi.Event.RegisterGameTickListener(OnSpawnAnimShakeTick, 25);
        }

        /// <summary>
        /// Runs every 25 ms until the end time passes, then unregisters itself through
        /// StopSpawnAnimShake.
        /// </summary>
        private void OnSpawnAnimShakeTick(float dt)
        {
            if (_capi?.World == null) return;
            double now = _capi.World.ElapsedMilliseconds;
            if (now >= _spawnAnimShakeUntilMs)
            {
                StopSpawnAnimShake();
                return;
            }

            // With 1 s left, fade is 0.5.
            double remainingSec = (_spawnAnimShakeUntilMs - now) / 1000.0;
            // Ease-out: fade over last 2 seconds
            double fade = Math.Min(remainingSec / 2.0, 1.0);
            // Example: a base intensity of 0.8 with 3 s left gives fade 1 and intensity 0.8; with
            // 0.5 s left it gives fade 0.25 and intensity 0.2.
            float intensity = (float)(_spawnAnimShakeIntensity * fade);

            var player = _capi.World.Player?.Entity;
            // Without a player entity the tick does nothing, but the listener keeps running until
            // the end time.
            if (player == null) return;

            // Each tick adds a fresh random nudge to pitch and yaw, up to 0.04 either way at full
            // intensity, since (random - 0.5) lies between -0.5 and 0.5 and is scaled by 0.08.
            float offsetX = (float)((_capi.World.Rand.NextDouble() - 0.5) * intensity * 0.08);
            float offsetY = (float)((_capi.World.Rand.NextDouble() - 0.5) * intensity * 0.08);
            player.Pos.Pitch += offsetY;
            player.Pos.Yaw += offsetX;
        }

        private void StopSpawnAnimShake()
        {
            // Can be called when no shake is running, in which case it only resets the state.
            if (_spawnAnimShakeListenerId != 0 && _capi != null)
            {
                _capi.Event.UnregisterGameTickListener(_spawnAnimShakeListenerId);
                _spawnAnimShakeListenerId = 0;
            }
            _spawnAnimShakeIntensity = 0f;
            _spawnAnimShakeUntilMs = 0;
        }

        private void SpawnClientAnimationParticles(AmbientSpawnAnimationPacket packet, Vec3d center)
        {
            // A packet colour of 0 selects the default white. Radius is floored at 0.5 and
            // intensity at 1, so the particle counts below never drop to zero. Example: spiral
            // with intensity 2 spawns 72 particles.
            int color = packet.particleColor != 0 ? packet.particleColor : ParticleUtils.Colors.White;
            float radius = Math.Max(0.5f, packet.particleRadius);
            float height = Math.Max(1f, packet.particleHeight);
            int intensity = Math.Max(1, packet.particleIntensity);

            try
            {
                // Type names are matched case-insensitively. An unknown type spawns nothing here,
                // unlike the drop variant, which falls back to an aura sphere.
                switch (packet.particleType?.ToLowerInvariant())
                {
                    case "auraring":
                    case "aurasphere":
                        ParticleUtils.SpawnAuraSphereClient(_capi, center, radius, color, 24 * intensity, 0.3f);
                        break;
                    case "spiral":
                        ParticleUtils.SpawnAuraSphereClient(_capi, center, radius, color, 36 * intensity, 0.25f);
                        break;
                    case "shockwave":
                        // Shockwave widens the radius by half, so radius 2 becomes 3.
                        ParticleUtils.SpawnAuraSphereClient(_capi, center, radius * 1.5f, color, 30 * intensity, 0.4f);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                VsQuest.QuestLog.Warning("system/errors",
                    "[EncounterHudClientSystem] Failed to spawn client animation particles: {0}", ex);
            }
        }

        private void SpawnClientDropParticles(EncounterDropAnimationPacket packet, Vec3d center)
        {
            // Same clamping as the spawn variant, but the default colour is bone white.
            int color = packet.particleColor != 0 ? packet.particleColor : ParticleUtils.Colors.BoneWhite;
            float radius = Math.Max(0.5f, packet.particleRadius);
            float height = Math.Max(1f, packet.particleHeight);
            int intensity = Math.Max(1, packet.particleIntensity);

            try
            {
                switch (packet.particleType?.ToLowerInvariant())
                {
                    case "auraring":
                    case "aurasphere":
                        ParticleUtils.SpawnAuraSphereClient(_capi, center, radius, color, 24 * intensity, 0.3f);
                        break;
                    case "spiral":
                        ParticleUtils.SpawnAuraSphereClient(_capi, center, radius, color, 36 * intensity, 0.25f);
                        break;
                    case "shockwave":
                        ParticleUtils.SpawnAuraSphereClient(_capi, center, radius * 1.5f, color, 30 * intensity, 0.4f);
                        break;
                    case "falling":
                        ParticleUtils.SpawnAuraSphereClient(_capi, center, radius, color, 20 * intensity, 0.25f);
                        break;
                    case "embers":
                        ParticleUtils.SpawnAuraSphereClient(_capi, center, radius, color, 15 * intensity, 0.2f);
                        break;
                    case "pillar":
                        // Pillar raises the centre by half the clamped height; for example, height
                        // 4 lifts it by 2 blocks.
                        ParticleUtils.SpawnAuraSphereClient(_capi, center.AddCopy(0, height * 0.5, 0), radius, color, 20 * intensity, 0.3f);
                        break;
                    default:
                        // Unrecognised types fall back to the aura sphere settings.
                        ParticleUtils.SpawnAuraSphereClient(_capi, center, radius, color, 24 * intensity, 0.3f);
                        break;
                }
            }
            catch (Exception ex)
            {
                VsQuest.QuestLog.Warning("system/errors",
                    "[EncounterHudClientSystem] Failed to spawn client drop particles: {0}", ex);
            }
        }

        /// <summary>
        /// Both branches close and dispose the HUD once more than HudTimeoutMs has passed since
        /// _lastSnapshotMs, and the second branch also forgets the snapshot. Example: last shown at
        /// 100000 ms, a tick at 115001 ms closes it.
        /// </summary>
        protected override void OnHudTimeoutTick(float dt)
        {
            if (_hud == null || _capi?.World == null) return;

            if (_lastSnapshot == null)
            {
                if (_capi.World.ElapsedMilliseconds - _lastSnapshotMs > HudTimeoutMs)
                {
                    _lastSnapshotMs = 0;
                    _hud.TryClose();
                    _hud.Dispose();
                    _hud = null;
                }
                return;
            }

            if (_capi.World.ElapsedMilliseconds - _lastSnapshotMs > HudTimeoutMs)
            {
                _lastSnapshot = null;
                _lastSnapshotMs = 0;
                _hud.TryClose();
                _hud.Dispose();
                _hud = null;
            }
        }

        protected override void OnDisposed()
        {
            // The shake listener is unregistered first. The renderer is then removed from the
            // Ortho stage before it is disposed.
            StopSpawnAnimShake();
            if (_capi != null && _hologramRenderer != null)
                _capi.Event.UnregisterRenderer(_hologramRenderer, EnumRenderStage.Ortho);
            _hologramRenderer?.Dispose();
            _hologramRenderer = null;
        }
    }
}
