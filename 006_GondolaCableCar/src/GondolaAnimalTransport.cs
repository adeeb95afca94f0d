/*
 * Tracks which cabin inventory slots hold rope tie posts and lets supported deer and moose be tied
 * into special seats on a gondola cabin. GondolaAnimalTransport detects posts and maps them to
 * slots: slots 4 and 8 on standard cabins, and layout-derived slots on viking cabins. It also
 * builds the seat configuration for each post id and chooses a free animal seat in TryMount.
 * GondolaAnimalSeat always rebuilds its configuration from its seat id. It accepts a creature only
 * while the slot behind its id holds a post, faces the rider along the post's yaw and plays "sit"
 * while mounted. Registered posts live in watched attributes: one slot number, or for viking
 * cabins a bitmask where 1 means slot 41 and 2 means slot 43.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class GondolaAnimalTransport
{
    internal const string PostSlotAttribute = "gondolaAnimalPostSlot";
    internal const string VikingPostsAttribute = "gondolaVikingAnimalPosts";

    internal static bool IsPost(ItemStack stack)
    {
        // A null stack, collectible or code fails the domain test, so it returns false. Otherwise
        // only game-domain wooden fences whose attachableToEntity category is ropetiepost count.
        if (stack?.Collectible?.Code?.Domain != "game" || !stack.Collectible.Code.Path.StartsWith("woodenfence-", StringComparison.Ordinal))
            return false;
        var extra = stack.ItemAttributes?["attachableToEntity"]["categoryCode"].AsString();
        return extra == "ropetiepost";
    }
    /// <summary>
    /// Posts sit on the lower deck only. Viking cabins defer to the layout, derelict cabins never
    /// allow them, and other variants allow bays 2 and 4. For example, bay 2 lower gives true and
    /// bay 2 upper gives false.
    /// </summary>
    internal static bool AllowedBay(string variant, int bay, bool upper) =>
        !upper && (variant == "viking" ? GondolaVikingLayout.IsPostBay(bay) : variant != "derelict" && (bay == 2 || bay == 4));

    internal static int PostSlotForBay(InventoryBase inventory, int bay)
    {
        // Non-viking bay numbers fall back to the fixed 4/8 slot search.
        if (!GondolaVikingLayout.IsBay(bay)) return PostSlot(inventory);
        var side = GondolaVikingLayout.AnimalSide(bay);
        // A negative side means the bay has no post position. It returns -1 unless the computed
        // slot exists and currently holds a post.
        var slot = side < 0 ? -1 : GondolaVikingLayout.LowerSlot(11 + side);
        return inventory != null && slot >= 0 && slot < inventory.Count && IsPost(inventory[slot].Itemstack) ? slot : -1;
    }

    internal static bool RowEmpty(InventoryBase inventory, int bay)
    {
        if (!GondolaVikingLayout.IsBay(bay)) return RearEmpty(inventory);
        // Viking rows need at least 45 slots and a post bay. Each candidate bay from 7 to 12 in
        // the same row must have both its lower slot and the slot after it empty.
        if (inventory == null || inventory.Count < 45 || !GondolaVikingLayout.IsPostBay(bay)) return false;
        for (var candidate = 7; candidate < 13; candidate++)
        {
            if (!GondolaVikingLayout.SameAnimalRow(bay, candidate)) continue;
            var lower = GondolaVikingLayout.LowerSlot(candidate);
            if (!inventory[lower].Empty || !inventory[lower + 1].Empty) return false;
        }
        return true;
    }

    internal static bool PointAvailable(InventoryBase inventory, int bay, bool upper)
    {
        if (!GondolaVikingLayout.IsBay(bay)) return PointAvailable(PostSlot(inventory), bay, upper);
        var slot = PostSlotForBay(inventory, bay);
        // The position is free when the row has no post, or when the query is for the lower
        // position whose slot is the post itself.
        return slot < 0 || (!upper && GondolaVikingLayout.LowerSlot(bay) == slot);
    }

    internal static bool IsRegisteredPost(EntityGondolaCabin cabin, int slot)
    {
        // Slots 41 and 43 are checked against the viking bitmask. Any other slot is compared with
        // the single stored value, whose default of -1 means no post is registered.
        if (slot != 41 && slot != 43) return cabin.WatchedAttributes.GetInt(PostSlotAttribute, -1) == slot;
        return cabin.CabinVariant == "viking" && (cabin.WatchedAttributes.GetInt(VikingPostsAttribute, 0) & (slot == 41 ? 1 : 2)) != 0;
    }

    /// <summary>
    /// A post in both bays gives 3, a post only in bay 12 gives 2, and no post gives 0.
    /// </summary>
    internal static int VikingPostMask(InventoryBase inventory) =>
        (PostSlotForBay(inventory, 11) >= 0 ? 1 : 0) |
        (PostSlotForBay(inventory, 12) >= 0 ? 2 : 0);

    internal static int PostSlot(InventoryBase inventory)
    {
        // At least 10 slots are required. When slots 4 and 8 both hold posts, slot 4 wins.
        if (inventory == null || inventory.Count < 10) return -1;
        if (IsPost(inventory[4].Itemstack)) return 4;
        return IsPost(inventory[8].Itemstack) ? 8 : -1;
    }

    internal static bool RearEmpty(InventoryBase inventory)
    {
        if (inventory == null || inventory.Count < 10) return false;
        for (int i = 4; i < 10; i++) if (!inventory[i].Empty) return false;
        return true;
    }

    /// <summary>
    /// A lower bay maps to slot bay*2, so bay 2 maps to 4 and bay 4 maps to 8. Bays below 2 are
    /// always free. With the post in slot 8, bay 2 lower gives 4 ≠ 8, so the position is
    /// unavailable.
    /// </summary>
    internal static bool PointAvailable(int postSlot, int bay, bool upper) =>
        postSlot < 0 || bay < 2 || (!upper && bay * 2 == postSlot);

    internal static bool IsAnimalConfig(SeatConfig config) =>
        config?.Attributes?["ropeTieablesOnly"].AsBool() == true;

    internal static bool TryPostSeatId(string id, out int slot)
    {
        // Only the four post seat ids map back to slots. Any other id yields -1 and false.
        slot = id switch
        {
            "attachableseat-4" => 4,
            "attachableseat-8" => 8,
            "attachableseat-41" => 41,
            "attachableseat-43" => 43,
            _ => -1
        };
        return slot >= 0;
    }

    internal static SeatConfig SeatConfig(string id)
    {
        // Seats 4 and 8 share one attachment point and differ in selection box, rider offset and
        // yaw (0 versus 180 degrees).
        if (id != "attachableseat-41" && id != "attachableseat-43")
        {
            return new SeatConfig
            {
                SeatId = id,
                APName = "rear-center-lower-ap",
                SelectionBox = id == "attachableseat-4" ? "rear-left-lower-ap" : "rear-right-lower-ap",
                Controllable = false,
                BodyYawLimit = 0,
                EyeHeight = 1.5f,
                RiderOffset = id == "attachableseat-4" ? new Vec3f(0.28f, 0.06f, 0.15f) : new Vec3f(-0.28f, 0.06f, -0.55f),
                MountRotation = new Vec3f(0, PostYawDegrees(id), 0),
                AngleMode = EnumMountAngleMode.FixateYaw,
                Attributes = JsonObject.FromJson("{\"ropeTieablesOnly\":true,\"animation\":\"sit\"}")
            };
        }
        return VikingSeatConfig(id);
    }

    private static SeatConfig VikingSeatConfig(string id)
    {
        // Seat 41 takes the left-named attachment points and a positive X offset, seat 43 the
        // mirrored ones. Both face 90 degrees.
        var right = id == "attachableseat-41";
        return new SeatConfig
        {
            SeatId = id,
            APName = right ? "viking-aft-middle-left-lower-ap" : "viking-aft-middle-right-lower-ap",
            SelectionBox = right ? "viking-aft-end-left-lower-ap" : "viking-aft-end-right-lower-ap",
            Controllable = false,
            BodyYawLimit = 0,
            EyeHeight = 1.5f,
            RiderOffset = new Vec3f(right ? 0.25f : -0.25f, 0.06f, 0),
            MountRotation = new Vec3f(0, 90, 0),
            AngleMode = EnumMountAngleMode.FixateYaw,
            Attributes = JsonObject.FromJson("{\"ropeTieablesOnly\":true,\"animation\":\"sit\"}")
        };
    }

    internal static bool IsSupportedAnimalCode(AssetLocation code) =>
        code?.Domain == "game" && (code.Path.StartsWith("deer-moose-", StringComparison.Ordinal) ||
                                  code.Path.StartsWith("tameddeer-elk-", StringComparison.Ordinal) ||
                                  code.Path.StartsWith("tameddeer-albinoelk-", StringComparison.Ordinal) ||
                                  code.Path.StartsWith("semitameddeer-elk-", StringComparison.Ordinal) ||
                                  code.Path.StartsWith("semitameddeer-albinoelk-", StringComparison.Ordinal));

    /// <summary>
    /// Players are excluded. The creature also needs a rope-tieable behavior whose CanAttach
    /// returns true.
    /// </summary>
    internal static bool IsMoose(EntityAgent creature) =>
        creature is not EntityPlayer && IsSupportedAnimalCode(creature?.Code) && creature?.GetBehavior<EntityBehaviorRopeTieable>()?.CanAttach() == true;

    internal static float PostYawDegrees(string id) =>
        id == "attachableseat-41" || id == "attachableseat-43" ? 90 : id == "attachableseat-4" ? 0 : 180;

    // Intentionally zero for every supported tied animal.
    internal static double SittingHeightCorrection(AssetLocation code) => 0;

    internal static IMountableSeat AnimalSeat(EntityGondolaCabin cabin, int postSlot = -1)
    {
        var behavior = cabin.GetBehavior<EntityBehaviorSeatable>();
        // A negative postSlot returns the first animal seat. Otherwise the match must be the seat
        // whose id ends in that slot number.
        return behavior?.Seats?.FirstOrDefault(s => IsAnimalConfig(s.Config) &&
                                                    (postSlot < 0 || s.SeatId == "attachableseat-" + postSlot));
    }

    internal static bool TryMount(EntityGondolaCabin cabin, EntityAgent creature)
    {
        if (VirtualTransportInteractionLocks.IsLocked(cabin)) return false;
        bool vikingPost;
        // The mount is refused for an unsupported creature, a derelict cabin, a viking cabin with
        // no posts in bays 11 or 12, or any other cabin with no post in slot 4 or 8.
        if (!IsMoose(creature) || cabin.CabinVariant == "derelict" ||
            (vikingPost = cabin.CabinVariant == "viking") && VikingPostMask(GondolaCabinModules.Inventory(cabin)) == 0 ||
            !vikingPost && PostSlot(GondolaCabinModules.Inventory(cabin)) < 0) return false;
        var seat = cabin.GetBehavior<EntityBehaviorSeatable>()?.Seats?.FirstOrDefault(s => IsAnimalConfig(s.Config) && s.Passenger == null && s.PassengerEntityIdForInit == 0 && s.CanMount(creature));
        // Occupancy is checked again before the creature's own TryMount decides the outcome.
        if (seat == null || seat.Passenger != null || seat.PassengerEntityIdForInit != 0 || !creature.TryMount(seat)) return false;
        // Stops movement the creature had in progress so it does not keep walking while tied.
        creature.Controls.StopAllMovement();
        return true;
    }
}

internal sealed class GondolaAnimalSeat : EntityRideableSeat
{
    /// <summary>
    /// The configuration passed to the base comes from the id, so seats 4, 8, 41 and 43 get their
    /// fixed geometry.
    /// </summary>
    internal GondolaAnimalSeat(IMountable mount, string id) : base(mount, id, GondolaAnimalTransport.SeatConfig(id)) { }

    public override SeatConfig Config
    {
        get => base.Config;
        set
        {
            // Keep the saved fence identity, but never allow an entity's full
            // seat catalogue to define post-specific geometry.
            base.Config = GondolaAnimalTransport.SeatConfig(value?.SeatId ?? SeatId);
        }
    }

    public override bool CanMount(EntityAgent creature)
    {
        if (!GondolaAnimalTransport.IsMoose(creature)) return false;
        var cabin = Entity as EntityGondolaCabin;
        // The seat id must map to a slot that is occupied and holds a post, so removing the post
        // blocks new mounts on that seat.
        return cabin != null && cabin.CabinVariant != "derelict" && GondolaAnimalTransport.TryPostSeatId(SeatId, out var slot) &&
               GondolaCabinModules.IsSlotOccupied(cabin, slot) &&
               GondolaAnimalTransport.IsPost(GondolaCabinModules.Inventory(cabin)[slot].Itemstack);
    }

    public override EntityPos SeatPosition
    {
        get
        {
            var pos = base.SeatPosition;
            pos.Y += GondolaAnimalTransport.SittingHeightCorrection(Passenger?.Code);
            // Yaw is the cabin's yaw plus the post yaw in radians. For example, seat 8 adds 180° ×
            // DEG2RAD, which is π.
            pos.Yaw = Entity.Pos.Yaw + GondolaAnimalTransport.PostYawDegrees(SeatId) * GameMath.DEG2RAD;
            return pos;
        }
    }

    public override AnimationMetaData SuggestedAnimation =>
        Passenger?.Properties?.Client?.AnimationsByMetaCode?.TryGetValue("sit", out var sit) == true ? sit : null;

    public override void DidMount(EntityAgent creature)
    {
        base.DidMount(creature);
        creature.AnimManager?.StartAnimation("sit");
        // The pose is restored only when the seat belongs to a gondola cabin.
        if (Entity is EntityGondolaCabin cabin) cabin.RestoreAnimatedPoseAfterMount();
    }

    public override void DidUnmount(EntityAgent creature)
    {
        // Stop the codes that DidMount starts.
        creature.AnimManager?.StopAnimation("sit");
        base.DidUnmount(creature);
        // Clearing this after the base unmount lets TryMount, which requires a zero value, treat
        // the seat as free again.
        PassengerEntityIdForInit = 0;
    }
}
