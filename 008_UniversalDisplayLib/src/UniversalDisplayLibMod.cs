using UniversalDisplayLib.Materials;
using System;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Config;
using Vintagestory.ServerMods.NoObf;
using Vintagestory.Client.NoObf;
using Vintagestory.API.MathTools;
using HarmonyLib;

namespace UniversalDisplayLib
{
    public class UniversalDisplayLibMod : ModSystem
    {
        public static IServerNetworkChannel ServerChannel;
        public static IClientNetworkChannel ClientChannel;
        private PlacementGhostRenderer ghostRenderer;
        private GuiDialogItemTuner tuner;
        private ICoreClientAPI capi;
        public const string ChannelName = "universaldisplaylib-linkedopen";

        /// <summary>
        /// Ctrl + wheel turns the looked-at stored item or the held item's
        /// placement; Shift + wheel raises or lowers it.
        /// </summary>
        private void OnMouseWheel(MouseWheelEventArgs args)
        {
            // A zero delta carries no direction, and before StartClientSide runs there is no
            // client API to act through.
            if (args.delta == 0 || capi == null) return;
            var controls = capi.World.Player?.Entity?.Controls;
            if (controls == null) return;

            bool handled;
            // Ctrl is checked before Shift, so holding both turns rather than raises; with neither
            // held the wheel is left to the game.
            if (controls.CtrlKey) handled = TryWheelRotate(capi, args.delta > 0);
            else if (controls.ShiftKey) handled = TryWheelHeight(capi, args.delta > 0);
            else return;

            // The wheel is only consumed when something was turned or raised, so the hotbar still
            // scrolls otherwise.
            if (handled) args.SetHandled(true);
        }

        /// <summary>Dismissing the item you were positioning snaps it back - the
        /// held item is what the offset belongs to.</summary>
        private void OnActiveSlotChanged(ActiveSlotChangeEventArgs args)
        {
            // The reset is sent to the server too, because the server keeps its own per-player
            // copy of the rotation and height.
            if (PlacementRotation.Local != 0)
            {
                PlacementRotation.Local = 0;
                ClientChannel?.SendPacket(new PlacementRotationPacket { Deg = 0 });
            }
            // A height left over from a previous item would float a different one
            // above its slot - snap it back when the item you held goes away.
            if (PlacementHeight.Local != 0f)
            {
                PlacementHeight.Local = 0f;
                ClientChannel?.SendPacket(new PlacementHeightPacket { Voxels = 0f });
            }
        }

        /// <summary>
        /// Apply a changed config: re-read it (both sides) and, on the server,
        /// push the synced rules to every connected player - but only if one
        /// actually changed, so a save that changes nothing is not spammy.
        /// Called from the config-saved event listener.
        /// </summary>
        private static void ApplyConfigReload(ICoreAPI api, string savedBy)
        {
            // The rule values are taken before Reload replaces Current, so they can be compared
            // afterwards.
            var before = UniversalDisplayLibConfig.Current;
            var oldRules = (before.HeightLimitVoxels, before.PrecisePlacement,
                before.AllowItemOverlap, before.RoomSafeOpening);

            // A failed or skipped re-read leaves the old settings in force and sends and logs
            // nothing.
            if (!UniversalDisplayLibConfig.Reload(api)) return;

            if (api.Side == EnumAppSide.Server)
            {
                var cfg = UniversalDisplayLibConfig.Current;
                var newRules = (cfg.HeightLimitVoxels, cfg.PrecisePlacement,
                    cfg.AllowItemOverlap, cfg.RoomSafeOpening);
                // Tuple equality compares all four synced rules; a change to any other setting
                // alone is not pushed to players.
                if (oldRules != newRules)
                {
                    var rules = ServerRulesPacket();
                    foreach (IPlayer player in api.World.AllOnlinePlayers)
                        ServerChannel?.SendPacket(rules, player as IServerPlayer);

                    // A negative count means no rebuild was reported, so only a real count is
                    // logged.
                    int rebuilt = BlockBehaviorDisplaySurfaces.RebuildAll(api);
                    if (rebuilt >= 0)
                        api.Logger.Notification(
                            "[UniversalDisplayLib] Placement grid changed; "
                            + "rebuilt {0} block type(s).", rebuilt);
                }
                else
                {
                    api.Logger.VerboseDebug(
                        "[UniversalDisplayLib] Server: config re-read, no server rule changed.");
                    // The server stops here, so a save that changes no synced rule writes no
                    // reload notice.
                    return;
                }
            }

            var now = UniversalDisplayLibConfig.Current;
            api.Logger.Notification(
                "[UniversalDisplayLib] {0}: settings reloaded{1}. "
                + "Server rules now: HeightLimitVoxels={2} PrecisePlacement={3} "
                + "AllowItemOverlap={4} RoomSafeOpening={5}",
                api.Side, savedBy == null ? "" : $" (saved by {savedBy})",
                now.HeightLimitVoxels, now.PrecisePlacement,
                now.AllowItemOverlap, now.RoomSafeOpening);
        }

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            
            // Load the configuration first
            UniversalDisplayLibConfig.Load(api);

