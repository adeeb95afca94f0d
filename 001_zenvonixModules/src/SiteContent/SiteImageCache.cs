/*
 * Keeps a process-wide cache from URL to a Cairo image surface and fills it lazily. The first Get
 * for a URL inserts an empty entry and starts a background download; later calls return whatever
 * surface that entry holds by then. The worker decodes the bytes with SkiaSharp, shrinks anything
 * wider than MaxWidth, converts it to premultiplied BGRA and copies the pixels into a managed
 * array. A task queued to the main thread builds the Cairo surface and raises Loaded so callers
 * can recompose. Entries whose load failed stay in the map without a surface, so a URL is not
 * fetched again until Clear.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Cairo;
using SkiaSharp;
using Vintagestory.API.Client;
using ArcanumLib.Gui.Theme;

namespace zenvonix.Modules.SiteContent
{
    /// <summary>
    /// url → downloaded + decoded cover surface cache. Images download on
    /// background threads and decode with SkiaSharp (GDI+ can't read the
    /// .gif/.webp/.bmp that wiki pages embed); foreground skipped frames
    /// just show a placeholder until the surface lands.
    /// </summary>
    public static class SiteImageCache
    {
        /// <summary>
        /// One entry per URL; it is kept even when loading fails, which blocks new download
        /// attempts for that URL.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Entry> Cache = new();
        /// <summary>
        /// A single client is shared by all downloads; a timeout throws inside the worker and ends
        /// up in the outer catch, which marks the entry failed.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Wider images are scaled to this width with the aspect ratio kept, e.g. 1200×800 becomes
        /// 480×320.
        /// </summary>
        private const int MaxWidth = 480;   // cover surface downscale for memory

        private sealed class Entry { public ImageSurface Surface; public bool Failed; }

        public static event System.Action Loaded;

        /// <summary>Returns the cached surface or null while it loads (kicks the download).</summary>
        public static ImageSurface Get(ICoreClientAPI capi, string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            // Null here means the image is still loading or has failed; both cases give the caller
            // a placeholder.
            if (Cache.TryGetValue(url, out var e)) return e.Surface;

            var entry = new Entry();
            // Another thread may have added the same URL since the lookup above; that thread owns
            // the download, so this call only returns null.
            if (!Cache.TryAdd(url, entry)) return null;

            Task.Run(async () =>
            {
                try
                {
                    var bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
                    using var decoded = SKBitmap.Decode(bytes);
                    if (decoded == null) { entry.Failed = true; return; }

                    var bmp = decoded;
                    SKBitmap resized = null;
                    if (decoded.Width > MaxWidth)
                    {
                        // Multiplies before dividing in integer math; the floor of 1 keeps very
                        // flat images valid, e.g. 4800×5 gives 5*480/4800 = 0, raised to 1.
                        var h = Math.Max(1, decoded.Height * MaxWidth / decoded.Width);
                        resized = decoded.Resize(new SKImageInfo(MaxWidth, h), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                        // If Resize returns null, the full-size decoded bitmap is used instead.
                        if (resized != null) bmp = resized;
                    }

                    // Cairo Format.Argb32 is BGRA byte order in memory on LE.
                    using var converted = new SKBitmap(new SKImageInfo(bmp.Width, bmp.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
                    bmp.CopyTo(converted, SKColorType.Bgra8888);
                    resized?.Dispose();

                    var w = converted.Width;
                    var h2 = converted.Height;
                    // Row pitches may differ between SkiaSharp and Cairo, so copy row by row.
                    var srcStride = converted.RowBytes;
                    // The managed copy outlives the `converted` bitmap, which is disposed when
                    // this worker ends, before the main-thread task reads the pixels.
                    var pixels = new byte[srcStride * h2];
                    Marshal.Copy(converted.GetPixels(), pixels, 0, pixels.Length);

                    // The Cairo surface is created, the entry is updated and Loaded is raised only
                    // on the main thread.
                    capi.Event.EnqueueMainThreadTask(() =>
                    {
                        try
                        {
                            var surf = new ImageSurface(Format.Argb32, w, h2);
                            surf.Flush();
                            var dst = surf.DataPtr;
                            var dstStride = surf.Stride;
                            for (var row = 0; row < h2; row++)
                                Marshal.Copy(pixels, row * srcStride, dst + row * dstStride, Math.Min(srcStride, dstStride));
                            // Tells Cairo its pixel memory was changed outside its own drawing
                            // calls.
                            surf.MarkDirty();
                            entry.Surface = surf;
                            Loaded?.Invoke();
                        }
                        catch (Exception e) { entry.Failed = true; capi.Logger.Warning("[SiteContent] Image surface failed for {0}: {1}", url, e.Message); }
                    }, "zenvonix-siteimage");
                }
                catch (Exception e) { entry.Failed = true; capi.Logger.Warning("[SiteContent] Image download failed for {0}: {1}", url, e.Message); }
            });
            // The call that starts a download always returns null.
            return null;
        }

        /// <summary>Draw the surface cover-fit (centre-cropped) into a rounded rect.</summary>
        public static void DrawCover(Context ctx, ImageSurface img, double x, double y, double w, double h, double r)
        {
            // The larger ratio makes the image cover the whole box, e.g. 480×320 into 200×200
            // gives 0.625, drawn 300×200 and shifted 50 left, with the clip trimming the overflow.
            var scale = Math.Max(w / img.Width, h / img.Height);
            double sw = img.Width * scale, sh = img.Height * scale;
            // Save and Restore undo the clip and transform, so the caller's context is unchanged
            // afterwards.
            ctx.Save();
            ArcanumGuiTheme.RoundedRectPath(ctx, x, y, w, h, r);
            ctx.Clip();
            ctx.Translate(x + (w - sw) / 2, y + (h - sh) / 2);
            ctx.Scale(scale, scale);
            ctx.SetSourceSurface(img, 0, 0);
            ctx.Paint();
            ctx.Restore();
        }

        public static void Clear()
        {
            foreach (var e in Cache.Values) e.Surface?.Dispose();
            Cache.Clear();
        }
    }
}
