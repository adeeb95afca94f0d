/*
 * Image record: raw and compressed byte arrays, empty by default, plus pixel width and height.
 */
using System;

namespace EmojiMe.Packs;

internal class PackImage {
	public byte[] Data { get; set; } = Array.Empty<byte>();
	public byte[] CompressedData { get; set; } = Array.Empty<byte>();
	public int Width { get; set; }
	public int Height { get; set; }
}