            // The displayed item's own shape elements join the block's
            // selection-box geometry through this hook (see BlockBehaviorMaterials).
            BlockBehaviorMaterials.ExtraIgnoreElements = block =>
                block.GetBehavior<BlockBehaviorDisplaySurfaces>()?.SurfaceElementNames;

            // A saved config is applied at once on the client; on the server the
            // reload is deferred briefly so several save events collapse into one.
            long pendingReload = 0L;
            // Three event names share this one handler, so the same save may arrive more than
            // once; the 50 ms callback on the server folds those into one reload.
            EventBusListenerDelegate onConfigSaved =
                (string eventName, ref EnumHandling handling, IAttribute data) =>
                {
                    if (api.Side == EnumAppSide.Client)
                    {
                        ApplyConfigReload(api, null);
                        return;
                    }

                    // The saving player is named by display name when online, else by UID, else
                    // left out of the log.
                    string playerUid = (data as ITreeAttribute)?.GetString("player", null);
                    string savedBy = playerUid != null
                        ? api.World.PlayerByUid(playerUid)?.PlayerName ?? playerUid
                        : null;
                    // Each new save cancels the reload still waiting, so only the last one in a
                    // burst runs.
                    if (pendingReload != 0L) api.Event.UnregisterCallback(pendingReload);
                    pendingReload = api.Event.RegisterCallback(dt =>
                    {
                        // Cleared before the reload, so a save that arrives during it schedules a
                        // fresh one instead of cancelling nothing.
                        pendingReload = 0L;
                        ApplyConfigReload(api, savedBy);
                    }, 50);
                };
            // Priority 0.5 is used for every listener this mod registers.
            api.Event.RegisterEventBusListener(onConfigSaved, 0.5, "imm.universaldisplaylib");
            api.Event.RegisterEventBusListener(onConfigSaved, 0.5, "configkit:universaldisplaylib:config-saved");
            api.Event.RegisterEventBusListener(onConfigSaved, 0.5, "configlib:universaldisplaylib:config-saved");
            
            api.Logger.Notification("[UniversalDisplayLib] Mod loaded successfully");
            // Log the loaded config values for debugging
            api.Logger.Debug("[UniversalDisplayLib] Config values:");
            api.Logger.Debug("  Animation Speed: {0}", UniversalDisplayLibConfig.Current.AnimationSpeed);
            
            // Register block & block entity classes
            api.RegisterBlockClass("BlockUniversalDisplay", typeof(BlockUniversalDisplay));
            // Both classes are registered on both sides because blocks and block entities are
            // created by class name on each.
            api.RegisterBlockEntityClass("BEUniversalDisplay", typeof(BEUniversalDisplay));
            
            api.RegisterBlockBehaviorClass("DisplaySurfaces", typeof(BlockBehaviorDisplaySurfaces));

            // UDAutoBoxes: filler block + block entity + its behavior.
            api.RegisterBlockClass("UDAutoBoxesFiller", typeof(BlockAutoBoxesFiller));
            api.RegisterBlockEntityClass("UDAutoBoxesFiller", typeof(BEAutoBoxesFiller));
            // The filler block, its entity and this behavior are registered together; a block JSON
            // naming one of them expects the others.
            api.RegisterBlockBehaviorClass("UDAutoBoxes",
                typeof(UniversalDisplayLib.Reach.BlockBehaviorUDAutoBoxes));
            
