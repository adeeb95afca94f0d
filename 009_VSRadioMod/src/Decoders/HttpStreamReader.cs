using System;
using System.IO;
using System.Net.Http;

namespace VSRadioMod.Decoders;

/// <summary>
/// Opens a station's address over HTTP. Only the response headers are awaited; the body is read as it arrives.
/// </summary>
public class HttpStreamReader
{
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    static HttpResponseMessage Get(string url)
    {
        var response = Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        return response;
    }

    /// <summary>The media type the server gives for the address, or "" if it gives none.</summary>
    public static string GetContentType(string url)
    {
        using var response = Get(url);
        return response.Content.Headers.ContentType?.MediaType ?? string.Empty;
    }

    /// <summary>The body of the address as a stream; disposing it closes the connection.</summary>
    public static Stream Open(string url)
    {
        var response = Get(url);
        return response.Content.ReadAsStream();
    }
}
