// Stand-in of OpenTK's type OpenTK.Audio.OpenAL.AL: OpenAL without a sound device. Buffers and sources
// keep their state as OpenAL does (generated names, data, queues, state, parameters, the last error),
// and a playing source uses up its queued buffers at the pace of their sample rate, as a device would.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace OpenTK.Audio.OpenAL
{
    public static class AL
    {
        class Buffer
        {
            public byte[] Data = Array.Empty<byte>();
            public ALFormat Format;
            public int Frequency;
            public double Seconds
            {
                get
                {
                    int frameBytes = Format switch { ALFormat.Mono8 => 1, ALFormat.Stereo16 => 4, _ => 2 };
                    return Frequency <= 0 ? 0 : Data.Length / (double)(frameBytes * Frequency);
                }
            }
        }

        class SourceState
        {
            public readonly Dictionary<ALSourcef, float> Floats = new Dictionary<ALSourcef, float>();
            public readonly Dictionary<ALSourceb, bool> Bools = new Dictionary<ALSourceb, bool>();
            public float[] Position = new float[3];
            public readonly List<int> Queue = new List<int>();
            public int Processed;
            public ALSourceState State = ALSourceState.Initial;
            public readonly Stopwatch Clock = new Stopwatch();
            public double Played;
        }

        static readonly object sync = new object();
        static readonly Dictionary<int, Buffer> buffers = new Dictionary<int, Buffer>();
        static readonly Dictionary<int, SourceState> sources = new Dictionary<int, SourceState>();
        static int nextName = 1;
        static ALError lastError = ALError.NoError;

        static void Fail(ALError error) { if (lastError == ALError.NoError) lastError = error; }

        static SourceState GetSourceOrFail(int sid)
        {
            if (sources.TryGetValue(sid, out var s)) { Advance(s); return s; }
            Fail(ALError.InvalidName);
            return null;
        }

        /// <summary>Moves a playing source on by the time passed: each buffer it played through becomes processed.</summary>
        static void Advance(SourceState s)
        {
            // The Looping flag set through Source is never read here, so a looping source still
            // stops when its queue runs out; OpenAL would start the queue over instead.
            if (s.State != ALSourceState.Playing) return;
            double now = s.Clock.Elapsed.TotalSeconds;
            while (s.Processed < s.Queue.Count)
            {
                double length = buffers.TryGetValue(s.Queue[s.Processed], out var b) ? b.Seconds : 0;
                if (now - s.Played < length) return;
                s.Played += length;
                s.Processed++;
            }
            s.State = ALSourceState.Stopped;
            s.Clock.Reset();
        }

        public static ALError GetError()
        {
            lock (sync) { var e = lastError; lastError = ALError.NoError; return e; }
        }

        public static int GenSource()
        {
            lock (sync) { int id = nextName++; sources[id] = new SourceState(); return id; }
        }

        public static int GenBuffer()
        {
            lock (sync) { int id = nextName++; buffers[id] = new Buffer(); return id; }
        }

        public static void BufferData<TBuffer>(int bid, ALFormat format, TBuffer[] buffer, int freq) where TBuffer : unmanaged
        {
            lock (sync)
            {
                if (!buffers.TryGetValue(bid, out var b)) { Fail(ALError.InvalidName); return; }
                if (sources.Values.Any(s => s.Queue.Contains(bid))) { Fail(ALError.InvalidOperation); return; }
                // This stub only checks the name, the queue and the frequency; OpenAL also rejects
                // data whose size does not fit the format.
                if (freq <= 0 || buffer == null) { Fail(ALError.InvalidValue); return; }
                b.Data = MemoryMarshal.AsBytes(buffer.AsSpan()).ToArray();
                b.Format = format;
                b.Frequency = freq;
            }
        }

        public static void SourceQueueBuffer(int sid, int bid)
        {
            lock (sync)
            {
                var s = GetSourceOrFail(sid);
                if (s == null) return;
                if (!buffers.TryGetValue(bid, out var b)) { Fail(ALError.InvalidName); return; }
                // Every buffer queued on one source must have the same format.
                if (s.Queue.Count > 0 && buffers.TryGetValue(s.Queue[0], out var first) && first.Format != b.Format) { Fail(ALError.InvalidOperation); return; }
                s.Queue.Add(bid);
            }
        }

        public static int[] SourceUnqueueBuffers(int sid, int numEntries)
        {
            lock (sync)
            {
                var s = GetSourceOrFail(sid);
                if (s == null) return new int[numEntries];
                if (numEntries > s.Processed) { Fail(ALError.InvalidValue); return new int[numEntries]; }
                var done = s.Queue.Take(numEntries).ToArray();
                s.Queue.RemoveRange(0, numEntries);
                s.Processed -= numEntries;
                return done;
            }
        }

        public static void DeleteBuffer(int bid)
        {
            lock (sync)
            {
                if (bid == 0) return;
                if (!buffers.ContainsKey(bid)) { Fail(ALError.InvalidName); return; }
                if (sources.Values.Any(s => s.Queue.Contains(bid))) { Fail(ALError.InvalidOperation); return; }
                buffers.Remove(bid);
            }
        }

        public static void DeleteBuffers(int[] bids)
        {
            foreach (var bid in bids) DeleteBuffer(bid);
        }

        public static void DeleteSource(int sid)
        {
            lock (sync)
            {
                if (!sources.Remove(sid)) Fail(ALError.InvalidName);
            }
        }

        public static void SourcePlay(int sid)
        {
            lock (sync)
            {
                var s = GetSourceOrFail(sid);
                // A source that is already playing is left as it is in this stub; OpenAL restarts
                // it from the beginning.
                if (s == null || s.State == ALSourceState.Playing) return;
                if (s.State != ALSourceState.Paused) { s.Processed = 0; s.Played = 0; s.Clock.Reset(); }
                s.State = ALSourceState.Playing;
                s.Clock.Start();
                Advance(s);
            }
        }

        public static void SourceStop(int sid)
        {
            lock (sync)
            {
                var s = GetSourceOrFail(sid);
                if (s == null) return;
                s.State = ALSourceState.Stopped;
                s.Processed = s.Queue.Count;
                s.Clock.Reset();
            }
        }

        public static void Source(int sid, ALSourcef param, float value)
        {
            lock (sync) { var s = GetSourceOrFail(sid); if (s != null) s.Floats[param] = value; }
        }

        public static void Source(int sid, ALSource3f param, float value1, float value2, float value3)
        {
            // The param argument is ignored, so every three-float parameter, velocity and
            // direction included, overwrites Position; OpenAL keeps each parameter separate.
            lock (sync) { var s = GetSourceOrFail(sid); if (s != null) s.Position = new[] { value1, value2, value3 }; }
        }

        public static void Source(int sid, ALSourceb param, bool value)
        {
            lock (sync) { var s = GetSourceOrFail(sid); if (s != null) s.Bools[param] = value; }
        }

        public static void GetSource(int sid, ALSourcef param, out float value)
        {
            lock (sync)
            {
                var s = GetSourceOrFail(sid);
                // Cone inner and outer angles default to 0 here, unlike OpenAL, where both start
                // at 360 degrees. Offset queries also give 0 here rather than the playback
                // position.
                value = s != null && s.Floats.TryGetValue(param, out var v) ? v : param switch
                {
                    ALSourcef.Gain or ALSourcef.MaxGain or ALSourcef.Pitch or ALSourcef.RolloffFactor or ALSourcef.ReferenceDistance => 1f,
                    ALSourcef.MaxDistance => float.MaxValue,
                    _ => 0f,
                };
            }
        }

        public static void GetSource(int sid, ALGetSourcei param, out int value)
        {
            lock (sync)
            {
                var s = GetSourceOrFail(sid);
                // Any other integer query, such as a sample or byte offset, gives 0 in this stub;
                // OpenAL reports the source's actual value.
                value = s == null ? 0 : param switch
                {
                    ALGetSourcei.SourceState => (int)s.State,
                    ALGetSourcei.BuffersQueued => s.Queue.Count,
                    ALGetSourcei.BuffersProcessed => s.Processed,
                    _ => 0,
                };
            }
        }
    }
}
