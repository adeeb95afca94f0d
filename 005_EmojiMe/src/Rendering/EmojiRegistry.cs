/*
 * Maps shortcodes and text smileys to emoji codepoints, loaded from JSON asset dictionaries when
 * the client starts, and also holds shortcodes for emoji from server-supplied packs. Lookups
 * ignore case for both shortcodes and smileys. Codepoint and smiley lists are exposed sorted
 * longest first.
 */
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace EmojiMe.Rendering;

internal class EmojiRegistry : IDisposable
{
    /// <summary>
    /// Case-insensitive, so :Smile: and :smile: resolve alike; pack emoji add entries here but
    /// never to _knownCodepoints.
    /// </summary>
    private readonly Dictionary<string, string> _shortcodeToCodepoint = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _knownCodepoints = new();
    private readonly Dictionary<string, string> _smileyToCodepoint = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> SortedCodepoints { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> SortedSmileys { get; private set; } = Array.Empty<string>();

    public EmojiRegistry(ICoreClientAPI capi, IEnumerable<AssetLocation> shortcodeSources)
    {
        foreach (var location in shortcodeSources)
        {
            var asset = capi.Assets.TryGet(location);
            if (asset == null)
            {
                capi.Logger.Warning("[EmojiMe] {0} not found in assets", location);
                continue;
            }

            // A malformed source is logged and skipped while later sources still load, and a later
            // source overwrites an earlier one's keys.
            try
            {
                var json = System.Text.Encoding.UTF8.GetString(asset.Data);
                var shortcodes = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (shortcodes == null) continue;

                foreach (var (key, value) in shortcodes)
                {
                    _shortcodeToCodepoint[key] = value;
                    _knownCodepoints.Add(value);
                }

                capi.Logger.Notification("[EmojiMe] Loaded {0} shortcodes from {1}", shortcodes.Count, location);
            }
            catch (Exception ex)
            {
                capi.Logger.Warning("[EmojiMe] Failed to load {0}: {1}", location, ex.Message);
            }
        }

        // Longest first, so a scan in list order tries a longer codepoint before a shorter one
        // that could be its start.
        SortedCodepoints = _knownCodepoints.OrderByDescending(cp => cp.Length).ToList();

        LoadSmileys(capi);

        capi.Logger.Notification("[EmojiMe] Registry ready: {0} shortcodes, {1} codepoints, {2} smileys",
            _shortcodeToCodepoint.Count, _knownCodepoints.Count, _smileyToCodepoint.Count);
    }

    private void LoadSmileys(ICoreClientAPI capi)
    {
        var location = new AssetLocation("emojime", "config/smileys.json");
        var asset = capi.Assets.TryGet(location);
        if (asset == null)
        {
            capi.Logger.Warning("[EmojiMe] {0} not found in assets", location);
            return;
        }

        try
        {
            var json = System.Text.Encoding.UTF8.GetString(asset.Data);
            var smileys = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (smileys != null)
            {
                foreach (var (key, value) in smileys)
                    _smileyToCodepoint[key] = value;
            }
        }
        catch (Exception ex)
        {
            capi.Logger.Warning("[EmojiMe] Failed to load {0}: {1}", location, ex.Message);
        }

        // Also reached when parsing failed, in which case the list holds only what was loaded,
        // possibly nothing.
        SortedSmileys = _smileyToCodepoint.Keys.OrderByDescending(s => s.Length).ToList();
    }

    public bool Has(string shortcode) => ResolveShortcode(shortcode) != null;

    public bool HasCodepoint(string codepoint) => _knownCodepoints.Contains(codepoint);

    public string? ResolveShortcode(string shortcode)
    {
        return _shortcodeToCodepoint.TryGetValue(shortcode, out var codepoint) ? codepoint : null;
    }

    public string? ResolveSmiley(string smiley)
    {
        return _smileyToCodepoint.TryGetValue(smiley, out var codepoint) ? codepoint : null;
    }

    /// <summary>
    /// The prefixed key always points at the pack icon, but the bare shortcode is taken only if it
    /// is free. Example: prefix cats with shortcode smile, when smile already exists, adds only
    /// cats-smile and reports the conflict through warn.
    /// </summary>
    public void RegisterPackEmoji(string shortcode, string iconPath, string prefix, Action<string>? warn = null)
    {
        var prefixedKey = $"{prefix}-{shortcode}";
        _shortcodeToCodepoint[prefixedKey] = iconPath;

        if (!_shortcodeToCodepoint.ContainsKey(shortcode))
        {
            _shortcodeToCodepoint[shortcode] = iconPath;
        }
        else
        {
            warn?.Invoke($"Shortcode :{shortcode}: conflicts with existing, use :{prefixedKey}: instead");
        }
    }

    /// <summary>
    /// Empties every lookup, so a disposed registry resolves nothing.
    /// </summary>
    public void Dispose()
    {
        _shortcodeToCodepoint.Clear();
        _knownCodepoints.Clear();
        _smileyToCodepoint.Clear();
        SortedCodepoints = Array.Empty<string>();
        SortedSmileys = Array.Empty<string>();
    }
}
