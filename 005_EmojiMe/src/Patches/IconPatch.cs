/*
 * Sizes, places and draws chat icons whose path starts with emojime:, and leaves every other icon
 * to the game. The constructor postfix sets the scale and first-line bounds from the store's
 * native size, capped by the pack's max size, or from the configured size when no native size is
 * known. CalcBounds then puts that box on the current line or wraps it, and ComposeElements draws
 * the asset into it. Both defer to the original when no native size is known.
 */
using System;
using EmojiMe.Rendering;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace EmojiMe.Patches;

[HarmonyPatch]
internal static class IconPatch {
	/// <summary>
	/// Example: emojime:emojis/smile.svg yields textures/emojis/smile.svg, and a path that already
	/// has the prefix does not get it twice.
	/// </summary>
	static string ToAssetPath(string iconPath) => new AssetLocation(iconPath).WithPathPrefixOnce("textures/").Path;

	[HarmonyPatch(typeof(IconComponent), MethodType.Constructor, new[] { typeof(ICoreClientAPI), typeof(string), typeof(string), typeof(CairoFont) })]
	[HarmonyPostfix]
	static void IconComponentCtor(IconComponent __instance, string ___iconPath, CairoFont font) {
		if (___iconPath?.StartsWith("emojime:") != true) return;

		__instance.PaddingLeft = 4;

		var assetPath = ToAssetPath(___iconPath);
		var (nativeWidth, nativeHeight) = PackAssetStore.GetSize(assetPath);

		if (nativeWidth > 0 && nativeHeight > 0) {
			var maxSize = PackAssetStore.GetMaxSize(assetPath);
			var width = Math.Min(nativeWidth, maxSize);
			var height = Math.Min(nativeHeight, maxSize);
			var lineHeight = GuiElement.scaled(font.UnscaledFontsize);

			// The scale is relative to line height: a native width of 200, a cap of 128 and a
			// scaled line height of 32 give 128 / 32 = 4.
			__instance.sizeMulSvg = width / lineHeight;

			if (__instance.BoundsPerLine is { Length: > 0 }) {
				// CalcBounds and ComposeElements read these first-line bounds later.
				__instance.BoundsPerLine[0].Width = GuiElement.scaled(width);
				__instance.BoundsPerLine[0].Height = GuiElement.scaled(height);
			}
		} else {
			var configSize = EmojiModSystem.Config.EmojiSize;
			// A positive configured size is clamped to 8..128 before it becomes a scale, and zero
			// or less keeps a scale of 1.
			if (configSize > 0) {
				configSize = Math.Clamp(configSize, 8, 128);
				var lineHeight = GuiElement.scaled(font.UnscaledFontsize);
				__instance.sizeMulSvg = configSize / lineHeight;
			} else {
				__instance.sizeMulSvg = 1;
			}
		}
	}

	[HarmonyPatch(typeof(IconComponent), nameof(IconComponent.CalcBounds))]
	[HarmonyPrefix]
	static bool CalcBoundsPrefix(
		IconComponent __instance, TextFlowPath[] flowPath, double currentLineHeight,
		double offsetX, double lineY, out double nextOffsetX,
		ref EnumCalcBoundsResult __result,
		string ___iconPath, CairoFont ___font
	) {
		// The out parameter must be set on every path, and the original overwrites it whenever
		// this prefix returns true.
		nextOffsetX = 0;
		if (___iconPath?.StartsWith("emojime:") != true) return true;

		var assetPath = ToAssetPath(___iconPath);
		var (nativeWidth, nativeHeight) = PackAssetStore.GetSize(assetPath);
		if (nativeWidth <= 0 || nativeHeight <= 0) return true;

		TextFlowPath? flowp = null;
		// Takes the first flow path whose vertical span contains lineY.
		for (int j = 0; j < flowPath.Length; j++) {
			if (flowPath[j].Y1 <= lineY && flowPath[j].Y2 >= lineY) {
				flowp = flowPath[j];
				break;
			}
		}

		if (flowp is null || __instance.BoundsPerLine is null || __instance.BoundsPerLine.Length == 0) return true;

		offsetX += GuiElement.scaled(__instance.PaddingLeft);
		// Padding is added before the fit test, and an icon whose right edge passes the flow
		// path's X2 wraps.
		bool outOfBounds = offsetX + __instance.BoundsPerLine[0].Width > flowp.X2;

		if (outOfBounds) {
			double lineheight = GuiElement.scaled(___font.UnscaledFontsize);
			__instance.BoundsPerLine[0].X = 0;
			// On a wrap the icon moves to x 0 and drops by the current line height, at most 1.5
			// font line heights; with a line height of 40 and a font line height of 20 it drops
			// 30.
			__instance.BoundsPerLine[0].Y = lineY + Math.Min(currentLineHeight, lineheight * 1.5);
			nextOffsetX = __instance.BoundsPerLine[0].Width;
			__result = EnumCalcBoundsResult.Nextline;
		} else {
			__instance.BoundsPerLine[0].X = offsetX;
			__instance.BoundsPerLine[0].Y = lineY;
			nextOffsetX = offsetX + __instance.BoundsPerLine[0].Width;
			__result = EnumCalcBoundsResult.Continue;
		}

		return false;
	}

	[HarmonyPatch(typeof(IconComponent), nameof(IconComponent.ComposeElements))]
	[HarmonyPrefix]
	static bool ComposeElementsPrefix(
		IconComponent __instance, Cairo.Context ctx, Cairo.ImageSurface surface,
		string ___iconPath, CairoFont ___font, ICoreClientAPI ___capi
	) {
		if (___iconPath?.StartsWith("emojime:") != true) return true;

		var assetPath = ToAssetPath(___iconPath);
		var (nativeWidth, nativeHeight) = PackAssetStore.GetSize(assetPath);
		if (nativeWidth <= 0 || nativeHeight <= 0) return true;

		var asset = ___capi.Assets.TryGet(new AssetLocation(___iconPath).WithPathPrefixOnce("textures/"));
		if (asset is null) return true;

		// If the asset or the bounds are missing, the original compose runs; otherwise returning
		// false after drawing skips it.
		if (__instance.BoundsPerLine is null || __instance.BoundsPerLine.Length == 0) return true;

		var line = __instance.BoundsPerLine[0];
		___capi.Gui.DrawSvg(asset, surface, (int)line.X, (int)line.Y, (int)line.Width, (int)line.Height, null);

		return false;
	}
}
