using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Client music player keyed by track (music key or URL): holds the track that plays and the
    /// user's mute and volume settings pushed by ClientHudSettingsSystem.
    /// </summary>
    public abstract class MusicUrlSystemBase : ModSystem
    {
        protected ICoreClientAPI capi;
        private string currentKey;

        public bool UserMuted { get; private set; }
        public float UserVolume { get; private set; } = 1f;

        /// <summary>The track started last and not stopped since; null while nothing plays.</summary>
        public string CurrentKey => currentKey;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
        }

        /// <summary>Starts the track; a muted player starts nothing.</summary>
        public bool Start(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || UserMuted) return false;
            currentKey = key;
            return true;
        }

        public void Stop()
        {
            currentKey = null;
        }

        public void SetUserMuted(bool muted)
        {
            UserMuted = muted;
            if (muted) Stop();
        }

        public void SetUserVolume(float volume)
        {
            UserVolume = System.Math.Clamp(volume, 0f, 1f);
        }
    }

    public class BossMusicUrlSystem : MusicUrlSystemBase { }

    public class AmbientMusicUrlSystem : MusicUrlSystemBase { }
}
