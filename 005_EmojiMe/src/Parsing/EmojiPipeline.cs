using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EmojiMe.Rendering;

namespace EmojiMe.Parsing;

internal readonly record struct ShortcodeSegment(bool IsEmoji, string Value);

internal static class ShortcodeParser {
	/// <summary>
	/// Matches :name: with word characters, plus and minus.
	/// </summary>
	static readonly Regex ShortcodeRegex = new(@":([\w+\-]+):", RegexOptions.Compiled);

	public static List<ShortcodeSegment> Parse(string text, Func<string, bool> isKnown, Func<string, string?> resolve) {
		var segments = new List<ShortcodeSegment>();
		if (string.IsNullOrEmpty(text)) return segments;

		int lastEnd = 0;
		foreach (Match match in ShortcodeRegex.Matches(text)) {
			var code = match.Groups[1].Value;
			// Unknown or unresolvable codes stay in the surrounding text, since lastEnd is not
			// moved.
			if (!isKnown(code)) continue;
			var path = resolve(code);
			if (path is null) continue;

			if (match.Index > lastEnd) segments.Add(new(false, text[lastEnd..match.Index]));
			segments.Add(new(true, path));
			lastEnd = match.Index + match.Length;
		}

		if (lastEnd < text.Length) segments.Add(new(false, text[lastEnd..]));
		return segments;
	}
}

internal static class UnicodeEmojiParser {
	/// <summary>
	/// sortedCodepoints are dash-joined hex codepoints; the first match in list order wins, so
	/// longer sequences must come first.
	/// </summary>
	public static List<ShortcodeSegment> Parse(string text, IReadOnlyList<string> sortedCodepoints) {
		var segments = new List<ShortcodeSegment>();
		if (string.IsNullOrEmpty(text) || sortedCodepoints.Count == 0) {
			if (!string.IsNullOrEmpty(text)) segments.Add(new(false, text));
			return segments;
		}

		int lastEnd = 0;
		int pos = 0;

		while (pos < text.Length) {
			var match = TryMatchEmoji(text, pos, sortedCodepoints);
			if (match is not null) {
				var charCount = CodepointCharCount(match, text, pos);
				if (charCount > 0) {
					if (pos > lastEnd) segments.Add(new(false, text[lastEnd..pos]));
					segments.Add(new(true, match));
					pos += charCount;
					lastEnd = pos;
					continue;
				}
			}

			// Steps over a whole surrogate pair so matching never starts on a low surrogate.
			if (char.IsHighSurrogate(text[pos]) && pos + 1 < text.Length && char.IsLowSurrogate(text[pos + 1]))
				pos += 2;
			else
				pos++;
		}

		if (lastEnd < text.Length) segments.Add(new(false, text[lastEnd..]));
		return segments;
	}

	static string? TryMatchEmoji(string text, int pos, IReadOnlyList<string> sortedCodepoints) {
		foreach (var codepoint in sortedCodepoints) {
			if (MatchesAt(text, pos, codepoint)) return codepoint;
		}
		return null;
	}

	/// <summary>
	/// Each dash part must equal the next codepoint in the text; "1F600-FE0F" needs both in order.
	/// </summary>
	static bool MatchesAt(string text, int pos, string codepoint) {
		var parts = codepoint.Split('-');
		int cursor = pos;

		foreach (var part in parts) {
			if (cursor >= text.Length) return false;
			if (!int.TryParse(part, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int expected)) return false;

			int actual = char.ConvertToUtf32(text, cursor);
			if (actual != expected) return false;

			cursor += char.IsSurrogatePair(text, cursor) ? 2 : 1;
		}

		return true;
	}

	/// <summary>
	/// Counts UTF-16 chars the matched codepoints use; a surrogate pair counts 2.
	/// </summary>
	static int CodepointCharCount(string codepoint, string text, int pos) {
		var parts = codepoint.Split('-');
		int cursor = pos;

		foreach (var part in parts) {
			if (cursor >= text.Length) return 0;
			cursor += char.IsSurrogatePair(text, cursor) ? 2 : 1;
		}

		return cursor - pos;
	}
}

