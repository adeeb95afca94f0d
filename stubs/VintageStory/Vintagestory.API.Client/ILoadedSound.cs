// Stand-in of the game's type Vintagestory.API.Client.ILoadedSound: a loaded sound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.API.Client
{
    public interface ILoadedSound : IDisposable
    {
        bool IsPlaying => false;
        bool IsDisposed => false;
        bool HasStopped => !IsPlaying;
        float PlaybackPosition { get => 0; set { } }
        float SoundLengthSeconds => 0;
        void Start() { }
        void Stop() { }
        void FadeOutAndStop(float seconds) { }
        /// <summary>
        /// Calls back at once with no fade, where the game calls back when the fade over the
        /// duration ends.
        /// </summary>
        void FadeTo(double newVolume, float duration, Action<ILoadedSound> onFaded) => onFaded?.Invoke(this);
        void FadeOut(float seconds, Action<ILoadedSound> onFadedOut) => onFadedOut?.Invoke(this);
        void SetVolume(float val) { }
        void SetPitch(float val) { }
        void SetPosition(Vec3f position) { }
        void SetPosition(float x, float y, float z) { }
        void IDisposable.Dispose() { }
    }
}
