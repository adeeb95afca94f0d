/*
 * Turns the local player's clicks on the large gondola cabin into the matching request, and builds
 * the hover text for the part of the cabin under the crosshair. OnInteract tries these in order:
 * the selection box with index 410, the house doors, and then the module targets that Picking
 * resolves. It then chooses a request method of this class by interaction mode, shift key, held
 * item and module kind. GetInfoText reads the same current house pick and PublicHouseLayout, plus
 * per-module state kept in WatchedAttributes under PublicForgesKey. A client quern session is kept
 * in clientQuern, clientQuernAt and nextQuernRequest; BeginClientQuern starts it and
 * ClientGrindingQuern checks it.
 */
using Gondola.RadioGui;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

public sealed partial class EntityLargeGondolaCabin : Entity
{
    /// <summary>
    /// Branches are checked in a fixed order and the first one that matches returns. Moving a
    /// branch changes which action wins when several could apply, for example pigment labelling
    /// before crate insertion.
    /// </summary>
    public override void OnInteract(EntityAgent byEntity, ItemSlot? held, Vec3d hitPosition, EnumInteractMode mode)
    {
        // Only the client acts here, and only for the local player's own click. Clicks reported
        // for other players end at this line.
        if (Api is not ICoreClientAPI client || byEntity is not EntityPlayer player || player != client.World.Player.Entity)
        {
            return;
        }

        // The player's current selection supplies the selection box index and the hit position, so
        // the hitPosition parameter is not used. A selection on another entity ends the click.
        var controlled = player.EntitySelection;
        if (controlled?.Entity != this)
        {
            return;
        }

        // Box 410 comes before doors and modules. A plain right click without sneaking requests
        // cabin control, and every other click on that box is used up without an action.
        if (controlled.SelectionBoxIndex == 410)
        {
            if (mode == EnumInteractMode.Interact && !player.Controls.ShiftKey)
            {
                RequestCabinControl();
            }

            return;
        }

        // Door boxes follow the same rule: an unsneaked right click requests that door, and any
        // other click on a door does nothing.
        if (LargeHouseDoorGeometry.TryDoor(controlled.SelectionBoxIndex, out var closedDoor))
        {
            if (mode == EnumInteractMode.Interact && !player.Controls.ShiftKey)
            {
                RequestHouseDoor(closedDoor);
            }

            return;
        }

        // Maps the box index to a module id, a target cell and a property-fixture flag.
        // AnvilVisual is passed in so that anvil voxel boxes resolve as well. Boxes that do not
        // resolve are ignored.
        if (!Picking.TryTarget(controlled.SelectionBoxIndex, out var module, out var target, out var propertyFixture,
            AnvilVisual))
        {
            return;
        }

        // A left click (Hurt) is used only for anvil strikes and always returns here.
        if (mode == EnumInteractMode.Hurt)
        {
            // A held stack that carries the gccLargeSmithing temporary flag makes the left click
            // do nothing.
            if (held?.Itemstack?.TempAttributes.GetBool("gccLargeSmithing", false) == true)
            {
                return;
            }

            // A strike needs all of these: no sneaking, a hammer (an ItemHammer or a subclass),
            // and an anvil visual that maps the box to a voxel. The voxel coordinates are sent
            // with a trailing 0.
            if (!player.Controls.ShiftKey && held?.Itemstack?.Collectible is ItemHammer && AnvilVisual is { } anvil &&
                anvil.TryVoxel(controlled.SelectionBoxIndex, out var voxel))
            {
                SendAnvilAction(LargeAnvilAction.Strike, voxel.X, voxel.Y, voxel.Z, 0);
            }

            return;
        }

        // Everything below handles right clicks only.
        if (mode != EnumInteractMode.Interact)
        {
            return;
        }

        // Fixture boxes accept only sneak-placement of a workplace item. Every other click on a
        // fixture is used up.
        if (propertyFixture)
        {
            if (player.Controls.ShiftKey && WorkplaceItem(held?.Itemstack))
            {
                // Facing is a quarter-turn value from 0 to 3. It comes from placementAim when the
                // current pick is this same box and the aim has a horizontal length above zero
                // (squared X plus squared Z greater than 1e-8). Otherwise it comes from the
                // player's yaw relative to the cabin's yaw.
                var direction = CurrentHousePick?.Index == controlled.SelectionBoxIndex && placementAim is not null
                    && (placementAim.X * placementAim.X) + (placementAim.Z * placementAim.Z) > 0.00000001
                    ? LargeHouseLayout.FacingAim(placementAim.X, placementAim.Z)
                    : LargeHouseLayout.FacingTurn(player.Pos.Yaw, Pos.Yaw);
                // A bed turns by three quarters and moves its anchor one cell the other way. For
                // example, facing 0 becomes 3, and the target becomes Adjacent(target, 1). Both
                // the moved cell and its neighbours must then pass, or nothing is placed.
                if (LargeBedFurniture.IsBed(held?.Itemstack))
                {
                    direction = (direction + 3) % 4;
                    target = LargeHouseLayout.Adjacent(target, (direction + 2) % 4);
                    if (!LargeHouseLayout.CanFurnish(target) || !LargeHouseLayout.BedNeighbours(target, direction))
                    {
                        return;
                    }
                }
                else if (held?.Itemstack?.Block?.GetType() == typeof(BlockForge) || held?.Itemstack?.Block?.GetType() == typeof(BlockClayOven) || LargeBloomeryFurniture.IsBase(held?.Itemstack))
                    direction = (direction + 2) % 4;

                // Forges, clay ovens and bloomery bases were turned half-way just above, so facing
                // 1 is sent as 3. The upper index is derived from the same selection box.
                RequestWorkplacePlacement(target, direction,
                    LargeHousePicking.UpperIndex(controlled.SelectionBoxIndex));
            }

            return;
        }

        // Linear search of the layout by module id. If no placement matches, the click ends.
        LargeHouseModulePlacement? found = null;
        foreach (var placement in PublicHouseLayout)
        {
            if (placement.Id == module)
            {
                found = placement;
                break;
            }
        }

        if (found is not { } selected)
        {
            return;
        }

        // A sneak click with a pigment on a labelled chest requests a label. This check comes
        // before the crate branch so that pigments are never inserted.
        if (selected.Kind == LargeHouseModuleKind.Container && selected.BlockCode is not null &&
            player.Controls.ShiftKey && LargeLabeledChest.IsChest(Api.World.GetBlock(new AssetLocation(selected.BlockCode))) &&
            LargeLabeledChest.IsPigment(held?.Itemstack))
        {
            RequestChestLabel(selected);
            return;
        }

        // For crates, a plain click takes and a sneak click inserts. A sneak click with an empty
        // slot skips this branch and reaches the pickup branch further down. The forge, oven and
        // mold rack branches use the same condition.
        if (selected.Kind == LargeHouseModuleKind.Container && selected.BlockCode is not null &&
            Api.World.GetBlock(new AssetLocation(selected.BlockCode))?.GetType() == typeof(BlockCrate) &&
            (!player.Controls.ShiftKey || held is null || !held.Empty))
        {
            RequestForgeClick(module, player.Controls.ShiftKey ? LargeForgeAction.Insert : LargeForgeAction.Take, held,
                null);
            return;
        }

        // At a forge, an ignition tool starts the client ignition first. Any other held item
        // inserts or takes, the same way as with crates.
        if (selected.Kind == LargeHouseModuleKind.Forge &&
            (!player.Controls.ShiftKey || held is null || !held.Empty))
        {
            if (IgnitionTool(held?.Itemstack))
            {
                StartClientIgnition(selected, held);
                return;
            }

            RequestForgeClick(module, player.Controls.ShiftKey ? LargeForgeAction.Insert : LargeForgeAction.Take, held,
                null);
            return;
        }

        // Only a stack whose collectible is exactly ItemHammer rotates the anvil here; subclasses
        // fall through. The left-click strike above accepts subclasses as well.
        if (selected.Kind == LargeHouseModuleKind.Anvil && held?.Itemstack?.Collectible.GetType() ==
            typeof(ItemHammer))
        {
            RequestAnvilClick(module, target, LargeAnvilAction.Rotate, held);
            return;
        }

        // An insertable stack goes into a bloomery whether or not the player sneaks.
        if (selected.Kind == LargeHouseModuleKind.Bloomery &&
            LargeBloomeryFurniture.MayInsert(held?.Itemstack, Api.World))
        {
            RequestForgeClick(module, LargeForgeAction.Insert, held, null);
            return;
        }

        // An oven gets the same ignition check as a forge. Otherwise it gets a generic Interact,
        // whatever the shift state.
        if (selected.Kind == LargeHouseModuleKind.Oven &&
            (!player.Controls.ShiftKey || held is null || !held.Empty))
        {
            if (IgnitionTool(held?.Itemstack))
            {
                StartClientIgnition(selected, held);
                return;
            }

            RequestForgeClick(module, LargeForgeAction.Interact, held, null);
            return;
        }

        if (LargeMoldFurniture.IsFloorMold(selected.Kind))
        {
            // Module state is stored under the module Guid in "N" format, 32 hex digits with no
            // hyphens. It may be null when nothing is stored for that module.
            var stored = WatchedAttributes.GetTreeAttribute(PublicForgesKey)?.GetTreeAttribute("modules")?
                .GetTreeAttribute(module.ToString("N"));
            // True only for a tool mold whose block has breaksWhenFilled set; every other floor
            // mold passes false.
            var current = selected.Kind == LargeHouseModuleKind.ToolMold && selected.BlockCode is not null &&
                Api.World.GetBlock(new AssetLocation(selected.BlockCode)) is { } stockBlock
                ? stockBlock.Attributes?["breaksWhenFilled"].AsBool() == true
                : false;
            // When the preview says the click is a pickup, the mold is picked up and not poured
            // into or used.
            if (LargeMoldFurniture.PickupPreview(selected.Kind, player.Controls, held?.Itemstack, stored, current))
            {
                RequestWorkplacePickup(module);
                return;
            }

            // Holding a crucible pours and anything else interacts. The hit position is converted
            // by UtilityHit.
            RequestForgeClick(module,
                LargeMoldPouring.IsCrucible(held?.Itemstack) ? LargeForgeAction.Pour : LargeForgeAction.Interact, held,
                UtilityHit(selected, controlled.HitPosition));
            return;
        }

        if (selected.Kind == LargeHouseModuleKind.MoldRack &&
            (!player.Controls.ShiftKey || held is null || !held.Empty))
        {
            var hit = UtilityHit(selected, controlled.HitPosition);
            // The rack has five slots across X from 0 to 1. X is replaced by the centre of the
            // picked slot, so slot 2 gives (2 + 0.5) / 5 = 0.5.
            hit.X = (LargeHousePicking.RackSlot(selected.Cell, selected.Level, controlled.SelectionBoxIndex) + 0.5) / 5;
            RequestForgeClick(module,
                LargeMoldPouring.IsCrucible(held?.Itemstack) ? LargeForgeAction.Pour : LargeForgeAction.Interact, held,
                hit);
            return;
        }

        // The sneak clicks left here either change a seat cushion or, with an empty slot, pick the
        // module up. Anything else is ignored.
        if (player.Controls.ShiftKey)
        {
            if (selected.Kind == LargeHouseModuleKind.Seat && LargeSeatFurniture.Resolve(Api, selected.ItemCode) is not null)
            {
                // The condition means cloth with a colour, or an empty hand when the seat's
                // comfortableCushion attribute is set to something other than "none". The && binds
                // before the ||.
                var accepts = LargeSeatCushionTransfer.ClothColor(held?.Itemstack) is not null || held?.Empty == true &&
                    LargeSeatFurniture.Resolve(Api, selected.ItemCode)?.Attributes?["comfortableCushion"].AsString() is
                        not null and not "none";
                if (accepts)
                {
                    RequestSeatCushion(module);
                    return;
                }
            }

            if (held?.Empty == true)
            {
                RequestWorkplacePickup(module);
            }

            return;
        }

        // The plain right clicks that remain go to one request per module kind.
        if (selected.Kind == LargeHouseModuleKind.Table)
        {
            RequestTableItem(selected, controlled.SelectionBoxIndex);
            return;
        }

        if (selected.Kind is LargeHouseModuleKind.Seat)
        {
            RequestHouseSeat(module);
            return;
        }

        if (selected.Kind == LargeHouseModuleKind.Bed)
        {
            RequestBedSleep(module);
            return;
        }

        if (selected.Kind == LargeHouseModuleKind.Bellows)
        {
            RequestBellows(module);
            return;
        }

        if (selected.Kind == LargeHouseModuleKind.Radio)
        {
            // Radios open their screen on the client directly and do not send a request from here.
            GondolaRadioCompatibility.Open(this, module);
            return;
        }

        if (selected.Kind == LargeHouseModuleKind.Lamp)
        {
            // A lamp reacts only when its block code is a valid torch holder.
            if (LargeTorchHolderFurniture.ValidCode(selected.BlockCode))
            {
                RequestTorchHolder(selected);
            }

            return;
        }

        if (selected.Kind == LargeHouseModuleKind.ToolRack)
        {
            RequestRackTool(selected, controlled.SelectionBoxIndex);
            return;
        }

        if (selected.Kind == LargeHouseModuleKind.Quern)
        {
            // The hit is converted into cabin-local space. A point higher than the cell floor plus
            // 11/16 (0.6875) of a block counts as the top of the quern.
            bool top = LargeHousePicking.ToLocal(controlled.HitPosition, Pos.XYZ, Pos.Yaw).Y >
                LargeHouseWallFixtures.Floor(selected.Cell) + (11.0 / 16);
            BeginClientQuern(module, top);
            return;
        }

        // The pattern binds first, so this reads as (firepit, container or bloomery) && ignition
        // tool. Lighting therefore takes precedence over opening the workplace below.
        if (selected.Kind is LargeHouseModuleKind.Firepit or LargeHouseModuleKind.Container or
            LargeHouseModuleKind.Bloomery &&
            IgnitionTool(held?.Itemstack))
        {
            StartClientIgnition(selected, held);
            return;
        }

        // Without an ignition tool, these kinds open their workplace screen.
        if (selected.Kind is LargeHouseModuleKind.Container or LargeHouseModuleKind.Firepit
            or LargeHouseModuleKind.CableExtruder)
        {
            RequestWorkplace(module);
            return;
        }

        // A bloomery reaches this point only when the check at the earlier bloomery branch did not
        // insert. The same MayInsert test then decides between Insert and Take.
        if (selected.Kind == LargeHouseModuleKind.Bloomery)
        {
            RequestForgeClick(module,
                LargeBloomeryFurniture.MayInsert(held?.Itemstack, Api.World)
                    ? LargeForgeAction.Insert
                    : LargeForgeAction.Take, held, null);
            return;
        }

        if (selected.Kind == LargeHouseModuleKind.Anvil)
        {
            // An empty hand takes and a held item places. An empty hand switches to CollectReturn
            // when the client anvil snapshot for this module has a returns count greater than 0.
            var action = held.Empty ? LargeAnvilAction.Take : LargeAnvilAction.Place;
            if (held.Empty && clientAnvil?.Module == module && clientAnvil.Snapshot is { } snapshot &&
                (snapshot.GetTreeAttribute("workplace")?.GetTreeAttribute("returns")?.GetInt("count") ?? 0) > 0)
            {
                action = LargeAnvilAction.CollectReturn;
            }

            RequestAnvilClick(module, target, action, held);
        }
    }

