/*
 * Reads a WAVE stream over HTTP without seeking. Init walks the chunks up to data, taking the
 * format from fmt, and accepts only 16-bit PCM. ReadFrame then hands out whole sample blocks until
 * the stream runs dry.
 */
using NAudio.Wave;
using System;
using System.IO;
using System.Text;

namespace VSRadioMod.Decoders;

/// <summary>
/// The default decoder: a RIFF/WAVE stream of 16-bit PCM, read from its header on without seeking.
/// </summary>
public class WavDecoder : IDecoder
{
    const int FramesPerRead = 1152;

    private Stream stream;
    private BinaryReader reader;

    public int Priority => 0;
    public string Name => "Default (WAV)";
    public bool IsDefault => true;
    public bool StreamEnded { get; private set; }
    public WaveFormat WaveFormat { get; private set; }

    public bool CheckFormat(string url) => IDecoder.UrlExtension(url) == "wav";

    public bool Init(string url)
    {
        stream = new HttpStreamReader(url);
        reader = new BinaryReader(stream);

        if (ChunkId() != "RIFF") return false;
        // The RIFF size is read past and not used.
        reader.ReadInt32();
        if (ChunkId() != "WAVE") return false;

        while (true)
        {
            var id = ChunkId();
            // A stream that ends before a data chunk makes ReadInt32 throw.
            var length = reader.ReadInt32();
            // The data chunk's length is not used; samples are read until the stream ends.
            if (id == "data") break;
            // Other chunks are skipped along with their pad byte: a length of 5 skips 6 bytes.
            if (id == "fmt ") WaveFormat = WaveFormat.FromFormatChunk(reader, length);
            else reader.ReadBytes(length + (length & 1));
        }

        // No fmt chunk leaves WaveFormat null, which also fails this match.
        return WaveFormat is { Encoding: WaveFormatEncoding.Pcm, BitsPerSample: 16 };
    }

    private string ChunkId() => Encoding.ASCII.GetString(reader.ReadBytes(4));

    public byte[] ReadFrame()
    {
        var data = reader.ReadBytes(FramesPerRead * WaveFormat.BlockAlign);
        // A short read at the end is cut to whole blocks: 7 bytes with a BlockAlign of 4 gives 4,
        // and fewer than 4 ends the stream.
        var whole = data.Length - data.Length % WaveFormat.BlockAlign;
        if (whole == 0)
        {
            StreamEnded = true;
            return Array.Empty<byte>();
        }
        return whole == data.Length ? data : data[..whole];
    }

    public void Dispose()
    {
        reader?.Dispose();
        stream?.Dispose();
    }
}