            // The "Window" class names stay registered under their old names too.
            api.RegisterBlockClass("BlockWindowDisplay", typeof(BlockUniversalDisplay));
            // These old names map to the same types, so blocks and saved block entities that still
            // use them keep loading.
            api.RegisterBlockEntityClass("BEWindowDisplay", typeof(BEUniversalDisplay));
            api.RegisterBlockBehaviorClass("WindowSurfaces", typeof(BlockBehaviorDisplaySurfaces));
        }

        /// <summary>The rules the server enforces, as a packet. The only place
        /// these rules are put on the wire, so join and a reload cannot
        /// disagree about them.</summary>
        private static PlacementLimitsPacket ServerRulesPacket() => new()
        {
            HeightLimitVoxels = Math.Clamp(
                UniversalDisplayLibConfig.Current?.HeightLimitVoxels
                ?? 8f, 1f, 16f),
            AllowItemOverlap = UniversalDisplayLibConfig.Current?.AllowItemOverlap ?? false,
            RoomSafeOpening = UniversalDisplayLibConfig.Current?.RoomSafeOpening ?? false,
            PrecisePlacement = UniversalDisplayLibConfig.Current?.PrecisePlacement ?? true
        };

        /// <summary>
        /// Clamped to 1..16 here as well as on receipt, so a config value out of range never leaves
        /// the server.
        /// </summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            // Static per-player and per-item state is cleared on each server start, since statics
            // outlive a single world in the same process.
            PlacementRotation.ForgetAll();
            PlacementHeight.ForgetAll();
            MeasuredItemSizes.ForgetAll();
            WornShapeMesh.ForgetAll();
            // Push the server's placement rules to clients as they join.
            api.Event.PlayerNowPlaying += byPlayer =>
                ServerChannel?.SendPacket(ServerRulesPacket(), byPlayer as IServerPlayer);
            
            // Register network channel for client-server communication
            ServerChannel = api.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<PlacementRotationPacket>()
                .RegisterMessageType<RotateStoredItemPacket>()
                .RegisterMessageType<PlacementHeightPacket>()
                .RegisterMessageType<AdjustStoredItemHeightPacket>()
                .RegisterMessageType<PlacementLimitsPacket>()
                .RegisterMessageType<MeasuredItemSizePacket>()
                .SetMessageHandler<MeasuredItemSizePacket>(MeasuredItemSizes.Receive)
                // Each player's own rotation/height is remembered per player.
                .SetMessageHandler<PlacementRotationPacket>((player, packet) =>
                    PlacementRotation.Remember(
                        player?.PlayerUID, packet?.Deg ?? 0))
                .SetMessageHandler<PlacementHeightPacket>((player, packet) =>
                    PlacementHeight.Remember(
                        player?.PlayerUID, packet?.Voxels ?? 0f))
                .SetMessageHandler<AdjustStoredItemHeightPacket>(
                    (IServerPlayer player, AdjustStoredItemHeightPacket packet) => {
                        // Coordinates come from the client, so the packet is only acted on within
                        // 12 blocks of the sender.
                        if (packet?.SlotId == null) return;
                        var pos = new BlockPos(packet.X, packet.Y, packet.Z);
                        if (player?.Entity == null ||
                            player.Entity.Pos.AsBlockPos.DistanceTo(pos) > 12f) return;

                        // Any other block entity at the position, or none, ignores the request.
                        if (api.World.BlockAccessor.GetBlockEntity(pos)
                                is BEUniversalDisplay be)
                            be.AdjustStoredItemHeight(packet.SlotId, packet.Down, packet.StepVoxels);
                    })
                .SetMessageHandler<RotateStoredItemPacket>(
                    (IServerPlayer player, RotateStoredItemPacket packet) => {
                        // Same distance check as the height handler: the position is whatever the
                        // client sent.
                        if (packet?.SlotId == null) return;
                        var pos = new BlockPos(packet.X, packet.Y, packet.Z);
                        if (player?.Entity == null ||
                            player.Entity.Pos.AsBlockPos.DistanceTo(pos) > 12f) return;

                        if (api.World.BlockAccessor.GetBlockEntity(pos)
                                is BEUniversalDisplay be)
                            be.RotateStoredItem(packet.SlotId, player, packet.Reverse, packet.StepDeg);
                    });
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            // The patch is removed again in Dispose.
            VanillaDisplayBoundsPatch.Apply(api);

