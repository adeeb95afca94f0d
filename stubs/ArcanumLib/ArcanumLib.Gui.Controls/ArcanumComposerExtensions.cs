// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumComposerExtensions: adds the maker's controls to a composer and finds them again by key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Gui.Controls
{
    public static class ArcanumComposerExtensions
    {
        public static GuiComposer AddArcanumButton(this GuiComposer composer, string text, Func<bool> onClick, ElementBounds bounds, ArcanumButtonStyle style = ArcanumButtonStyle.Default, string key = null)
            => composer.AddInteractiveElement(new ArcanumButton(composer.Api, text, onClick, bounds, style), key);
        public static GuiComposer AddArcanumButton(this GuiComposer composer, string text, Action onClick, ElementBounds bounds, CairoFont font, int backgroundColor, string key = null)
            => composer.AddInteractiveElement(new ArcanumButton(composer.Api, text, () => { onClick?.Invoke(); return true; }, bounds, ArcanumButtonStyle.Default), key);
        /// <summary>Composes with focus on the first element when requireFocus is set.</summary>
        public static GuiComposer Compose(this GuiComposer composer, bool requireFocus) => composer.Compose(focusFirstElement: requireFocus);
        public static GuiComposer AddArcanumCheckbox(this GuiComposer composer, string text, bool on, Action<bool> onToggle, ElementBounds bounds, string key = null)
            => composer.AddInteractiveElement(new ArcanumCheckbox(composer.Api, text, on, onToggle, bounds), key);
        public static GuiComposer AddArcanumTabStrip(this GuiComposer composer, string[] tabs, int selected, Action<int> onSelect, ElementBounds bounds, string key = null)
            => composer.AddInteractiveElement(new ArcanumTabStrip(composer.Api, tabs, selected, onSelect, bounds), key);
        public static GuiComposer AddArcanumDropdown(this GuiComposer composer, string[] values, string[] names, int selectedIndex, Action<string, bool> onSelectionChanged, ElementBounds bounds, CairoFont font = null, string key = null, ArcanumLib.Gui.Theme.GuiThemePalette palette = null)
            => composer.AddInteractiveElement(new ArcanumDropdown(composer.Api, values, names, selectedIndex, onSelectionChanged, bounds), key);
        public static GuiComposer AddArcanumList<T>(this GuiComposer composer, List<T> items, ElementBounds bounds, Func<T, string> label, int rowHeight, Action<T, int> onClick, CairoFont font = null, string key = null)
            => composer.AddInteractiveElement(new ArcanumList<T>(composer.Api, items, bounds, label, rowHeight, onClick), key);
        public static GuiComposer AddArcanumTextInput(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null, int maxLength = 0)
            => composer.AddInteractiveElement(new ArcanumTextInput(composer.Api, bounds, onTextChanged, maxLength), key);
        public static GuiComposer AddTooltip(this GuiComposer composer, ElementBounds bounds, string text)
            => composer.AddInteractiveElement(new ArcanumTooltip(composer.Api, bounds, text));
        public static GuiComposer AddPlaque(this GuiComposer composer, ElementBounds bounds, string key = null)
            => composer.AddStaticElement(new GuiElementPlaque(composer.Api, bounds), key);
        public static GuiComposer AddArcanumProgressBar(this GuiComposer composer, ElementBounds bounds, double value, string key = null)
            => composer.AddInteractiveElement(new ArcanumProgressBar(composer.Api, bounds, value), key);
        /// <summary>One slot of the inventory as its own element; its clicks go to the server as the game's slot packets.</summary>
        public static GuiComposer AddItemSlot(this GuiComposer composer, IInventory inventory, ItemSlot slot, ElementBounds bounds, string key = null)
        {
            int id = -1;
            for (int i = 0; i < inventory.Count; i++) if (inventory[i] == slot) { id = i; break; }
            return composer.AddInteractiveElement(new GuiElementItemSlotGrid(composer.Api, inventory, p => composer.Api.Network.SendPacketClient(p), 1, new[] { id }, bounds), key);
        }
        public static ArcanumProgressBar GetArcanumProgressBar(this GuiComposer composer, string key) => composer.GetElement(key) as ArcanumProgressBar;
        public static ArcanumList<T> GetArcanumList<T>(this GuiComposer composer, string key) => composer.GetElement(key) as ArcanumList<T>;
        public static ArcanumTextInput GetArcanumTextInput(this GuiComposer composer, string key) => composer.GetElement(key) as ArcanumTextInput;
    }
}
