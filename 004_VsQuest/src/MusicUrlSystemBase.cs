using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NLayer;
using OpenTK.Audio.OpenAL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Client music player keyed by track (music key or URL): holds the track that plays and the
    /// user's mute and volume settings pushed by ClientHudSettingsSystem. A URL (http, https, file
    /// or a local path) is downloaded into MusicCache, decoded from MP3 and streamed to an OpenAL
    /// source.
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

        private CancellationTokenSource playback;
        private int alSource;
        private volatile bool playbackActive;

        /// <summary>True while a downloaded track streams to the sound source.</summary>
        public bool IsPlaybackActive => playbackActive;

        /// <summary>Why the last URL track could not play; null when it played.</summary>
        public string LastError { get; private set; }

        /// <summary>Starts the track; a muted player starts nothing. A URL track downloads and plays in the background.</summary>
        public bool Start(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || UserMuted) return false;
            Stop();
            currentKey = key;
            if (!IsUrl(key)) return true;
            var cts = playback = new CancellationTokenSource();
            LastError = null;
            Task.Run(() => PlayUrlAsync(key, cts.Token));
            return true;
        }

        public void Stop()
        {
            currentKey = null;
            playback?.Cancel();
            playback = null;
            playbackActive = false;
        }

        private static bool IsUrl(string key)
            => key.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || key.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
               || MusicCache.TryGetLocalFilePath(key) != null;

        /// <summary>Downloads (or finds in the cache) the track, then queues its decoded PCM to an OpenAL source a second at a time until it ends or is stopped.</summary>
        private async Task PlayUrlAsync(string url, CancellationToken token)
        {
            int source = 0;
            try
            {
                string file = await MusicCache.EnsureCachedAsync(url, token);
                if (file == null) { LastError = "not cached"; return; }
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var mpeg = new MpegFile(fs);
                int rate = mpeg.SampleRate, channels = mpeg.Channels;
                var samples = new float[rate * channels];
                var pcm = new short[samples.Length];
                source = alSource = AL.GenSource();
                AL.Source(source, ALSourcef.Gain, UserVolume);
                bool ended = false;
                while (!token.IsCancellationRequested)
                {
                    AL.GetSource(source, ALGetSourcei.BuffersProcessed, out int processed);
                    if (processed > 0) AL.DeleteBuffers(AL.SourceUnqueueBuffers(source, processed));
                    AL.GetSource(source, ALGetSourcei.BuffersQueued, out int queued);
                    while (!ended && queued < 3)
                    {
                        int read = mpeg.ReadSamples(samples, 0, samples.Length);
                        if (read <= 0) { ended = true; break; }
                        int n = MusicCache.FloatToPcm16(samples, read, pcm);
                        int buffer = AL.GenBuffer();
                        AL.BufferData(buffer, channels == 2 ? ALFormat.Stereo16 : ALFormat.Mono16, pcm.AsSpan(0, n).ToArray(), rate);
                        AL.SourceQueueBuffer(source, buffer);
                        queued++;
                    }
                    AL.GetSource(source, ALGetSourcei.SourceState, out int state);
                    if ((ALSourceState)state != ALSourceState.Playing)
                    {
                        if (queued == 0 && ended) break;
                        AL.SourcePlay(source);
                    }
                    playbackActive = !token.IsCancellationRequested;
                    await Task.Delay(50, token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                LastError = ex.Message;
                QuestLog.Warning("system/errors", "[MusicUrlSystem] Could not play '{0}': {1}", url, ex.Message);
            }
            finally
            {
                if (source != 0) { AL.SourceStop(source); AL.DeleteSource(source); }
                if (!token.IsCancellationRequested) playbackActive = false;
            }
        }

        public void SetUserMuted(bool muted)
        {
            UserMuted = muted;
            if (muted) Stop();
        }

        public void SetUserVolume(float volume)
        {
            UserVolume = System.Math.Clamp(volume, 0f, 1f);
            if (playbackActive) AL.Source(alSource, ALSourcef.Gain, UserVolume);
        }

        public override void Dispose() => Stop();
    }

    public class BossMusicUrlSystem : MusicUrlSystemBase { }

    /// <summary>Ambient music; quest actions start and stop it from the server on the "brinevanmusic" channel.</summary>
    public class AmbientMusicUrlSystem : MusicUrlSystemBase
    {
        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);
            api.Network.RegisterChannel(VsQuestNetworkRegistry.AmbientMusicChannel)
                .RegisterMessageType(typeof(AmbientMusicControlMessage))
                .SetMessageHandler<AmbientMusicControlMessage>(message =>
                {
                    if (message.Stop) Stop();
                    else Start(message.Key);
                });
        }
    }
}
