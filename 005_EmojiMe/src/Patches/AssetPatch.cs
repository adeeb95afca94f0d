/*
 * Serves lookups for emojime paths under textures/emojis/pack/ from the pack store's bytes instead
 * of the game's files. Other locations, and paths the store lacks, go to the normal lookup, and a
 * miss also requests the missing emoji.
 */
using System;
using EmojiMe.Rendering;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.Common;

namespace EmojiMe.Patches;

[HarmonyPatch]
internal static class AssetPatch {
	[HarmonyPatch(typeof(AssetManager), nameof(AssetManager.TryGet), new[] { typeof(AssetLocation), typeof(bool) })]
	[HarmonyPrefix]
	static bool TryGetPrefix(AssetLocation Location, ref IAsset __result) {
		if (Location?.Domain != "emojime") return true;

		string path = Location.Path;
		if (path is null || !path.StartsWith("textures/emojis/pack/")) return true;

		var bytes = PackAssetStore.TryGet(path);
		if (bytes is null) {
			EmojiModSystem.RequestMissingEmoji(path);
			return true;
		}

		// Returning false skips the original TryGet, so the caller gets these wrapped bytes.
		__result = new PackAsset(Location, bytes);
		return false;
	}
}
