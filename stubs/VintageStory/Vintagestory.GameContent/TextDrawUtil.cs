// Stand-in of the game's type Vintagestory.GameContent.TextDrawUtil: the game's text layout: breaks text into lines that fit a width, measured with Cairo.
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

namespace Vintagestory.GameContent
{
    public class TextDrawUtil
    {
        /// <summary>Breaks the text at spaces (or anywhere, for AfterCharacter) into lines no wider than the width.</summary>
        public TextLine[] Lineize(CairoFont font, string text, double boxWidth, EnumLinebreakBehavior linebreak = EnumLinebreakBehavior.Default, bool keepLinebreakChar = false)
        {
            using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, 1, 1);
            using var ctx = new Cairo.Context(surface);
            font.SetupContext(ctx);
            double lineHeight = ctx.FontExtents.Height;
            var lines = new List<TextLine>();
            // keepLinebreakChar is ignored here, so no line keeps its '\n'; the game keeps that
            // character in the line's text when the flag is set.
            foreach (var paragraph in (text ?? "").Split('\n'))
            {
                var words = linebreak == EnumLinebreakBehavior.AfterCharacter ? paragraph.Select(c => c.ToString()).ToArray() : paragraph.Split(' ');
                string sep = linebreak == EnumLinebreakBehavior.AfterCharacter ? "" : " ";
                string current = "";
                foreach (var word in words)
                {
                    string candidate = current.Length == 0 ? word : current + sep + word;
                    if (current.Length > 0 && ctx.TextExtents(candidate).Width > boxWidth) { Add(current); current = word; }
                    else current = candidate;
                }
                Add(current);
            }
            return lines.ToArray();
            void Add(string line) => lines.Add(new TextLine { Text = line, Bounds = new LineRectangled(0, lines.Count * lineHeight, ctx.TextExtents(line).Width, lineHeight) { LineHeight = lineHeight } });
        }
    }
}