    /// <summary>
    /// Custom text is used only while the local player is selecting this cabin. Without a current
    /// house pick, the base text is shown.
    /// </summary>
    public override string GetInfoText()
    {
        if (Api is ICoreClientAPI client &&
            client.World.Player.Entity.EntitySelection?.Entity == this)
        {
            if (CurrentHousePick is not { } pick)
            {
                return base.GetInfoText();
            }

            // Pick index 0 shows no text at all.
            if (pick.Index == 0)
            {
                return string.Empty;
            }

            // The lever text uses the name of the route direction currently stored in
            // WatchedAttributes.
            if (pick.Index == 410)
            {
                return Lang.Get("gondolacablecar:block-stationcontrollever-north-" +
LargeSingleControlCommandsState.Name(WatchedAttributes.GetInt(RouteDirectionKey)));
            }

            // Every check inside the loop also tests item.Id == pick.Module, so only the picked
            // module can produce text. The tests run in this order: lamp, tool rack, table, seat,
            // then block-based kinds.
            foreach (var item in PublicHouseLayout)
            {
                if (item.Id == pick.Module &&
                    LargeLampFurniture.DisplayStack(Api, item) is { } lamp)
                {
                    return lamp.GetName();
                }

                if (item.Id == pick.Module && item.Kind == LargeHouseModuleKind.ToolRack)
                {
                    // The rack slot comes from the pick index and cell, and the tool visuals are
                    // parsed from RackTools with the argument 3. When no tool sits in that slot,
                    // the rack's own name is shown.
                    if (LargeToolRackFurniture.TrySlot(pick.Index, item.Cell, out var slot) &&
                        LargeToolRackFurniture.TryVisuals(item.RackTools, out var tools, 3))
                    {
                        foreach (var visual in tools)
                        {
                            if (visual.Slot == slot && LargeToolRackFurniture.DisplayTool(Api, visual, false) is { } stack)
                            {
                                return stack.GetName();
                            }
                        }
                    }

                    return LargeToolRackFurniture.DisplayRack(Api, item.ItemCode)?.GetName() ?? string.Empty;
                }

                // Tables parse with 4 and show a tool only when one sits in the picked slot.
                // Otherwise the table falls through to the block name further down.
                if (item.Id == pick.Module && item.Kind == LargeHouseModuleKind.Table &&
                    LargeTableFurniture.TrySlot(pick.Index, item.Cell, out var tableSlot) &&
                    LargeToolRackFurniture.TryVisuals(item.RackTools, out var toolbox, 4))
                {
                    foreach (var visual in toolbox)
                    {
                        if (visual.Slot == tableSlot &&
                            LargeToolRackFurniture.DisplayTool(Api, visual, true) is { } stack)
                        {
                            return stack.GetName();
                        }
                    }
                }

                if (item.Id == pick.Module && LargeSeatFurniture.Resolve(Api, item.ItemCode) is { } seat)
                {
                    return new ItemStack(seat).GetName();
                }

                if (item.Id == pick.Module && item.BlockCode is not null &&
                    Api.World.GetBlock(new AssetLocation(item.BlockCode)) is { } found)
                {
                    var stack = new ItemStack(found);
                    // Firepits use their displayed visual: the block name with its temperature,
                    // and a second line with the loaded stack's temperature truncated to an int.
                    // An example is "Firepit (300°C)".
                    if (item.Kind == LargeHouseModuleKind.Firepit)
                    {
                        foreach (var visual in DisplayedFirepits)
                        {
                            if (visual.Placement.Id == item.Id)
                            {
                                var fire = new StringBuilder(new ItemStack(visual.Block).GetName());
                                fire.Append(" (").Append(visual.Temperature).Append("°C)");
                                if (visual.Stack is { } loading)
                                {
                                    var temperature = (int)loading.Collectible.GetTemperature(Api.World, loading);
                                    fire.AppendLine();
                                    fire.Append(loading.GetName()).Append(" (").Append(temperature).Append("°C)");
                                }
                                return fire.ToString();
                            }
                        }
                    }

                    // Writes the container type into the stack's "type" attribute, so the name it
                    // gives can include that type.
                    if (item.ContainerType is not null)
                    {
                        stack.Attributes.SetString("type", item.ContainerType);
                    }

                    // Crates read crateCount, crateCode and the crateBlock flag, which decides
                    // between a block lookup and an item lookup. For example, 12 contents shows
                    // "Contents: 12x<name>". A zero count or an unresolved code shows "Empty".
                    if (item.Kind == LargeHouseModuleKind.Container && found.GetType() == typeof(BlockCrate))
                    {
                        var stored = WatchedAttributes.GetTreeAttribute(PublicForgesKey)?.GetTreeAttribute("modules")?
                            .GetTreeAttribute(item.Id.ToString("N"));
                        if (stored is null)
                        {
                            return stack.GetName();
                        }

                        int count = stored.GetInt("crateCount");
                        string? code = stored.GetString("crateCode");
                        var contents = code is null ? null : stored.GetBool("crateBlock")
                            ? Api.World.GetBlock(new AssetLocation(code))
                            : (CollectibleObject?)Api.World.GetItem(new AssetLocation(code));
                        return stack.GetName() + "\n" + (count > 0 && contents is not null
                            ? Lang.Get("Contents: {0}x{1}", count, new ItemStack(contents).GetName())
                            : Lang.Get("Empty"));
                    }

                    // Durability is shown only when maxDurability is above 0, which also covers
                    // bellows with no stored state.
                    if (item.Kind == LargeHouseModuleKind.Bellows)
                    {
                        var bellows = WatchedAttributes.GetTreeAttribute(PublicForgesKey)?.GetTreeAttribute("modules")
                            ?.GetTreeAttribute(item.Id.ToString("N"));
                        int maximum = bellows?.GetInt("maxDurability") ?? 0;
                        return maximum > 0
                            ? stack.GetName() + "\n" + Lang.Get("Durability: {0} / {1}", bellows!.GetInt("durability"),
                                maximum)
                            : stack.GetName();
                    }
                    if (item.Kind == LargeHouseModuleKind.CableExtruder)
                    {
                        return stack.GetName();
                    }

                    // Utility kinds build their text from the stored module state. Without any
                    // state, only the name is shown.
                    if (LargeUtilityDisplay.Kind(item.Kind))
                    {
                        var state = WatchedAttributes.GetTreeAttribute(PublicForgesKey)?.GetTreeAttribute("modules")
                            ?.GetTreeAttribute(item.Id.ToString("N"));
                        if (state is null)
                        {
                            return stack.GetName();
                        }

                        var text = new StringBuilder(stack.GetName());
                        if (item.Kind == LargeHouseModuleKind.Oven)
                        {
                            text.AppendLine();
                            // 25 °C or below counts as cold. When the oven is not burning, cold
                            // shows the preheat warning and below 100 shows the reheat hint. For
                            // example, 60 °C unburning shows "Reheat to continue baking".
                            int temperature = state.GetInt("temperature");
                            text.Append(temperature > 25
                                ? Lang.Get("Temperature: {0}°C", temperature)
                                : Lang.Get("Temperature: {0}", Lang.Get("Cold")));
                            if (temperature <= 25 &&
                                !state.GetBool("burning"))
                            {
                                text.AppendLine();
                                text.Append(Lang.Get("clayoven-preheat-warning"));
                            }
                            else if (temperature < 100 && !state.GetBool("burning"))
                            {
                                text.AppendLine();
                                text.Append(Lang.Get("Reheat to continue baking"));
                            }

                            // Checks oven slots item0 to item4, each with its own temperatureN
                            // that defaults to 20. Stacks that do not resolve are skipped.
                            for (int oven = 0; oven < 5; oven++)
                            {
                                if (state.GetItemstack("item" + oven)?.Clone() is { } baked &&
                                    baked.ResolveBlockOrItem(Api.World))
                                {
                                    text.AppendLine();
                                    text.Append(baked.GetName() + " (" + state.GetInt("temperature" + oven, 20) + "°C)");
                                }
                            }
                        }

                        if (item.Kind == LargeHouseModuleKind.MoldRack)
                        {
                            // The slot is taken from the live selection box, matching the slot
                            // that a right click on the rack would use.
                            int moldSlot = LargeHousePicking.RackSlot(item.Cell, item.Level,
                                client.World.Player.Entity.EntitySelection.SelectionBoxIndex);
                            if (state.GetItemstack("item" + moldSlot)?.Clone() is { } heldMold &&
                                heldMold.ResolveBlockOrItem(Api.World))
                            {
                                text.AppendLine();
                                text.Append(heldMold.GetName());
                            }
                            else
                            {
                                text.AppendLine();
                                text.Append(Lang.Get("Empty"));
                            }
                        }

                        if (item.Kind == LargeHouseModuleKind.BloomeryMold || item.Kind == LargeHouseModuleKind.IngotMold)
                        {
                            // An ingot mold that holds two ingots (quantity 2) is split by hit X:
                            // 0.5 or more reads slot 1 and anything lower reads slot 0. Other
                            // molds always read slot 0.
                            int target = 0;
                            if (item.Kind == LargeHouseModuleKind.IngotMold &&
                                state.GetInt("quantity") == 2)
                            {
                                target = UtilityHit(item,
                                        client.World.Player.Entity.EntitySelection.HitPosition).X >= 0.5
                                    ? 1
                                    : 0;
                            }

                            int fill = state.GetInt("fill" + target);
                            // The fill shows against the block's requiredUnits, which defaults to
                            // 100, so a 40-unit fill reads "40/100".
                            int required = found.Attributes?["requiredUnits"].AsInt(100) ?? 100;
                            text.AppendLine();
                            text.Append(fill + "/" + required);
                            if (state.GetItemstack("item" + target)?.Clone() is { } metal &&
                                metal.ResolveBlockOrItem(Api.World))
                            {
                                text.Append(" · " + metal.GetName());
                                text.Append(" (" + state.GetInt("temperature" + target) + "°C)");
                            }
                        }

                        return text.ToString();
                    }

                    if (item.Kind == LargeHouseModuleKind.Forge)
                    {
                        var display = new StringBuilder(stack.GetName());
                        // Only the first displayed forge with this module's id is used. It shows
                        // the loaded stack with its temperature, then the fuel name and fuel hours
                        // when the fuel code resolves.
                        foreach (var visual in DisplayedForges)
                        {
                            if (visual.Placement.Id == item.Id)
                            {
                                if (visual.Stack is { } loaded)
                                {
                                    int temperature = (int)loaded.Collectible.GetTemperature(Api.World, loaded);
                                    display.AppendLine();
                                    display.Append(temperature > 25
                                        ? Lang.Get("forge-contentsandtemp", loaded.StackSize, loaded.GetName(), temperature)
                                        : Lang.Get("forge-contentsandtemp-cold", loaded.StackSize, loaded.GetName()));
                                }

                                if (visual.FuelCode is { } code &&
                                    (visual.FuelBlock
                                        ? (CollectibleObject?)Api.World.GetBlock(new AssetLocation(code))
                                        : Api.World.GetItem(new AssetLocation(code))) is { } fuel)
                                {
                                    display.AppendLine();
                                    display.AppendLine(Lang.Get("forge-fuel", new ItemStack(fuel).GetName()));
                                    display.Append(Lang.Get("forge-fuel-for-hour-amount", visual.FuelHours));
                                }

                                break;
                            }
                        }

                        return display.ToString();
                    }

                    if (item.Kind == LargeHouseModuleKind.Bloomery)
                    {
                        var display = new StringBuilder(stack.GetName());
                        // Adds one line per stack in the bloomery. Stacks at 25 °C or below are
                        // shown without a temperature.
                        foreach (var contents in BloomeryContents(item.Id))
                        {
                            int temperature = (int)contents.Collectible.GetTemperature(Api.World, contents);
                            display.AppendLine();
                            display.Append(temperature > 25
                                ? Lang.Get("forge-contentsandtemp", contents.StackSize, contents.GetName(), temperature)
                                : Lang.Get("Contents: {0}x {1}", contents.StackSize, contents.GetName()));
                        }

                        return display.ToString();
                    }

                    if (item.Kind == LargeHouseModuleKind.Anvil)
                    {
                        var display = new StringBuilder(stack.GetName());
                        // The anvil's work item is always listed as a count of 1, with its
                        // temperature when hotter than 25 °C.
                        foreach (var visual in DisplayedAnvils)
                        {
                            if (visual.Placement.Id == item.Id)
                            {
                                int temperature = (int)visual.Stack.Collectible.GetTemperature(Api.World, visual.Stack);
                                display.AppendLine();
                                display.Append(temperature > 25
                                    ? Lang.Get("forge-contentsandtemp", 1, visual.Stack.GetName(), temperature)
                                    : Lang.Get("forge-contentsandtemp-cold", 1, visual.Stack.GetName()));
                                break;
                            }
                        }

                        return display.ToString();
                    }

                    return stack.GetName();
                }
            }

            // An empty cell shows the name of the item in the active hotbar slot, or nothing.
            if (pick.EmptyCell)
            {
                return client.World.Player.InventoryManager.ActiveHotbarSlot?.Itemstack?.GetName() ?? string.Empty;
            }
        }

        return base.GetInfoText();
    }

