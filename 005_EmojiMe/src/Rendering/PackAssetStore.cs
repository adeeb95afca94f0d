/*
 * Process-wide store of emoji image bytes, sizes and animation frames, keyed by asset path.
 * Animated images move from a pending set, through a deduplicated concurrent queue drained by the
 * extraction worker, into the frame and duration tables that the renderer reads. The renderer
 * writes the current frame for each path, and GetCurrentFramePixels reads it back.
 */
namespace EmojiMe.Rendering;

internal static class PackAssetStore
{
    private static readonly Dictionary<string, byte[]> _data = new();
    private static readonly Dictionary<string, (int w, int h)> _sizes = new();
    private static readonly Dictionary<string, List<byte[]>> _frames = new();
    private static readonly Dictionary<string, List<int>> _frameDurations = new();
    private static readonly Dictionary<string, int> _maxSizes = new();
    private static readonly Dictionary<string, int> _currentFrame = new();
    private static readonly HashSet<string> _animatedPending = new();
    /// <summary>
    /// Every path ever queued; entries are removed only by Clear, so each path is queued at most
    /// once.
    /// </summary>
    private static readonly HashSet<string> _queued = new();
    /// <summary>
    /// A concurrent queue, because it is drained from a background thread.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> _extractionQueue = new();

    public static void RegisterSize(string assetPath, int width, int height)
    {
        // Zero or negative dimensions are ignored, which keeps any size stored earlier.
        if (width > 0 && height > 0)
            _sizes[assetPath] = (width, height);
    }

    public static void Register(string assetPath, byte[] data, int width, int height)
    {
        _data[assetPath] = data;
        RegisterSize(assetPath, width, height);
    }

    public static void RegisterAnimated(string assetPath, byte[] data, int width, int height,
        List<byte[]> frames, List<int> durations)
    {
        // Reuses Register for the bytes and size, then moves the path out of the pending set.
        Register(assetPath, data, width, height);
        _frames[assetPath] = frames;
        _frameDurations[assetPath] = durations;
        _animatedPending.Remove(assetPath);
    }

    public static void MarkAnimated(string assetPath)
    {
        _animatedPending.Add(assetPath);
    }

    public static bool IsAnimatedPending(string assetPath) => _animatedPending.Contains(assetPath);

    public static IEnumerable<string> GetPendingPaths() => _animatedPending;

    public static void QueueExtraction(string assetPath)
    {
        // Only pending paths are queued, and each of them only once.
        if (_animatedPending.Contains(assetPath) && _queued.Add(assetPath))
            _extractionQueue.Enqueue(assetPath);
    }

    public static bool TryDequeueExtraction(out string? assetPath)
    {
        return _extractionQueue.TryDequeue(out assetPath);
    }

    public static byte[]? TryGet(string assetPath)
    {
        return _data.TryGetValue(assetPath, out var data) ? data : null;
    }

    /// <summary>
    /// Held to 8..128, so 256 is stored as 128; unset paths read back as 128.
    /// </summary>
    public static void SetMaxSize(string assetPath, int maxSize) => _maxSizes[assetPath] = Math.Clamp(maxSize, 8, 128);

    public static int GetMaxSize(string assetPath) => _maxSizes.TryGetValue(assetPath, out var s) ? s : 128;

    /// <summary>
    /// Returns (0, 0) for an unknown path.
    /// </summary>
    public static (int w, int h) GetSize(string assetPath) => _sizes.TryGetValue(assetPath, out var s) ? s : (0, 0);

    public static bool HasAnimated() => _frames.Count > 0;

    public static bool IsAnimated(string assetPath) => _frames.ContainsKey(assetPath);

    public static List<byte[]>? GetFrames(string assetPath)
    {
        return _frames.TryGetValue(assetPath, out var frames) ? frames : null;
    }

    public static List<int>? GetFrameDurations(string assetPath)
    {
        return _frameDurations.TryGetValue(assetPath, out var durations) ? durations : null;
    }

    public static int GetCurrentFrame(string assetPath) =>
        _currentFrame.TryGetValue(assetPath, out var frame) ? frame : 0;

    public static void SetCurrentFrame(string assetPath, int frameIndex) =>
        _currentFrame[assetPath] = frameIndex;

    public static byte[]? GetCurrentFramePixels(string assetPath)
    {
        if (!_frames.TryGetValue(assetPath, out var frames)) return null;
        int idx = GetCurrentFrame(assetPath);
        // An out-of-range index falls back to frame 0.
        if (idx < 0 || idx >= frames.Count) idx = 0;
        return frames[idx];
    }

    public static IEnumerable<string> GetAnimatedPaths() => _frames.Keys;

    public static void Clear()
    {
        _data.Clear();
        _sizes.Clear();
        _maxSizes.Clear();
        _frames.Clear();
        _frameDurations.Clear();
        _currentFrame.Clear();
        _animatedPending.Clear();
        _queued.Clear();
        // The ConcurrentQueue is emptied by dequeuing items one at a time.
        while (_extractionQueue.TryDequeue(out _)) { }
    }
}
