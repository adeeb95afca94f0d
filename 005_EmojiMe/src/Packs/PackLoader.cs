using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using EmojiMe.Rendering;
using SkiaSharp;

namespace EmojiMe.Packs;

/// <summary>
/// Reads the server's custom emoji packs: each folder under the packs folder holds a pack.json
/// (a <see cref="PackConfig"/>) and the PNG, GIF or WebP images its Emojis map names.
/// </summary>
internal static class PackLoader {
	public const string ConfigFileName = "pack.json";

	static readonly JsonSerializerOptions JsonOptions = new() {
		PropertyNameCaseInsensitive = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
	};

	/// <summary>
	/// The asset path a pack emoji is known by on the client; the .svg ending routes it through the
	/// engine's SVG loader, where the SVG patch decodes it.
	/// </summary>
	public static string AssetPath(PackConfig config, string filename) =>
		"textures/emojis/pack/" + config.Prefix + "/" + Path.GetFileNameWithoutExtension(filename) + ".svg";

	public static List<PackData> LoadPacks(string packsDir, Action<string> info, Action<string> warn) {
		var packs = new List<PackData>();
		if (!Directory.Exists(packsDir)) return packs;

		foreach (var dir in Directory.GetDirectories(packsDir).OrderBy(d => d, StringComparer.Ordinal)) {
			var pack = LoadPack(dir, warn);
			if (pack is null) continue;
			packs.Add(pack);
			info($"Loaded pack '{pack.Config.Name}' (prefix '{pack.Config.Prefix}') with {pack.Images.Count} emoji");
		}
		return packs;
	}

	static PackData? LoadPack(string dir, Action<string> warn) {
		string folder = Path.GetFileName(dir);
		string configPath = Path.Combine(dir, ConfigFileName);
		if (!File.Exists(configPath)) {
			warn($"Pack folder '{folder}' has no {ConfigFileName}, skipped");
			return null;
		}

		PackConfig? config;
		try {
			config = JsonSerializer.Deserialize<PackConfig>(File.ReadAllText(configPath), JsonOptions);
		} catch (Exception ex) {
			warn($"Pack folder '{folder}': {ConfigFileName} is not valid: {ex.Message}");
			return null;
		}
		if (config is null) return null;

		// A pack without a name or prefix goes by its folder's name.
		if (string.IsNullOrWhiteSpace(config.Name)) config.Name = folder;
		if (string.IsNullOrWhiteSpace(config.Prefix)) config.Prefix = folder.ToLowerInvariant();
		config.Emojis ??= [];

		var pack = new PackData { Config = config };
		foreach (var (shortcode, filename) in config.Emojis.ToList()) {
			var image = LoadImage(Path.Combine(dir, filename));
			if (image is null) {
				// Dropped from the config too, so clients never learn a shortcode that has no image.
				warn($"Pack '{config.Name}': '{filename}' for :{shortcode}: is missing or not an image, skipped");
				config.Emojis.Remove(shortcode);
				continue;
			}
			pack.Images[AssetPath(config, filename)] = image;
		}
		return pack;
	}

	static PackImage? LoadImage(string path) {
		if (!File.Exists(path)) return null;
		byte[] data = File.ReadAllBytes(path);

		using var ms = new MemoryStream(data);
		using var codec = SKCodec.Create(ms);
		if (codec is null) return null;

		return new PackImage {
			Data = data,
			CompressedData = Compress(data),
			Width = codec.Info.Width,
			Height = codec.Info.Height,
		};
	}

	static byte[] Compress(byte[] data) {
		using var result = new MemoryStream();
		using (var gz = new GZipStream(result, CompressionLevel.Optimal)) gz.Write(data, 0, data.Length);
		return result.ToArray();
	}

	/// <summary>
	/// Swaps the red and blue bytes of every pixel of the bitmap in place.
	/// </summary>
	public static void SwapRedBlue(SKBitmap bitmap) {
		var pixels = bitmap.Bytes;
		PixelOps.SwapRedBlue(pixels);
		Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
	}
}
