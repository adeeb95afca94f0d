using ProtoBuf;
using Vintagestory.API.Common;
using VsQuest;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Configuration for the encounter drop animation.
    /// </summary>
    public class EncounterDropAnimationConfig
    {
        /// <summary>Ambient sound played at drop location.</summary>
        public string sound;
        public float soundVolume = 32f;
        public float soundPitch = 1f;
        public float soundRange = 48f;

        /// <summary>Particle effect type.</summary>
        public string particleType;
        /// <summary>Particle color override.</summary>
        public int particleColor;
        public float particleRadius = 3f;
        public float particleHeight = 5f;
        /// <summary>Particle intensity.</summary>
        public int particleIntensity = 2;

        public float screenShake = 0.4f;
        public double shakeDurationSeconds = 2.0;

        /// <summary>Delay in seconds before the drop resolves (default: 1.5s)</summary>
        public double delaySeconds = 1.5;

        /// <summary>
        /// Counts as valid if any one of particles, sound or screen shake is set; radius, color and
        /// delay alone do not count.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(particleType) ||
                   !string.IsNullOrWhiteSpace(sound) ||
                   screenShake > 0f;
        }
    }

    /// <summary>
    /// Drop animation state sent to client.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EncounterDropAnimationPacket
    {
        /// <summary>
        /// Explicit ProtoMember numbers set the wire layout. Renumbering or reusing one breaks
        /// compatibility with peers built on the old layout.
        /// </summary>
        [ProtoMember(1)] public string encounterId;

        // Anchor position
        [ProtoMember(2)] public double posX;
        [ProtoMember(3)] public double posY;
        [ProtoMember(4)] public double posZ;

        // Screen shake
        [ProtoMember(5)] public float screenShake;
        [ProtoMember(6)] public double shakeDurationSeconds;

        // Particles
        [ProtoMember(7)] public string particleType;
        [ProtoMember(8)] public int particleColor;
        [ProtoMember(9)] public float particleRadius;
        [ProtoMember(10)] public float particleHeight;
        [ProtoMember(11)] public int particleIntensity;

        // Sound
        [ProtoMember(12)] public string sound;
        [ProtoMember(13)] public float soundVolume;
        [ProtoMember(14)] public float soundPitch;
    }
}
