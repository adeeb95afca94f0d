/*
 * Shows a small modal prompt for renaming a pet, with a text field prefilled with the current
 * name, a cancel button and an OK button. Opening the dialog composes it, and each recompose
 * resets the field to the name given at construction. OK trims the typed text and hands it to the
 * optional callback; with no callback it sends a rename for the stored pet id through the pet
 * network client instead. Every path ends by closing the dialog.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Dialogs;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace zenvonix.Modules.Pets.Gui;

/// <summary>Rename prompt — text input with cancel and ok buttons under the title bar.</summary>
public class GuiDialogPetRename : ArcanumGuiDialog
{
    private const string KeyName = "petname";
    private const string LangPrefix = "zenvonix:";

    private readonly string petId;
    private readonly string currentName;
    private readonly Action<string>? onSubmit;
    private readonly string titleKey;

    public GuiDialogPetRename(ICoreClientAPI capi, string petId, string currentName, Action<string>? onSubmit = null, string titleKey = "pets-rename-title") : base(capi)
    {
        this.petId = petId;
        this.currentName = currentName;
        this.onSubmit = onSubmit;
        this.titleKey = titleKey;
    }

    /// <summary>
    /// A null toggle key means no hotkey opens or closes this dialog, so it only appears when code
    /// creates and opens it.
    /// </summary>
    public override string? ToggleKeyCombinationCode => null;
    public override double DrawOrder => 0.3;
    public override bool PrefersUngrabbedMouse => true;

    public override bool CaptureAllInputs() => true;

    public override void OnGuiOpened()
    {
        Recompose();
    }

    protected override void BuildComposer()
    {
        // Falls back to a 24-character limit when no mod config is loaded.
        int max = ZenvoNix.Config?.Pets.MaxNameLength ?? 24;

        var compo = capi.Gui
            .CreateCompo("zenvonix-petrename", ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle));
        ElementBounds bgBounds = ArcanumGuiTheme.ArcanumConfigBackgroundBounds();

        // The input row is 260 wide, and the two 125-wide buttons below it at x 0 and x 135 leave
        // a 10-pixel gap, so the buttons span the same 260 width.
        var rowBounds = ElementBounds.Fixed(0, 30, 260, 30);
        var btnBounds = ElementBounds.Fixed(0, 68, 125, 30);
        var okBounds = ElementBounds.Fixed(135, 68, 125, 30);
        bgBounds.WithChildren(rowBounds, btnBounds, okBounds);

        compo.AddArcanumDialogBackground(bgBounds, true, true)
            .AddDialogTitleBar(Lang.Get(LangPrefix + titleKey), OnTitleBarClose)
            .BeginChildElements(bgBounds)
            .AddArcanumTextInput(rowBounds, onTextChanged: null, font: CairoFont.WhiteDetailText(), key: KeyName, maxLength: max)
            .AddArcanumButton(Lang.Get(LangPrefix + "pets-btn-cancel"), OnCancel, btnBounds, ArcanumButtonStyle.Default)
            .AddArcanumButton(Lang.Get(LangPrefix + "pets-btn-ok"), OnOk, okBounds, ArcanumButtonStyle.Confirm);

        SingleComposer = compo.EndChildElements();
        // The value is set only after the composer is finished, because the input element does not
        // exist before then.
        SingleComposer.GetArcanumTextInput(KeyName)?.SetValue(currentName);
    }

    private void OnTitleBarClose() => TryClose();

    private bool OnCancel()
    {
        TryClose();
        return true;
    }

    private bool OnOk()
    {
        // A missing composer or input gives an empty string, and empty or whitespace-only names
        // are passed on here without any check.
        string text = SingleComposer?.GetArcanumTextInput(KeyName)?.GetText()?.Trim() ?? "";
        // A supplied callback takes precedence, and in that case petId is not used at all.
        if (onSubmit != null) onSubmit(text);
        else Modules.Pets.Network.PetNetwork.ClientInstance?.SendRename(petId, text);
        TryClose();
        return true;
    }
}
