/*
 * Mirrors the state of furnace-like workplaces inside the cabin into watched entity attributes so
 * clients can draw them, and runs the client–server exchange for working those stations. On the
 * server, AdvanceForgeDisplay calls PublishForgeDisplay every two seconds. It publishes firepits
 * first, then forge, bloomery, bellows, crate and utility bodies, and it writes only modules whose
 * serialized bytes changed, bumping revisions as it goes. On the client, FirepitDisplayBlocks,
 * BloomeryContents and the view objects read those trees and cache their results by layout
 * reference, tree reference and revision. RequestForge sends an Open packet, and HandleForgePacket
 * answers it with a session snapshot. After that, SendForgeAction commands must carry strictly
 * rising sequence numbers for the server to act on them.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    public sealed partial class EntityLargeGondolaCabin : Entity
    {
        /// <summary>
        /// Publishes firepit appearances under PublicFirepitsKey, server side. When the layout
        /// changes, the whole tree is replaced. After that, each loaded firepit's projected body is
        /// written only if its bytes differ from what was last published for that module id.
        /// </summary>
        private void PublishFirepitDisplay()
        {
            if (house is null)
                return;
            var placements = house.Furnishings.Placements;
            // A layout change is detected by reference, so a new Placements list instance forces a
            // rebuild even when its contents equal the old one.
            bool renew = !ReferenceEquals(placements, publishedFirepitLayout);
            var tree = WatchedAttributes.GetTreeAttribute(PublicFirepitsKey);
            if (renew)
            {
                bool wanted = false;
                foreach (var placement in placements)
                    if (placement.Kind == LargeHouseModuleKind.Firepit)
                    {
                        wanted = true;
                        break;
                    }

                publishedFirepitLayout = placements;
                publishedFirepitBlocks.Clear();
                // With no firepit in the layout and no tree ever published, nothing is written. If
                // a tree already exists, it is replaced by an empty one so that clients drop the
                // stale modules.
                if (!wanted && tree is null)
                    return;
                var fresh = new TreeAttribute();
                fresh.SetInt("version", 1);
                // The old tree, which is null on first publish, is handed in so the new tree's
                // revision is derived from it rather than starting over; client caches compare
                // this revision.
                fresh.SetLong("revision", NextAnvilDisplayRevision(tree));
                fresh["modules"] = new TreeAttribute();
                tree = fresh;
                ((TreeAttribute)WatchedAttributes)[PublicFirepitsKey] = fresh;
                WatchedAttributes.MarkPathDirty(PublicFirepitsKey);
            }

            // This tree is null when the layout is unchanged and no firepit tree was ever created,
            // so the method ends here.
            var modules = tree?.GetTreeAttribute("modules");
            if (modules is null)
                return;
            foreach (var placement in placements)
            {
                // Skips non-firepit placements, workplaces that are not loaded, natives that are
                // not a firepit block entity, and block codes outside the three allowed ones.
                if (placement.Kind != LargeHouseModuleKind.Firepit ||
                    !house.Workplaces.TryReadLoaded(placement.Id, out var w) ||
                    w.Native is not BlockEntityFirepit firepit ||
                    !ValidFirepitDisplayCode(w.Boundary.Block.Code.ToString()))
                    continue;
                var body = LargeFirepitAppearance.Project(firepit, w.Boundary.Block);
                byte[] bytes = body.ToBytes();
                // The bytes are taken before "revision" is set on the body, so the comparison sees
                // only content; an unchanged firepit produces no dirty path and no network
                // traffic.
                if (publishedFirepitBlocks.TryGetValue(placement.Id, out var published) &&
                    bytes.AsSpan().SequenceEqual(published))
                    continue;
                publishedFirepitBlocks[placement.Id] = bytes;
                string moduleKey = placement.Id.ToString("N");
                // A key not yet present marks the parent "modules" path dirty, while an existing
                // key marks only its own path.
                bool addedModule = !modules.HasAttribute(moduleKey);
                // The module revision is derived from the body previously stored under this key,
                // which is null for a new module.
                body.SetLong("revision", NextAnvilDisplayRevision(modules.GetTreeAttribute(moduleKey)));
                modules[moduleKey] = body;
                // The tree revision rises on every module change, which is what invalidates the
                // client cache in FirepitDisplayBlocks.
                tree.SetLong("revision", NextAnvilDisplayRevision(tree));
                WatchedAttributes.MarkPathDirty(addedModule
                    ? PublicFirepitsKey + "/modules" : PublicFirepitsKey + "/modules/" + moduleKey);
                WatchedAttributes.MarkPathDirty(PublicFirepitsKey + "/revision");
            }
        }

        /// <summary>
        /// This allow-list of three firepit codes is checked both before publishing and again on
        /// the client before resolving a block, so a received tree naming any other code shows
        /// nothing.
        /// </summary>
        internal static bool ValidFirepitDisplayCode(string code)
            => code == "game:firepit-cold" || code == "game:firepit-lit" ||
               code == "game:firepit-extinct";

        // Client-only polled cache of native firepit models. Layout identity, tree identity
        // and revision fence the cached result.
        internal IReadOnlyDictionary<Guid, Block> FirepitDisplayBlocks
        {
            // Returns the cached dictionary while the layout reference, tree reference and
            // revision are all unchanged. A missing tree counts as revision -1, so each change of
            // reference or revision triggers one rebuild.
            get
            {
                var placements = PublicHouseLayout;
                var tree = WatchedAttributes.GetTreeAttribute(PublicFirepitsKey);
                long revision = tree?.GetLong("revision", -1L) ?? -1L;
                if (ReferenceEquals(readFirepitLayout, placements) &&
                    ReferenceEquals(readFirepitTree, tree) &&
                    readFirepitRevision == revision)
                    return displayedFirepits;
                readFirepitLayout = placements;
                readFirepitTree = tree;
                readFirepitRevision = revision;
                var displayed = new Dictionary<Guid, Block>();
                // Only version 1 trees with a non-negative revision are read; anything else yields
                // an empty dictionary that is still cached.
                if (revision >= 0 && tree is not null && tree.GetInt("version", 0) == 1)
                {
                    var modules = tree.GetTreeAttribute("modules");
                    // A modules tree with more than 512 entries is ignored entirely, which bounds
                    // the work done on received data.
                    if (modules is not null && modules.Count <= 512)
                        foreach (var placement in placements)
                        {
                            if (placement.Kind != LargeHouseModuleKind.Firepit)
                                continue;
                            var body = modules.GetTreeAttribute(placement.Id.ToString("N"));
                            if (body is null)
                                continue;
                            string code = body.GetString("block");
                            if (!ValidFirepitDisplayCode(code))
                                continue;
                            // Entries are added only when the resolved block is a BlockFirepit;
                            // unknown codes or other block types are skipped.
                            if (Api.World.GetBlock(new AssetLocation(code))
                                    is BlockFirepit block)
                                displayed.Add(placement.Id, block);
                        }
                }

                displayedFirepits = displayed;
                return displayed;
            }
        }

        /// <summary>
        /// Resets the server publish state and the client read cache together. The null layout and
        /// tree references guarantee that the next read or publish rebuilds from scratch.
        /// </summary>
        private void ClearFirepitDisplay()
        {
            publishedFirepitLayout = null;
            publishedFirepitBlocks.Clear();
            readFirepitTree = null;
            readFirepitLayout = null;
            readFirepitRevision = -1L;
            displayedFirepits = new Dictionary<Guid, Block>();
            displayedFirepitContents = null;
        }

        /// <summary>
        /// Creates the view lazily and passes it the current layout and forges tree on every
        /// access.
        /// </summary>
        internal IReadOnlyList<LargeBloomeryVisual> DisplayedBloomeries
            => (displayedBloomeries ??= new LargeBloomeryDisplayView())
                .Read(PublicHouseLayout, WatchedAttributes.GetTreeAttribute(PublicForgesKey));

        /// <summary>
        /// This lazy iterator re-reads the forges tree on each enumeration and yields utility-kind
        /// placements that have a published body. When no tree or modules exist, it yields nothing.
        /// </summary>
        internal IEnumerable<(LargeHouseModulePlacement Placement, ITreeAttribute Body)> DisplayedUtilities
        {
            get
            {
                var modules = WatchedAttributes.GetTreeAttribute(PublicForgesKey)?
                    .GetTreeAttribute("modules");
                if (modules is null)
                    yield break;
                foreach (var placement in PublicHouseLayout)
                    if (LargeUtilityDisplay.Kind(placement.Kind))
                    {
                        var body = modules.GetTreeAttribute(placement.Id.ToString("N"));
                        if (body is not null)
                            yield return (placement, body);
                    }
            }
        }

        /// <summary>
        /// Memoizes a bloomery's displayed items per module id. A missing body gives revision -1,
        /// so the empty case is cached too, and ReadDisplay then receives null.
        /// </summary>
        private IReadOnlyList<ItemStack> BloomeryContents(Guid id)
        {
            var modules = WatchedAttributes.GetTreeAttribute(PublicForgesKey)?
                .GetTreeAttribute("modules");
            var body = modules?.GetTreeAttribute(id.ToString("N"));
            long revision = body?.GetLong("revision", -1L) ?? -1L;
            if (id != bloomeryTooltipId ||
                !ReferenceEquals(body, bloomeryTooltipTree) ||
                revision != bloomeryTooltipRevision)
            {
                // Reference identity fences the tree snapshot; revision fences an in-place
                // replacement of the same tree.
                bloomeryTooltipId = id;
                bloomeryTooltipTree = body;
                bloomeryTooltipRevision = revision;
                bloomeryTooltipItems = LargeBloomeryFurniture.ReadDisplay(Api, body);
            }

            return bloomeryTooltipItems;
        }

        // Client-only polled cache of derived forge visuals.
        internal IReadOnlyList<LargeForgeVisual> DisplayedForges
            => (displayedForges ??= new LargeForgeDisplayView())
                .Read(Api, PublicHouseLayout,
                    WatchedAttributes.GetTreeAttribute(PublicForgesKey));

        /// <summary>
        /// Accumulates elapsed time and publishes once it reaches 2 seconds. NaN, infinite, zero
        /// and negative steps are ignored. The counter resets to zero instead of subtracting 2, so
        /// three 0.7 s steps publish once at 2.1 s and drop the extra 0.1 s.
        /// </summary>
        private void AdvanceForgeDisplay(float seconds)
        {
            if (house is null || !float.IsFinite(seconds) || seconds <= 0f)
                return;
            forgeDisplaySeconds += seconds;
            if (forgeDisplaySeconds < 2f)
                return;
            forgeDisplaySeconds = 0f;
            PublishForgeDisplay();
        }

        private void PublishForgeDisplay()
        {
            if (house is null)
                return;
            // Firepits are published first so that both trees are refreshed on the same timer and
            // after the same forge actions.
            PublishFirepitDisplay();
            var placements = house.Furnishings.Placements;
            bool renew = !ReferenceEquals(placements, publishedForgeLayout);
            var tree = WatchedAttributes.GetTreeAttribute(PublicForgesKey);
            // Unlike the firepit tree, the forge tree is created whenever it is missing, even if
            // the layout has no forge-like modules.
            if (renew || tree is null)
            {
                var fresh = new TreeAttribute();
                fresh.SetInt("version", 1);
                fresh.SetLong("revision", NextAnvilDisplayRevision(tree));
                fresh["modules"] = new TreeAttribute();
                tree = fresh;
                publishedForgeLayout = placements;
                publishedForgeBodies.Clear();
                ((TreeAttribute)WatchedAttributes)[PublicForgesKey] = fresh;
                WatchedAttributes.MarkPathDirty(PublicForgesKey);
            }

            var modules = tree.GetTreeAttribute("modules");
            foreach (var placement in placements)
            {
                // The body stays null for kinds not handled here and for workplaces that are not
                // loaded. Those modules are skipped, so a body published earlier stays in the tree
                // until the layout changes.
                TreeAttribute body = null;
                if (placement.Kind == LargeHouseModuleKind.Bellows &&
                    house.Furnishings.TryGet(placement.Id, out var bellows))
                {
                    var bellowsItem = bellows.State.GetItemstack("furnitureItem", null);
                    // Bellows are published only when their furniture item has a positive max
                    // durability. The current value falls back to that maximum when the stack has
                    // no "durability" attribute.
                    if (bellowsItem?.Collectible.Durability is > 0)
                    {
                        body = new TreeAttribute();
                        body.SetInt("durability",
                            bellowsItem.Attributes.GetInt("durability",
                                bellowsItem.Collectible.Durability));
                        body.SetInt("maxDurability", bellowsItem.Collectible.Durability);
                    }
                }
                else if ((placement.Kind is LargeHouseModuleKind.Container or
                        LargeHouseModuleKind.Forge or LargeHouseModuleKind.Bloomery ||
                    LargeUtilityDisplay.Kind(placement.Kind)) &&
                    house.Workplaces.TryReadLoaded(placement.Id, out var w))
                    body = w.Native switch
                    {
                        BlockEntityForge forge => LargeForgeDisplay.Project(forge),
                        BlockEntityBloomery bloomery =>
                            LargeBloomeryFurniture.Display(bloomery),
                        LargeNativeContainer { IsCrate: true } crate => crate.CrateDisplay(),
                        _ => LargeUtilityDisplay.Project(w),
                    };
                if (body is null)
                    continue;
                byte[] bytes = body.ToBytes();
                if (publishedForgeBodies.TryGetValue(placement.Id, out var published) &&
                    bytes.AsSpan().SequenceEqual(published))
                    continue;
                publishedForgeBodies[placement.Id] = bytes;
                string moduleKey = placement.Id.ToString("N");
                bool addedModule = !modules.HasAttribute(moduleKey);
                body.SetLong("revision", NextAnvilDisplayRevision(modules.GetTreeAttribute(moduleKey)));
                modules[moduleKey] = body;
                tree.SetLong("revision", NextAnvilDisplayRevision(tree));
                WatchedAttributes.MarkPathDirty(addedModule
                    ? PublicForgesKey + "/modules" : PublicForgesKey + "/modules/" + moduleKey);
                WatchedAttributes.MarkPathDirty(PublicForgesKey + "/revision");
            }

            // The workplace light is updated after every publish, including publishes where no
            // module changed.
            UpdateWorkplaceLight();
        }

        /// <summary>
        /// Clears forge, bloomery and tooltip caches along with the publish timer, then the firepit
        /// state, so a later publish starts fresh.
        /// </summary>
        private void ClearForgeDisplay()
        {
            publishedForgeBodies.Clear();
            publishedForgeLayout = null;
            displayedForges = null;
            displayedBloomeries = null;
            forgeDisplaySeconds = 0f;
            bloomeryTooltipTree = null;
            bloomeryTooltipId = Guid.Empty;
            bloomeryTooltipRevision = -1L;
            bloomeryTooltipItems = [];
            ClearFirepitDisplay();
        }

        /// <summary>
        /// Packs the modifier keys as bit flags: Shift 1, Ctrl 2, Sneak 4. For example, Shift plus
        /// Sneak gives 5.
        /// </summary>
        private static int ForgeModifiers(EntityAgent player) =>
            (player.Controls.ShiftKey ? 1 : 0) |
            (player.Controls.CtrlKey ? 2 : 0) |
            (player.Controls.Sneak ? 4 : 0);

        internal LargeWorkshopOpenStatus LastForgeStatus { get; private set; }

        /// <summary>
        /// Client side only, and a no-op when the module or cabin id is empty. A new request Guid
        /// means the reply is matched to this request, and clientForge stays null until that reply
        /// arrives, so SendForgeAction refuses to send meanwhile.
        /// </summary>
        internal void RequestForge(Guid module, LargeForgeAction? action = null, ItemSlot held = null)
        {
            if (Api is not ICoreClientAPI capi || module == Guid.Empty ||
                CabinIdentity == Guid.Empty)
                return;
            // A pending click is recorded only when both an action and a held slot are given,
            // stamped with the client's elapsed milliseconds.
            pendingForgeClick = action is { } && held is { }
                ? new LargePendingWorkplaceClick(held, capi.World.ElapsedMilliseconds) : null;
            // A null action stores the enum's default value.
            pendingForgeAction = action.GetValueOrDefault();
            pendingForgeModifiers = ForgeModifiers(capi.World.Player.Entity);
            forgeRequest = Guid.NewGuid();
            clientForge = null;
            forgeSequence = 0L;
            capi.Network.SendEntityPacket(EntityId, LargeForgeWire.Open,
                LargeWorkshopWire.EncodeOpen(new LargeWorkshopOpenRequest(
                    CabinIdentity, module, forgeRequest)));
        }

        // A pour click on the mold that is already open is ignored; any other click opens the
        // target again. A pour click schedules the next pour sample 100 ms ahead.
        internal void RequestForgeClick(Guid module, LargeForgeAction action, ItemSlot held,
            Vec3d hit = null)
        {
            if (Api is not ICoreClientAPI capi)
                return;
            // Without a hit point, the center of the cell (0.5, 0.5, 0.5) is used for later
            // commands.
            forgeHit = hit ?? new Vec3d(0.5, 0.5, 0.5);
            // A repeat pour on the module whose session is already open returns without reopening;
            // this keeps the running pour session alive.
            if (action == LargeForgeAction.Pour && pouringModule == module &&
                clientForge is { } same && same.Module == module)
                return;
            RequestForge(module, action, held);
            if (action == LargeForgeAction.Pour)
            {
                pouringModule = module;
                nextPourRequest = capi.World.ElapsedMilliseconds + 100L;
            }
        }

        /// <summary>
        /// Sends the current sequence number and then increments it. The server drops any command
        /// whose sequence is not above the last one it recorded. The long.MaxValue check stops the
        /// counter from wrapping to a negative number.
        /// </summary>
        internal bool SendForgeAction(LargeForgeAction action)
        {
            if (Api is not ICoreClientAPI capi || clientForge is null ||
                !Enum.IsDefined(action) || forgeSequence == long.MaxValue)
                return false;
            var address = new LargeWorkshopClientAddress(
                clientForge.Cabin, clientForge.Module, clientForge.Session);
            capi.Network.SendEntityPacket(EntityId, LargeForgeWire.Command,
                LargeForgeWire.Encode(new LargeForgeCommand(address, forgeSequence++, action,
                    (float)forgeHit.X, (float)forgeHit.Y, (float)forgeHit.Z)));
            return true;
        }

        /// <summary>
        /// Only the listed workplace kinds qualify, plus containers whose block type is exactly
        /// BlockCrate; subclasses of BlockCrate do not pass the type equality.
        /// </summary>
        private bool ValidForgePlayer(IServerPlayer player, Guid module)
            => house is not null && CanInteractWithWorkplace(player, module) &&
                house.Furnishings.TryGetPlacement(module, out var placement) && (
                    placement.Kind is LargeHouseModuleKind.Forge
                        or LargeHouseModuleKind.Bloomery
                        or LargeHouseModuleKind.Tongs
                        or LargeHouseModuleKind.Hammer
                        or LargeHouseModuleKind.Tuyere
                        or LargeHouseModuleKind.Oven ||
                    (placement.Kind == LargeHouseModuleKind.Container &&
                        placement.BlockCode is { } crate &&
                        Api.World.GetBlock(new AssetLocation(crate))?.GetType() == typeof(BlockCrate)));

        /// <summary>
        /// Server-side handler with two paths. An Open packet validates the request and starts or
        /// keeps a session. Any other packet is decoded as a command bound to that player's
        /// session.
        /// </summary>
        private void HandleForgePacket(IServerPlayer player, int packet, byte[] data)
        {
            if (Api is not ICoreServerAPI server || house is null || player is null)
                return;
            if (packet == LargeForgeWire.Open)
            {
                // Malformed packets and packets for another cabin are dropped without any reply.
                if (!LargeWorkshopWire.TryOpen(data, out var open) || open.Cabin != CabinIdentity)
                    return;
                // Failures are reported as Denied for a refused player, Preparing while the
                // workplace is still loading, and IncompatibleHouse otherwise.
                if (!ValidForgePlayer(player, open.Module))
                    SendForgeFailure(server, player, open.Request,
                        LargeWorkshopOpenStatus.Denied);
                else if (!house.Workplaces.TryLoad(open.Module, out var owner))
                    SendForgeFailure(server, player, open.Request,
                        house.Workplaces.IsPreparing(open.Module)
                            ? LargeWorkshopOpenStatus.Preparing
                            : LargeWorkshopOpenStatus.IncompatibleHouse);
                else
                {
                    if (owner.Owner.Kind is LargeHouseModuleKind.Bloomery or
                        LargeHouseModuleKind.Hammer or LargeHouseModuleKind.Tuyere or
                        LargeHouseModuleKind.Oven)
                    {
                        // Sounds from these natives play at the module's cell center with range
                        // 32. The placement is looked up when the sound plays, so a module removed
                        // since then plays nothing.
                        owner.Owner.Boundary.NativeSound = sound =>
                        {
                            if (house.Furnishings.TryGetPlacement(open.Module, out var placement))
                            {
                                var center = WorkplacePosition(placement.Cell);
                                server.World.PlaySoundAt(sound, center.X, center.Y, center.Z,
                                    null, true, 32f, 1f);
                            }
                        };
                    }
                    // Floor molds and mold racks get the attributed sound hook, positioned through
                    // the cabin's dimension.
                    if (LargeMoldFurniture.IsFloorMold(owner.Owner.Kind) ||
                        owner.Owner.Kind == LargeHouseModuleKind.MoldRack)
                        owner.Owner.Boundary.NativeAttributedSound = sound =>
                        {
                            if (house.Furnishings.TryGetPlacement(open.Module, out var placement))
                            {
                                var center = WorkplacePosition(placement.Cell);
                                server.World.PlaySoundAt(sound,
                                    LargeWorldCoordinates.Block(center, base.Pos.Dimension), 0d,
                                    null, 1f);
                            }
                        };
                    // A repeated Open from the same player, with the same request and the same
                    // loaded owner, is ignored and receives no second snapshot.
                    if (forgeSessions.TryGetValue(player.PlayerUID, out var existing) &&
                        existing.Player == player && existing.Request == open.Request &&
                        ReferenceEquals(existing.Owner, owner))
                        return;
                    // Sessions are keyed by player UID, so a new open replaces that player's
                    // previous session in this cabin.
                    var session = new ForgeSession(player, open.Request, open.Module, owner);
                    forgeSessions[player.PlayerUID] = session;
                    SendForgeState(server, session, false);
                }

                return;
            }
            // A command must match the cabin, the player's session, module and session id, and
            // carry a sequence above the last one recorded. The owner must not be released and the
            // player must still be allowed; otherwise it is silently dropped.
            if (!LargeForgeWire.TryDecode(data, out var command) ||
                command.Address.Cabin != CabinIdentity ||
                !forgeSessions.TryGetValue(player.PlayerUID, out var current) ||
                current.Player != player || current.Module != command.Address.Module ||
                current.Session != command.Address.Session ||
                command.Sequence <= current.Sequence || current.Owner.Released ||
                !ValidForgePlayer(player, current.Module))
                return;
            // The sequence is recorded before the action runs, so a failed action still uses up
            // its number.
            current.Sequence = command.Sequence;
            var held = player.InventoryManager.ActiveHotbarSlot;
            bool launcher = current.Owner.Owner.Kind is LargeHouseModuleKind.Tongs
                or LargeHouseModuleKind.Hammer or LargeHouseModuleKind.Tuyere
                or LargeHouseModuleKind.Oven;
            // Whether fuel is being inserted is decided before the transfer, because the held
            // stack can change afterwards. Only fuel burning above 1000 degrees counts.
            bool usesFuel = current.Owner.Owner.Kind == LargeHouseModuleKind.Forge &&
                command.Action == LargeForgeAction.Insert &&
                held?.Itemstack is { } intent &&
                intent.Collectible.GetCombustibleProperties(Api.World, intent, null) is { } forgeFuel &&
                forgeFuel.BurnTemperature > 1000;
            // Interact and Pour only apply to the tongs, hammer, tuyere and oven kinds; other
            // kinds ignore them without sending a reply.
            if (!launcher && command.Action is LargeForgeAction.Interact or
                LargeForgeAction.Pour)
                return;
            bool ok;
            try
            {
                if (launcher)
                {
                    var hit = new Vec3d(command.X, command.Y, command.Z);
                    if (command.Action == LargeForgeAction.Pour)
                    {
                        long now = server.World.ElapsedMilliseconds;
                        // Returning here skips the reply, but the finally block still runs and may
                        // republish the display.
                        if (!player.Entity.Controls.RightMouseDown ||
                            !LargeMoldPouring.IsCrucible(held?.Itemstack))
                            return;
                        // A negative PourStarted means no pour is running, so the first sample
                        // only starts the clock and pours nothing.
                        if (current.PourStarted < 0)
                        {
                            // The first sample only starts the pour clock.
                            current.PourStarted = current.LastPour = now;
                            ok = false;
                        }
                        else if (now - current.PourStarted < 500L ||
                            now - current.LastPour < 50L)
                            ok = false;
                        else
                        {
                            // Integer division happens before doubling and the result is capped at
                            // 20. For example, 130 ms gives 130/50 = 2, then 4 samples; 600 ms
                            // gives 24, capped to 20.
                            int samples = (int)Math.Min(20L,
                                (now - current.LastPour) / 50L * 2L);
                            current.LastPour = now;
                            ok = held is { } && house.Workplaces.TryPourMold(
                                current.Module, held, hit, samples);
                        }
                    }
                    else
                    {
                        // Any launcher action other than Pour ends a running pour, so the next
                        // pour starts its 500 ms wait again.
                        current.PourStarted = -1L;
                        ok = command.Action == LargeForgeAction.Interact &&
                            house.Workplaces.TryInteractUtility(current.Module, player, hit);
                    }
                }
                else if (current.Owner.Owner.Native is LargeNativeContainer { IsCrate: true })
                    ok = command.Action == LargeForgeAction.Insert ==
                        player.Entity.Controls.ShiftKey &&
                        house.Workplaces.TryInteractCrate(current.Module,
                            current.Owner.Owner.Boundary.Revision, player);
                else if (command.Action == LargeForgeAction.Insert)
                    ok = held is { } && (current.Owner.Owner.Kind != LargeHouseModuleKind.Forge ||
                        player.Entity.Controls.ShiftKey) && house.Workplaces.TryTransferForge(
                        current.Module, current.Owner.Owner.Boundary.Revision, held, true,
                        player.WorldData.CurrentGameMode == EnumGameMode.Creative,
                        player.Entity.Controls.CtrlKey ? 5 : 1);
                else
                    ok = current.Owner.Owner.Kind != LargeHouseModuleKind.Forge ||
                        !player.Entity.Controls.ShiftKey
                        ? TryTakeForgeItem(player, current) : false;
                if (ok && current.Owner.Owner.Kind == LargeHouseModuleKind.Forge &&
                    house.Furnishings.TryGetPlacement(current.Module, out var forgePlacement))
                {
                    // The sound plays at the forge cell center, raised 0.4375 blocks; charcoal is
                    // heard within 16 blocks and ingots within 32.
                    var center = WorkplacePosition(forgePlacement.Cell);
                    // Hot-burning fuel plays the charcoal sound; other accepted actions the ingot sound.
                    server.World.PlaySoundAt(
                        new AssetLocation(usesFuel ? "sounds/block/charcoal"
                            : "sounds/block/ingot"), center.X, center.Y + 0.4375, center.Z, null,
                        true, usesFuel ? 16f : 32f, 1f);
                }
            }
            finally
            {
                // Republish the display after every action; pour samples at most every 200 ms.
                if (command.Action != LargeForgeAction.Pour ||
                    server.World.ElapsedMilliseconds >= nextMoldDisplay)
                {
                    // The throttle window is shared by all players in this cabin, and non-pour
                    // actions also push it forward.
                    nextMoldDisplay = server.World.ElapsedMilliseconds + 200L;
                    PublishForgeDisplay();
                }
            }

            // Launchers hand back returned items after a successful action. An oven Interact does
            // so even when it failed. The non-short-circuit | ensures delivery always runs and its
            // result is combined with ok.
            if (launcher && (ok || current.Owner.Owner.Kind == LargeHouseModuleKind.Oven &&
                    command.Action == LargeForgeAction.Interact))
                ok = DeliverWorkplaceReturns(player, current.Module) | ok;
            SendForgeState(server, current, ok);
        }

        /// <summary>
        /// Advances the forge or bloomery before reading its output, so the item reflects current
        /// time. It then moves one item into the first player slot that can hold it.
        /// </summary>
        private bool TryTakeForgeItem(IServerPlayer player, ForgeSession session)
        {
            if (house is null)
                return false;
            var workplace = session.Owner.Owner;
            ItemStack available;
            if (workplace.Native is BlockEntityForge forge)
            {
                workplace.AdvanceForge(Api.World.Calendar.TotalHours);
                available = forge.WorkItemStack;
            }
            else if (workplace.Native is BlockEntityBloomery blast)
            {
                LargeBloomeryFurniture.Advance(workplace);
                // Slot 2 of the bloomery inventory is treated as the output that can be taken.
                available = LargeBloomeryFurniture.Inventory(blast)[2].Itemstack;
            }
            else
                return false;
            if (available is null)
                return false;
            // A one-item clone is used only to test slot capacity and to notify the
            // tongs-durability system; the real move goes through TryTransferForge.
            var moved = available.Clone();
            moved.StackSize = 1;
            // If a transfer into one slot fails, the next slot is tried; the method returns false
            // only after all slots fail.
            foreach (var slot in SmallSpoolPayment.PlayerSlots(player))
                if (slot.CanHold(new DummySlot(moved)) && slot.GetRemainingSlotSpace(moved) >= 1 &&
                    house.Workplaces.TryTransferForge(session.Module,
                        session.Owner.Owner.Boundary.Revision, slot, false, false, 1))
                {
                    // The tongs-durability mod system is looked up by type and notified that the
                    // player picked up the moved item, if that system is present.
                    Api.ModLoader.GetModSystem<ModSystemSubTongsDurability>(true)
                        ?.OnItemPickedUp(player.Entity, moved);
                    return true;
                }

            return false;
        }

        /// <summary>
        /// A failure reply carries only the request id and a status, with no snapshot and a default
        /// cell.
        /// </summary>
        private void SendForgeFailure(ICoreServerAPI api, IServerPlayer player, Guid request,
            LargeWorkshopOpenStatus status)
            => api.Network.SendEntityPacket(player, EntityId, LargeForgeWire.State,
                LargeWorkshopWire.EncodeReply(new LargeWorkshopOpenReply(
                    request, status, null, default)));

        /// <summary>
        /// Sends nothing once the owner is released or the module has left the layout. Otherwise
        /// the reply carries the full saved workplace, the accepted flag and the last recorded
        /// sequence, all under the original request id.
        /// </summary>
        private void SendForgeState(ICoreServerAPI api, ForgeSession session, bool accepted)
        {
            if (house is null || session.Owner.Released ||
                !house.Furnishings.TryGetPlacement(session.Module, out var placement))
                return;
            var workplace = session.Owner.Owner;
            var meta = new TreeAttribute();
            meta.SetBool("accepted", accepted);
            meta.SetLong("sequence", session.Sequence);
            var snapshot = new LargeWorkshopOpenSnapshot(CabinIdentity, session.Module,
                session.Session, workplace.Kind, workplace.Boundary.InventoryId,
                workplace.Save(), meta);
            api.Network.SendEntityPacket(session.Player, EntityId, LargeForgeWire.State,
                LargeWorkshopWire.EncodeReply(new LargeWorkshopOpenReply(
                    session.Request, LargeWorkshopOpenStatus.Opened, snapshot, placement.Cell)));
        }
    }
}