            // Toggle the forced placement outline.
            api.Input.RegisterHotKey("windowdisplaybox", "Window Display: show placement outline",
                GlKeys.B, HotkeyType.GUIOrOtherControls, shiftPressed: false, ctrlPressed: false, altPressed: false);
            // The toggle's state is static and client-only; it is reset to off later in
            // StartClientSide for each session.
            api.Input.SetHotKeyHandler("windowdisplaybox", _ =>
            {
                BlockBehaviorDisplaySurfaces.ForceFootprintBox =
                    !BlockBehaviorDisplaySurfaces.ForceFootprintBox;
                api.TriggerIngameError(this, "windowdisplaybox",
                    Lang.Get(BlockBehaviorDisplaySurfaces.ForceFootprintBox
                        ? "universaldisplaylib:placement-box-on"
                        : "universaldisplaylib:placement-box-off"));
                return true;
            });

            // capi is set before the wheel and slot handlers are attached, since both read it.
            capi = api;

            capi.Event.MouseWheelMove += OnMouseWheel;
            capi.Event.AfterActiveSlotChanged += OnActiveSlotChanged;
            PlacementRotation.Local = 0;
            // Height follows the held item and doesn't survive a reconnect, so a
            // value left over from the last session is not one you still hold.
            PlacementHeight.Local = 0f;
            // No limit until the server's rules packet arrives; the earlier session's limit must
            // not carry over.
            PlacementHeight.ServerLimit = null;
            // The server rules are forgotten until this server sends its own.
            ServerRules.Forget();
            // Each session starts with the forced outline off.
            BlockBehaviorDisplaySurfaces.ForceFootprintBox = false;
            // Statics survive leaving one world and joining another, so every client-side cache is
            // emptied here.
            BEUniversalDisplay.LiveClientInstances.Clear();
            DisplaySoundHandler.ResetShared();
            // A leftover dirty flag from a previous session is cleared.
            TuningFiles.SizesDirty = false;
            // Client caches so the next world starts from the files, not the last.
            BlockBehaviorDisplaySurfaces.SizeOverrides.Clear();
            MeasuredItemSizes.ForgetAll();
            WornShapeMesh.ForgetAll();
            // Session state is reset before EnsureFile, so the file check starts from a clean
            // session.
            TuningFiles.ResetSession();
            TuningFiles.EnsureFile(api);
            tuner = new GuiDialogItemTuner(api);
            api.ChatCommands.Create("udedit")
                .WithDescription("Open the Window Display item tuner (box size and transform)")
                .HandleWith(_ => { tuner.TryOpen(); return TextCommandResult.Success(); });

            // Adds our own target to the vanilla transform editor and answers its
            // get/set transform events.
            RegisterTransformEditor(api);

            // The ghost renderer is only created when the config enables it at start; toggling the
            // setting later has no effect until restart.
            if (UniversalDisplayLibConfig.Current?.PlacementGhost == true)
            {
                ghostRenderer = new PlacementGhostRenderer(api);
                api.Event.RegisterRenderer(ghostRenderer, EnumRenderStage.Opaque,
                    "windowdisplayghost");
            }
            