    /// <summary>
    /// A repeated call for the quern that is already active does nothing.
    /// </summary>
    private void BeginClientQuern(Guid module, bool top)
    {
        if (Api is not ICoreClientAPI client || clientQuern == module)
        {
            return;
        }

        // A bottom click opens the quern's workplace, unless its client workplace is already open
        // and not closed; in that case it grinds. A top click always grinds.
        if (!top && !(clientWorkplaces.TryGetValue(module, out var workplace) && workplace is not null &&
            !workplace.Closed))
        {
            RequestWorkplace(module);
            return;
        }

        // Any other active quern is stopped first, so only one client quern is active at a time.
        if (clientQuern != Guid.Empty)
        {
            SendQuern(client, LargeQuernWire.Stop, clientQuern);
        }

        clientQuern = module;
        clientQuernAt = client.World.ElapsedMilliseconds;
        // The next repeat request is scheduled 200 ms after the start.
        nextQuernRequest = clientQuernAt + 200;
        SendQuern(client, LargeQuernWire.Grind, module);
    }

    /// <summary>
    /// Quern packets reuse the workshop close encoding with the cabin identity, the module and a
    /// fresh Guid for each packet. The packet id tells grind apart from stop.
    /// </summary>
    private void SendQuern(ICoreClientAPI client, int packet, Guid module) =>
        client.Network.SendEntityPacket(EntityId, packet,
            LargeWorkshopWire.EncodeClose(new LargeWorkshopClientAddress(CabinIdentity, module, Guid.NewGuid())));

    /// <summary>
    /// True only when all of these hold: this module is the active quern, the right mouse button is
    /// held, less than 700 ms have passed since clientQuernAt, and the module state has canGrind
    /// set. With a start at 1000, 1650 still passes and 1700 fails.
    /// </summary>
    internal bool ClientGrindingQuern(Guid module)
    {
        if (clientQuern != module || Api is not ICoreClientAPI client || !client.Input.MouseButton.Right ||
client.World.ElapsedMilliseconds - clientQuernAt >= 700)
        {
            return false;
        }

        return WatchedAttributes.GetTreeAttribute(PublicForgesKey)?.GetTreeAttribute("modules")?
                   .GetTreeAttribute(module.ToString("N"))?.GetBool("canGrind") == true;
    }
}