internal static class SmileyParser {
	public static List<ShortcodeSegment> Parse(string text, IReadOnlyList<string> sortedSmileys, Func<string, string?> resolve) {
		var segments = new List<ShortcodeSegment>();
		if (string.IsNullOrEmpty(text) || sortedSmileys.Count == 0) {
			if (!string.IsNullOrEmpty(text)) segments.Add(new(false, text));
			return segments;
		}

		int lastEnd = 0;
		int pos = 0;

		while (pos < text.Length) {
			var smiley = TryMatch(text, pos, sortedSmileys);
			if (smiley is not null) {
				var path = resolve(smiley);
				if (path is not null) {
					if (pos > lastEnd) segments.Add(new(false, text[lastEnd..pos]));
					segments.Add(new(true, path));
					pos += smiley.Length;
					lastEnd = pos;
					continue;
				}
			}
			pos++;
		}

		if (lastEnd < text.Length) segments.Add(new(false, text[lastEnd..]));
		return segments;
	}

	static string? TryMatch(string text, int pos, IReadOnlyList<string> sortedSmileys) {
		int remaining = text.Length - pos;
		foreach (var smiley in sortedSmileys) {
			if (smiley.Length > remaining) continue;
			// Case-insensitive, so ":D" also matches ":d".
			if (string.Compare(text, pos, smiley, 0, smiley.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;

			char last = smiley[^1];
			// A smiley ending in a letter, digit or underscore must not run into a word, so "xD"
			// does not match inside "xDoc".
			if (char.IsLetterOrDigit(last) || last == '_') {
				int nextPos = pos + smiley.Length;
				if (nextPos < text.Length && (char.IsLetterOrDigit(text[nextPos]) || text[nextPos] == '_'))
					continue;
			}

			return smiley;
		}
		return null;
	}
}

internal static class EmojiPipeline {
	/// <summary>
	/// Returns null when no emoji was produced so callers can keep the original text.
	/// </summary>
	public static List<ShortcodeSegment>? Parse(string text, Rendering.EmojiRegistry registry, bool convertSmileys = true) {
		var segments = new List<ShortcodeSegment>();
		bool hasEmoji = false;

		foreach (var chunk in SplitHtmlTags(text)) {
			if (chunk.IsTag) {
				segments.Add(new(false, chunk.Value));
				continue;
			}

			var parsed = ParseText(chunk.Value, registry, convertSmileys);
			foreach (var seg in parsed) {
				if (seg.IsEmoji) hasEmoji = true;
				segments.Add(seg);
			}
		}

		return hasEmoji ? segments : null;
	}

	static List<ShortcodeSegment> ParseText(string text, Rendering.EmojiRegistry registry, bool convertSmileys) {
		// Order matters: smileys first, then shortcodes, then Unicode, and emoji segments are
		// never parsed again.
		var afterSmiley = convertSmileys && registry.SortedSmileys.Count > 0
			? SmileyParser.Parse(text, registry.SortedSmileys, registry.ResolveSmiley)
			: [new(false, text)];

		var afterShortcode = new List<ShortcodeSegment>();
		foreach (var seg in afterSmiley) {
			if (seg.IsEmoji) {
				afterShortcode.Add(seg);
				continue;
			}
			var parsed = ShortcodeParser.Parse(seg.Value, registry.Has, registry.ResolveShortcode);
			foreach (var s in parsed) {
				if (s.IsEmoji) {
					afterShortcode.Add(s);
					continue;
				}

				var parsed2 = UnicodeEmojiParser.Parse(s.Value, registry.SortedCodepoints);
				foreach (var s2 in parsed2) afterShortcode.Add(s2);
			}
		}

		return afterShortcode;
	}

	internal readonly record struct HtmlChunk(bool IsTag, string Value);

	/// <summary>
	/// Splits off markup tags so emoji parsing never rewrites tag contents; a '&lt;' with no later
	/// '&gt;' stays plain text.
	/// </summary>
	internal static List<HtmlChunk> SplitHtmlTags(string text) {
		var chunks = new List<HtmlChunk>();
		int lastEnd = 0;
		int i = 0;

		while (i < text.Length) {
			if (text[i] == '<') {
				int end = text.IndexOf('>', i + 1);
				if (end >= 0) {
					if (i > lastEnd) chunks.Add(new(false, text[lastEnd..i]));
					chunks.Add(new(true, text[i..(end + 1)]));
					// Set to the '>' because the loop's i++ then moves past it.
					i = end;
					lastEnd = end + 1;
				}
			}
			i++;
		}

		if (lastEnd < text.Length) chunks.Add(new(false, text[lastEnd..]));
		return chunks;
	}
}
