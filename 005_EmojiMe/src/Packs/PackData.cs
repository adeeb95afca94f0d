using System.Collections.Generic;

namespace EmojiMe.Packs;

/// <summary>
/// A custom emoji pack as the server loaded it: its config and its images by asset path
/// (textures/emojis/pack/&lt;prefix&gt;/&lt;name&gt;.svg).
/// </summary>
internal class PackData {
	public PackConfig Config { get; set; } = new();
	public Dictionary<string, PackImage> Images { get; set; } = [];
}
