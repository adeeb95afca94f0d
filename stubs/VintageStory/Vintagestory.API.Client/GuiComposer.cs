// Stand-in of the game's type Vintagestory.API.Client.GuiComposer: a dialog's composed elements (drawing by the engine is not done).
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

namespace Vintagestory.API.Client
{
    public class GuiComposer : IDisposable
    {
        public string DialogName;
        public ICoreClientAPI Api;
        public ElementBounds Bounds;
        public Dictionary<string, object> Elements = new Dictionary<string, object>();
        public bool Composed { get; private set; }
        internal Dictionary<string, GuiElement> interactiveElements = new Dictionary<string, GuiElement>();
        private readonly Stack<ElementBounds> parentBounds = new Stack<ElementBounds>();
        private readonly List<GuiElement> composeOrder = new List<GuiElement>();
        public GuiComposer(ICoreClientAPI api, string dialogName) { Api = api; DialogName = dialogName; }
        public GuiComposer BeginChildElements(ElementBounds bounds) { parentBounds.Push(bounds); return this; }
        public GuiComposer EndChildElements() { if (parentBounds.Count > 0) parentBounds.Pop(); return this; }
        /// <summary>Adds an element under its key; one without a key is kept as "element-N" in the order added.
        /// Elements added between BeginChildElements and EndChildElements sit inside those bounds.</summary>
        public GuiComposer AddStaticElement(GuiElement element, string key = null)
        {
            if (element.Bounds != null && element.Bounds.ParentBounds == null && element.Bounds != Bounds)
                element.Bounds.ParentBounds = parentBounds.Count > 0 ? parentBounds.Peek() : Bounds;
            Elements[key ?? "element-" + Elements.Count] = element;
            composeOrder.Add(element);
            return this;
        }
        public GuiComposer AddInteractiveElement(GuiElement element, string key = null)
        {
            key ??= "element-" + Elements.Count;
            interactiveElements[key] = element;
            return AddStaticElement(element, key);
        }
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => AddStaticElement(new GuiElementStaticText(Api, text, font.Orientation, bounds, font), key);
        public GuiElement GetElement(string key) => key != null && Elements.TryGetValue(key, out var e) ? e as GuiElement : null;
        public IEnumerable<GuiElement> AllElements => composeOrder;
        // Composing draws every element's static look onto one Cairo surface the size of the dialog.
        public GuiComposer Compose(bool focusFirstElement = true)
        {
            Bounds?.CalcWorldBounds();
            int w = Math.Max(1, (int)Math.Ceiling(Bounds?.OuterWidth ?? 1)), h = Math.Max(1, (int)Math.Ceiling(Bounds?.OuterHeight ?? 1));
            using (var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, w, h))
            using (var ctx = new Cairo.Context(surface))
                foreach (var e in composeOrder) e.ComposeElements(ctx, surface);
            Composed = true;
            return this;
        }
        public void Dispose() { foreach (var e in composeOrder) e.Dispose(); }
        public ElementBounds Bounds;
        /// <summary>Every element in the order added, keyed or not.</summary>
        public List<GuiElement> ElementList = new List<GuiElement>();
        readonly Stack<ElementBounds> childBounds = new Stack<ElementBounds>();
        public GuiComposer(ICoreClientAPI api, string dialogName) { Api = api; DialogName = dialogName; }
        /// <summary>Draws every element's static part on a real Cairo surface, as the game does when composing.</summary>
        public GuiComposer Compose(bool focusFirstElement = true)
        {
            double w = 1, h = 1;
            foreach (var el in ElementList)
                if (el.Bounds != null) { w = Math.Max(w, el.Bounds.drawX + el.Bounds.OuterWidth); h = Math.Max(h, el.Bounds.drawY + el.Bounds.OuterHeight); }
            using (var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, (int)Math.Ceiling(w), (int)Math.Ceiling(h)))
            using (var ctx = new Cairo.Context(surface))
                foreach (var el in ElementList) el.ComposeElements(ctx, surface);
            Composed = true;
            return this;
        }
        public GuiComposer AddStaticElement(GuiElement element, string key = null) => AddElement(element, key);
        public GuiComposer AddInteractiveElement(GuiElement element, string key = null) { interactiveElements[key ?? "element-" + interactiveElements.Count] = element; return AddElement(element, key); }
        GuiComposer AddElement(GuiElement element, string key)
        {
            if (childBounds.Count > 0 && element.Bounds != null && element.Bounds.ParentBounds == null) element.Bounds.ParentBounds = childBounds.Peek();
            ElementList.Add(element);
            if (key != null) Elements[key] = element;
            return this;
        }
        public GuiComposer BeginChildElements(ElementBounds bounds) { childBounds.Push(bounds); return this; }
        public GuiComposer BeginChildElements() => BeginChildElements(Bounds ?? new ElementBounds());
        public GuiComposer EndChildElements() { if (childBounds.Count > 0) childBounds.Pop(); return this; }
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => AddElement(new GuiElementDynamicText(Api, text, font, bounds), key);
        public GuiComposer AddStaticCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onRender)
            => AddElement(new GuiElementCustomDraw(Api, bounds, onRender), null);
        public GuiElement GetElement(string key) => key != null && Elements.TryGetValue(key, out var e) ? e as GuiElement : null;
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public void Dispose() { foreach (var el in ElementList) el.Dispose(); }
    }
}