            // Register the same channel on client side
            ClientChannel = api.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<PlacementRotationPacket>()
                .RegisterMessageType<RotateStoredItemPacket>()
                .RegisterMessageType<PlacementHeightPacket>()
                .RegisterMessageType<AdjustStoredItemHeightPacket>()
                .RegisterMessageType<PlacementLimitsPacket>()
                .RegisterMessageType<MeasuredItemSizePacket>()
                .SetMessageHandler<PlacementLimitsPacket>(packet =>
                {
                    // The received limit is clamped again, so a value from the wire stays within
                    // 1..16.
                    if (packet == null) return;
                    PlacementHeight.ServerLimit = Math.Clamp(
                        packet.HeightLimitVoxels, 1f, 16f);
                    ServerRules.AllowOverlap = packet.AllowItemOverlap;
                    ServerRules.RoomSafe = packet.RoomSafeOpening;
                    ServerRules.Precise = packet.PrecisePlacement;
                    // The placement grid follows the server's half-voxel rule.
                    int rebuilt = BlockBehaviorDisplaySurfaces.RebuildAll(api);
                    if (rebuilt >= 0)
                        api.Logger.Notification(
                            "[UniversalDisplayLib] Server uses {0} placement; "
                            + "rebuilt {1} block type(s).",
                            packet.PrecisePlacement ? "half-voxel" : "whole-voxel",
                            rebuilt);
                })
                .SetMessageHandler<PlacementRotationPacket>(packet =>
                    PlacementRotation.Local =
                        PlacementRotation.Normalise(packet?.Deg ?? 0))
                .SetMessageHandler<PlacementHeightPacket>(packet =>
                    PlacementHeight.Local =
                        PlacementHeight.Clamp(packet?.Voxels ?? 0f));
        }

        /// <summary>
        /// Registers the block's transform target with the vanilla transform editor
        /// and answers its get and set transform events for that target.
        /// </summary>
        private static void RegisterTransformEditor(ICoreClientAPI api)
        {
            const string target = "onUniversalDisplayTransform";

            // The editor's target list is static and shared, so the target is only added once
            // across sessions.
            if (!GuiDialogTransformEditor.extraTransforms.Any(x => x.AttributeName == target))
            {
                GuiDialogTransformEditor.extraTransforms.Add(new TransformConfig
                {
                    Title = "Universal Display",
                    AttributeName = target
                });
            }

            api.Event.RegisterEventBusListener((eventName, ref handling, data) =>
            {
                // Both listeners ignore events meant for other transform targets.
                var attrs = data as TreeAttribute;
                if (attrs == null) return;
                if (attrs.GetString("target", null) != target) return;
                BlockBehaviorDisplaySurfaces.HandleGetTransform(api, attrs, ref handling);
            }, 0.5, "ongettransform");

            api.Event.RegisterEventBusListener((eventName, ref handling, data) =>
            {
                var attrs = data as TreeAttribute;
                if (attrs == null) return;
                if (attrs.GetString("target", null) != target) return;
                BlockBehaviorDisplaySurfaces.HandleSetTransform(api, attrs);

                // Push the edit through to every live display on this client.
                foreach (var live in BEUniversalDisplay.LiveClientInstances.ToArray())
                    live.ApplyTransformEdit();

                // Record the live value the moment the slider moves.
                TuningFiles.RecordTransformEdit(api);
            }, 0.5, "onsettransform");
        }

        private static void RotatePlacement(ICoreClientAPI api, int direction)
        {
            // Normalise keeps the angle within its wrapped range; e.g. stepping past the last
            // angle wraps back round.
            PlacementRotation.Local = PlacementRotation.Normalise(
                PlacementRotation.Local + direction * PlacementRotation.Step);
            // The server is told every change, since placement uses the server's copy of the
            // rotation.
            ClientChannel?.SendPacket(new PlacementRotationPacket
            {
                Deg = PlacementRotation.Local
            });
            // With the ghost on, the outline under the cursor already shows this, so
            // the message would only duplicate it.
            if (UniversalDisplayLibConfig.Current?.PlacementGhost == true) return;

            api?.TriggerIngameError(api, "windowdisplayrotate",
                Lang.Get("universaldisplaylib:placement-rotation",
                    PlacementRotation.Local));
        }

        private static bool TryWheelRotate(ICoreClientAPI api, bool forward)
        {
            // A looked-at display slot takes priority over the held item's placement rotation.
            var look = BEUniversalDisplay.WindowSelection(
                api.World.BlockAccessor, api.World.Player?.CurrentBlockSelection);
            if (look == null) return false;

            var block = api.World.BlockAccessor.GetBlock(look.Position);
            if (block?.GetBehavior<BlockBehaviorDisplaySurfaces>() == null) return false;

            // A selection box that does not decode to a slot leaves the wheel to the game.
            DisplaySlotId slot = DisplaySlotId.Decode(look.SelectionBoxId);
            if (slot == null) return false;

            if (slot.IsPlacedItem)
            {
                // A locked item cannot be turned. (Routed before the empty-hand
                // check, which would otherwise swallow the wheel.)
                if (api.World.BlockAccessor.GetBlockEntity(look.Position)
                        is BEUniversalDisplay beLocked && beLocked.IsSlotLocked(slot.Encoded))
                { api.TriggerIngameError(api, "displaylocked", Lang.Get("universaldisplaylib:item-locked")); return true; }

                // The server decides the new angle; the client only sends the direction and step.
                ClientChannel?.SendPacket(new RotateStoredItemPacket
                {
                    X = look.Position.X,
                    Y = look.Position.Y,
                    Z = look.Position.Z,
                    SlotId = slot.Encoded,
                    Reverse = !forward,
                    // The grid step, so a wheel click agrees with the ghost
                    StepDeg = PlacementRotation.Step
                });
                return true;
            }

            // An empty-handed wheel on a slot that holds no placed item means nothing.
            var held = api.World.Player?.Entity?.RightHandItemSlot;
            // With nothing held there is no placement to turn, so the wheel is not consumed.
            if (held == null || held.Empty) return false;

            RotatePlacement(api, forward ? 1 : -1);
            return true;
        }

        /// <summary>The height counterpart of <see cref="RotatePlacement"/>.</summary>
        private static void AdjustPlacementHeight(ICoreClientAPI api, int direction)
        {
            // Clamp keeps the height within the allowed range, including the server's limit when
            // one is set.
            PlacementHeight.Local = PlacementHeight.Clamp(
                PlacementHeight.Local + direction * PlacementHeight.Step);
            ClientChannel?.SendPacket(new PlacementHeightPacket
            {
                Voxels = PlacementHeight.Local
            });
            // Same reasoning as RotatePlacement: with the ghost on, the
            // outline already shows the height.
            if (UniversalDisplayLibConfig.Current?.PlacementGhost == true) return;

            api?.TriggerIngameError(api, "windowdisplayheight",
                Lang.Get("universaldisplaylib:placement-height",
                    PlacementHeight.Local));
        }

        private static bool TryWheelHeight(ICoreClientAPI api, bool up)
        {
            var look = BEUniversalDisplay.WindowSelection(
                api.World.BlockAccessor, api.World.Player?.CurrentBlockSelection);
            if (look == null) return false;

            var block = api.World.BlockAccessor.GetBlock(look.Position);
            if (block?.GetBehavior<BlockBehaviorDisplaySurfaces>() == null) return false;

            DisplaySlotId slot = DisplaySlotId.Decode(look.SelectionBoxId);
            if (slot == null) return false;

            if (slot.IsPlacedItem)
            {
                // Routed before the empty-hand check below, same as TryWheelRotate.
                if (api.World.BlockAccessor.GetBlockEntity(look.Position)
                        is BEUniversalDisplay beLocked && beLocked.IsSlotLocked(slot.Encoded))
                { api.TriggerIngameError(api, "displaylocked", Lang.Get("universaldisplaylib:item-locked")); return true; }

                // The server applies the step itself; Down is the opposite of the wheel direction.
                ClientChannel?.SendPacket(new AdjustStoredItemHeightPacket
                {
                    X = look.Position.X,
                    Y = look.Position.Y,
                    Z = look.Position.Z,
                    SlotId = slot.Encoded,
                    Down = !up,
                    StepVoxels = PlacementHeight.Step
                });
                return true;
            }

            var held = api.World.Player?.Entity?.RightHandItemSlot;
            // With nothing held there is no placement height to change.
            if (held == null || held.Empty) return false;

            AdjustPlacementHeight(api, up ? 1 : -1);
            return true;
        }

        public override void Dispose()
        {
            if (capi != null)
            {
                // Anything changed and not yet written goes out now, before this
                // side lets go of it.
                if (TuningFiles.SizesDirty) TuningFiles.Save(capi, false);
                // The handlers are detached because this instance is dropped but the event sources
                // are not.
                capi.Event.MouseWheelMove -= OnMouseWheel;
                capi.Event.AfterActiveSlotChanged -= OnActiveSlotChanged;
                if (ghostRenderer != null)
                {
                    capi.Event.UnregisterRenderer(ghostRenderer, EnumRenderStage.Opaque);
                }
                if (tuner?.IsOpened() == true) tuner.TryClose();
                tuner = null;
                capi = null;
            }
            // Disposed after it is unregistered, so the render loop never uses a disposed
            // renderer.
            ghostRenderer?.Dispose();
            ghostRenderer = null;
            VanillaDisplayBoundsPatch.Remove();
            base.Dispose();
        }
    }
}
