/*
 * Places a complete gondola multiblock (station, tower or station entry/exit support) from one
 * held kit. A client click is passed to the mod system's draft handler, and the server later
 * answers the placement request through HandlePlacementRequest. The checks run in a set order:
 * held item, yaw and distance, then the planner selection, station-port snapping, volume checks
 * and route registration, and only after that the block writes. Each later failure undoes what
 * earlier steps did. Failed block writes roll back their blocks, and the registered node is
 * removed. On success the new node becomes the player's planner selection, and one kit is used up
 * outside creative mode.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    /// <summary>Temporary infrastructure item that can be linked before its final physical blocks exist.</summary>
    public sealed class ItemStructureKit : Item
    {
        /// <summary>
        /// The name is wrapped in the complete-kit language string only when the item path starts
        /// with "kit-" and the rest of the path is a key of ConstructionProfiles.All, or when the
        /// path is exactly "kit-tower-diagonal". For example, "kit-abc" looks up "abc" after
        /// Substring(4) strips the prefix. A null Code gives an empty path, so the plain base name
        /// comes back.
        /// </summary>
        public override string GetHeldItemName(ItemStack itemStack)
        {
            string baseName = base.GetHeldItemName(itemStack);
            string path = Code?.Path ?? string.Empty;
            bool isGondolaComponentKit =
                (path.StartsWith("kit-", System.StringComparison.Ordinal) &&
                    (ConstructionProfiles.All.ContainsKey(path.Substring(4, path.Length - 4)) ||
                        path == "kit-tower-diagonal"));
            return isGondolaComponentKit ? Lang.Get("gondolacablecar:construction-complete-kit-name", baseName) : baseName;
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel,
            bool firstEvent, ref EnumHandHandling handHandling)
        {
            // With no block targeted, the default hand handling is left as it is.
            if (blockSel == null) return;
            // Default use is stopped on both sides. Only the client's first event forwards the
            // click, and nothing happens if the mod system lookup returns null.
            handHandling = EnumHandHandling.PreventDefaultAction;
            if (byEntity.World.Side != EnumAppSide.Client || !firstEvent) return;
            GondolaCableCarModSystem.For(byEntity.World)?.ClickStructureDraft(slot, blockSel);
        }

        /// <summary>
        /// This is the server-side entry point. The kit is read from the player's own active hotbar
        /// slot, not taken from the message. The yaw in the message is used only when
        /// HasPlacementYaw is set; otherwise the player's current yaw is used. Every outcome's
        /// message is logged.
        /// </summary>
        internal static StructurePlacementResultMessage HandlePlacementRequest(IServerPlayer player,
            StructurePlacementRequestMessage message, GondolaRouteManager manager, GondolaCableCarConfig config)
        {
            ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
            ItemStructureKit item = slot?.Itemstack?.Collectible as ItemStructureKit;
            // Once item is non-null, slot.Itemstack is known to be non-null, so reading the domain
            // here cannot hit a null stack.
            if (item == null || slot.Itemstack.Collectible.Code.Domain != "gondolacablecar")
            {
                return Failed("Hold a gondola station, tower, or station entry/exit support kit before placing.");
            }
            EntityPlayer entityPlayer = player.Entity;
            // A NaN or infinite yaw is rejected before it can reach the rotation math.
            if (message.HasPlacementYaw && !float.IsFinite(message.PlacementYaw))
            {
                return Failed("Invalid placement orientation.");
            }
            BlockPos controllerPos = new BlockPos(message.X, message.Y, message.Z, message.Dimension);
            // The target must be in the player's dimension and within 32 blocks. A target 32.5
            // blocks away is rejected; one 32 blocks away passes.
            if (controllerPos.dimension != entityPlayer.Pos.Dimension || controllerPos.DistanceTo(entityPlayer.Pos.XYZ) > 32)
            {
                return Failed("That gondola structure position is too far away.");
            }
            StructurePlacementResultMessage result = item.TryPlaceStructure(slot, entityPlayer, controllerPos, manager, config,
                message.FaceIndex, message.HasPlacementYaw ? message.PlacementYaw : entityPlayer.Pos.Yaw, message);
            entityPlayer.World.Logger.Notification("[GondolaCableCar] Structure placement for {0}: {1}",
                player.PlayerName, result.Message);
            return result;
        }

        private StructurePlacementResultMessage TryPlaceStructure(ItemSlot slot, EntityPlayer entityPlayer, BlockPos controllerPos,
            GondolaRouteManager manager, GondolaCableCarConfig config, int placementFaceIndex, float placementYaw,
            StructurePlacementRequestMessage request)
        {
            // "stationguide" is tested before "tower", and any other path counts as a station. A
            // path containing both substrings would therefore count as a guide.
            GondolaNodeKind kind = Code.Path.Contains("stationguide", System.StringComparison.Ordinal)
                ? GondolaNodeKind.StationGuide
                : Code.Path.Contains("tower", System.StringComparison.Ordinal) ? GondolaNodeKind.Tower : GondolaNodeKind.Station;
            (GondolaStructureStyle style, int quarterTurns) = StructureProfile.PlacementForKit(Code.Path, placementYaw);
            StructureProfile profile = StructureProfile.Resolve(kind, style, config);
            // Floor structures must be placed on an upward face and ceiling structures on a
            // downward face. Other modes skip both checks.
            if (profile.PlacementMode == StructurePlacementMode.Floor && placementFaceIndex != BlockFacing.UP.Index)
            {
                return Failed("This underground structure must be placed on top of a floor block.");
            }
            if (profile.PlacementMode == StructurePlacementMode.Ceiling && placementFaceIndex != BlockFacing.DOWN.Index)
            {
                return Failed("The ceiling support must be placed against the underside of a ceiling.");
            }
            PlannerSelection selected = GondolaUtil.ReadPlannerSelection(entityPlayer);
            // A selected construction site that has no registered node yet blocks complete kits.
            if (ConstructionPlanning.IsSite(selected) && manager.GetNode(selected.RouteId, selected.NodeId) == null)
            {
                return Failed("Complete the selected construction site before using a complete structure kit.");
            }
            // Any other selection whose node no longer exists is cleared, both in storage and
            // locally. Clearing it makes the placement start a new route instead.
            if (selected.IsSet && manager.GetNode(selected.RouteId, selected.NodeId) == null)
            {
                GondolaUtil.ClearPlannerSelection(entityPlayer);
                selected = default;
            }
            RouteNodeRecord attachTarget = selected.IsSet ? manager.GetNode(selected.RouteId, selected.NodeId) : null;
            // Station guides, and underground towers whose selected node has an attached station,
            // are redirected to the station anchor. A guide always takes the anchor when one is
            // found, but a tower takes it only when OfferCeilingStationSnap allows it for this
            // position. The selection is then rebuilt with the station route's id and revision.
            if (kind == GondolaNodeKind.StationGuide ||
                (kind == GondolaNodeKind.Tower && style == GondolaStructureStyle.Underground &&
                 !string.IsNullOrEmpty(attachTarget?.AttachedStationNodeId)))
            {
                RouteNodeRecord station = StructurePlanningRules.StationAnchor(attachTarget, id => manager.GetRouteForNode(selected.RouteId, id)?.FindNode(id));
                if (station != null &&
                    (kind == GondolaNodeKind.StationGuide || StructurePlanningRules.OfferCeilingStationSnap(station, controllerPos, config)))
                {
                    RouteRecord stationRoute = manager.GetRouteForNode(selected.RouteId, station.NodeId);
                    attachTarget = station;
                    selected = new PlannerSelection(stationRoute.RouteId, station.NodeId, stationRoute.Revision);
                }
            }
            // This span limit is checked on horizontal distance only. Because the selection is
            // cleared here, the next attempt starts a new route.
            if (attachTarget != null && GondolaUtil.ExceedsHorizontalSpan(attachTarget, controllerPos, config.MaxSpanBlocks))
            {
                GondolaUtil.ClearPlannerSelection(entityPlayer);
                return Failed($"The selected route structure is more than {config.MaxSpanBlocks:0} blocks away. " +
                    "The planner selection was cleared; place the structure again to begin a new route.");
            }

            // This is the only tower case that snaps to a station port. It also marks the
            // placement as a station component, so approach-support insertion runs later.
            bool attachingCeilingTowerToStation = attachTarget != null && StructureDefinition.IsCeilingStation(attachTarget) &&
                kind == GondolaNodeKind.Tower && style == GondolaStructureStyle.Underground;
            bool appendsStationComponent = kind == GondolaNodeKind.StationGuide || attachingCeilingTowerToStation;
            if (kind == GondolaNodeKind.StationGuide)
            {
                // The player's click only picks a port through FreePort. After that the guide's
                // position and rotation are overwritten with the port's snap position and facing.
                RouteNodeRecord station = selected.IsSet ? manager.GetNode(selected.RouteId, selected.NodeId) : null;
                if (station?.Kind != GondolaNodeKind.Station)
                {
                    return Failed("Select the station first. Its entry/exit support snaps only to the front or rear station port.");
                }
                if (station.StructureStyle != style)
                {
                    return Failed("Use the entry/exit support that matches the selected station type.");
                }
                RouteRecord stationRoute = manager.GetRouteForNode(selected.RouteId, station.NodeId);
                int stationPort = StructurePlanningRules.FreePort(stationRoute, station, controllerPos);
                controllerPos = StructureDefinition.GetStationGuideSnapPosition(station, stationPort, config);
                quarterTurns = StructureDefinition.GetStationGuideQuarterTurns(station, stationPort);
            }
            else if (attachingCeilingTowerToStation)
            {
                // This uses the same port snapping as the guide branch, applied to the ceiling
                // station that was chosen above.
                RouteRecord stationRoute = manager.GetRouteForNode(selected.RouteId, attachTarget.NodeId);
                int stationPort = StructurePlanningRules.FreePort(stationRoute, attachTarget, controllerPos);
                controllerPos = StructureDefinition.GetStationGuideSnapPosition(attachTarget, stationPort, config);
                quarterTurns = StructureDefinition.GetStationGuideQuarterTurns(attachTarget, stationPort);
            }
            // The client's request must have resolved to this same snapped block. If the free port
            // differs now, for example because another guide took it, the placement is refused
            // rather than moved.
            if (!request.MatchesResolvedTarget(controllerPos.X, controllerPos.Y, controllerPos.Z))
            {
                return Failed("The planned station port has changed. Select the placement again.");
            }
            // The volume is validated before the route manager changes, so a blocked site leaves
            // no node behind.
            if (!ValidateVolume(entityPlayer.World, entityPlayer.Player, controllerPos, kind, style, quarterTurns, config, out string validationReason))
            {
                return Failed(validationReason);
            }

            bool createsNewRoute = !selected.IsSet;
            // With no selection a new route is created; otherwise the node is added after the
            // selected node, passing the selection's revision. Yaw is quarterTurns times π/2, so 3
            // turns give about 4.712 radians.
            bool created = createsNewRoute
                ? manager.TryCreateRoute(entityPlayer.Player, kind, controllerPos, quarterTurns * (float)(System.Math.PI / 2), out RouteRecord route,
                    out RouteNodeRecord node, out string routeReason, structureStyle: style)
                : manager.TryAddNode(entityPlayer.Player, selected.RouteId, selected.NodeId, selected.Revision, kind,
                    controllerPos, quarterTurns * (float)(System.Math.PI / 2), out route, out node, out routeReason, structureStyle: style);
            if (!created || route == null || node == null)
            {
                return Failed(routeReason);
            }
            // Position and rotation are read back from the registered node, so the blocks match
            // what the manager stored even if it adjusted them.
            controllerPos = node.BlockPosition;
            // The kit stack's roller wear is moved onto the node, and it is also passed into the
            // controller below.
            node.RollerWear = GondolaRollerWear.ReadKit(slot.Itemstack);
            quarterTurns = GondolaUtil.CardinalQuarterTurns(node.YawRadians);

            if (!PlaceStructure(entityPlayer.World, controllerPos, kind, style, quarterTurns, route.RouteId, node.NodeId,
                    config, out string placementReason, node.RollerWear, entityPlayer.Player.WorldData.CurrentGameMode == EnumGameMode.Creative))
            {
                // PlaceStructure has already rolled back its own blocks, so only the node still
                // needs removing.
                manager.RemoveNode(route.RouteId, node.NodeId);
                return Failed(placementReason);
            }
            bool capturedStationCable = false;
            // Only station components go through approach-support insertion. If it fails, both the
            // blocks just placed and the node are removed. capturedStationCable only changes the
            // success message.
            if (appendsStationComponent && !manager.TryCompleteStationApproachSupportInsertion(route.RouteId, node.NodeId,
                    out capturedStationCable, out string insertionReason))
            {
                RemovePlacedStructure(entityPlayer.World, controllerPos, kind, style, quarterTurns, config);
                manager.RemoveNode(route.RouteId, node.NodeId);
                return Failed(insertionReason);
            }

            // The route is fetched again because the revision may have changed after insertion. If
            // the lookup returns null, the revision from registration is used instead.
            RouteRecord currentRoute = manager.GetRoute(route.RouteId);
            GondolaUtil.WritePlannerSelection(entityPlayer,
                new PlannerSelection(route.RouteId, node.NodeId, currentRoute?.Revision ?? route.Revision));
            // Creative players keep the kit; everyone else uses up one item.
            if (entityPlayer.Player.WorldData.CurrentGameMode != EnumGameMode.Creative)
            {
                slot.TakeOut(1);
                slot.MarkDirty();
            }
            return new StructurePlacementResultMessage
            {
                Success = true,
                Message = createsNewRoute
                    ? $"{kind} placed as a new provisional route component and selected."
                    : (!appendsStationComponent
                        ? $"{kind} placed and added to the selected route."
                        : (capturedStationCable
                            ? "Station approach support placed and connected to the station. Connect the outward span with the cable spool."
                            : "Station approach support placed and connected to the station."))
            };
        }

        private static bool PlaceStructure(IWorldAccessor world, BlockPos controllerPos, GondolaNodeKind kind,
            GondolaStructureStyle structureStyle, int quarterTurns, string routeId, string nodeId, GondolaCableCarConfig config, out string reason,
            RollerWearState wheelWear = null, bool creative = false)
        {
            // GameMath.Mod keeps the index in 0..3 even for negative turns. For example, -1 maps
            // to 3, which is "west", and 5 maps to 1, which is "east".
            string direction = new[] { "north", "east", "south", "west" }[GameMath.Mod(quarterTurns, 4)];
            StructureProfile profile = StructureProfile.Resolve(kind, structureStyle, config);
            string controllerCode = profile.MasterPrefix + direction;
            AssetLocation controllerCodeLocation = new AssetLocation("gondolacablecar", controllerCode);
            Block controllerBlock = world.GetBlock(controllerCodeLocation);
            if (controllerBlock == null)
            {
                reason = "Gondola structure block is missing from the mod assets.";
                return false;
            }
            // Every position written is recorded so that RollBack can clear exactly those
            // positions on any failure.
            List<BlockPos> written = new List<BlockPos>();
            try
            {
                // The master block may sit at a position other than controllerPos. Configure still
                // receives controllerPos as the structure anchor.
                BlockPos masterPos = StructureDefinition.GetControllerPosition(controllerPos, kind, quarterTurns, structureStyle);
                world.BlockAccessor.SetBlock(controllerBlock.Id, masterPos);
                written.Add(masterPos.Copy());
                if (!(world.BlockAccessor.GetBlockEntity(masterPos) is BlockEntityCableNode controllerEntity))
                {
                    reason = "Could not create the gondola structure controller.";
                    RollBack(world, written); return false;
                }
                // The entity is given the result of wheelWear's DeepClone, not the node's
                // instance. A null wear value stays null.
                controllerEntity.WheelWear = wheelWear?.DeepClone();
                // The slim control layout is used only for underground stations placed in creative
                // mode.
                controllerEntity.CreativeStandardSlimControl = creative && kind == GondolaNodeKind.Station &&
                    structureStyle == GondolaStructureStyle.Underground;
                controllerEntity.Configure(routeId, nodeId, kind, quarterTurns, 3, structureStyle, controllerPos);

                // Cells that keep the natural ground are skipped, and so is the master's own
                // position, so the controller is never overwritten.
                foreach (StructureCell cell in StructureDefinition.GetCells(kind, quarterTurns, config, 3, structureStyle))
                {
                    BlockPos target = GondolaUtil.AddOffset(controllerPos, cell.Offset);
                    // Surface towers pass through ordinary terrain, but their support members remain real blocks.
                    if (!TowerFeatures.PreserveGround(kind, structureStyle, cell.Offset, quarterTurns) && !target.Equals(masterPos))
                    {
                        string partCode = ConstructionFinishedBlocks.PartCode(cell.PartKind, quarterTurns, structureStyle);
                        if (controllerEntity.CreativeStandardSlimControl)
                        {
                            // In slim control mode, the cell at SlimOffset becomes a neutral
                            // ceiling control with its lever side computed as for the Surface
                            // style. PowerPort and ControlLever cells become reserved parts, and
                            // every other cell keeps its normal part code.
                            partCode = cell.Offset.Equals(ConstructionControlGeometry.SlimOffset(quarterTurns, true))
                                ? "ceilingstationcontrol-" +
                                    StructureDefinition.GetStationControlLeverSide(quarterTurns, GondolaStructureStyle.Surface) + "-neutral"
                                : (cell.PartKind is StructurePartKind.PowerPort or StructurePartKind.ControlLever
                                    ? "structurepart-reserved" : partCode);
                        }
                        Block part = world.GetBlock(new AssetLocation("gondolacablecar", partCode));
                        if (part == null)
                        {
                            // A part code missing from the assets stops the loop and clears every
                            // block written so far.
                            reason = $"Missing multiblock part '{partCode}'."; RollBack(world, written); return false;
                        }

                        world.BlockAccessor.SetBlock(part.Id, target);
                        written.Add(target.Copy());
                        // The or-pattern applies only to PartKind. A bottom port faces down, an
                        // underground port uses the horizontal face for its rotation, and other
                        // ports face up.
                        if (cell.PartKind is StructurePartKind.PowerPort or StructurePartKind.BottomPowerPort &&
                            part is BlockStationPowerPort portBlock &&
                            world.BlockAccessor.GetBlockEntity(target) is BlockEntityStationPowerPort portEntity)
                        {
                            portEntity.Configure(masterPos, routeId, nodeId);
                            portBlock.WasPlaced(world, target, cell.PartKind == StructurePartKind.BottomPowerPort ? BlockFacing.DOWN :
                                (structureStyle == GondolaStructureStyle.Underground ? StructureProfile.HorizontalPowerFace(quarterTurns) : BlockFacing.UP));
                        }
                        else if (part is BlockCeilingStationControl controlBlock &&
                            world.BlockAccessor.GetBlockEntity(target) is BlockEntityCeilingStationControl controlEntity)
                        {
                            controlEntity.Configure(masterPos, routeId, nodeId);
                            controlBlock.WasPlaced(world, target, BlockFacing.DOWN);
                        }
                        else if (world.BlockAccessor.GetBlockEntity(target) is BlockEntityStructurePart memberEntity)
                        {
                            memberEntity.Configure(masterPos);
                        }
                    }
                }
                // These calls run after all cells exist, so the controller can check for its port
                // and lever.
                controllerEntity.EnsureStationPowerPort();
                controllerEntity.EnsureStationControlLever();
            }
            catch (System.Exception ex)
            {
                // Any exception clears the blocks written so far and reports the exception
                // message. Route state is left for the caller to undo.
                RollBack(world, written);
                reason = "Structure placement failed: " + ex.Message;
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Each reserved offset not kept as ground must pass the claim check for build-or-break,
        /// and must be air or have a Replaceable value of at least 6000. A value of 5999 blocks
        /// placement. After that the floor or ceiling support is checked for the profile's
        /// placement mode.
        /// </summary>
        internal static bool ValidateVolume(IWorldAccessor world, IPlayer player, BlockPos controllerPos, GondolaNodeKind kind,
            GondolaStructureStyle structureStyle, int quarterTurns, GondolaCableCarConfig config, out string reason)
        {
            foreach (BlockPos offset in StructureDefinition.GetReservedOffsets(kind, quarterTurns, config, 3, structureStyle))
            {
                BlockPos target = GondolaUtil.AddOffset(controllerPos, offset);
                if (!TowerFeatures.PreserveGround(kind, structureStyle, offset, quarterTurns) &&
                    !world.Claims.TryAccess(player, target, EnumBlockAccessFlags.BuildOrBreak))
                {
                    reason = "The structure crosses an area you cannot build in.";
                    return false;
                }
                if (!TowerFeatures.PreserveGround(kind, structureStyle, offset, quarterTurns))
                {
                    Block existing = world.BlockAccessor.GetBlock(target);
                    if (existing.Id != 0 && existing.Replaceable < 6000)
                    {
                        reason = $"The {kind.ToString().ToLowerInvariant()} volume is blocked at {target.X}, {target.Y}, {target.Z}.";
                        return false;
                    }
                }
            }
            StructurePlacementMode mode = StructureProfile.Resolve(kind, structureStyle, config).PlacementMode;
            if (mode == StructurePlacementMode.Floor)
            {
                // A floor-mode controller needs a non-air block directly beneath it whose top side
                // is solid.
                BlockPos below = controllerPos.DownCopy(1);
                Block belowBlock = world.BlockAccessor.GetBlock(below);
                if (belowBlock.Id == 0 || !belowBlock.SideSolid[BlockFacing.UP.Index])
                {
                    reason = "The underground structure needs a solid floor block beneath its controller.";
                    return false;
                }
            }
            if (mode == StructurePlacementMode.Ceiling)
            {
                // The three roof offsets (-1,1,0), (0,1,0) and (1,1,0) are rotated by quarterTurns
                // before the check. With 0 turns they are the blocks one above and to the left,
                // directly above, and one above and to the right. Each one must be non-air and
                // solid on its underside.
                for (int x = -1; x <= 1; x++)
                {
                    BlockPos roof = new BlockPos(x, 1, 0);
                    BlockPos support = GondolaUtil.AddOffset(controllerPos,
                        GondolaUtil.RotateOffset(roof, quarterTurns, controllerPos.dimension));
                    Block supportBlock = world.BlockAccessor.GetBlock(support);
                    if (supportBlock.Id == 0 || !supportBlock.SideSolid[BlockFacing.DOWN.Index])
                    {
                        reason = "The ceiling support needs three solid ceiling blocks above it.";
                        return false;
                    }
                }
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// When DidOffset is set, the selected position is used as it is. Otherwise the position
        /// steps one block along the clicked face's normal, so clicking the top of a block at y=10
        /// gives y=11.
        /// </summary>
        private static BlockPos PlacementPosition(BlockSelection selection)
        {
            Vec3i normal = selection.DidOffset ? new Vec3i() : selection.Face.Normali;
            return new BlockPos(selection.Position.X + normal.X, selection.Position.Y + normal.Y,
                selection.Position.Z + normal.Z, selection.Position.dimension);
        }

        private static void RollBack(IWorldAccessor world, IEnumerable<BlockPos> positions)
        {
            // Each recorded position is set to block id 0, in the order it was written.
            foreach (BlockPos pos in positions) world.BlockAccessor.SetBlock(0, pos);
        }

        private static void RemovePlacedStructure(IWorldAccessor world, BlockPos controllerPos, GondolaNodeKind kind,
            GondolaStructureStyle structureStyle, int quarterTurns, GondolaCableCarConfig config)
        {
            // The cells are cleared by offset from controllerPos, using the same skip rule for
            // preserved ground as placement.
            foreach (StructureCell cell in StructureDefinition.GetCells(kind, quarterTurns, config, 3, structureStyle))
            {
                if (!TowerFeatures.PreserveGround(kind, structureStyle, cell.Offset, quarterTurns))
                {
                    world.BlockAccessor.SetBlock(0, GondolaUtil.AddOffset(controllerPos, cell.Offset));
                }
            }
        }

        /// <summary>
        /// A null, empty or whitespace-only reason is replaced with a generic failure message, so
        /// the client always has some text to show.
        /// </summary>
        private static StructurePlacementResultMessage Failed(string reason)
        {
            return new StructurePlacementResultMessage
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(reason) ? "The gondola structure could not be placed." : reason
            };
        }
    }
}
