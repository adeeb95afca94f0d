/*
 * Rewrites each incoming server chat line before the chat dialog handles it, turning parsed emoji
 * segments into icon tags and keeping other text as it is.
 */
using System.Text;
using HarmonyLib;
using Vintagestory.Client.NoObf;
using EmojiMe.Parsing;

namespace EmojiMe.Patches;

[HarmonyPatch(typeof(HudDialogChat), nameof(HudDialogChat.OnNewServerToClientChatLine))]
internal static class ChatPatch {
	[HarmonyPrefix]
	static void Prefix(ref string message) {
		if (string.IsNullOrEmpty(message) || EmojiModSystem.Registry is null) return;

		var segments = EmojiPipeline.Parse(message, EmojiModSystem.Registry, EmojiModSystem.Config.AutoConvertSmileys);
		// A null parse result leaves the message untouched.
		if (segments is null) return;

		var sb = new StringBuilder(message.Length);
		foreach (var segment in segments) {
			// For a segment value of smile, this emits an icon tag whose path is
			// emojime:emojis/smile.svg.
			if (segment.IsEmoji) sb.Append($"<icon path=\"emojime:emojis/{segment.Value}.svg\"></icon>");
			else sb.Append(segment.Value);
		}
		message = sb.ToString();
	}
}
