/*
 * Decodes an MP3 stream fetched over HTTP into 16-bit PCM. Init opens the stream, rejects a file
 * that reports no sample rate or channels, and sizes a buffer. Each ReadFrame fills that buffer
 * with float samples and converts them.
 */
using NAudio.Wave;
using NLayer;
using System;
using System.IO;

namespace VSRadioMod.Decoders;

/// <summary>MPEG audio (MP3) through NLayer, one MPEG frame of samples per ReadFrame.</summary>
public class Mp3Decoder : IDecoder
{
    const int SamplesPerFrame = 1152;

    private Stream stream;
    private MpegFile mpeg;
    private float[] samples;

    public int Priority => 10;
    public string Name => "MP3";
    public bool IsDefault => false;
    public bool StreamEnded { get; private set; }
    public WaveFormat WaveFormat { get; private set; }

    public bool CheckFormat(string url) => IDecoder.UrlExtension(url) == "mp3";

    public bool Init(string url)
    {
        stream = new HttpStreamReader(url);
        mpeg = new MpegFile(stream);
        if (mpeg.SampleRate <= 0 || mpeg.Channels <= 0) return false;

        WaveFormat = new WaveFormat(mpeg.SampleRate, 16, mpeg.Channels);
        // One frame per channel, interleaved: stereo needs 2304 floats.
        samples = new float[SamplesPerFrame * mpeg.Channels];
        return true;
    }

    public byte[] ReadFrame()
    {
        var count = mpeg.ReadSamples(samples, 0, samples.Length);
        // Zero samples back marks the stream as ended and returns an empty array.
        if (count <= 0)
        {
            StreamEnded = true;
            return Array.Empty<byte>();
        }

        var pcm = new byte[count * 2];
        for (int i = 0; i < count; i++)
        {
            // Scales to the short range and clamps: 0.5 gives 16383 after truncation, and 1.2 is
            // held at 32767.
            var sample = (short)Math.Clamp(samples[i] * short.MaxValue, short.MinValue, short.MaxValue);
            // Little-endian: the low byte comes first.
            pcm[2 * i] = (byte)sample;
            pcm[2 * i + 1] = (byte)(sample >> 8);
        }
        return pcm;
    }

    public void Dispose()
    {
        mpeg?.Dispose();
        stream?.Dispose();
    }
}
