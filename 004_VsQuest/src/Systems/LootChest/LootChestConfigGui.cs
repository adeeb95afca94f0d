/*
 * Client dialog that edits a loot chest's settings and sends them to the block entity at bePos.
 * Compose builds every control under a string key, then calls UpdateFromServer, which fills the
 * controls from Config. UpdateFromServer may run before the dialog is composed; it then only
 * stores the config for Compose to apply later. OnButtonSave reads every control back into a new
 * LootChestConfig and parses the entries text. It serializes the result and sends it as block
 * entity packet 2001. The updating flag keeps Save from sending while UpdateFromServer is writing
 * into the controls.
 */
using ArcanumLib.Gui.Controls;
using System;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using VsQuest.Gui;

namespace VsQuest.Systems.LootChest
{
    /// <summary>
    /// Client GUI for configuring a Loot Chest block.
    /// </summary>
    public class LootChestConfigGui : GuiDialogGeneric
    {
        /// <summary>
        /// Control keys shared by Compose, OnButtonSave and UpdateFromServer. Each lookup by key
        /// must match the key used when the control was added.
        /// </summary>
        const string KeyEntries = "entries";
        const string KeyLootMode = "lootMode";
        const string KeyItemLimit = "itemLimit";
        const string KeyOneTime = "oneTime";
        const string KeyCooldown = "cooldown";
        const string KeyAccessMode = "accessMode";
        const string KeyKeyItem = "keyItem";
        const string KeyConsumeKey = "consumeKey";
        const string KeyAchTrigger = "achTrigger";
        const string KeyAchDirect = "achDirect";
        const string KeyEffSound = "effSound";
        const string KeyEffLoopSound = "effLoopSound";
        const string KeyEffLoopVolume = "effLoopVolume";
        const string KeyEffFinishSound = "effFinishSound";
        const string KeyEffParticle = "effParticle";
        const string KeyEffDuration = "effDuration";
        const string KeyOpenAnimation = "openAnimation";
        const string KeyOpenAnimSpeed = "openAnimSpeed";

        /// <summary>
        /// Block position that the save packet is addressed to.
        /// </summary>
        readonly BlockPos bePos;
        /// <summary>
        /// True only while UpdateFromServer is writing into controls. OnButtonSave returns without
        /// sending while it is set.
        /// </summary>
        bool updating;
        /// <summary>
        /// Last config handed to UpdateFromServer. Compose applies it after building the controls,
        /// so a config that arrives before the dialog opens is not lost.
        /// </summary>
        public LootChestConfig Config = new LootChestConfig();

        public LootChestConfigGui(BlockPos bePos, ICoreClientAPI capi)
            : base("Loot Chest Config", capi)
        {
            this.bePos = bePos;
        }

        public override void OnGuiOpened()
        {
            // The controls are rebuilt on every open, so each opening shows the current Config.
            Compose();
        }

        void Compose()
        {
            // Drops the previous composer so that reopening does not stack a second set of
            // controls.
            ClearComposers();

            var contentBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            contentBounds.BothSizing = ElementSizing.FitToChildren;
            var dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle)
                .WithFixedAlignmentOffset(-20, 0);
            var closeBounds = ElementBounds.FixedSize(0, 0).WithAlignment(EnumDialogArea.LeftFixed).WithFixedPadding(20, 4);
            var saveBounds = ElementBounds.FixedSize(0, 0).WithAlignment(EnumDialogArea.RightFixed).WithFixedPadding(20, 4);
            // Close and Save are children of the padded content area, so they are positioned
            // inside it.
            contentBounds.WithChildren(closeBounds, saveBounds);

            var composer = capi.Gui.CreateCompo("brinevan-lootchest-config", dialogBounds);
            ArcanumDialogComposerHelpers.AddArcanumDialogBackground(composer, contentBounds, true, true);
            GuiComposerHelpers.AddDialogTitleBar(composer, DialogTitle, OnTitleBarClose);
            SingleComposer = composer.BeginChildElements(contentBounds);

