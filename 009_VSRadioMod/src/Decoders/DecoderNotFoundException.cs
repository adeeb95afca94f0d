using System;

namespace VSRadioMod.Decoders;

/// <summary>No decoder could open the station at Url.</summary>
public class DecoderNotFoundException(string url) : Exception("No suitable decoder found for: " + url)
{
    public string Url { get; } = url;
}
