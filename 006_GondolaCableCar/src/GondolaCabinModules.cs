/*
 * Maps the gondola cabin's modular accessory inventory: each attachment-point code is tied to a
 * fixed slot index, and callers ask which modules a cabin variant may show, use or remove. Each
 * bay owns a lower and an upper slot, with the lower at twice the base bay index, and viking bays
 * are mapped by GondolaVikingLayout. Fifteen extra points then fill slots 10 to 24, and four
 * winter-gear holders fill slots 25 to 28. The cabin's accessory behavior supplies the inventory,
 * and selection-box codes are turned into cabin parts. Seats go into lower bay slots from a
 * loadout or install call, and a one-time server migration adds holder items for winter gear
 * already mounted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class GondolaCabinModules
{
    /// <summary>
    /// TryApplyInitialLoadout stamps this value under SchemaAttribute in the cabin's watched
    /// attributes once a loadout succeeds.
    /// </summary>
    internal const int SchemaVersion = 4;
    internal const string SchemaAttribute = "gondolaModuleSchemaVersion";
    internal const string SeatCategory = "seat";
    internal const string FrontPlaqueAttachmentPoint = "front-plaque-ap";
    internal const string RearPlaqueAttachmentPoint = "rear-plaque-ap";
    internal const string SkiRackLeftAttachmentPoint = "ski-rack-left-ap";
    internal const string SkiRackRightAttachmentPoint = "ski-rack-right-ap";
    internal const string ToolRackAttachmentPoint = "tool-rack-ap";
    internal const string ToolLeftAttachmentPoint = "tool-left-ap";
    internal const string ToolRightAttachmentPoint = "tool-right-ap";
    internal const string LanternAttachmentPoint = "cabin-lantern-ap";
    internal const string ToolRackRightAttachmentPoint = "tool-rack-right-ap";
    internal const string ToolRightLeftAttachmentPoint = "tool-rack-right-left-ap";
    internal const string ToolRightRightAttachmentPoint = "tool-rack-right-right-ap";
    internal const string ToolCenterAttachmentPoint = "tool-center-ap";
    internal const string ToolRightCenterAttachmentPoint = "tool-rack-right-center-ap";
    internal const string SkiPolesAttachmentPoint = "ski-poles-ap";
    internal const string SnowshoesAttachmentPoint = "snowshoes-ap";
    /// <summary>
    /// Each slot constant equals 10 plus that point's position in AdditionalAttachmentPoints,
    /// because SlotIndex and AttachmentPointForSlot compute the same offset; reordering that array
    /// shifts every slot here.
    /// </summary>
    internal const int FrontPlaqueSlotIndex = 10;
    internal const int RearPlaqueSlotIndex = 11;
    internal const int SkiRackLeftSlotIndex = 12;
    internal const int SkiRackRightSlotIndex = 13;
    internal const int ToolRackSlotIndex = 14;
    internal const int ToolLeftSlotIndex = 15;
    internal const int ToolRightSlotIndex = 16;
    internal const int LanternSlotIndex = 17;
    internal const int ToolRackRightSlotIndex = 18;
    internal const int ToolRightLeftSlotIndex = 19;
    internal const int ToolRightRightSlotIndex = 20;
    internal const int ToolCenterSlotIndex = 21;
    internal const int ToolRightCenterSlotIndex = 22;

    /// <summary>
    /// IsAttachableCategory accepts any of these category codes when it is asked for "toolholding".
    /// </summary>
    internal static readonly string[] ToolRackCategories =
    {
        "toolholding", "shovel", "hammer", "tong", "chisel", "axe", "prospectingpick", "pickaxe", "knife",
        "scythe", "hoe", "shears", "blade2m", "saw", "solderingiron", "wrench", "weapon", "shield",
        "bowshort", "bowlong", "weaponfalx", "weapon1m", "spear", "tongs"
    };

    /// <summary>
    /// The five base bays own slots 0 to 9 in pairs: front-left 0/1, front-right 2/3, rear-left
    /// 4/5, rear-center 6/7, rear-right 8/9.
    /// </summary>
    internal static readonly string[] BayCodes = { "front-left", "front-right", "rear-left", "rear-center", "rear-right" };
    internal static readonly string[] LowerAttachmentPoints = BayCodes.Select(code => code + "-lower-ap").ToArray();
    internal static readonly string[] UpperAttachmentPoints = BayCodes.Select(code => code + "-upper-ap").ToArray();
    internal static readonly string[] SeatSelectionPoints = BayCodes.Select(code => code + "-seat-ap").ToArray();
    /// <summary>
    /// Viking codes are appended after the five base codes, so viking bays take index 5 and up, and
    /// the Known arrays below share those indices.
    /// </summary>
    private static readonly string[] KnownBayCodes = BayCodes.Concat(GondolaVikingLayout.Codes).ToArray();
    private static readonly string[] KnownLowerPoints = KnownBayCodes.Select(code => code + "-lower-ap").ToArray();
    private static readonly string[] KnownUpperPoints = KnownBayCodes.Select(code => code + "-upper-ap").ToArray();
    private static readonly string[] KnownSeatPoints = KnownBayCodes.Select(code => code + "-seat-ap").ToArray();
    /// <summary>
    /// Entry i maps to inventory slot 10 + i and pairs with entry i of AdditionalSlotCodes; the
    /// last four entries are the holders at slots 25 to 28.
    /// </summary>
    internal static readonly string[] AdditionalAttachmentPoints =
    {
        FrontPlaqueAttachmentPoint, RearPlaqueAttachmentPoint,
        SkiRackLeftAttachmentPoint, SkiRackRightAttachmentPoint,
        ToolRackAttachmentPoint, ToolLeftAttachmentPoint, ToolRightAttachmentPoint,
        LanternAttachmentPoint, ToolRackRightAttachmentPoint,
        ToolRightLeftAttachmentPoint, ToolRightRightAttachmentPoint,
        ToolCenterAttachmentPoint, ToolRightCenterAttachmentPoint,
        SkiPolesAttachmentPoint, SnowshoesAttachmentPoint,
        "snow-holder-lower-ap", "snow-holder-upper-ap", "pole-holder-ap", "snowshoe-holder-ap"
    };
    internal static readonly string[] AdditionalSlotCodes =
    {
        "front-plaque", "rear-plaque", "ski-rack-left", "ski-rack-right",
        "gondola-tool-rack", "gondola-tool-left", "gondola-tool-right", "Upper Mast Storage",
        "gondola-tool-rack-right", "gondola-tool-right-left", "gondola-tool-right-right",
        "gondola-tool-center", "gondola-tool-right-center",
        "gondola-ski-poles", "gondola-snowshoes",
        "snow-holder-lower", "snow-holder-upper", "pole-holder", "snowshoe-holder"
    };
    /// <summary>
    /// Ten bay slot codes plus the 19 extra ones make 29 entries; several methods need at least
    /// this many inventory slots before they touch slots by index.
    /// </summary>
    internal static readonly string[] SlotCodes =
        BayCodes.SelectMany(code => new[] { code + "-lower", code + "-upper" }).Concat(AdditionalSlotCodes).ToArray();
    /// <summary>
    /// Entry i of WinterGearSlots has its holder at slot 25 + i, and WinterHolderItems[i] names
    /// that holder's item; the two ski-rack slots share one holder item kind.
    /// </summary>
    internal static readonly int[] WinterGearSlots = { 12, 13, 23, 24 };
    internal static readonly string[] WinterHolderItems = { "snow-holder", "snow-holder", "pole-holder", "snowshoe-holder" };

    internal static string LowerAttachmentPoint(int bay)
    {
        // The index must lie in 0..KnownBayCount-1, or the array lookup throws.
        return KnownLowerPoints[bay];
    }

    internal static int KnownBayCount => KnownBayCodes.Length;

    internal static bool HasBay(InventoryBase inventory, int bay)
    {
        // Checking the upper slot is enough, because it always sits one above the lower slot.
        return inventory is not null && bay >= 0 && bay < KnownBayCodes.Length &&
               UpperSlotIndex(bay) < inventory.Count;
    }

    /// <summary>
    /// Returns the holder slot for a gear slot, for example 23 (ski poles) gives 27 (pole-holder);
    /// any slot outside WinterGearSlots gives -1.
    /// </summary>
    internal static int HolderForGear(int slot) { int i = Array.IndexOf(WinterGearSlots, slot); return i < 0 ? -1 : 25 + i; }
    /// <summary>
    /// Returns the gear slot for a holder slot, for example 28 gives 24; slots outside 25..27...
    /// through 28 give -1.
    /// </summary>
    internal static int GearForHolder(int slot) => slot is >= 25 and < 29 ? WinterGearSlots[slot - 25] : -1;

    internal static int ResolveWinterRemovalTarget(int selectedSlot, bool shift, bool emptyHand,
        bool gearOccupied, bool holderOccupied)
    {
        // Redirects to the holder only when every condition holds: with shift held and an empty
        // hand, selecting empty gear slot 12 whose holder 25 is filled targets 25; otherwise the
        // selected slot stands.
        int holder = HolderForGear(selectedSlot);
        return holder >= 0 && shift && emptyHand && !gearOccupied && holderOccupied ? holder : selectedSlot;
    }

    internal static void MigrateWinterHolders(EntityGondolaCabin cabin)
    {
        // Runs only on the server, only for universal cabins and only until the flag below is set.
        if (cabin.Api.Side != EnumAppSide.Server || !IsUniversal(cabin) ||
            cabin.WatchedAttributes.GetBool("gondolaWinterHoldersMigrated")) return;
        var inv = Inventory(cabin);
        if (inv is null || inv.Count < SlotCodes.Length) return;
        // Each holder is created as the iron variant of its WinterHolderItems code; a null stack
        // aborts the whole grant.
        if (!GrantLegacyWinterHolders(inv, i => cabin.Api.World.GetItem(new AssetLocation("gondolacablecar", WinterHolderItems[i] + "-iron")) is { } item ? new ItemStack(item) : null,
                slot => slot.MarkDirty())) return;
        // The flag is set only after a successful grant, so a failed attempt is tried again on a
        // later call.
        cabin.WatchedAttributes.SetBool("gondolaWinterHoldersMigrated", true);
        cabin.WatchedAttributes.MarkPathDirty("gondolaWinterHoldersMigrated");
    }

    internal static bool GrantLegacyWinterHolders(InventoryBase inv, Func<int, ItemStack> create, Action<ItemSlot> markDirty)
    {
        if (inv.Count < SlotCodes.Length) return false;
        // Stacks are collected before any slot is written, so one missing item leaves the
        // inventory unchanged and returns false.
        var grants = new List<(int holder, ItemStack stack)>();
        for (int i = 0; i < WinterGearSlots.Length; i++)
        {
            // A holder is granted only where gear is present and its holder slot is empty; filled
            // holders are never replaced.
            if (!inv[WinterGearSlots[i]].Empty && inv[25 + i].Empty)
            {
                var stack = create(i);
                if (stack is null) return false;
                grants.Add((25 + i, stack));
            }
        }
        foreach (var (holder, stack) in grants) inv[holder].Itemstack = stack;
        // Slots are marked dirty only after all stacks are placed.
        foreach (var (holder, _) in grants) markDirty(inv[holder]);
        return true;
    }

    internal static bool IsUniversal(EntityGondolaCabin cabin)
    {
        return GondolaConstants.IsModularCabinVariant(cabin.CabinVariant);
    }

    internal static EntityBehaviorAttachable Accessories(EntityGondolaCabin cabin)
    {
        // The gondola-specific accessories behavior is preferred, with the rideable one as
        // fallback; both null gives null here and from Inventory.
        return cabin.GetBehavior<EntityBehaviorGondolaAccessories>() ??
               cabin.GetBehavior<EntityBehaviorRideableAccessories>();
    }

    internal static InventoryBase Inventory(EntityGondolaCabin cabin)
    {
        return Accessories(cabin)?.Inventory;
    }

    /// <summary>
    /// Lower and seat-selection points both resolve to the bay's lower slot, upper points to lower
    /// + 1, and extra points to 10 + their position; unknown codes give -1.
    /// </summary>
    internal static int SlotIndex(string attachmentPointCode)
    {
        for (int i = 0; i < KnownBayCodes.Length; i++)
        {
            if (string.Equals(KnownLowerPoints[i], attachmentPointCode, StringComparison.Ordinal))
            {
                return LowerSlotIndex(i);
            }

            if (string.Equals(KnownSeatPoints[i], attachmentPointCode, StringComparison.Ordinal))
            {
                return LowerSlotIndex(i);
            }

            if (string.Equals(KnownUpperPoints[i], attachmentPointCode, StringComparison.Ordinal))
            {
                return UpperSlotIndex(i);
            }
        }

        for (int i = 0; i < AdditionalAttachmentPoints.Length; i++)
        {
            if (string.Equals(AdditionalAttachmentPoints[i], attachmentPointCode, StringComparison.Ordinal))
            {
                // For example "tool-rack-ap" is entry 4, so 10 + 4 = 14, equal to
                // ToolRackSlotIndex.
                return (BayCodes.Length * 2) + i;
            }
        }

        return -1;
    }

    internal static int LowerSlotIndex(int bayIndex)
    {
        // Viking bays take their slot from GondolaVikingLayout; base bays use twice the index, so
        // bay 3 gives slot 6.
        return GondolaVikingLayout.IsBay(bayIndex) ? GondolaVikingLayout.LowerSlot(bayIndex) : bayIndex * 2;
    }

    internal static int UpperSlotIndex(int bayIndex)
    {
        return LowerSlotIndex(bayIndex) + 1;
    }

    internal static bool UpperAvailable(bool lowerOccupied, bool lowerIsSeat)
    {
        // An upper module needs a filled lower slot that is not a seat.
        return lowerOccupied && !lowerIsSeat;
    }

    internal static bool WinterAttachmentAvailable(string code, bool skiMod, bool snowshoeMod)
    {
        // Snowshoe points depend on snowshoeMod and ski points on skiMod; every other code is
        // always available.
        if (code == SnowshoesAttachmentPoint || code == "snowshoe-holder-ap") return snowshoeMod;
        if (code == SkiPolesAttachmentPoint || code == SkiRackLeftAttachmentPoint ||
            code == SkiRackRightAttachmentPoint || code == "snow-holder-lower-ap" ||
            code == "snow-holder-upper-ap" || code == "pole-holder-ap") return skiMod;
        return true;
    }

    internal static ShapeElement[] FilterWinterHolders(ShapeElement[] elements, bool skiMod, bool snowshoeMod)
    {
        // Drops shape elements by name prefix when the matching flag is false, recursing through
        // children.
        return elements
            .Where(element =>
            {
                string name = element.Name ?? string.Empty;
                if (!skiMod && (name.StartsWith("Pole clip ", StringComparison.Ordinal) ||
                                name.StartsWith("Lower snow hook ", StringComparison.Ordinal) ||
                                name.StartsWith("Upper snow hook ", StringComparison.Ordinal))) return false;
                if (!snowshoeMod && name.StartsWith("Snowshoe hook ", StringComparison.Ordinal)) return false;
                // Kept elements get their Children replaced by the filtered array, so the shape
                // passed in is changed in place.
                if (element.Children is not null) element.Children = FilterWinterHolders(element.Children, skiMod, snowshoeMod);
                return true;
            })
            .ToArray();
    }

    internal static bool UpperTargetVisible(bool lowerStorage, bool upperOccupied)
    {
        // An upper target stays visible while it holds something, even if the lower slot no longer
        // counts as storage.
        return lowerStorage || upperOccupied;
    }

    internal static bool CanRemoveLower(bool upperOccupied)
    {
        // The lower module can be removed only while the upper slot is empty.
        return !upperOccupied;
    }

    internal static bool IsAdditionalAttachmentPoint(string code)
    {
        return code is not null && Array.IndexOf(AdditionalAttachmentPoints, code) >= 0;
    }

    internal static bool IsPlaqueAttachmentPoint(string code)
    {
        return string.Equals(code, FrontPlaqueAttachmentPoint, StringComparison.Ordinal) ||
               string.Equals(code, RearPlaqueAttachmentPoint, StringComparison.Ordinal);
    }

    internal static bool IsToolAttachmentPoint(string code)
    {
        return string.Equals(code, ToolLeftAttachmentPoint, StringComparison.Ordinal) ||
               string.Equals(code, ToolRightAttachmentPoint, StringComparison.Ordinal) ||
               string.Equals(code, ToolRightLeftAttachmentPoint, StringComparison.Ordinal) ||
               string.Equals(code, ToolRightRightAttachmentPoint, StringComparison.Ordinal) ||
               string.Equals(code, ToolCenterAttachmentPoint, StringComparison.Ordinal) ||
               string.Equals(code, ToolRightCenterAttachmentPoint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Any point of a rack, either the rack itself or one of its tools, yields that rack's four
    /// slots: left rack 14 with tools 15, 21, 16, right rack 18 with tools 19, 22, 20.
    /// </summary>
    internal static bool TryGetToolRackGroup(
        string code,
        out int rackSlotIndex,
        out int leftToolSlotIndex,
        out int centerToolSlotIndex,
        out int rightToolSlotIndex)
    {
        if (string.Equals(code, ToolRackAttachmentPoint, StringComparison.Ordinal) ||
            string.Equals(code, ToolLeftAttachmentPoint, StringComparison.Ordinal) ||
            string.Equals(code, ToolRightAttachmentPoint, StringComparison.Ordinal) ||
            string.Equals(code, ToolCenterAttachmentPoint, StringComparison.Ordinal))
        {
            rackSlotIndex = ToolRackSlotIndex;
            leftToolSlotIndex = ToolLeftSlotIndex;
            centerToolSlotIndex = ToolCenterSlotIndex;
            rightToolSlotIndex = ToolRightSlotIndex;
            return true;
        }

        if (string.Equals(code, ToolRackRightAttachmentPoint, StringComparison.Ordinal) ||
            string.Equals(code, ToolRightLeftAttachmentPoint, StringComparison.Ordinal) ||
            string.Equals(code, ToolRightRightAttachmentPoint, StringComparison.Ordinal) ||
            string.Equals(code, ToolRightCenterAttachmentPoint, StringComparison.Ordinal))
        {
            rackSlotIndex = ToolRackRightSlotIndex;
            leftToolSlotIndex = ToolRightLeftSlotIndex;
            centerToolSlotIndex = ToolRightCenterSlotIndex;
            rightToolSlotIndex = ToolRightRightSlotIndex;
            return true;
        }

        rackSlotIndex = -1;
        leftToolSlotIndex = -1;
        centerToolSlotIndex = -1;
        rightToolSlotIndex = -1;
        return false;
    }

    internal static bool IsToolRackAttachmentPoint(string code)
    {
        return string.Equals(code, ToolRackAttachmentPoint, StringComparison.Ordinal) ||
               string.Equals(code, ToolRackRightAttachmentPoint, StringComparison.Ordinal);
    }

    internal static string AttachmentPointForSlot(int slotIndex)
    {
        // The inverse of SlotIndex for extra slots: slot 17 gives entry 7, the lantern point; bay
        // slots and slots past 28 give an empty string.
        int index = slotIndex - FrontPlaqueSlotIndex;
        return index >= 0 && index < AdditionalAttachmentPoints.Length
            ? AdditionalAttachmentPoints[index]
            : string.Empty;
    }

    internal static bool IsSlotOccupied(EntityGondolaCabin cabin, int slotIndex)
    {
        var inventory = Inventory(cabin);
        return inventory is not null && slotIndex >= 0 && slotIndex < inventory.Count &&
               !inventory[slotIndex].Empty;
    }

    internal static bool ToolTargetVisible(bool rackOccupied, bool toolOccupied)
    {
        return rackOccupied || toolOccupied;
    }

    internal static bool CanUseToolTarget(bool toolOccupied, bool handEmpty, bool handIsTool)
    {
        // A filled tool target accepts only an empty hand for taking out; an empty one accepts
        // only a hand holding a tool.
        return toolOccupied ? handEmpty : handIsTool;
    }

    internal static bool CanRemoveToolRack(
        bool leftToolOccupied,
        bool centerToolOccupied,
        bool rightToolOccupied)
    {
        return !leftToolOccupied && !centerToolOccupied && !rightToolOccupied;
    }

    internal static bool IsAttachableCategory(ItemStack stack, string categoryCode)
    {
        var attachable = stack?.Collectible is { } collectible
            ? IAttachableToEntity.FromCollectible(collectible)
            : null;
        if (attachable is null)
        {
            return false;
        }

        string actualCategory = attachable.GetCategoryCode(stack);
        // "toolholding" matches any rack category; every other code needs an exact ordinal match.
        // A stack with no attachable behavior never matches.
        return categoryCode == "toolholding"
            ? ToolRackCategories.Contains(actualCategory, StringComparer.Ordinal)
            : string.Equals(actualCategory, categoryCode, StringComparison.Ordinal);
    }

    internal static bool AttachmentModifierRequested(EnumAppSide side, bool serverCtrl, bool playerCtrl, bool mountedCtrl)
    {
        // The server decides from its own flag alone, while the client accepts either the player
        // or the mounted control.
        return side == EnumAppSide.Server ? serverCtrl : playerCtrl || mountedCtrl;
    }

    internal static IMountableSeat[] NormalizeDynamicSeats(IMountableSeat[] seats)
    {
        return seats ?? Array.Empty<IMountableSeat>();
    }

    internal static IReadOnlyList<int> LegacySeatBays(string variant)
    {
        // Cargo seats the rear-left and rear-right bays (2, 4); every other variant seats all base
        // bays except rear-center (3).
        return variant == "cargo" ? new[] { 2, 4 } : new[] { 0, 1, 2, 4 };
    }

    internal static IReadOnlyList<int> LegacyStorageTargetSlots(string variant)
    {
        // Cargo targets the rear-center pair (6, 7) and then both front bays' slots; other
        // variants target only slot 6, the rear-center lower slot.
        return variant == "cargo" ? new[] { 6, 7, 0, 1, 2, 3 } : new[] { 6 };
    }

    /// <summary>
    /// Only lower and upper points match here; seat-selection points are handled by
    /// TryGetSeatSelectionBay.
    /// </summary>
    internal static bool TryGetBay(string attachmentPointCode, out int bayIndex, out bool upper)
    {
        for (int i = 0; i < KnownBayCodes.Length; i++)
        {
            if (string.Equals(KnownLowerPoints[i], attachmentPointCode, StringComparison.Ordinal))
            {
                bayIndex = i;
                upper = false;
                return true;
            }

            if (string.Equals(KnownUpperPoints[i], attachmentPointCode, StringComparison.Ordinal))
            {
                bayIndex = i;
                upper = true;
                return true;
            }
        }

        bayIndex = -1;
        upper = false;
        return false;
    }

    internal static bool TryGetSeatSelectionBay(string attachmentPointCode, out int bayIndex)
    {
        for (int i = 0; i < KnownSeatPoints.Length; i++)
        {
            if (string.Equals(KnownSeatPoints[i], attachmentPointCode, StringComparison.Ordinal))
            {
                bayIndex = i;
                return true;
            }
        }

        bayIndex = -1;
        return false;
    }

    internal static bool IsSeat(ItemStack stack)
    {
        // Reads the category straight from the item's JSON attributes; a null stack or missing
        // attribute gives false.
        return string.Equals(
            stack?.ItemAttributes?["attachableToEntity"]["categoryCode"].AsString(null),
            SeatCategory,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Parses the slot number after "attachableseat-" and accepts it only when it is a lower slot;
    /// for example "attachableseat-4" maps through slot 4 to bay 2 (rear-left) when the viking
    /// layout does not claim it.
    /// </summary>
    internal static bool TryCreateSeatConfig(string seatId, out SeatConfig config)
    {
        if (!seatId.StartsWith("attachableseat-", StringComparison.Ordinal) ||
            !int.TryParse(seatId.AsSpan("attachableseat-".Length), out int slot) ||
            !TryLowerSlotBay(slot, out int bay))
        {
            config = null;
            return false;
        }

        // Bays 0 and 2 shift the rider to -0.0625, bays 1 and 4 to +0.0625, and rear-center and
        // any other bay stay centered.
        float lateralOffset = bay switch
        {
            0 or 2 => -0.0625f,
            1 or 4 => 0.0625f,
            _ => 0.0f
        };
        // Front bays and viking bays below 7 face outward (offset +0.375, yaw 90); the rest face
        // inward (offset -0.375, yaw -90), as for rear-left bay 2.
        bool outward = bay < 2 || (GondolaVikingLayout.IsBay(bay) && bay < 7);
        config = new SeatConfig
        {
            SeatId = seatId,
            APName = KnownLowerPoints[bay],
            SelectionBox = KnownSeatPoints[bay],
            Controllable = false,
            BodyYawLimit = 0.0f,
            EyeHeight = 1.35f,
            RiderOffset = new Vec3f(lateralOffset, 0.5f, outward ? 0.375f : -0.375f),
            MountRotation = new Vec3f(0, outward ? 90 : -90, 0)
        };
        // Viking bays whose index is below 11, the value of RearPlaqueSlotIndex, replace both the
        // offset and the rotation set above.
        if (GondolaVikingLayout.IsBay(bay) && bay < RearPlaqueSlotIndex)
        {
            // Alternates from bay 5: odd bays 5 and 7 sit at +0.375 with yaw -180, even bay 6 at
            // -0.375 with yaw 0.
            bool starboard = ((bay - 5) % 2) == 0;
            config.RiderOffset.Set(starboard ? 0.375f : -0.375f, .5f, 0);
            config.MountRotation.Set(0, starboard ? -180 : 0, 0);
        }
        return true;
    }

    private static bool TryLowerSlotBay(int slot, out int bay)
    {
        // A slot the viking layout recognises counts only if it is not an upper slot.
        if (GondolaVikingLayout.TrySlotBay(slot, out bay, out bool upper)) return !upper;
        // Otherwise only even slots 0 to 8 qualify, giving bay slot / 2; for example slot 8 gives
        // bay 4 and slot 7 gives -1.
        bay = slot >= 0 && slot < BayCodes.Length * 2 && (slot % 2) == 0 ? slot / 2 : -1;
        return bay >= 0;
    }

    internal static bool IsLowerStorage(EntityGondolaCabin cabin, int bayIndex)
    {
        var inventory = Inventory(cabin);
        if (!HasBay(inventory, bayIndex))
        {
            return false;
        }

        var stack = inventory[LowerSlotIndex(bayIndex)].Itemstack;
        // A lower slot counts as storage only when it holds something that is not a seat, radio or
        // post.
        return UpperAvailable(stack is not null, IsSeat(stack)) && !GondolaRadioCompatibility.IsRadio(stack) &&
               !GondolaAnimalTransport.IsPost(stack);
    }

    internal static bool IsUpperAvailable(EntityGondolaCabin cabin, int bayIndex)
    {
        // Derelict and non-universal cabins never offer upper slots.
        return cabin.CabinVariant != "derelict" && IsUniversal(cabin) && IsLowerStorage(cabin, bayIndex);
    }

    internal static bool VariantAllowsPoint(string variant, string code)
    {
        // A bay or seat point is any lower, upper or seat-selection code, for base or viking bays
        // alike.
        bool baySeat = code is not null && (TryGetBay(code, out _, out _) || TryGetSeatSelectionBay(code, out _));
        if (variant == "viking")
        {
            // Viking cabins accept only bay points that start with "viking-", plus the lantern,
            // lever and door points.
            return baySeat
                ? code.StartsWith("viking-", StringComparison.Ordinal)
                : code is LanternAttachmentPoint or "leverAP" or "leftDoorAP" or "rightDoorAP";
        }
        // Other variants reject viking bay points; after that, a non-derelict variant accepts
        // every code, null included.
        if (baySeat && code.StartsWith("viking-", StringComparison.Ordinal)) return false;
        if (variant != "derelict")
        {
            return true;
        }

        if (code is null)
        {
            return false;
        }

        if (TryGetBay(code, out int bay, out bool upper))
        {
            // Derelict cabins accept only lower points and skip bay 2 (rear-left); seat points
            // follow the same bay rule below.
            return bay != 2 && !upper;
        }

        if (TryGetSeatSelectionBay(code, out bay))
        {
            return bay != 2;
        }

        // Of the remaining points, derelict cabins keep only the lantern, tools, tool racks and
        // lever, so doors, plaques and winter gear are excluded.
        return code == LanternAttachmentPoint || IsToolAttachmentPoint(code) ||
               IsToolRackAttachmentPoint(code) ||
               code == "leverAP";
    }

    internal static bool IsUpperOccupied(EntityGondolaCabin cabin, int bayIndex)
    {
        var inventory = Inventory(cabin);
        return HasBay(inventory, bayIndex) && !inventory[UpperSlotIndex(bayIndex)].Empty;
    }

    internal static IReadOnlyList<int> InstalledSeatBays(EntityGondolaCabin cabin)
    {
        // Returns an empty list for non-universal cabins or when no inventory exists; otherwise it
        // lists each known bay whose lower slot holds a seat, in bay order.
        var inventory = Inventory(cabin);
        if (!IsUniversal(cabin) || inventory is null)
        {
            return Array.Empty<int>();
        }

        var bays = new List<int>();
        for (int i = 0; i < KnownBayCodes.Length; i++)
        {
            if (HasBay(inventory, i) && IsSeat(inventory[LowerSlotIndex(i)].Itemstack))
            {
                bays.Add(i);
            }
        }

        return bays;
    }

    internal static ItemStack CreateSeat(ICoreAPI api, string wood = "oak")
    {
        var collectible = api.World.GetItem(new AssetLocation("gondolacablecar", "gondola-seat-" + wood));
        // A missing wood variant falls back to oak, and null is returned only when oak is missing
        // too.
        if (collectible is null && !string.Equals(wood, "oak", StringComparison.Ordinal))
            collectible = api.World.GetItem(new AssetLocation("gondolacablecar", "gondola-seat-oak"));
        return collectible is null ? null : new ItemStack(collectible);
    }

    internal static ItemStack DetachSlotForRecovery(ItemSlot slot)
    {
        // Empties the slot and hands back its stack; an empty or null slot gives null and changes
        // nothing.
        var stack = slot?.Itemstack;
        if (stack is null) return null;
        slot.Itemstack = null;
        return stack;
    }

    internal static bool InstallSeat(EntityGondolaCabin cabin, int bayIndex, string wood = "oak")
    {
        var inventory = Inventory(cabin);
        // Fails on a missing bay, a missing seat item or an occupied lower slot, and never
        // replaces what is already there.
        var seat = CreateSeat(cabin.Api, wood);
        if (!HasBay(inventory, bayIndex) || seat is null)
        {
            return false;
        }

        var slot = inventory[LowerSlotIndex(bayIndex)];
        if (!slot.Empty)
        {
            return false;
        }

        slot.Itemstack = seat;
        slot.MarkDirty();
        return true;
    }

    internal static bool TryApplyInitialLoadout(EntityGondolaCabin cabin, string loadout, out string reason)
    {
        var inventory = Inventory(cabin);
        // Requires a universal cabin whose inventory has at least all 29 slots.
        if (!IsUniversal(cabin) || inventory is null || inventory.Count < SlotCodes.Length)
        {
            reason = "The universal cabin accessory inventory is unavailable.";
            return false;
        }

        // Unknown loadout codes install no seats but still stamp the schema version.
        var seats = loadout switch
        {
            "legacy-passenger" => LegacySeatBays("passenger"),
            "legacy-cargo" => LegacySeatBays("cargo"),
            _ => Array.Empty<int>()
        };
        var stacks = new List<ItemStack>();
        // Seats are walnut whenever any are installed; CreateSeat may fall back to oak, so the
        // missing-module error appears only when both items are absent.
        string wood = seats.Count > 0 ? "walnut" : "oak";
        // All stacks are created before any slot is touched, so a missing item leaves the
        // inventory unchanged.
        foreach (int _ in seats)
        {
            var stack = CreateSeat(cabin.Api, wood);
            if (stack is null)
            {
                reason = "The walnut gondola-seat module is missing.";
                return false;
            }

            stacks.Add(stack);
        }

        for (int i = 0; i < seats.Count; i++)
        {
            var slot = inventory[LowerSlotIndex(seats[i])];
            // This check runs during placement, so seats placed in earlier iterations stay in
            // place when a later slot is found occupied.
            if (!slot.Empty)
            {
                reason = "A default gondola-seat slot is unexpectedly occupied.";
                return false;
            }

            slot.Itemstack = stacks[i];
            slot.MarkDirty();
        }

        cabin.WatchedAttributes.SetInt(SchemaAttribute, SchemaVersion);
        cabin.WatchedAttributes.MarkPathDirty(SchemaAttribute);
        reason = string.Empty;
        return true;
    }

    internal static string SelectionCode(EntityGondolaCabin cabin, int selectionBoxIndex)
    {
        // Index 0 or below means the cabin body and returns null.
        if (selectionBoxIndex <= 0) return null;
        var runtime = cabin.GetBehavior<EntityBehaviorGondolaSelectionBoxes>();
        // The runtime gondola selection-box behavior is asked first with the raw index.
        if (runtime is not null) return runtime.CodeAt(selectionBoxIndex);
        var vanilla = cabin.GetBehavior<EntityBehaviorSelectionBoxes>();
        // The fallback behavior's list starts at box 1, so index 3 reads selectionBoxes[2];
        // out-of-range indices give null.
        int index = selectionBoxIndex - 1;
        return vanilla?.selectionBoxes == null || index < 0 || index >= vanilla.selectionBoxes.Length ? null
            : vanilla.selectionBoxes[index].AttachPoint?.Code;
    }

    internal static GondolaCabinSelectionPart SelectionPartFromCode(string code)
    {
        // Checks run in a fixed order: fixed points first, then winter gear, racks, tools and the
        // lantern, and finally bay and seat points as Module; anything else, or an empty code, is
        // Body.
        if (string.IsNullOrEmpty(code)) return GondolaCabinSelectionPart.Body;
        if (string.Equals(code, "leverAP", StringComparison.Ordinal)) return GondolaCabinSelectionPart.Lever;
        if (string.Equals(code, "leftDoorAP", StringComparison.Ordinal)) return GondolaCabinSelectionPart.LeftDoor;
        if (string.Equals(code, "rightDoorAP", StringComparison.Ordinal)) return GondolaCabinSelectionPart.RightDoor;
        if (IsPlaqueAttachmentPoint(code)) return GondolaCabinSelectionPart.Plaque;
        if (code == SkiPolesAttachmentPoint) return GondolaCabinSelectionPart.SkiPoles;
        if (code == SnowshoesAttachmentPoint) return GondolaCabinSelectionPart.Snowshoes;
        if (code == "pole-holder-ap") return GondolaCabinSelectionPart.SkiPoles;
        if (code == "snowshoe-holder-ap") return GondolaCabinSelectionPart.Snowshoes;
        // Ski racks and the snow holders both count as SnowGear, while the pole and snowshoe
        // holders share the parts of the gear they hold.
        if (code == "snow-holder-lower-ap" || code == "snow-holder-upper-ap") return GondolaCabinSelectionPart.SnowGear;
        if (string.Equals(code, SkiRackLeftAttachmentPoint, StringComparison.Ordinal) ||
            string.Equals(code, SkiRackRightAttachmentPoint, StringComparison.Ordinal))
        {
            return GondolaCabinSelectionPart.SnowGear;
        }
        if (IsToolRackAttachmentPoint(code)) return GondolaCabinSelectionPart.ToolRack;
        if (IsToolAttachmentPoint(code)) return GondolaCabinSelectionPart.Tool;
        if (string.Equals(code, LanternAttachmentPoint, StringComparison.Ordinal))
        {
            return GondolaCabinSelectionPart.Lantern;
        }

        return TryGetBay(code, out _, out _) || TryGetSeatSelectionBay(code, out _)
            ? GondolaCabinSelectionPart.Module
            : GondolaCabinSelectionPart.Body;
    }
}