            // Row layout: the label sits at y and the control at y + 22 with height 29. Each row
            // then advances by 61, which is 22 + 29 plus a 10 gap. The entries block advances by
            // 112, which is 22 + 80 + 10.
            float y = 30;
            var smallBtnBounds = ElementBounds.FixedSize(0, 0).WithAlignment(EnumDialogArea.RightFixed).WithFixedPadding(8, 2);
            SingleComposer
                .AddStaticText("Entries (itemCode|minStack|maxStack|weight, one per line)",
                    CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 460, 20))
                .AddTextArea(ElementBounds.Fixed(0, y + 22, 460, 80), null, CairoFont.WhiteDetailText(), KeyEntries)
                .AddSmallButton("+ From hand", OnAddFromHand,
                    smallBtnBounds.FixedUnder(ElementBounds.Fixed(0, y + 22 + 80, 0, 0), 4).WithFixedPadding(8, 2));
            y += 112;

            SingleComposer
                .AddStaticText("Loot mode", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 200, 20))
                .AddStaticText("Item limit (0=all)", CairoFont.WhiteDetailText(), ElementBounds.Fixed(210, y, 200, 20))
                .AddDropDown(new[] { "0", "1" }, new[] { "Direct", "Chest" }, 0, (_, __) => { },
                    ElementBounds.Fixed(0, y + 22, 200, 29), KeyLootMode)
                .AddNumberInput(ElementBounds.Fixed(210, y + 22, 200, 29), null, CairoFont.WhiteDetailText(), KeyItemLimit);
            y += 61;

            SingleComposer
                .AddStaticText("One-time", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 200, 20))
                .AddStaticText("Cooldown (sec)", CairoFont.WhiteDetailText(), ElementBounds.Fixed(210, y, 200, 20))
                .AddDropDown(new[] { "0", "1" }, new[] { "No", "Yes" }, 0, (_, __) => { },
                    ElementBounds.Fixed(0, y + 22, 200, 29), KeyOneTime)
                .AddNumberInput(ElementBounds.Fixed(210, y + 22, 200, 29), null, CairoFont.WhiteDetailText(), KeyCooldown);
            y += 61;

            SingleComposer
                .AddStaticText("Access mode", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 200, 20))
                .AddStaticText("Consume key", CairoFont.WhiteDetailText(), ElementBounds.Fixed(210, y, 200, 20))
                .AddDropDown(new[] { "0", "1", "2" }, new[] { "Per Player", "Global", "Per Player + Global CD" }, 0,
                    (_, __) => { },
                    ElementBounds.Fixed(0, y + 22, 200, 29), KeyAccessMode)
                .AddDropDown(new[] { "0", "1" }, new[] { "No", "Yes" }, 0, (_, __) => { },
                    ElementBounds.Fixed(210, y + 22, 200, 29), KeyConsumeKey);
            y += 61;

            SingleComposer
                .AddStaticText("Key item code (optional)", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 460, 20))
                .AddTextInput(ElementBounds.Fixed(0, y + 22, 460, 29), null, CairoFont.WhiteDetailText(), KeyKeyItem);
            y += 61;

            SingleComposer
                .AddStaticText("Ach trigger code", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 200, 20))
                .AddStaticText("Direct unlock ach id", CairoFont.WhiteDetailText(), ElementBounds.Fixed(210, y, 200, 20))
                .AddTextInput(ElementBounds.Fixed(0, y + 22, 200, 29), null, CairoFont.WhiteDetailText(), KeyAchTrigger)
                .AddTextInput(ElementBounds.Fixed(210, y + 22, 200, 29), null, CairoFont.WhiteDetailText(), KeyAchDirect);
            y += 61;

            SingleComposer
                .AddStaticText("Effect sound", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 460, 20))
                .AddTextInput(ElementBounds.Fixed(0, y + 22, 460, 29), null, CairoFont.WhiteDetailText(), KeyEffSound);
            y += 61;

            SingleComposer
                .AddStaticText("Loop open sound", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 200, 20))
                .AddStaticText("Loop volume", CairoFont.WhiteDetailText(), ElementBounds.Fixed(210, y, 200, 20))
                .AddTextInput(ElementBounds.Fixed(0, y + 22, 200, 29), null, CairoFont.WhiteDetailText(), KeyEffLoopSound)
                .AddNumberInput(ElementBounds.Fixed(210, y + 22, 200, 29), null, CairoFont.WhiteDetailText(), KeyEffLoopVolume);
            y += 61;

            SingleComposer
                .AddStaticText("Finish sound", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 460, 20))
                .AddTextInput(ElementBounds.Fixed(0, y + 22, 460, 29), null, CairoFont.WhiteDetailText(), KeyEffFinishSound);
            y += 61;

            SingleComposer
                .AddStaticText("Particle effect", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 200, 20))
                .AddStaticText("Duration (sec)", CairoFont.WhiteDetailText(), ElementBounds.Fixed(210, y, 200, 20))
                .AddDropDown(new[] { "", "glow", "smoke", "sparks", "portal" },
                    new[] { "None", "Glow", "Smoke", "Sparks", "Portal" }, 0, (_, __) => { },
                    ElementBounds.Fixed(0, y + 22, 200, 29), KeyEffParticle)
                .AddNumberInput(ElementBounds.Fixed(210, y + 22, 200, 29), null, CairoFont.WhiteDetailText(), KeyEffDuration);
            y += 61;

            SingleComposer
                .AddStaticText("Open animation", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, 200, 20))
                .AddStaticText("Anim speed", CairoFont.WhiteDetailText(), ElementBounds.Fixed(210, y, 200, 20))
                .AddDropDown(
                    new[] { "open-lid", "open-spin", "open-shake" },
                    new[] { "Lid", "Spin", "Shake" }, 0, (_, __) => { },
                    ElementBounds.Fixed(0, y + 22, 200, 29), KeyOpenAnimation)
                .AddNumberInput(ElementBounds.Fixed(210, y + 22, 200, 29), null, CairoFont.WhiteDetailText(), KeyOpenAnimSpeed);
            y += 61;

            SingleComposer
                .AddSmallButton("Close", OnButtonClose, closeBounds.FixedUnder(ElementBounds.Fixed(0, y, 0, 0), 10))
                .AddSmallButton("Save", OnButtonSave, saveBounds.FixedUnder(ElementBounds.Fixed(0, y, 0, 0), 10))
                .EndChildElements().Compose();

            // Must run after Compose(), so the controls exist when Config is written into them.
            UpdateFromServer(Config);
        }

        /// <summary>
        /// Appends one entry line for the held item with min stack, max stack and weight all 1. For
        /// example, existing text "stick|1|2|1" becomes "stick|1|2|1\n&lt;code&gt;|1|1|1". Both
        /// paths return true.
        /// </summary>
        bool OnAddFromHand()
        {
            // With nothing in hand, only a chat hint is shown and the text area is left unchanged.
            if (!ItemAttributeUtils.TryGetHeldItemCode(capi, out var code, out _))
            {
                capi.ShowChatMessage("Hold an item in hand first.");
                return true;
            }
            var ta = SingleComposer.GetTextArea(KeyEntries);
            var entry = code + "|1|1|1";
            var text = ta.GetText();
            // A newline is added only after non-blank text that lacks one. This keeps the first
            // entry from starting with a blank line and avoids doubled newlines.
            if (!string.IsNullOrWhiteSpace(text) && !text.EndsWith("\n")) text += "\n";
            text += entry;
            ta.SetValue(text);
            return true;
        }

        void OnTitleBarClose() => OnButtonClose();
        /// <summary>
        /// The title-bar close and the Close button both end in TryClose.
        /// </summary>
        bool OnButtonClose() { TryClose(); return true; }

        /// <summary>
        /// Builds a fresh config from the controls; Config itself is not changed here.
        /// </summary>
        bool OnButtonSave()
        {
            if (updating) return true;
            var cfg = new LootChestConfig();
            // int.Parse reads the digit strings defined for this dropdown in Compose.
            cfg.lootMode = (LootChestLootMode)int.Parse(SingleComposer.GetDropDown(KeyLootMode).SelectedValue);
            // The cast truncates the number input; for example, 2.7 becomes an item limit of 2.
            cfg.itemLimit = (int)SingleComposer.GetNumberInput(KeyItemLimit).GetValue();
            cfg.oneTime = SingleComposer.GetDropDown(KeyOneTime).SelectedValue == "1";
            cfg.cooldownSeconds = SingleComposer.GetNumberInput(KeyCooldown).GetValue();
            cfg.accessMode = (LootChestAccessMode)int.Parse(SingleComposer.GetDropDown(KeyAccessMode).SelectedValue);
            cfg.keyItemCode = SingleComposer.GetTextInput(KeyKeyItem).GetText();
            cfg.consumeKeyItem = SingleComposer.GetDropDown(KeyConsumeKey).SelectedValue == "1";
            cfg.achievementTriggerCode = SingleComposer.GetTextInput(KeyAchTrigger).GetText();
            cfg.achievementDirectUnlock = SingleComposer.GetTextInput(KeyAchDirect).GetText();
            cfg.effect = new LootChestEffectConfig();
            cfg.effect.sound = SingleComposer.GetTextInput(KeyEffSound).GetText();
            cfg.effect.openLoopSound = SingleComposer.GetTextInput(KeyEffLoopSound).GetText();
            cfg.effect.openLoopSoundVolume = SingleComposer.GetNumberInput(KeyEffLoopVolume).GetValue();
            cfg.effect.finishSound = SingleComposer.GetTextInput(KeyEffFinishSound).GetText();
            // An empty string is saved here when "None" is selected.
            cfg.effect.particleType = SingleComposer.GetDropDown(KeyEffParticle).SelectedValue;
            cfg.effect.durationSeconds = SingleComposer.GetNumberInput(KeyEffDuration).GetValue();
            cfg.openAnimation = SingleComposer.GetDropDown(KeyOpenAnimation).SelectedValue;
            cfg.openAnimationSpeed = SingleComposer.GetNumberInput(KeyOpenAnimSpeed).GetValue();

            var entriesArea = SingleComposer.GetTextArea(KeyEntries).GetText();
            if (!string.IsNullOrWhiteSpace(entriesArea))
            {
                // Lines are split on '\n' with empty lines dropped, and each line is split on '|'.
                // Only the item code is trimmed. int.TryParse accepts surrounding spaces by
                // default.
                foreach (var line in entriesArea.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = line.Split('|');
                    if (parts.Length < 1) continue;
                    var e = new LootChestEntry { itemCode = parts[0].Trim() };
                    // A field that is missing or does not parse keeps the LootChestEntry default.
                    // For example, "stick|2|x" gives itemCode "stick" and minStack 2, and leaves
                    // maxStack and weight at their defaults.
                    if (parts.Length > 1 && int.TryParse(parts[1], out var mn)) e.minStack = mn;
                    if (parts.Length > 2 && int.TryParse(parts[2], out var mx)) e.maxStack = mx;
                    // The weight is parsed with the current culture, matching how UpdateFromServer
                    // formats it.
                    if (parts.Length > 3 && float.TryParse(parts[3], out var w)) e.weight = w;
                    cfg.entries.Add(e);
                }
            }

            // The config is converted to its data form, serialized to bytes and sent to the block
            // entity at bePos under packet id 2001.
            var data = LootChestConfigSerializer.ToData(cfg);
            capi.Network.SendBlockEntityPacket(bePos, 2001, SerializerUtil.Serialize(data));
            return true;
        }

        /// <summary>
        /// Writes a config into the controls. With a null cfg nothing happens, and Config keeps its
        /// previous value.
        /// </summary>
        public void UpdateFromServer(LootChestConfig cfg)
        {
            // Before Compose has run there are no controls to fill. Config is then only stored,
            // and Compose later applies it from its last line.
            if (cfg == null) return;
            Config = cfg;
            if (SingleComposer == null) return;
            // Set so that OnButtonSave ignores clicks while the values below are being written.
            updating = true;
            Config = cfg;

            var strEntries = new List<string>();
            // Entries are written in the same itemCode|minStack|maxStack|weight order that
            // OnButtonSave parses. For example, min 1, max 3 and weight 2 for "stick" give
            // "stick|1|3|2", which reads back as the same entry.
            foreach (var e in cfg.entries)
                strEntries.Add($"{e.itemCode}|{e.minStack}|{e.maxStack}|{e.weight}");
            SingleComposer.GetTextArea(KeyEntries).SetValue(string.Join("\n", strEntries));
            // The enum is turned into its integer string so it matches the dropdown values defined
            // in Compose.
            SingleComposer.GetDropDown(KeyLootMode).SetSelectedValue(((int)cfg.lootMode).ToString());
            SingleComposer.GetNumberInput(KeyItemLimit).SetValue(cfg.itemLimit);
            SingleComposer.GetDropDown(KeyOneTime).SetSelectedValue(cfg.oneTime ? "1" : "0");
            SingleComposer.GetNumberInput(KeyCooldown).SetValue(cfg.cooldownSeconds);
            SingleComposer.GetDropDown(KeyAccessMode).SetSelectedValue(((int)cfg.accessMode).ToString());
            // Null strings are shown as empty text inputs.
            SingleComposer.GetTextInput(KeyKeyItem).SetValue(cfg.keyItemCode ?? "");
            SingleComposer.GetDropDown(KeyConsumeKey).SetSelectedValue(cfg.consumeKeyItem ? "1" : "0");
            SingleComposer.GetTextInput(KeyAchTrigger).SetValue(cfg.achievementTriggerCode ?? "");
            SingleComposer.GetTextInput(KeyAchDirect).SetValue(cfg.achievementDirectUnlock ?? "");
            SingleComposer.GetTextInput(KeyEffSound).SetValue(cfg.effect?.sound ?? "");
            SingleComposer.GetTextInput(KeyEffLoopSound).SetValue(cfg.effect?.openLoopSound ?? "");
            // The loop volume shows 1 when effect is null or the stored volume is 0 or less. With
            // a null effect, the lifted comparison null > 0 is false. A stored 0.5 is shown as
            // 0.5.
            SingleComposer.GetNumberInput(KeyEffLoopVolume).SetValue(cfg.effect?.openLoopSoundVolume > 0 ? cfg.effect!.openLoopSoundVolume : 1f);
            SingleComposer.GetTextInput(KeyEffFinishSound).SetValue(cfg.effect?.finishSound ?? "");
            SingleComposer.GetDropDown(KeyEffParticle).SetSelectedValue(cfg.effect?.particleType ?? "");
            // The duration falls back to 10 only when effect is null; a stored 0 is shown as 0.
            SingleComposer.GetNumberInput(KeyEffDuration).SetValue(cfg.effect?.durationSeconds ?? 10f);
            // A null animation selects "open-lid", the first option in the dropdown.
            SingleComposer.GetDropDown(KeyOpenAnimation).SetSelectedValue(cfg.openAnimation ?? "open-lid");
            // An animation speed of 0 or less is shown as 1.
            SingleComposer.GetNumberInput(KeyOpenAnimSpeed).SetValue(cfg.openAnimationSpeed > 0 ? cfg.openAnimationSpeed : 1f);

            // Cleared only after every control has been written, so Save works again.
            updating = false;
        }
    }
}
