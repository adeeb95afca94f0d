/*
 * Pack settings: name, prefix, a size cap defaulting to 128, and a string-to-string emoji map.
 */
using System.Collections.Generic;

namespace EmojiMe.Packs;

internal class PackConfig {
	public string Name { get; set; } = "";
	public string Prefix { get; set; } = "";
	public int MaxSize { get; set; } = 128;
	public Dictionary<string, string> Emojis { get; set; } = [];
}
