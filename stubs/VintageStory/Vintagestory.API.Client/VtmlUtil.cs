// Stand-in of the game's type Vintagestory.API.Client.VtmlUtil: turns the game's markup (VTML) into rich text components: <icon path=...> tags become icons, tags with a registered converter become its component, line breaks and text become text runs, other tags are dropped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// Unlike the game's parser, this stub gives font, strong and link (a) tags no effect. Such a
    /// tag is dropped, and its inner text comes out as plain text in the base font. A registered
    /// converter is given null where the game passes the link-click handler.
    /// </summary>
    public static class VtmlUtil
    {
        /// <summary>Converters of further tags by tag name (lower case); a converted tag's content is handed to its converter.</summary>
        public static Dictionary<string, Tag2RichTextDelegate> TagConverters = new Dictionary<string, Tag2RichTextDelegate>();

        static readonly System.Text.RegularExpressions.Regex Tag = new System.Text.RegularExpressions.Regex("<(/?)(\\w+)([^>]*)>");
        static readonly System.Text.RegularExpressions.Regex Attr = new System.Text.RegularExpressions.Regex("(\\w+)\\s*=\\s*\"([^\"]*)\"");

        public static RichTextComponentBase[] Richtextify(ICoreClientAPI capi, string vtmlCode, CairoFont baseFont)
        {
            var result = new List<RichTextComponentBase>();
            vtmlCode ??= "";
            int last = 0;
            var m = Tag.Match(vtmlCode);
            while (m.Success)
            {
                AddText(capi, vtmlCode.Substring(last, m.Index - last), baseFont, result);
                last = m.Index + m.Length;
                var next = m.NextMatch();
                if (m.Groups[1].Value != "/")
                {
                    string tag = m.Groups[2].Value.ToLowerInvariant();
                    var attrs = new Dictionary<string, string>();
                    foreach (System.Text.RegularExpressions.Match a in Attr.Matches(m.Groups[3].Value)) attrs[a.Groups[1].Value.ToLowerInvariant()] = a.Groups[2].Value;
                    if (tag == "br") result.Add(new RichTextComponent(capi, "\n", baseFont));
                    if (tag == "icon") result.Add(new IconComponent(capi, attrs.GetValueOrDefault("name"), attrs.GetValueOrDefault("path"), baseFont));
                    if (TagConverters.TryGetValue(tag, out var converter) && converter != null)
                    {
                        var token = new VtmlTagToken { Name = tag, Attributes = attrs };
                        if (!m.Groups[3].Value.TrimEnd().EndsWith("/"))
                        {
                            int close = vtmlCode.IndexOf("</" + m.Groups[2].Value + ">", last, StringComparison.OrdinalIgnoreCase);
                            if (close >= 0)
                            {
                                token.ContentText = Tag.Replace(vtmlCode.Substring(last, close - last), "");
                                last = close + m.Groups[2].Value.Length + 3;
                                next = Tag.Match(vtmlCode, last);
                            }
                        }
                        var comp = converter(capi, token, new Stack<CairoFont>(new[] { baseFont }), null);
                        if (comp != null) result.Add(comp);
                    }
                }
                m = next;
            }
            AddText(capi, vtmlCode.Substring(last), baseFont, result);
            return result.ToArray();
        }

        static void AddText(ICoreClientAPI capi, string text, CairoFont font, List<RichTextComponentBase> into)
        {
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) into.Add(new RichTextComponent(capi, "\n", font));
                if (lines[i].Length > 0) into.Add(new RichTextComponent(capi, lines[i], font));
            }
        }
    }
}
