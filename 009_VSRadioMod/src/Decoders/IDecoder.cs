using NAudio.Wave;
using System;
using System.Collections.Generic;

namespace VSRadioMod.Decoders;

/// <summary>
/// Turns a station's stream into 16-bit PCM frames. The radio creates one of each type in Decoders,
/// tries them by descending Priority and keeps the first whose Init succeeds.
/// </summary>
public interface IDecoder : IDisposable
{
    /// <summary>Every decoder type the radio can pick from.</summary>
    public static readonly List<Type> Decoders = new() { typeof(Mp3Decoder), typeof(WavDecoder) };

    int Priority { get; }
    string Name { get; }
    /// <summary>Tried for any audio content type when the address names no format.</summary>
    bool IsDefault { get; }
    bool StreamEnded { get; }
    WaveFormat WaveFormat { get; }

    /// <summary>Whether the address names this decoder's format (by its extension).</summary>
    bool CheckFormat(string url);
    /// <summary>Opens the stream and reads its format; false if it is not this decoder's format.</summary>
    bool Init(string url);
    /// <summary>The next piece of 16-bit little-endian PCM, empty once the stream has ended.</summary>
    byte[] ReadFrame();

    /// <summary>The extension of the address's last path segment in lower case, without the query, or "".</summary>
    public static string UrlExtension(string url)
    {
        var path = url.Split('?', '#')[0].ToLowerInvariant();
        var dotIndex = path.LastIndexOf('.');
        return dotIndex > path.LastIndexOf('/') ? path.Substring(dotIndex + 1) : string.Empty;
    }
}
