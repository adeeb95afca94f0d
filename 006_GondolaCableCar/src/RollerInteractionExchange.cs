/*
 * Handles a player using a held wheel item on a structure's wear part. It returns false only when
 * the held item is not a wheel, there is no wear system or hit point, no owner resolves, or the
 * hit lands on no part. Every other path returns true and consumes the use. Clients stop after
 * part selection. The server checks reach, dimension, claims, writability and locks, then hands
 * the part to the wear system's Exchange.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar {
    internal static partial class RollerInteraction {
        internal static bool TryExchange(
            IWorldAccessor world,
            IPlayer player,
            BlockSelection selection) {
            string code = player.InventoryManager.ActiveHotbarSlot
                ?.Itemstack?.Collectible.Code?.ToString();
            // The heavy wheel code is turned into the metal wheel code before the checks, so it
            // compares as the metal wheel against WheelItem below.
            if (code == "gondolacablecar:heavy-gondola-wheel") {
                code = "gondolacablecar:metalwheel";
            }
            if (code is not ("gondolacablecar:metalwheel"
                or "gondolacablecar:turnaround-wheel"
                or "gondolacablecar:big-turnaround-wheel"
                or "gondolacablecar:heavy-gondola-wheel")) {
                return false;
            }
            GondolaCableCarModSystem system = GondolaCableCarModSystem.For(world);
            if (system?.RollerWear == null || selection.HitPosition == null) return false;
            BlockEntity owner = Resolve(world, selection.Position);
            if (owner == null) return false;
            RollerWearLocation[] locations = GondolaRollerWear.Locations(owner);
            string circuitId = owner is BlockEntityCableNode node ? node.NodeId
                : (owner as BlockEntityLargeSingleStructure)?.Owner?.SiteId
                ?? (owner as BlockEntityMediumLoopStructure)?.Structure?.Id
                ?? (owner as BlockEntitySmallStructure)?.Structure?.Id;
            // If construction sites report a return for this circuit, the use is consumed with no
            // exchange.
            if (circuitId != null
                && system.ConstructionSites?.HasReturn(circuitId) == true) {
                return true;
            }
            Vec3d hit = selection.Position.ToVec3d().Add(selection.HitPosition);
            int part = Pick(locations, hit,
                GondolaRollerWear.Origin(owner), GondolaRollerWear.Heading(owner));
            if (part < 0) return false;
            // A held wheel that does not match the part's wheel item is consumed without effect.
            if (code != "gondolacablecar:" + GondolaRollerWear.WheelItem(owner, locations[part])) return true;
            // Clients stop here; only the server checks and performs the exchange.
            if (world.Side == EnumAppSide.Client) return true;
            // Reach is measured from the eye to the hit point against picking range plus 0.25,
            // compared squared; for a range of 5 the limit is 27.5625. Both the clicked block and
            // the owner block must pass the claim checks.
            if (player.Entity.Pos.Dimension != owner.Pos.dimension
                || player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos)
                    .SquareDistanceTo(hit)
                    > Math.Pow(player.WorldData.PickingRange + 0.25, 2)
                || !world.Claims.TryAccess(player, selection.Position, EnumBlockAccessFlags.BuildOrBreak)
                || !world.Claims.TryAccess(player, owner.Pos, EnumBlockAccessFlags.BuildOrBreak)) {
                return true;
            }
            // For a cable node, the owner id is its adopted medium-circuit owner, else the route
            // the route manager finds for it, else the node's own route id. For other owners it is
            // the large node id or the id of the circuit holding the structure, and empty when
            // none is found.
            string ownerId = owner is BlockEntityCableNode cable
                ? system.MediumCircuits?.AdoptedOwner(cable.NodeId)
                    ?? system.RouteManager?.GetRouteForNode(
                        cable.RouteId, cable.NodeId)?.RouteId
                    ?? cable.RouteId
                : owner is BlockEntityLargeSingleStructure large
                ? system.LargeWorld?.Store?.FindNode(large.Owner.SiteId)?.Id ?? ""
                : owner is BlockEntityMediumLoopStructure medium
                ? system.MediumCircuits?.FindStructure(medium.Structure.Id)?.CircuitId ?? ""
                : system.SmallCircuits?.FindStructure(
                    ((BlockEntitySmallStructure)owner).Structure.Id)?.CircuitId ?? "";
            // Medium and large owners need a found id and a writable store; otherwise the use is
            // consumed without an exchange.
            if (owner is BlockEntityMediumLoopStructure
                && (string.IsNullOrEmpty(ownerId)
                    || system.MediumCircuits?.Writable != true)) return true;
            if (owner is BlockEntityLargeSingleStructure
                && (string.IsNullOrEmpty(ownerId)
                    || system.LargeWorld?.Writable != true)) return true;
            // A locked route, or for small structures a placement lock, also stops the exchange.
            if (VirtualTransportInteractionLocks.IsRouteLocked(
                    world,
                    owner is BlockEntitySmallStructure,
                    ownerId)
                || owner is BlockEntitySmallStructure
                && system.SmallPlacement?.IsLocked(ownerId) == true) {
                return true;
            }
            system.RollerWear.Exchange(owner, part, player);
            return true;
        }
    }
}
