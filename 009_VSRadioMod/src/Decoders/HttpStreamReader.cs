using System;
using System.IO;
using System.Net.Http;

namespace VSRadioMod.Decoders;

/// <summary>
/// The body of a station's address, read forward as it arrives. Position counts the bytes read so
/// far (decoders such as NLayer ask for it even on a stream that can't seek).
/// </summary>
public class HttpStreamReader : Stream
{
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly HttpResponseMessage response;
    private readonly Stream body;
    private long position;

    public HttpStreamReader(string url)
    {
        response = Get(url);
        body = response.Content.ReadAsStream();
    }

    static HttpResponseMessage Get(string url)
    {
        var response = Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        return response;
    }

    /// <summary>The media type the server gives for the address, or "" if it gives none (or doesn't answer: the radio tries again).</summary>
    public static string GetContentType(string url)
    {
        try
        {
            using var response = Get(url);
            return response.Content.Headers.ContentType?.MediaType ?? string.Empty;
        }
        catch (Exception) { return string.Empty; }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var read = body.Read(buffer, offset, count);
        position += read;
        return read;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => position; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            body.Dispose();
            response.Dispose();
        }
        base.Dispose(disposing);
    }
}
