namespace EmojiMe.Config;

/// <summary>
/// The client's settings, kept in ModConfig/emojime.json.
/// </summary>
public class ModConfig
{
    /// <summary>
    /// Turns smileys such as :) into emoji before shortcodes and Unicode are parsed.
    /// </summary>
    public bool AutoConvertSmileys { get; set; } = true;

    /// <summary>
    /// Drawn size in pixels (8..128) of an emoji whose image size is not known; 0 or less keeps the
    /// line height.
    /// </summary>
    public int EmojiSize { get; set; } = 0;

    /// <summary>
    /// Extracts the frames of an animated emoji as soon as it arrives, rather than when it is first
    /// drawn.
    /// </summary>
    public bool PreloadAnimations { get; set; } = true;

    /// <summary>
    /// Upper bound (1..60) on how often animated emoji redraw the chat each second.
    /// </summary>
    public int AnimationMaxFps { get; set; } = 20;
}
