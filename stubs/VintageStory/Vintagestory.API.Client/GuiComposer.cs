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
        public GuiComposer AddInteractiveElement(GuiElement element, string key = null) { interactiveElements[key ?? "element-" + interactiveElements.Count] = element; return this; }
        public GuiComposer(ICoreClientAPI api, string dialogName) { Api = api; DialogName = dialogName; }
        public GuiComposer Compose(bool focusFirstElement = true) { Composed = true; return this; }
        /// <summary>Adds an element under its key; one without a key is kept as "element-N" in the order added.</summary>
        public GuiComposer AddStaticElement(GuiElement element, string key = null) { Elements[key ?? "element-" + Elements.Count] = element; return this; }
        public GuiElement GetElement(string key) => key == null ? null : interactiveElements.TryGetValue(key, out var i) ? i : Elements.TryGetValue(key, out var e) ? e as GuiElement : null;
        public void Dispose() { }
    }
}
