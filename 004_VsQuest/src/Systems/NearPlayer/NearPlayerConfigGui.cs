/*
 * Client dialog for editing the settings of a near-player block at one position. The caller fills
 * Config and DiscoverableList; opening parses the list into achievement choices, builds the form
 * and copies Config into its fields. Save reads the fields back into a new NearPlayerConfig,
 * converts it with NearPlayerConfigSerializer and sends it to the block entity as packet 3001.
 * UpdateFromServer can refill the open form later, and the updating flag makes Save do nothing
 * while that refill runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace VsQuest.Systems.NearPlayer;

public class NearPlayerConfigGui : GuiDialogGeneric
{
    private readonly BlockPos bePos;
    /// <summary>
    /// Element names shared by Compose, OnButtonSave and UpdateFromServer; a field is found again
    /// only through the same key.
    /// </summary>
    private const string KeyRadius = "radius";
    private const string KeyAchId = "achId";
    private const string KeyTriggerMode = "triggerMode";
    private const string KeyScope = "scope";
    private const string KeyOneTime = "oneTime";
    private const string KeyCooldown = "cooldown";
    private const string KeyParticle = "particle";

    /// <summary>
    /// True only while UpdateFromServer writes into the fields.
    /// </summary>
    private bool updating;
    public NearPlayerConfig Config = new NearPlayerConfig();
    /// <summary>
    /// Newline-separated lines of the form "id|title"; the title part is optional.
    /// </summary>
    public string DiscoverableList = "";
    private List<KeyValuePair<string, string>> achOptions = new List<KeyValuePair<string, string>>();

    public NearPlayerConfigGui(BlockPos bePos, ICoreClientAPI capi) : base("Near Player Config", capi)
    {
        this.bePos = bePos;
    }

    public override void OnGuiOpened()
    {
        ParseDiscoverable();
        Compose();
    }

    private void ParseDiscoverable()
    {
        achOptions.Clear();
        if (!string.IsNullOrWhiteSpace(DiscoverableList))
        {
            foreach (var line in DiscoverableList.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first pipe splits, so "a|b|c" gives id "a" and title "b|c"; a line with
                // no pipe uses the id as its title.
                var parts = line.Split('|', 2);
                var id = parts[0].Trim();
                var title = parts.Length > 1 ? parts[1].Trim() : id;
                achOptions.Add(new KeyValuePair<string, string>(id, title));
            }
        }
    }

    private void Compose()
    {
        // Clearing first lets each opening rebuild the form from the current achievement choices.
        base.ClearComposers();

        var dialogBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        dialogBounds.BothSizing = ElementSizing.FitToChildren;
        var bgBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.RightMiddle).WithFixedAlignmentOffset(-20, 0);

        // Every row chains from this bounds object: each label is placed 10 below the previous
        // element and each input 10 above that spacing, so the input sits close under its label.
        var labelBounds = ElementBounds.Fixed(0, 30, 420, 30);
        // Zero-size button bounds with padding let each button size itself to its text.
        var closeBounds = ElementBounds.FixedSize(0, 0).WithAlignment(EnumDialogArea.LeftFixed).WithFixedPadding(20, 4);
        var saveBounds = ElementBounds.FixedSize(0, 0).WithAlignment(EnumDialogArea.RightFixed).WithFixedPadding(20, 4);
        dialogBounds.WithChildren(labelBounds, closeBounds, saveBounds);

        SingleComposer = capi.Gui.CreateCompo("brinevan-nearplayer-config", bgBounds)
            .AddArcanumDialogBackground(dialogBounds)
            .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
            .BeginChildElements(dialogBounds);
        var composer = SingleComposer;

        composer.AddStaticText("Detection radius (blocks)", CairoFont.WhiteDetailText(), labelBounds = labelBounds.BelowCopy(0, 10).WithFixedSize(420, 30));
        composer.AddNumberInput(labelBounds = labelBounds.BelowCopy(0, -10).WithFixedSize(80, 29), null, CairoFont.WhiteDetailText(), KeyRadius);

        composer.AddStaticText("Achievement (discoverable)", CairoFont.WhiteDetailText(), labelBounds = labelBounds.BelowCopy(0, 10).WithFixedSize(420, 30));
        // The same key holds either a dropdown or a text input, and Save and UpdateFromServer
        // branch on achOptions.Count in the same way to read the right one.
        if (achOptions.Count > 0)
        {
            var keys = achOptions.Select(kv => kv.Key).ToArray();
            var names = achOptions.Select(kv => kv.Value).ToArray();
            // The dropdown starts on the first option and has no change handler; its value is read
            // only on Save.
            composer.AddDropDown(keys, names, 0, (_, __) => { }, labelBounds = labelBounds.BelowCopy(0, -10).WithFixedSize(300, 30), KeyAchId);
        }
        else
        {
            composer.AddTextInput(labelBounds = labelBounds.BelowCopy(0, -10).WithFixedSize(300, 29), null, CairoFont.WhiteDetailText(), KeyAchId);
        }

        composer.AddStaticText("Trigger mode (0=OnEnter, 1=OnStay)", CairoFont.WhiteDetailText(), labelBounds = labelBounds.BelowCopy(0, 10).WithFixedSize(420, 30));
        composer.AddNumberInput(labelBounds = labelBounds.BelowCopy(0, -10).WithFixedSize(60, 29), null, CairoFont.WhiteDetailText(), KeyTriggerMode);

        composer.AddStaticText("Scope (0=PerPlayer, 1=Global)", CairoFont.WhiteDetailText(), labelBounds = labelBounds.BelowCopy(0, 10).WithFixedSize(420, 30));
        composer.AddNumberInput(labelBounds = labelBounds.BelowCopy(0, -10).WithFixedSize(60, 29), null, CairoFont.WhiteDetailText(), KeyScope);

        composer.AddStaticText("One-time (0=no, 1=yes)", CairoFont.WhiteDetailText(), labelBounds = labelBounds.BelowCopy(0, 10).WithFixedSize(420, 30));
        composer.AddNumberInput(labelBounds = labelBounds.BelowCopy(0, -10).WithFixedSize(60, 29), null, CairoFont.WhiteDetailText(), KeyOneTime);

        composer.AddStaticText("Cooldown (seconds)", CairoFont.WhiteDetailText(), labelBounds = labelBounds.BelowCopy(0, 10).WithFixedSize(420, 30));
        composer.AddNumberInput(labelBounds = labelBounds.BelowCopy(0, -10).WithFixedSize(120, 29), null, CairoFont.WhiteDetailText(), KeyCooldown);

        composer.AddStaticText("Particle type (optional: glow/smoke/sparks/portal)", CairoFont.WhiteDetailText(), labelBounds = labelBounds.BelowCopy(0, 10).WithFixedSize(420, 30));
        composer.AddTextInput(labelBounds = labelBounds.BelowCopy(0, -10).WithFixedSize(120, 29), null, CairoFont.WhiteDetailText(), KeyParticle);

        // Both buttons are placed 10 below the last input, one on each side.
        composer
            .AddSmallButton("Close", OnButtonClose, closeBounds.FixedUnder(labelBounds, 10))
            .AddSmallButton("Save", OnButtonSave, saveBounds.FixedUnder(labelBounds, 10))
            .EndChildElements()
            .Compose();

        // Fields can only be filled once the composer exists, so this runs after Compose.
        UpdateFromServer(Config, DiscoverableList);
    }

    private void OnTitleBarClose()
    {
        OnButtonClose();
    }

    private bool OnButtonClose()
    {
        TryClose();
        return true;
    }

    private bool OnButtonSave()
    {
        // A click during a refill sends nothing but still reports the click as handled.
        if (updating) return true;

        // Number inputs are floats and are truncated by the int casts: 1.7 gives trigger mode 1,
        // and one-time 0.5 becomes 0 and so false.
        var cfg = new NearPlayerConfig
        {
            radius = SingleComposer.GetNumberInput(KeyRadius).GetValue(),
            triggerMode = (NearPlayerTriggerMode)(int)SingleComposer.GetNumberInput(KeyTriggerMode).GetValue(),
            scope = (NearPlayerScope)(int)SingleComposer.GetNumberInput(KeyScope).GetValue(),
            oneTime = (int)SingleComposer.GetNumberInput(KeyOneTime).GetValue() != 0,
            cooldownSeconds = SingleComposer.GetNumberInput(KeyCooldown).GetValue(),
            particleType = SingleComposer.GetTextInput(KeyParticle).GetText()
        };

        if (achOptions.Count > 0)
        {
            var dd = SingleComposer.GetDropDown(KeyAchId);
            var val = dd?.SelectedValue;
            // With no selected value, achievementId keeps whatever default NearPlayerConfig gives
            // it.
            if (!string.IsNullOrWhiteSpace(val)) cfg.achievementId = val;
        }
        else
        {
            cfg.achievementId = SingleComposer.GetTextInput(KeyAchId).GetText();
        }

        var data = NearPlayerConfigSerializer.ToData(cfg);
        capi.Network.SendBlockEntityPacket(bePos, 3001, SerializerUtil.Serialize(data));
        return true;
    }

    public void UpdateFromServer(NearPlayerConfig cfg, string discoverableList)
    {
        // Before the form is composed this returns at once, without storing cfg.
        if (cfg == null || SingleComposer == null) return;
        updating = true;
        // Kept so that reopening the dialog refills the form with these values.
        Config = cfg;
        SingleComposer.GetNumberInput(KeyRadius).SetValue(cfg.radius);
        SingleComposer.GetNumberInput(KeyTriggerMode).SetValue((int)cfg.triggerMode);
        SingleComposer.GetNumberInput(KeyScope).SetValue((int)cfg.scope);
        SingleComposer.GetNumberInput(KeyOneTime).SetValue(cfg.oneTime ? 1 : 0);
        SingleComposer.GetNumberInput(KeyCooldown).SetValue(cfg.cooldownSeconds);
        SingleComposer.GetTextInput(KeyParticle).SetValue(cfg.particleType ?? "");

        if (achOptions.Count > 0)
        {
            var dd = SingleComposer.GetDropDown(KeyAchId);
            // A blank achievement id leaves the dropdown on its current choice.
            if (dd != null && !string.IsNullOrWhiteSpace(cfg.achievementId)) dd.SetSelectedValue(cfg.achievementId);
        }
        else
        {
            SingleComposer.GetTextInput(KeyAchId).SetValue(cfg.achievementId ?? "");
        }

        updating = false;
    }
}
