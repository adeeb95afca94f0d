/*
 * Supports the small gondola cabin with four separate concerns. It decides which accessory items
 * fit its two inventory slots and which attachment points can be selected. A client-side moving
 * frame carries the local player along with a cabin they stand in and resolves their movement
 * against the cabin interior. It also rebuilds the item stacks returned when a cabin is recovered,
 * and models cabin sway as a damped pendulum. In the moving frame, Before moves the player with
 * the cabin and stores the chosen contact in Current, which Terrain, Query and After then read for
 * that step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    /// <summary>
    /// Slot 0 holds a seat or a storage container, and slot 1 holds only storage stacked on storage
    /// already in slot 0.
    /// </summary>
    internal static class SmallCabinModules
    {
        internal static SeatConfig SeatConfig() => new()
        {
            SeatId = "attachableseat-0",
            APName = "small-lower-ap",
            SelectionBox = "small-seat-ap",
            Controllable = false,
            BodyYawLimit = 0,
            EyeHeight = 1.35f,
            RiderOffset = new Vec3f(0, 0.5f, -0.140625f),
            MountRotation = new(0, -90, 0)
        };

        /// <summary>
        /// Both the lower and seat points address slot 0, since only one of them is selectable at a
        /// time depending on whether a seat is fitted; door points and unknown codes give -1.
        /// </summary>
        internal static int InventorySlot(string code) => code switch
        {
            "small-lower-ap" or "small-seat-ap" => 0,
            "small-upper-ap" => 1,
            _ => -1
        };

        /// <summary>
        /// Riding is offered only when the inventory has exactly two slots and slot 0 holds a seat.
        /// </summary>
        internal static bool CanMount(InventoryBase inventory)
            => inventory.Count == 2 && IsSeat(inventory[0].Itemstack);

        /// <summary>
        /// A null stack fails the domain comparison, so it is never treated as a seat.
        /// </summary>
        internal static bool IsSeat(ItemStack stack)
            => stack?.Collectible.Code?.Domain == "gondolacablecar"
               && GondolaCabinModules.IsSeat(stack);

        internal static bool IsStorage(ItemStack stack)
            => GondolaCabinModules.IsAttachableCategory(stack, "chest")
               || GondolaCabinModules.IsAttachableCategory(stack, "basket")
               || GondolaCabinModules.IsAttachableCategory(stack, "crate");

        /// <summary>
        /// Example: a chest in slot 0, slot 1 empty and a basket offered at index 1 passes every
        /// check and returns true. Slot 0 can be filled only while slot 1 is empty, so the lower
        /// item is always placed first.
        /// </summary>
        internal static bool CanInsert(InventoryBase inventory, int index, ItemStack incoming, bool rustic = false)
        {
            // Rustic cabins have no upper slot.
            if (rustic && index == 1) return false;
            if (inventory.Count != 2 || index < 0
                || index >= inventory.Count || !inventory[index].Empty || incoming == null)
                return false;
            if (index == 0)
                return inventory[1].Empty && (IsSeat(incoming) || IsStorage(incoming));
            return IsStorage(inventory[0].Itemstack) && IsStorage(incoming);
        }

        /// <summary>
        /// Removal runs top down: slot 0 stays locked while slot 1 is filled or someone sits on the
        /// seat.
        /// </summary>
        internal static bool CanRemove(InventoryBase inventory, int index, bool seatOccupied,
                                       Entity cabin)
        {
            if (inventory.Count != 2 || index < 0 || index >= inventory.Count || inventory[index].Empty)
                return false;
            if (index == 0 && (!inventory[1].Empty || seatOccupied)) return false;
            ItemStack stack = inventory[index].Itemstack;
            // A container must be empty both in its stored stack and in any open workspace
            // inventory for this slot, so items are not lost by removing it.
            if (stack.Collectible.GetCollectibleInterface<IHeldBag>() is { } bag)
            {
                if (!bag.IsEmpty(stack)) return false;
                if (cabin != null && bag is CollectibleBehaviorHeldBag behavior
                    && behavior.getContainerWorkspace(index, cabin)?.WrapperInv?.FirstNonEmptySlot != null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Rustic cabins hide the upper and door points entirely. Otherwise the lower box shows
        /// only without a seat, the seat box only with one, and the upper box shows once it is
        /// filled or slot 0 holds storage.
        /// </summary>
        internal static bool SelectionVisible(string code, InventoryBase inventory, bool rustic = false)
            => !(rustic && (code == "small-upper-ap"
                || code == "small-left-door-ap" || code == "small-right-door-ap"))
               && inventory.Count == 2 && code switch
               {
                   "small-lower-ap" => !IsSeat(inventory[0].Itemstack),
                   "small-seat-ap" => IsSeat(inventory[0].Itemstack),
                   "small-upper-ap" => !inventory[1].Empty || IsStorage(inventory[0].Itemstack),
                   "small-left-door-ap" or "small-right-door-ap" => true,
                   _ => false
               };
    }

    /// <summary>
    /// Tracks loaded cabins and one contact per player, so a player standing inside a cabin is
    /// carried along as it moves and turns.
    /// </summary>
    internal static class SmallCabinMovingFrame
    {
        /// <summary>
        /// Thread-static so the collision hooks on the same physics thread see the contact that
        /// Before just set.
        /// </summary>
        [ThreadStatic] internal static Contact Current;
        private static readonly HashSet<EntitySmallGondolaCabin> cabins = new();
        /// <summary>
        /// A weak table lets a player entity be collected without its contact keeping it alive;
        /// Clear replaces it to drop all contacts at once.
        /// </summary>
        private static ConditionalWeakTable<EntityPlayer, Contact> contacts = new();
        internal static IEnumerable<EntitySmallGondolaCabin> LoadedCabins => cabins;
        internal static void Register(EntitySmallGondolaCabin cabin) => cabins.Add(cabin);
        internal static void Unregister(EntitySmallGondolaCabin cabin) => cabins.Remove(cabin);

        internal static void Clear()
        {
            cabins.Clear();
            contacts = new ConditionalWeakTable<EntityPlayer, Contact>();
            Current = null;
        }

        /// <summary>
        /// Hands out the contact only while it still matches the current frame. The player must be
        /// within 1e-4 blocks (1e-8 squared) of where After last left them. The cabin must be
        /// within 0.75 blocks (0.5625 squared) of the recorded pose, and the player must still be
        /// inside.
        /// </summary>
        internal static bool TryGetRenderFrame(EntityPlayer player, out Contact contact)
        {
            contact = null;
            if (player.Alive && player.MountedOn == null && !player.Controls.IsFlying
                && !player.Controls.NoClip && !player.Controls.DetachedMode
                && contacts.TryGetValue(player, out Contact candidate)
                && candidate.Cabin is { } cabin && cabin.Alive && cabins.Contains(cabin)
                && cabin.Pos.Dimension == player.Pos.Dimension
                && player.Pos.XYZ.SquareDistanceTo(candidate.LastPlayer) <= 1e-8
                && cabin.Pos.XYZ.SquareDistanceTo(candidate.Pose) <= 0.5625
                && SmallCabinLayout.ContainsPerson(cabin.Pos.XYZ, cabin.Pos.Yaw, player.Pos.XYZ))
            {
                contact = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pose and Yaw hold the cabin pose seen at the last step, and LastPlayer the player
        /// position after that step. NextSearch throttles cabin searches. Terrain and TerrainStart
        /// are scratch objects reused every step.
        /// </summary>
        internal sealed class Contact
        {
            internal EntityPlayer Player;
            internal readonly Vec3d Pose = new();
            internal readonly Vec3d LastPlayer = new();
            internal float Yaw;
            internal EntitySmallGondolaCabin Cabin;
            internal long NextSearch;
            internal readonly CollisionTester Terrain = new();
            internal readonly EntityPos TerrainStart = new();
        }

        /// <summary>
        /// Runs only for the local client player's own position. It moves that position by however
        /// far the cabin moved since the last step, before the player's own motion is applied.
        /// </summary>
        internal static void Before(object instance, float dt, EntityPos pos)
        {
            if (cabins.Count == 0
                || instance is not EntityBehavior { entity: EntityPlayer player }
                || player.Api is not ICoreClientAPI api
                || api.World.Player?.Entity != player
                || player.Pos != pos) return;
            Contact contact = contacts.GetValue(player, static p => new Contact { Player = p });
            // Flying, noclip, detached, mounted or dead players are never carried. Steps longer
            // than 0.25 s also drop the contact so a long stall does not snap the player.
            if (!player.Alive || player.MountedOn != null || player.Controls.IsFlying
                || player.Controls.NoClip || player.Controls.DetachedMode || dt <= 0 || dt > 0.25)
            {
                contact.Cabin = null;
                return;
            }
            EntitySmallGondolaCabin cabin = contact.Cabin;
            // A jump of more than 2.5 blocks (6.25 squared) by either the player or the cabin is
            // treated as a teleport and ends the contact.
            if (cabin != null && (!cabins.Contains(cabin) || !cabin.Alive
                || cabin.Pos.Dimension != pos.Dimension
                || contact.LastPlayer.SquareDistanceTo(pos.XYZ) > 6.25
                || contact.Pose.SquareDistanceTo(cabin.Pos.XYZ) > 6.25))
                cabin = null;
            if (cabin == null)
            {
                contact.Cabin = null;
                // Searching for a new cabin happens at most once every 100 ms per player.
                if (api.World.ElapsedMilliseconds < contact.NextSearch) return;
                contact.NextSearch = api.World.ElapsedMilliseconds + 100;
                double best = double.MaxValue;
                // Picks the nearest live cabin in the same dimension within sqrt(12), about 3.46
                // blocks, whose interior holds the player or whose doorway they can step in
                // through.
                foreach (EntitySmallGondolaCabin candidate in cabins)
                    if (candidate.World == player.World && candidate.Alive
                        && candidate.Pos.Dimension == pos.Dimension
                        && candidate.Pos.XYZ.SquareDistanceTo(pos.XYZ) is var distance
                        && distance < best && distance <= 12
                        && (SmallCabinLayout.ContainsPerson(candidate.Pos.XYZ, candidate.Pos.Yaw, pos.XYZ)
                            || CanBoard(candidate, pos.XYZ)))
                    { cabin = candidate; best = distance; }
                if (cabin == null) return;
                // A newly found cabin starts with its current pose, so the first transform moves
                // the player by zero.
                contact.Pose.Set(cabin.Pos.XYZ);
                contact.Yaw = cabin.Pos.Yaw;
            }
            contact.Cabin = cabin;
            // Re-expresses the player's offset from the old cabin pose in the new pose, so the
            // player follows both the cabin's translation and its turn.
            Vec3d world = GondolaCabinPlatformPhysics.TransformBetweenPoses(
                pos.XYZ, contact.Pose, contact.Yaw, cabin.Pos.XYZ, cabin.Pos.Yaw);
            if (!SmallCabinLayout.ContainsPerson(cabin.Pos.XYZ, cabin.Pos.Yaw, world)
                && !CanBoard(cabin, world))
            {
                contact.Cabin = null;
                return;
            }
            // The carried displacement is tested against world terrain so a moving cabin cannot
            // push the player into blocks. The collision flags are restored afterwards so this
            // carry does not count as the player's own collision.
            Vec3d terrainMotion = world.SubCopy(pos.XYZ);
            if (terrainMotion.LengthSq() > 1e-12)
            {
                contact.TerrainStart.SetFrom(pos);
                contact.TerrainStart.Motion.Set(terrainMotion);
                bool vertical = player.CollidedVertically;
                bool horizontal = player.CollidedHorizontally;
                contact.Terrain.ApplyTerrainCollision(player, contact.TerrainStart, 1f,
                    ref world, 0f, 0f);
                player.CollidedVertically = vertical;
                player.CollidedHorizontally = horizontal;
            }
            pos.SetPos(world);
            contact.Pose.Set(cabin.Pos.XYZ);
            contact.Yaw = cabin.Pos.Yaw;
            Current = contact;
        }

        /// <summary>
        /// Boarding space is a doorway band in cabin-local coordinates: |X| below 1.1, a doorway
        /// check with margin 0.3, and feet between 0.5375 below and 0.0625 above the cabin origin.
        /// </summary>
        private static bool CanBoard(EntitySmallGondolaCabin cabin, Vec3d world)
        {
            Vec3d local = GondolaCabinPlatformPhysics.ToLocalPoint(cabin.Pos.XYZ,
                SmallCabinLayout.CollisionYaw(cabin.Pos.Yaw), world);
            return Math.Abs(local.X) < 1.1 && SmallCabinCollision.Doorway(local,
                       0.3, cabin.Rustic)
                   && local.Y > -0.5375
                   && local.Y <= 0.0625;
        }

        /// <summary>
        /// Records where the player ended up, which the next Before and TryGetRenderFrame compare
        /// against.
        /// </summary>
        internal static void After()
        {
            if (Current is { } contact) contact.LastPlayer.Set(contact.Player.Pos.XYZ);
        }

        /// <summary>
        /// Replaces the terrain target with a position resolved against the cabin walls, doors and
        /// seat. It works in cabin-local space at the pose Before just stored, then converts the
        /// result back to world space.
        /// </summary>
        internal static void Terrain(Entity entity, EntityPos start, ref Vec3d target)
        {
            if (Current is not { } contact || contact.Cabin == null || contact.Player != entity) return;
            Vec3d local = GondolaCabinPlatformPhysics.ToLocalPoint(contact.Pose,
                SmallCabinLayout.CollisionYaw(contact.Yaw), start.XYZ);
            Vec3d desired = GondolaCabinPlatformPhysics.ToLocalPoint(contact.Pose,
                SmallCabinLayout.CollisionYaw(contact.Yaw), target);
            InventoryBase inventory = contact.Cabin
                .GetBehavior<EntityBehaviorSmallCabinAccessories>()?.Inventory;
            IReadOnlyList<Cuboidf> seat = inventory != null && SmallCabinModules.CanMount(inventory)
                ? SmallCabinCollision.Seat : null;
            SmallCabinCollision.Result result = SmallCabinCollision.Resolve(
                local, desired, GondolaCabinPlatformPhysics.HorizontalRadius(entity.CollisionBox),
                entity.CollisionBox.Y2, contact.Cabin.DoorProgress(true),
                contact.Cabin.DoorProgress(false), seat, contact.Cabin.Rustic);
            target.Set(GondolaCabinPlatformPhysics.ToWorldPoint(contact.Pose,
                SmallCabinLayout.CollisionYaw(contact.Yaw), result.Position));
            if (result.Grounded)
            {
                GondolaCabinPlatformPhysics.MarkGrounded(contact.Player);
                // Landing on the floor cancels only downward motion, so a jump started this step
                // is kept.
                if (start.Motion.Y < 0) start.Motion.Y = 0;
            }
            if (result.Ceiling)
            {
                // Hitting the ceiling removes upward motion but keeps any fall.
                start.Motion.Y = Math.Min(0, start.Motion.Y);
                entity.CollidedVertically = true;
            }
            if (result.Wall) entity.CollidedHorizontally = true;
        }

        /// <summary>
        /// Adds the cabin interior to collision queries only when nothing else has already reported
        /// a hit.
        /// </summary>
        internal static void Query(Cuboidf box, Vec3d pos, ref bool result)
        {
            if (result || Current is not { } contact || contact.Cabin == null) return;
            Vec3d local = GondolaCabinPlatformPhysics.ToLocalPoint(contact.Pose,
                SmallCabinLayout.CollisionYaw(contact.Yaw), pos);
            // Shifts the point to the bottom of the box, and the height passed on is the box's own
            // span Y2 - Y1.
            local.Y += box.Y1;
            InventoryBase inventory = contact.Cabin?.GetBehavior<EntityBehaviorSmallCabinAccessories>()?.Inventory;
            IReadOnlyList<Cuboidf> seat = inventory != null && SmallCabinModules.CanMount(inventory)
                ? SmallCabinCollision.Seat : null;
            result = SmallCabinCollision.Intersects(local,
                GondolaCabinPlatformPhysics.HorizontalRadius(box), box.Y2 - box.Y1,
                contact.Cabin.DoorProgress(true), contact.Cabin.DoorProgress(false), seat,
                contact.Cabin.Rustic);
        }
    }

    /// <summary>
    /// Always suppresses the default use. Only the first event from a server-side player starts
    /// placement, so holding the button does not restart it.
    /// </summary>
    public sealed class ItemSmallCabinKit : ItemConstructedCabin
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent actor,
            BlockSelection blockSel, EntitySelection entitySel, bool firstEvent,
            ref EnumHandHandling handling)
        {
            handling = EnumHandHandling.PreventDefaultAction;
            if (!firstEvent) return;
            if (actor is EntityPlayer { Player: IServerPlayer player })
                GondolaCableCarModSystem.For(actor.World)?.SmallPlacement?.Begin(player, blockSel);
        }
    }

    internal static class SmallCabinRecovery
    {
        /// <summary>
        /// Missing inventory or cabin item throws even in creative mode, because both are looked up
        /// first. Creative returns an empty list. Otherwise each slot's stack is expanded into its
        /// contents plus an emptied container, and the cabin item carrying the watched attributes
        /// is added last.
        /// </summary>
        internal static List<ItemStack> Prepare(EntitySmallGondolaCabin cabin, bool creative)
        {
            InventoryBase live = cabin.GetBehavior<EntityBehaviorSmallCabinAccessories>()?.Inventory
                ?? throw new InvalidOperationException("Missing small cabin inventory.");
            Item item = cabin.World.GetItem(new AssetLocation("gondolacablecar",
                SmallCabinLayout.ItemCodeFor(cabin.CabinVariant)))
                ?? throw new InvalidOperationException("Missing returned small cabin item.");
            List<ItemStack> stacks = new();
            if (creative) return stacks;
            for (int i = 0; i < live.Count; i++)
            {
                ItemStack stack = live[i].Itemstack;
                if (stack == null) continue;
                IHeldBag bag = stack.Collectible.GetCollectibleInterface<IHeldBag>();
                InventoryBase temporary = (bag as CollectibleBehaviorHeldBag)
                    ?.getContainerWorkspace(i, cabin)?.WrapperInv;
                stacks.AddRange(PrepareStack(stack, bag, cabin.World, temporary));
            }
            stacks.Add(CabinBuildCodec.RecoveredItem(item, cabin.WatchedAttributes));
            return stacks;
        }

        /// <summary>
        /// Returns the container's contents as clones followed by an emptied clone of the
        /// container. A non-container comes back as a single clone. When a live workspace inventory
        /// is given, contents are read from it instead of from the stack.
        /// </summary>
        internal static IReadOnlyList<ItemStack> PrepareStack(ItemStack original, IHeldBag bag,
                                                              IWorldAccessor world,
                                                              InventoryBase live = null)
        {
            ItemStack returned = original.Clone();
            if (bag == null) return [returned];
            try
            {
                ItemStack probe = returned.Clone();
                IEnumerable<ItemStack> inventoryStacks;
                IEnumerable<ItemStack> contents;
                if (live == null) inventoryStacks = contents = bag.GetContents(probe, world);
                else inventoryStacks = Enumerable.Range(0, live.Count).Select(i => live[i].Itemstack);
                contents = inventoryStacks;
                List<ItemStack> result = (contents ?? Array.Empty<ItemStack>())
                    .Where(static s => s?.StackSize > 0)
                    .Select(static s => s.Clone())
                    .ToList();
                // Clearing works on the probe copy, so the original stack is left untouched.
                bag.Clear(probe);
                if (!bag.IsEmpty(probe))
                    throw new InvalidOperationException("Container did not clear its cloned contents.");
                EmptyContainerReturn.Normalize(probe);
                result.Add(probe);
                return result;
            }
            catch when (live == null) { return [returned]; }
        }
    }

    internal static class SmallCabinSway
    {
        internal const double MaximumAngle = 0.085;
        private const double MaximumVelocity = 0.45;
        /// <summary>
        /// Exponential approach at rate 12 per second; with dt 0.1 the gap shrinks by 1 - e^-1.2,
        /// about 70 percent. Negative dt leaves current unchanged.
        /// </summary>
        internal static double Smooth(double current, double target, double dt)
            => current + (target - current)
                * (1 - Math.Exp(-12 * Math.Max(0, dt)));
        /// <summary>
        /// Closed-form damped oscillation with angular frequency 2.9 and decay 0.9. Example: angle
        /// 0.05 and velocity 0 at time 0 return (0.05, 0), and the swing then decays by e^-0.9 per
        /// second. Non-finite input or gaps over 30 s reset to rest, and results are clamped to the
        /// angle and velocity limits.
        /// </summary>
        internal static (double Angle, double Velocity) Advance(double angle, double velocity,
                                                                 double seconds)
        {
            if (!double.IsFinite(angle) || !double.IsFinite(velocity) || !double.IsFinite(seconds) || seconds > 30)
                return (0, 0);
            double time = Math.Max(0, seconds);
            const double frequency = 2.9;
            const double damping = 0.9;
            double sineWeight = (velocity + damping * angle) / frequency;
            double cosine = Math.Cos(frequency * time);
            double sine = Math.Sin(frequency * time);
            double decay = Math.Exp(-damping * time);
            double nextAngle = decay * (angle * cosine + sineWeight * sine);
            double nextVelocity = decay * ((sineWeight * frequency - damping * angle) * cosine
                - (angle * frequency + damping * sineWeight) * sine);
            return (Math.Clamp(nextAngle, -MaximumAngle, MaximumAngle),
                Math.Clamp(nextVelocity, -MaximumVelocity, MaximumVelocity));
        }

        /// <summary>
        /// Converts game hours since the last update into seconds divided by the clock rate.
        /// Example: 0.01 hours at rate 60 gives 36 / 60 = 0.6 s. A stored time of zero or less
        /// means no update yet, so no time elapses.
        /// </summary>
        internal static (double Angle, double Velocity) At(SmallCircuitRecord circuit,
            double hours, double clockRate)
            => Advance(circuit.SwayAngle, circuit.SwayVelocity,
                circuit.SwayAtHours <= 0 ? 0
                    : Math.Max(0, (hours - circuit.SwayAtHours) * 3600
                        / Math.Max(0.0001, clockRate)));

        internal static void Update(SmallCircuitRecord circuit, double previousSpeed,
                                    double hours, double clockRate)
        {
            (double angle, double velocity) = At(circuit, hours, clockRate);
            circuit.SwayAngle = angle;
            // A speed change kicks the swing opposite to it: going from speed 0 to 1 subtracts
            // 0.18 from the velocity before clamping.
            circuit.SwayVelocity = Math.Clamp(velocity - (circuit.Speed - previousSpeed)
                * 0.18, -MaximumVelocity, MaximumVelocity);
            circuit.SwayAtHours = hours;
        }
    }
}
