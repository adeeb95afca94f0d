/*
 * Turns `<img>` tags in VTML text into rich text components, and adds a client chat command that
 * switches image display. Register installs OnImageTag as the converter and then the
 * `/discordimages` command, alias `dimg`; failures are logged, not thrown. OnImageTag always shows
 * a video URL, as judged by IsVideoUrl, as a clickable link. Any other source becomes an inline
 * image when `EnableDiscordImages` is on or the config is missing, and a plain label otherwise.
 * OnCommand writes that same flag on `ZenvoNix.Config` and saves it, so tags converted after the
 * change follow the new value.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Cairo;
using Vintagestory.API.Config;

namespace zenvonix.Modules.DiscordImages
{
    /// <summary>
    /// Client module: registers VTML tag &lt;img&gt; so images from Discord appear in game.
    /// </summary>
    public class DiscordImagesClient
    {
        private const string LangPrefix = "zenvonix:";
        private readonly ICoreClientAPI capi;

        public DiscordImagesClient(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        public void Register()
        {
            try
            {
                VtmlUtilApiAdditions.RegisterVtmlTagConverter(capi, "img", OnImageTag);
                RegisterCommands();
                capi.Logger.Notification("[ZenvoNix] DiscordImages VTML converter registered. Enabled={0}",
                    ZenvoNix.Config?.EnableDiscordImages ?? true);
            }
            catch (Exception ex)
            {
                capi.Logger.Error("[ZenvoNix] Failed to register DiscordImages: {0}", ex);
            }
        }

        private Vintagestory.API.Client.RichTextComponent OnImageTag(
            ICoreClientAPI api,
            VtmlTagToken token,
            Stack<CairoFont> fontStack,
            Action<LinkTextComponent> didClickLink)
        {
            // A missing or empty `src` attribute makes the converter return null, so no component
            // is produced for the tag.
            string? src = token.Attributes.ContainsKey("src") ? token.Attributes["src"] : null;

            if (string.IsNullOrEmpty(src))
                return null;

            var font = fontStack.Peek();

            // Check if this is a video
            if (IsVideoUrl(src))
            {
                double[] linkColor = new double[] { 0.4, 0.8, 0.9, 1 };
                // The label is the translated `discordimages-video` string in brackets, drawn in a
                // bold copy of the current font. Clicking opens `comp.Href` and then forwards the
                // component to `didClickLink` when one was given.
                var videoLink = new LinkTextComponent(
                    api,
                    "[" + Lang.Get(LangPrefix + "discordimages-video") + "]",
                    font.Clone().WithColor(linkColor).WithWeight(FontWeight.Bold),
                    (LinkTextComponent comp) =>
                    {
                        api.Gui.OpenLink(comp.Href);
                        didClickLink?.Invoke(comp);
                    }
                );
                // The click handler reads `Href` at click time, so setting it after construction
                // is enough for the link to open `src`.
                videoLink.SetHref(src);
                return videoLink;
            }

            // Not a video: check if images should be enabled
            bool enabled = ZenvoNix.Config?.EnableDiscordImages ?? true;
            if (!enabled)
            {
                // The placeholder is a fixed, untranslated bracketed label in the same colour as
                // the video link; the image URL is not loaded.
                return new RichTextComponent(api, "[Вложение]", font.Clone().WithColor(new double[] { 0.4, 0.8, 0.9, 1 }).WithWeight(FontWeight.Bold));
            }

            return new RichTextComponentImage(api, src, font);
        }

        /// <summary>Video file extensions. GIFs (animated) are displayed as images in game.</summary>
        private static bool IsVideoUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            var span = url.AsSpan().Trim();
            int q = span.IndexOf('?');
            int h = span.IndexOf('#');
            int end = span.Length;
            // The cut happens at whichever of `?` or `#` comes first.
            if (q >= 0) end = Math.Min(end, q);
            if (h >= 0) end = Math.Min(end, h);
            if (end < span.Length)
                span = span.Slice(0, end);

            string[] videoExtensions = { ".mp4", ".webm", ".mov", ".mkv", ".avi", ".gifv", ".m4v" };
            foreach (string ext in videoExtensions)
            {
                // An extension longer than the remaining text cannot match, so it is skipped
                // rather than indexed out of range.
                if (span.Length < ext.Length)
                    continue;
                int start = span.Length - ext.Length;
                bool match = true;
                for (int i = 0; i < ext.Length; i++)
                {
                    // Only the URL characters are lowered, since the extensions in the list are
                    // already lowercase.
                    if (char.ToLowerInvariant(span[start + i]) != ext[i])
                    {
                        match = false;
                        break;
                    }
                }

                if (!match)
                    continue;

                // An extension must follow a non-word character; the dotted ones carry that
                // boundary themselves, so "file.mp4" matches while a path ending "xmp4" does not
                // reach a match at all.
                if (start > 0 && ext[0] != '.')
                {
                    char before = span[start - 1];
                    if (char.IsLetterOrDigit(before) || before == '_')
                        continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Client command for toggling image display.
        /// </summary>
        private void RegisterCommands()
        {
            try
            {
                const string prefix = "zenvonix:";

                // The command takes one optional word named `state`, which OnCommand reads as the
                // first parser value.
                var cmd = capi.ChatCommands.Create("discordimages")
                    .WithAlias("dimg")
                    .WithDescription(Lang.Get(prefix + "discordimages-cmd-desc"))
                    .WithArgs(capi.ChatCommands.Parsers.OptionalWord("state"))
                    .HandleWith(OnCommand);
            }
            catch (Exception ex)
            {
                capi.Logger.Error("[ZenvoNix] Failed to register /discordimages command: {0}", ex);
            }
        }

        private TextCommandResult OnCommand(TextCommandCallingArgs args)
        {
            // Without a loaded config the command reports an error and changes nothing.
            if (ZenvoNix.Config == null)
            {
                return TextCommandResult.Error(Lang.Get(LangPrefix + "discordimages-config-unavailable"));
            }

            // The word is lowercased so that `ON` or `Off` also work; no word at all gives an
            // empty string.
            string state = (args.Parsers[0].GetValue() as string)?.ToLowerInvariant() ?? "";

            if (string.IsNullOrEmpty(state))
            {
                // Open GUI dialog
                capi.Event.EnqueueMainThreadTask(() =>
                {
                    var dialog = new GuiDialogDiscordImages(capi);
                    dialog.TryOpen();
                }, "discordimages-open-gui");
                return TextCommandResult.Success();
            }

            // `on` and `off` set the flag. `toggle` and any other word both flip it: with the flag
            // true, `/dimg foo` turns images off.
            bool enabled = state switch
            {
                "on" => true,
                "off" => false,
                "toggle" => !ZenvoNix.Config.EnableDiscordImages,
                _ => !ZenvoNix.Config.EnableDiscordImages
            };

            ZenvoNix.Config.EnableDiscordImages = enabled;
            // The whole config object is written back under `cyterex-patches.json`, so the choice
            // outlasts the session.
            capi.StoreModConfig(ZenvoNix.Config, "cyterex-patches.json");

            // The reply is chosen from the new value, not from the word that was typed.
            string key = enabled ? LangPrefix + "discordimages-enabled" : LangPrefix + "discordimages-disabled";
            string message = Lang.Get(key);
            return TextCommandResult.Success(message);
        }
    }
}
