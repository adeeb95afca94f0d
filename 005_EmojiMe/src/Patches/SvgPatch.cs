/*
 * Replaces the game's SVG rasterizing for emojime PackAssets that hold raster bytes: they are
 * decoded with SkiaSharp at the requested size and converted to premultiplied alpha. For an
 * animated emoji the store's current frame is decoded and cached. Other bytes are decoded
 * directly, and pending animations are queued for extraction. Non-PackAsset emojime assets keep
 * the original rasterizer and get only the premultiply step.
 */
using System;
using System.Collections.Generic;
using EmojiMe.Rendering;
using HarmonyLib;
using SkiaSharp;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.Client.NoObf;

namespace EmojiMe.Patches;

[HarmonyPatch]
internal static class SvgPatch {
	/// <summary>
	/// Keyed by path, size and frame, the cache gains one entry for each new combination until
	/// ClearCache empties it.
	/// </summary>
	static readonly Dictionary<(string path, int width, int height, int frame), byte[]> _frameCache = [];

	internal static void ClearCache() => _frameCache.Clear();

	[HarmonyPatch(typeof(SvgLoader), nameof(SvgLoader.rasterizeSvg))]
	[HarmonyPrefix]
	static bool RasterizeSvgPrefix(
		IAsset? svgAsset, int textureWidth, int textureHeight, ref int? color, ref byte[] __result
	) {
		if (svgAsset?.Location?.Domain != "emojime") return true;
		// The tint color is cleared for every emojime asset, including those that go on to the
		// original rasterizer.
		color = null;

		if (svgAsset is not PackAsset { Data: { Length: > 0 } data } || data[0] == 60) return true;

		var assetPath = svgAsset.Location.WithPathPrefixOnce("textures/").Path;

		var framePixels = PackAssetStore.GetCurrentFramePixels(assetPath);
		if (framePixels is not null) {
			var frame = PackAssetStore.GetCurrentFrame(assetPath);
			var key = (assetPath, textureWidth, textureHeight, frame);

			if (_frameCache.TryGetValue(key, out var cached)) {
				__result = cached;
			} else {
				__result = DecodeRasterEmoji(framePixels, textureWidth, textureHeight);
				PremultipliedAlpha.Convert(__result);
				_frameCache[key] = __result;
			}
			return false;
		}

		var pending = PackAssetStore.IsAnimatedPending(assetPath);
		if (pending) PackAssetStore.QueueExtraction(assetPath);

		__result = DecodeRasterEmoji(svgAsset.Data, textureWidth, textureHeight);
		if (pending || PackAssetStore.IsAnimated(assetPath))
			PixelOps.SwapRedBlue(__result);
		PremultipliedAlpha.Convert(__result);
		return false;
	}

	[HarmonyPatch(typeof(SvgLoader), nameof(SvgLoader.rasterizeSvg))]
	[HarmonyPostfix]
	static void RasterizeSvgPostfix(IAsset svgAsset, ref byte[] __result) {
		if (svgAsset?.Location?.Domain != "emojime") return;
		// Harmony still runs postfixes after a prefix that skips the original, and PackAsset
		// results were already premultiplied there, so this return prevents a second conversion.
		if (svgAsset is PackAsset) return;

		PremultipliedAlpha.Convert(__result);
	}

	static byte[] DecodeRasterEmoji(byte[] imageData, int width, int height) {
		using var source = SKBitmap.Decode(imageData);
		// An image that fails to decode yields a transparent buffer of width × height × 4 zero
		// bytes; 32×32 gives 4096.
		if (source is null) return new byte[width * height * 4];

		using var resized = source.Resize(
			new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)
		);
		if (resized is null) return new byte[width * height * 4];
		var result = new byte[resized.Width * resized.Height * 4];
		resized.Bytes.CopyTo(result, 0);
		return result;
	}
}
