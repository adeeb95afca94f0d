/*
 * Builds and opens a radial command wheel for one pet entity, and does nothing when the entity
 * lacks the cosmetic pet behavior or any radial menu is already open. The items are chosen from
 * the pet's perch and mode state at the moment the wheel opens. Each item's action sends a command
 * string with the pet's entity id through the pet network client, and sends nothing when there is
 * no client instance.
 */
using System.Linq;
using ArcanumLib.Gui.RadialMenu;
using zenvonix.Modules.Pets.Entity;
using zenvonix.Modules.Pets.Network;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Common.Entities;

namespace zenvonix.Modules.Pets.Gui;

/// <summary>Radial command wheel for one pet. Reuses ArcanumLib's radial menu with
/// custom-drawn pet glyphs as item icons.</summary>
public static class PetCommandWheel
{
    public static void TryOpen(ICoreClientAPI capi, Vintagestory.API.Common.Entities.Entity entity)
    {
        var behavior = entity.GetBehavior<EntityBehaviorCosmeticPet>();
        if (behavior == null) return;

        // This checks for any open radial menu, so another pet's open wheel also blocks this one.
        bool inWorldMenu = capi.Gui.LoadedGuis.Any(g =>
            g is RadialMenuGui m && m.IsOpened());
        if (inWorldMenu) return;

        // The lambdas capture only the id, and the command is sent when the item is clicked, not
        // when the wheel opens.
        var eid = entity.EntityId;
        string mode = behavior.Mode;
        var items = new System.Collections.Generic.List<RadialMenuItem>();

        // Primary behavior toggle: if the pet is perched, the toggle is "Come down" (perch off);
        // otherwise it flips the follow mode.
        string perch = behavior.Perch;
        // An empty perch string means the pet is not perched, so exactly one of the three toggle
        // items is added.
        if (perch.Length > 0)
        {
            items.Add(new RadialMenuItem { Label = Lang.Get("zenvonix:pets-cmd-down"), CustomIconDraw = PetWheelIcons.Down, IsActive = true, Action = () => PetNetwork.ClientInstance?.SendCommand("perch_off", eid) });
        }
        else if (mode == "stay")
        {
            items.Add(new RadialMenuItem { Label = Lang.Get("zenvonix:pets-cmd-follow"), CustomIconDraw = PetWheelIcons.Follow, IsActive = true, Action = () => PetNetwork.ClientInstance?.SendCommand("follow", eid) });
        }
        else
        {
            items.Add(new RadialMenuItem { Label = Lang.Get("zenvonix:pets-cmd-stay"), CustomIconDraw = PetWheelIcons.Stay, IsActive = true, Action = () => PetNetwork.ClientInstance?.SendCommand("stay", eid) });
        }

        // Only perch spots other than the current one are offered. For example, a shoulder-perched
        // pet that can perch gets Come down, Head, Trick and Dismiss, which is four items.
        if (behavior.CanPerch)
        {
            if (perch != "shoulder") items.Add(new RadialMenuItem { Label = Lang.Get("zenvonix:pets-cmd-shoulder"), CustomIconDraw = PetWheelIcons.Shoulder, Action = () => PetNetwork.ClientInstance?.SendCommand("perch_shoulder", eid) });
            if (perch != "head") items.Add(new RadialMenuItem { Label = Lang.Get("zenvonix:pets-cmd-head"), CustomIconDraw = PetWheelIcons.Head, Action = () => PetNetwork.ClientInstance?.SendCommand("perch_head", eid) });
        }

        // Trick and Dismiss are always added, so a pet that cannot perch still gets a three-item
        // wheel.
        items.Add(new RadialMenuItem { Label = Lang.Get("zenvonix:pets-cmd-trick"), CustomIconDraw = PetWheelIcons.Trick, Action = () => PetNetwork.ClientInstance?.SendCommand("trick", eid) });
        items.Add(new RadialMenuItem { Label = Lang.Get("zenvonix:pets-cmd-dismiss"), CustomIconDraw = PetWheelIcons.Dismiss, Action = () => PetNetwork.ClientInstance?.SendCommand("dismiss", eid) });

        var menu = new RadialMenuGui(capi, Lang.Get("zenvonix:pets-cmd-title"), items, 200f, 48f)
        {
            Style = new PetWheelStyle()
        };
        menu.TryOpen();
    }
}
