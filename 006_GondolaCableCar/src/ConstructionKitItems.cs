using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace GondolaCableCar;

/// <summary>
/// A complete medium loop kit (Creative): its item code is "kit-" plus the medium loop profile it
/// builds. Placed as the other kits are: a first click pins the draft, a second one sends it.
/// </summary>
public sealed class ItemMediumLoopKit : Item
{
    internal static ConstructionProfile? Profile(ItemStack? stack) =>
        stack?.Collectible is ItemMediumLoopKit && stack.Collectible.Code?.Path is { } path && path.StartsWith("kit-", StringComparison.Ordinal) &&
        MediumLoopConstructionProfiles.ByCode.TryGetValue(path[4..], out var profile) ? profile : null;

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handHandling)
    {
        if (blockSel == null) return;
        handHandling = EnumHandHandling.PreventDefaultAction;
        if (byEntity.World.Side != EnumAppSide.Client || !firstEvent) return;
        GondolaCableCarModSystem.For(byEntity.World)?.ClickStructureDraft(slot, blockSel);
    }
}

/// <summary>The package a Large house workplace travels in when it is picked up (LargeWorkplaceCarry).</summary>
public sealed class ItemLargeWorkplacePackage : Item
{
}

/// <summary>A gondola roller wheel; its held info shows the wear it carries.</summary>
public sealed class ItemGondolaWheel : Item
{
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        if (inSlot?.Itemstack is not { } stack) return;
        var wear = RollerWearCodec.ReadItem(stack);
        dsc.AppendLine(wear.IsBroken ? Lang.Get("gondolacablecar:wheel-broken") : Lang.Get("gondolacablecar:wheel-condition", (int)Math.Round(Math.Clamp(wear.Durability, 0, 1) * 100)));
    }
}

/// <summary>
/// Wheel item names from before the heavy (huge) wheel became the plain metal wheel: they are read
/// as the canonical wheels, and restored stacks are given the canonical item.
/// </summary>
internal static class HugeWheelCompatibility
{
    internal static string CanonicalPath(string path) => path switch
    {
        "hugewheel" or "huge-wheel" or "heavywheel" or "heavy-wheel" or "metalwheel-huge" => "metalwheel",
        "bigturnaroundwheel" => "big-turnaround-wheel",
        _ => path
    };

    internal static ItemStack NormalWheel(ItemStack wheel, Func<AssetLocation, EnumItemClass, CollectibleObject> resolve)
    {
        var code = wheel.Collectible?.Code;
        if (code is null || code.Domain != "gondolacablecar") return wheel;
        string canonical = CanonicalPath(code.Path);
        if (canonical == code.Path) return wheel;
        var item = resolve(new AssetLocation("gondolacablecar", canonical), EnumItemClass.Item) as Item
            ?? throw new InvalidOperationException("Missing wheel item: " + canonical);
        return new ItemStack(item, wheel.StackSize) { Attributes = wheel.Attributes.Clone() };
    }
}

/// <summary>The connector size a station side stands for (a large single's control site keeps the side it is created with, 0).</summary>
internal static class ConnectorSize
{
    internal const int Standard = 0, Large = 0;
}

/// <summary>
/// Completes a Creative medium loop kit site: every stage still missing is recorded as a creative
/// receipt (material variants as a creative build takes them; roller stages with a fresh wheel).
/// </summary>
internal static class MediumCreativeCompletion
{
    internal static ConstructionSiteState Prepare(ConstructionSiteState site, Func<string, ItemStack?> item, double totalHours)
    {
        var rebuilt = Serializer.DeepClone(site);
        while (rebuilt.NextStage() is { } stage)
        {
            var receipt = new ConstructionStageReceipt
            {
                StageCode = stage.Code, Creative = true,
                MaterialVariant = ConstructionMaterials.NeedsVariant(stage.MainMaterial) ? "oak" : string.Empty
            };
            if (stage.RollerCode is not null)
            {
                string wheelCode = stage.MainMaterial == ConstructionMaterial.TurnaroundWheel ? "turnaround-wheel"
                    : stage.MainMaterial == ConstructionMaterial.BigTurnaroundWheel ? "big-turnaround-wheel" : "metalwheel";
                var wheel = item(wheelCode) ?? throw new InvalidOperationException("Missing wheel item: " + wheelCode);
                receipt.WheelCode = "gondolacablecar:" + wheelCode;
                receipt.WheelStack = wheel.ToBytes();
                receipt.Roller = new RollerWearPart();
                receipt.InstalledAtHours = Math.Max(0, totalHours);
            }
            if (!rebuilt.TryRecordStage(rebuilt.Revision, receipt))
                throw new InvalidOperationException("Creative medium loop stage could not be recorded: " + stage.Code);
        }
        // All stages are committed as one change: the site is one revision ahead of the stored one.
        rebuilt.Revision = site.Revision + 1;
        return rebuilt;
    }
}
