using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace UniversalDisplayLib
{
    /// <summary>
    /// The client sounds of one display: a pane's own open/close sound, or the shared slide sound
    /// (solid or glass). The slide sound is shared between displays, so only the nearest plays it.
    /// </summary>
    public class DisplaySoundHandler : IDisposable
    {
        public const string SlideSolid = "game:sounds/block/chestopen";
        public const string SlideGlass = "game:sounds/block/glass";

        private static ILoadedSound sharedSlide;
        private static BEUniversalDisplay sharedOwner;

        private readonly BEUniversalDisplay be;
        private readonly ICoreClientAPI capi;
        private ILoadedSound own;

        public DisplaySoundHandler(BEUniversalDisplay be, ICoreClientAPI capi)
        {
            this.be = be;
            this.capi = capi;
        }

        /// <summary>Forgets the shared sound (a new session starts with none).</summary>
        public static void ResetShared()
        {
            sharedSlide?.Dispose();
            sharedSlide = null;
            sharedOwner = null;
        }

        private ILoadedSound Play(string sound)
        {
            var s = capi.World.LoadSound(new SoundParams(new AssetLocation(sound))
            {
                Position = be.Pos.ToVec3f().Add(0.5f, 0.5f, 0.5f),
                DisposeOnFinish = true,
                Range = 16f
            });
            s?.Start();
            return s;
        }

        /// <summary>Plays a pane's own sound.</summary>
        public void PlayPaneSound(string sound)
        {
            own?.Stop();
            own = Play(sound);
        }

        /// <summary>Plays the shared slide sound for this display.</summary>
        public void PlaySlideSound(bool solid)
        {
            sharedSlide?.Stop();
            sharedSlide = Play(solid ? SlideSolid : SlideGlass);
            sharedOwner = be;
        }

        /// <summary>Fades the shared sound out when another display took it over.</summary>
        public void FadeSharedSoundsToCurrentTarget()
        {
            if (sharedOwner != null && sharedOwner != be && sharedSlide != null) sharedSlide.FadeOutAndStop(0.25f);
        }

        /// <summary>Drops a finished own sound.</summary>
        public void Tick()
        {
            if (own != null && !own.IsPlaying) { own.Dispose(); own = null; }
        }

        public void Dispose()
        {
            own?.Dispose();
            own = null;
            if (sharedOwner == be) ResetShared();
        }
    }
}
