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
        public Dictionary<string, object> Elements = new Dictionary<string, object>();
        public bool Composed { get; private set; }
        internal Dictionary<string, GuiElement> interactiveElements = new Dictionary<string, GuiElement>();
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
                if (el.Bounds != null) { el.Bounds.CalcWorldBounds(); w = Math.Max(w, el.Bounds.drawX + el.Bounds.OuterWidth); h = Math.Max(h, el.Bounds.drawY + el.Bounds.OuterHeight); }
            using (var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, (int)Math.Ceiling(w), (int)Math.Ceiling(h)))
            using (var ctx = new Cairo.Context(surface))
                foreach (var el in ElementList) el.ComposeElements(ctx, surface);
            Composed = true;
            OnComposed?.Invoke();
            return this;
        }
        /// <summary>Draws the composed elements again (after their state changed).</summary>
        public void ReCompose() => Compose();
        /// <summary>Takes the focus from every element of this dialog.</summary>
        public void UnfocusOwnElements() { foreach (var el in ElementList) if (el.HasFocus) el.OnFocusLost(); }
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
        /// <summary>Elements added until EndClip are drawn only inside the bounds (drawing is the engine's; here it nests them).</summary>
        public GuiComposer BeginClip(ElementBounds bounds) => BeginChildElements(bounds);
        public GuiComposer EndClip() => EndChildElements();
        /// <summary>Called once each compose has drawn every element.</summary>
        public event Action OnComposed;
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => AddElement(new GuiElementDynamicText(Api, text, font, bounds), key);
        public GuiComposer AddStaticCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onRender)
            => AddElement(new GuiElementCustomDraw(Api, bounds, onRender), null);
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null)
            => GuiComposerHelpers.AddStaticText(this, text, font, bounds, key);
        public bool Enabled = true;
        public string MouseOverCursor;
        /// <summary>
        /// Render and PostRender do nothing in this stub, so no element is drawn or updated each
        /// frame; the game renders the composed elements here.
        /// </summary>
        public void Render(float deltaTime) { }
        public void PostRender(float deltaTime) { }
        public GuiComposer AddTranspHoverText(string text, CairoFont font, int width, ElementBounds bounds, string key = null) => AddInteractiveElement(new GuiElementHoverText(Api, text, font, width, bounds), key);
        public GuiComposer AddSkillItemGrid(List<SkillItem> skillItems, int columns, int rows, Action<int> onSlotClick, ElementBounds bounds, string key = null) => AddInteractiveElement(new GuiElementSkillItemGrid(Api, skillItems, columns, rows, onSlotClick, bounds), key);
        public GuiComposer AddDynamicCustomDraw(ElementBounds bounds, DrawDelegateWithBounds onDraw, string key = null) => AddInteractiveElement(new GuiElementCustomDraw(Api, bounds, onDraw), key);
        public GuiComposer AddItemSlotGrid(IInventory inventory, Action<object> sendPacket, int columns, ElementBounds bounds, string key = null) => AddInteractiveElement(new GuiElementItemSlotGrid(Api, inventory, sendPacket, columns, null, bounds), key);
        public GuiComposer AddItemSlotGrid(IInventory inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds, string key = null) => AddInteractiveElement(new GuiElementItemSlotGrid(Api, inventory, sendPacket, columns, selectiveSlots, bounds), key);
        public GuiElementHoverText GetHoverText(string key) => GetElement(key) as GuiElementHoverText;
        public GuiElementSkillItemGrid GetSkillItemGrid(string key) => GetElement(key) as GuiElementSkillItemGrid;
        public GuiElementCustomDraw GetCustomDraw(string key) => GetElement(key) as GuiElementCustomDraw;
        public GuiElementItemSlotGrid GetSlotGrid(string key) => GetElement(key) as GuiElementItemSlotGrid;
        public GuiElementRichtext GetRichtext(string key) => GetElement(key) as GuiElementRichtext;
        public GuiElement GetElement(string key) => key != null && Elements.TryGetValue(key, out var e) ? e as GuiElement : null;
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        /// <summary>A mouse press handed to the interactive elements until one handles it.</summary>
        public void OnMouseDown(MouseEvent mouse) { foreach (var el in interactiveElements.Values.ToList()) { if (mouse.Handled) return; el.OnMouseDown(Api, mouse); } }
        /// <summary>A mouse release handed to the interactive elements until one handles it.</summary>
        public void OnMouseUp(MouseEvent mouse) { foreach (var el in interactiveElements.Values.ToList()) { if (mouse.Handled) return; el.OnMouseUp(Api, mouse); } }
        public void Dispose() { foreach (var el in ElementList) el.Dispose(); }
    }
}
