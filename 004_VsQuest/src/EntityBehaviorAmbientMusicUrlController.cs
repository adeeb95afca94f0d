/*
 * Starts and stops a URL-based ambient track through AmbientMusicUrlSystem, on the client only,
 * according to the local player's distance from this entity. Each tick inside range asks for
 * playback. Once the player leaves range, it stops either at once beyond stopRange or after 800 ms
 * of continuously being out of range. ApplyShouldPlay tracks wasInRange so Start and Stop run only
 * on a change of state. It retries a failed Start at most every three seconds and logs exceptions
 * rather than letting them escape the tick.
 */
using System;
using System.Collections.Concurrent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    public class EntityBehaviorAmbientMusicUrlController : EntityBehavior
    {
        ICoreClientAPI capi;

        string musicKey;
        float range;
        float stopRange;

        bool wasInRange;
        long outOfRangeSinceMs;
        const int OutOfRangeStopDelayMs = 800;

        AmbientMusicUrlSystem musicSystem;

        long lastStartAttemptMs;
        const int StartRetryMs = 3000;

        public EntityBehaviorAmbientMusicUrlController(Entity entity) : base(entity)
        {
            capi = entity?.Api as ICoreClientAPI;
        }

        public override string PropertyName() => "ambientmusicurl";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);

            musicKey = attributes?["musicKey"].AsString(null);
            range = attributes?["range"].AsFloat(40f) ?? 40f;
            // The default stopRange is 10% beyond range, so a range of 40 gives a stopRange of 44.
            stopRange = attributes?["stopRange"].AsFloat(range * 1.1f) ?? (range * 1.1f);

            // These clamps keep stopRange >= range >= 1 even when the attributes set them lower.
            if (range < 1) range = 1;
            if (stopRange < range) stopRange = range;
        }

        public override void OnGameTick(float deltaTime)
        {
            base.OnGameTick(deltaTime);

            if (entity?.World?.Side != EnumAppSide.Client) return;
            if (capi == null) return;

            if (string.IsNullOrWhiteSpace(musicKey)) return;

            EntityPlayer player = capi.World?.Player?.Entity;
            if (player == null || !player.Alive || !entity.Alive)
            {
                ApplyShouldPlay(false);
                return;
            }

            double dist = player.Pos.DistanceTo(entity.Pos);

            bool shouldBeInRange = (float)dist <= range;

            if (shouldBeInRange)
            {
                // Clearing the timestamp cancels any pending delayed stop, so a later exit starts
                // a fresh 800 ms wait.
                outOfRangeSinceMs = 0;
                ApplyShouldPlay(true);
                return;
            }

            // mark out-of-range start
            long now = Environment.TickCount64;
            // Zero means no out-of-range period is running, so the first tick outside range
            // records when it began.
            if (outOfRangeSinceMs <= 0) outOfRangeSinceMs = now;

            // With range 40 and stopRange 44, a player at 42 stops the music only after 800 ms
            // outside range, while a player at 50 stops it on this tick.
            bool shouldStop = (float)dist > stopRange || (now - outOfRangeSinceMs) >= OutOfRangeStopDelayMs;
            if (shouldStop)
            {
                ApplyShouldPlay(false);
            }
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            // If the entity despawns while the track is playing, it stops here; otherwise nothing
            // is called.
            ApplyShouldPlay(false);
            base.OnEntityDespawn(despawn);
        }

        private void ApplyShouldPlay(bool shouldPlay)
        {
            try
            {
                // The lookup result is cached, and a null result is looked up again on the next
                // call.
                AmbientMusicUrlSystem ms = musicSystem ?? (musicSystem = capi?.ModLoader?.GetModSystem<AmbientMusicUrlSystem>(true));
                if (ms == null) return;

                if (shouldPlay)
                {
                    // retry loop: if it fails, try again after StartRetryMs
                    if (!wasInRange)
                    {
                        long now = Environment.TickCount64;
                        // This throttles Start attempts to one per 3000 ms while playback has not
                        // yet begun.
                        if (now - lastStartAttemptMs < StartRetryMs) return;

                        lastStartAttemptMs = now;
                        if (ms.Start(musicKey))
                        {
                            // wasInRange becomes true only after a successful Start, so a failed
                            // Start is attempted again on a later tick.
                            wasInRange = true;
                        }
                        // if Start fails -> retry later
                    }
                }
                else
                {
                    // only stop if we were in range before
                    if (wasInRange)
                    {
                        ms.Stop();
                        wasInRange = false;
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning(
                    "system/errors",
                    "[EntityBehaviorAmbientMusicUrlController] ApplyShouldPlay failed: {0}",
                    ex);
            }
        }
    }
}
