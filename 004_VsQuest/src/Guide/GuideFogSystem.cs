/*
 * Fades a named ambient fog modifier toward a target weight on the client and plays a looping
 * sound while a guide teleport effect is active. Teleport effect packets arrive through the
 * GuideNetwork.OnTeleportFx event and set the target colour, density and weight. A 100 ms tick
 * listener then moves the current weight toward that target and rewrites the modifier on every
 * tick. Start packets also begin the looping sound, and end packets fade it out. Dispose unhooks
 * the event and the tick, stops the sound and removes the modifier from the ambient dictionary.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace VsQuest.Guide
{
    /// <summary>
    /// Client-side ModSystem that listens for guide teleport fog packets and
    /// drives a Vintagestory ambient fog modifier.
    /// </summary>
    public class GuideFogSystem : ModSystem
    {
        /// <summary>
        /// Key under which the modifier lives in CurrentModifiers; UpdateFog creates and updates it
        /// there, and ClearFog removes the same key.
        /// </summary>
        private const string FogKey = "brinevan:guide-teleport-fog";
        /// <summary>
        /// At 2.5 per second, a full fade from 0 to 1 takes 0.4 s. With 100 ms ticks that is about
        /// four steps of 0.25.
        /// </summary>
        private const float FadeSpeed = 2.5f; // weight per second

        /// <summary>
        /// Set in StartClientSide and cleared in Dispose, so HandlePacketStatic does nothing before
        /// client start or after disposal.
        /// </summary>
        private static GuideFogSystem Instance;
        private ICoreClientAPI capi;
        private long clientTickId;
        private ILoadedSound journeySound;

        /// <summary>
        /// currentWeight is the weight actually applied to the fog. The target fields hold the
        /// values from the last accepted packet until the next one arrives.
        /// </summary>
        private float currentWeight;
        private float targetWeight;
        private int targetColor;
        private float targetDensity;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            Instance = this;
            GuideNetwork.OnTeleportFx += HandlePacket;
            // The id is kept so Dispose can unregister the listener; 0 marks it as already
            // removed.
            clientTickId = api.Event.RegisterGameTickListener(OnClientTick, 100);
        }

        public override void Dispose()
        {
            GuideNetwork.OnTeleportFx -= HandlePacket;
            // capi is only set by StartClientSide, so on a side where that never ran, the tick and
            // fog cleanup are skipped.
            if (capi != null && clientTickId != 0)
            {
                capi.Event.UnregisterGameTickListener(clientTickId);
                clientTickId = 0;
            }
            StopJourneySound();
            ClearFog();
            Instance = null;
            base.Dispose();
        }

        // -----------------------------------------------------------------------
        // Static entry
        // -----------------------------------------------------------------------

        public static void HandlePacketStatic(GuideTeleportFxPacket packet) =>
            Instance?.HandlePacket(packet);

        // -----------------------------------------------------------------------
        // Packet handler
        // -----------------------------------------------------------------------

        private void HandlePacket(GuideTeleportFxPacket packet)
        {
            // Packets that arrive while no player entity is loaded are dropped, and the previous
            // targets stay in effect.
            if (packet == null || capi?.World?.Player?.Entity == null) return;

            targetColor = packet.Color;
            targetDensity = packet.FogDensity;
            // Colour and density switch at once to the packet's values, while the weight only gets
            // a new target and moves there gradually in OnClientTick.
            targetWeight = packet.IsStart ? 1f : 0f;

            if (packet.IsStart)
                StartJourneySound();
            else
                StopJourneySound();
        }

        // -----------------------------------------------------------------------
        // Per-tick fade + fog apply
        // -----------------------------------------------------------------------

        private void OnClientTick(float dt)
        {
            if (capi?.World?.Player?.Entity == null) return;

            // Each step is clamped at the target. For example, with currentWeight 0.9, target 1
            // and dt 0.1, 0.9 + 0.25 = 1.15 becomes 1.
            if (currentWeight < targetWeight)
                currentWeight = System.Math.Min(targetWeight, currentWeight + FadeSpeed * dt);
            else if (currentWeight > targetWeight)
                currentWeight = System.Math.Max(targetWeight, currentWeight - FadeSpeed * dt);

            UpdateFog();
        }

        private void UpdateFog()
        {
            var modifiers = capi?.Ambient?.CurrentModifiers;
            if (modifiers == null) return;

            // The modifier is created on the first tick and stored under FogKey, and later ticks
            // update that same object in place.
            if (!modifiers.TryGetValue(FogKey, out AmbientModifier mod))
            {
                mod = new AmbientModifier().EnsurePopulated();
                modifiers[FogKey] = mod;
            }

            // FogDensity: 0 = no extra fog, higher = denser
            mod.FogDensity.Value = targetDensity;
            // Density and minimum fog share currentWeight, so they fade in and out together.
            mod.FogDensity.Weight = currentWeight;

            // FogMin keeps a minimum fog level
            mod.FogMin.Value = 0.04f;
            mod.FogMin.Weight = currentWeight;

            // Below this threshold the colour weight is simply zeroed. The modifier stays in the
            // dictionary until ClearFog removes it.
            if (currentWeight > 0.001f)
            {
                if (mod.FogColor.Value == null) mod.FogColor.Value = new float[3];
                // The lowest byte goes to the first channel, the next byte to the second and the
                // third byte to the third. For example, 0x0000FF gives (1, 0, 0).
                mod.FogColor.Value[0] = (targetColor & 0xFF) / 255f;
                mod.FogColor.Value[1] = ((targetColor >> 8) & 0xFF) / 255f;
                mod.FogColor.Value[2] = ((targetColor >> 16) & 0xFF) / 255f;
                mod.FogColor.Weight = currentWeight;
            }
            else
            {
                mod.FogColor.Weight = 0f;
            }
        }

        private void ClearFog()
        {
            var modifiers = capi?.Ambient?.CurrentModifiers;
            if (modifiers == null) return;
            if (modifiers.TryGetValue(FogKey, out _))
                modifiers.Remove(FogKey);
        }

        private void StartJourneySound()
        {
            // Any running loop is stopped first, so repeated start packets never leave two loops
            // playing.
            StopJourneySound();
            try
            {
                var world = capi?.World;
                if (world == null) return;

                // The sound is placed at the player's position when it starts and is not moved
                // afterwards by this class.
                var playerPos = capi.World.Player.Entity.Pos;
                var sound = world.LoadSound(new SoundParams
                {
                    Location       = new AssetLocation(GuidePointManager.Config?.JourneySound ?? "survival:sounds/effect/translocate-idle"),
                    ShouldLoop     = true,
                    Position       = new Vec3f((float)playerPos.X, (float)playerPos.Y, (float)playerPos.Z),
                    DisposeOnFinish = false,
                    Volume         = 0f, // FadeTo will bring it up
                    Pitch          = 1.0f,
                    Range          = 24f,
                    SoundType      = EnumSoundType.Ambient,
                });

                if (sound != null)
                {
                    sound.Start();
                    // Fade in once
                    sound.FadeTo(0.7, 1.0f, _ => { });
                    journeySound = sound;
                }
            }
            catch (Exception ex)
            {
                // On failure the error is only logged, and journeySound stays null.
                capi?.Logger.Warning("[GuideFogSystem] Failed to start journey sound: {0}", ex.Message);
            }
        }

        private void StopJourneySound()
        {
            if (journeySound == null) return;
            try
            {
                var sound = journeySound;
                // The field is cleared before the fade so a later start cannot reach this sound
                // again. The sound disposes itself in the fade-out callback.
                journeySound = null;
                // FadeOut signature: (fadeOutSeconds, Action<ILoadedSound> onStopped)
                sound.FadeOut(0.8f, s => { try { s.Dispose(); } catch { } });
            }
            catch (Exception ex)
            {
                capi?.Logger.Warning("[GuideFogSystem] Failed to stop journey sound: {0}", ex.Message);
            }
        }
    }
}
