// Stand-in of the game's type Vintagestory.API.Client.GuiComposerHelpers: the composer's helpers for backgrounds and title bars.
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
    public static class GuiComposerHelpers
    {
        public static GuiComposer AddShadedDialogBG(this GuiComposer composer, ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f)
            => composer.AddStaticElement(new GuiElementDialogBackground(composer.Api, bounds, withTitleBar, strokeWidth, alpha));
        public static GuiComposer AddDialogTitleBar(this GuiComposer composer, string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null, string key = null)
            => composer.AddInteractiveElement(new GuiElementDialogTitleBar(composer.Api, text, composer, onClose, font, bounds), key);
        public static GuiElementCustomDraw GetCustomDraw(GuiComposer composer, string key) => composer.GetElement(key) as GuiElementCustomDraw;
        public static GuiComposer AddRichtext(this GuiComposer composer, string vtmlCode, CairoFont baseFont, ElementBounds bounds, string key = null)
            => composer.AddStaticElement(new GuiElementRichtext(composer.Api, VtmlUtil.Richtextify(composer.Api, vtmlCode, baseFont)) { Bounds = bounds }, key);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static GuiElementRichtext GetRichtext(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementRichtext;
        public static GuiComposer AddStatbar(this GuiComposer composer, ElementBounds bounds, double[] color, string key = null)
            => composer.AddStaticElement(new GuiElementStatbar(composer.Api, bounds, color), key);
        /// <summary>The game's static text element; GuiComposer.AddStaticText hands on to it.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static GuiComposer AddStaticText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null)
            => composer.AddStaticElement(new GuiElementStaticText(composer.Api, text, font.Orientation, bounds, font), key);
        public static GuiElementStatbar GetStatbar(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementStatbar;
        public static GuiComposer AddRichtext(this GuiComposer composer, RichTextComponentBase[] components, ElementBounds bounds, string key = null)
            => composer.AddStaticElement(new GuiElementRichtext(composer.Api, components) { Bounds = bounds }, key);
        /// <summary>A sunken frame (the engine's look; nothing is drawn here).</summary>
        public static GuiComposer AddInset(this GuiComposer composer, ElementBounds bounds, int depth = 4, float brightness = 0.85f)
            => composer.AddStaticElement(new GuiElementCustomDraw(composer.Api, bounds, (ctx, surface, b) => { }));
        // Called statically by the parts (GuiComposerHelpers.GetNumberInput(composer, key)); the extension forms stay in GuiElementTextInputHelper.
        public static GuiElementNumberInput GetNumberInput(GuiComposer composer, string key) => GuiElementTextInputHelper.GetNumberInput(composer, key);
        public static GuiComposer AddNumberInput(GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
            => GuiElementTextInputHelper.AddNumberInput(composer, bounds, onTextChanged, font, key);
        public static GuiComposer AddHoverText(this GuiComposer composer, string text, CairoFont font, int width, ElementBounds bounds, string key = null)
            => composer.AddInteractiveElement(new GuiElementHoverText(composer.Api, text, font, width, bounds), key);
    }
}
