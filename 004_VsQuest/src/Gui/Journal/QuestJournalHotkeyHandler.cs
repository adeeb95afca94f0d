/*
 * Registers the J hotkey on the client only. The key toggles the quest journal, or a radial menu
 * when extra entries exist. A press first closes whatever is open, the menu before the journal;
 * otherwise it builds the entries anew, so the ExtraItems factories run on every press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.RadialMenu;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using VsQuest.Gui.Journal;

namespace VsQuest
{
    /// <summary>
    /// The quest journal hotkey: it opens the journal, or, when other mods added radial entries
    /// to ExtraItems (an entry returning null is hidden), a radial menu with the journal and those
    /// entries.
    /// </summary>
    public class QuestJournalHotkeyHandler : ModSystem
    {
        public const string HotkeyCode = "brinevan:questjournal";

        /// <summary>
        /// Static list that other code adds factories to; a null factory and a null result are both
        /// skipped.
        /// </summary>
        public static readonly List<Func<RadialMenuItem>> ExtraItems = new List<Func<RadialMenuItem>>();

        private ICoreClientAPI capi;
        private QuestJournalGui journal;
        private RadialMenuGui menu;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            capi.Input.RegisterHotKey(HotkeyCode, "Cyterex Quest Framework: Quest journal", GlKeys.J, HotkeyType.GUIOrOtherControls);
            capi.Input.SetHotKeyHandler(HotkeyCode, OnHotkey);
        }

        private bool OnHotkey(KeyCombination comb)
        {
            if (menu?.IsOpened() == true) { menu.TryClose(); return true; }
            if (journal?.IsOpened() == true) { journal.TryClose(); return true; }

            var extras = ExtraItems.Select(f => f?.Invoke()).Where(i => i != null).ToList();
            // Without extras the journal opens directly and no menu is created.
            if (extras.Count == 0) { OpenJournal(); return true; }

            // The journal entry always comes first. A new menu is created on each press, while the
            // journal dialog is created once and reused.
            var items = new List<RadialMenuItem> { new RadialMenuItem { Label = Lang.Get("brinevan:journal-title"), Icon = "book", Action = OpenJournal } };
            items.AddRange(extras);
            menu = new RadialMenuGui(capi, Lang.Get("brinevan:journal-title"), items, 200f, 48f);
            menu.TryOpen();
            return true;
        }

        private void OpenJournal()
        {
            journal ??= new QuestJournalGui(capi);
            journal.TryOpen();
        }
    }
}
