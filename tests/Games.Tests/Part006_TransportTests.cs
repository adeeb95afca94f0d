using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;
using Xunit;

namespace Games.Tests
{
    // 006 transport jobs through the host: power ports, the route simulation, virtual transport, leases, audio,
    // medium-loop cables and their dismantling, the extruder, station controls, construction undo and refunds.
    public class Part006_TransportTests
    {
        // A kit placed as a player places it (the spot x y z from 512000 100 512000): held, a `use` on the top of the block
        // under the spot, ticks for the client's draft to be drawn, and a second `use` to place it. The
        // route planner places the profile chosen in its radial menu the same way.
        internal static string PlaceKit(Host h, string kit, int x, int y, int z, string profile = "")
        {
            h.Execute("hold gondolacablecar:" + kit);
            if (kit == "routeplanner") ChooseConstruction(h, profile);
            int start = h.Output.Count;
            x += 512000; y += 100; z += 512000;
            h.Execute("tick");
            h.Execute($"use {x} {y - 1} {z}");
            h.Execute("tick 3");
            h.Execute($"use {x} {y - 1} {z}");
            return h.OutputSince(start);
        }

        // The planner's sneak-click clears its selection, so the next station kit starts a route of its own.
        internal static void ClearSelection(Host h)
        {
            h.Execute("hold gondolacablecar:routeplanner");
            h.Execute("keys shift");
            h.Execute("use 512000 99 512000");
            h.Execute("keys");
        }

        // The player moved there with the game's /tp (on the server and the client).
        internal static string Tp(Host h, double x, double y, double z, double? yawDegrees = null) =>
            h.Execute(System.FormattableString.Invariant($"/tp {x} {y} {z} {yawDegrees}").TrimEnd());

        // The held planner's radial menu (`key toolmodeselect`), and a click on the profile's sector: the sectors go clockwise
        // from straight up around the middle of the 1920 x 1080 screen.
        internal static string ChooseConstruction(Host h, string profile)
        {
            h.Execute("key toolmodeselect");
            var codes = h.OnClient(() => h.Capi.Gui.OpenedGuis.OfType<GuiDialogConstructionRadial>().Single().Codes.ToList());
            double angle = (codes.IndexOf(profile) + 0.5) * 2 * System.Math.PI / codes.Count;
            return h.Execute($"click {960 + (int)System.Math.Round(300 * System.Math.Sin(angle))} {540 - (int)System.Math.Round(300 * System.Math.Cos(angle))}");
        }

        static GondolaRouteManager Routes(Host h) => GondolaCableCarModSystem.For(h.Sapi).RouteManager;

        // Two stations 24 blocks apart, linked by a cable, with a cabin at the first.
        internal static RouteRecord RouteWithCabin(Host h)
        {
            PlaceKit(h, "kit-station", 0, 0, 0);
            ClearSelection(h);
            PlaceKit(h, "kit-station", 0, 0, 24);
            h.Execute("/gamemode creative");
            h.Execute("hold gondolacablecar:cablespool");
            h.Execute("use 512000 100 512000");
            h.Execute("use 512000 100 512024");
            h.Execute("hold gondolacablecar:gondola-cabin");
            h.Execute("use 512000 100 512000");
            return Assert.Single(Routes(h).Routes);
        }

        // A windmill rotor turning the power block at pos from its face: beside it for a side face, or through angled gears above
        // or below it, the rotor north of the gears.
        internal static void Rotor(Host h, BlockPos pos, BlockFacing face)
        {
            var at = pos.AddCopy(face);
            if (face.IsHorizontal) { h.Execute($"place game:windmillrotor-{face.Code} {at.X} {at.Y} {at.Z}"); return; }
            h.Execute($"place game:angledgears-n{face.Opposite.Code[0]} {at.X} {at.Y} {at.Z}");
            h.Execute($"place game:windmillrotor-north {at.X} {at.Y} {at.Z - 1}");
        }

        // The first station's top power port (7 above its origin) turned by a windmill rotor.
        internal static void TurnPorts(Host h) => Rotor(h, new BlockPos(512000, 107, 512000), BlockFacing.UP);

        // The station's lever (3 east, 3 north of its origin) pulled until the cabin is in gear: from neutral it gives the gear
        // after the last one, and the gear that leads into the end station the cabin stands at falls back to neutral.
        internal static void GearAway(Host h, RouteRecord route)
        {
            for (int i = 0; i < 2 && Routes(h).GetRoute(route.RouteId).Cabin.Direction == GondolaGearDirection.Neutral; i++)
            {
                h.Execute("use 512003 100 511997");
                h.Tick(2);
            }
        }

        [Fact]
        public void TurnedPowerPortsDriveTheCabinAlongTheRoute()
        {
            var first = Hosts.Start();
            var route = RouteWithCabin(first);
            // The route and its cabin are kept over a restart on the same data folder.
            var h = Host.Start(first.Sapi.DataBasePath);
            // The server ran before the join with the cabin's column unloaded: the cabin travelled virtually and comes back.
            TickUntil(h, () => h.Server.GetEntityById(Routes(h).GetRoute(route.RouteId).Cabin.EntityId) != null);
            route = Routes(h).GetRoute(route.RouteId);
            double start = route.Cabin.DistanceAlongRoute;
            var cabin = h.Server.GetEntityById(route.Cabin.EntityId);
            var before = cabin.Pos.XYZ.Clone();
            TurnPorts(h);
            // Its motion waits until the cabin is handed back from its virtual travel: the lever is pulled again while it stands.
            TickUntil(h, () => { GearAway(h, route); return System.Math.Abs(Routes(h).GetRoute(route.RouteId).Cabin.DistanceAlongRoute - start) > 1; });
            route = Routes(h).GetRoute(route.RouteId);
            Assert.True(route.Cabin.Speed > 0);
            Assert.True(System.Math.Abs(route.Cabin.DistanceAlongRoute - start) > 1);
            Assert.True(cabin.Pos.XYZ.DistanceTo(before) > 1);
        }

        [Fact]
        public void TheClientHearsTheLeverTheStartAndTheStopOfARun()
        {
            var h = Hosts.Start();
            var route = RouteWithCabin(h);
            var heard = new System.Collections.Generic.List<RouteAudioEventType>();
            h.OnClient(() => GondolaCableCarModSystem.For(h.Capi).Network.AudioEventReceivedClient += m => heard.Add(m.EventType));
            TurnPorts(h);
            GearAway(h, route);
            h.Tick(400);
            Assert.Equal(RouteAudioEventType.LeverDetent, heard[0]);
            Assert.Contains(RouteAudioEventType.Start, heard);
            Assert.Equal(RouteAudioEventType.Stop, heard[^1]);
            // The run ends at the other terminal, where the gear falls back to neutral.
            Assert.Equal(GondolaGearDirection.Neutral, Routes(h).GetRoute(route.RouteId).Cabin.Direction);
        }

        [Fact]
        public void LeasedChunkColumnsAreKeptLoadedUntilTheDelayedRelease()
        {
            var h = Hosts.Start();
            var leases = Routes(h).SharedChunkLeases;
            // A column out of the player's view (two columns): the server unloads it unless it is leased.
            var at = new BlockPos(512000, 100, 512200);
            var column = OperationalChunkWindow.AtBlock(at.X, at.Z);
            h.OnServer(() => leases.SetOwnerChunks("cable:test", new[] { column }));
            h.Tick(1);
            Assert.True(leases.IsOwnerReady("cable:test"));
            Assert.NotNull(h.Server.GetChunkAtBlockPos(at));
            h.Tick(1);
            Assert.NotNull(h.Server.GetChunkAtBlockPos(at));
            // Taken again before its delayed release, the column stays kept.
            h.OnServer(() => leases.ReleaseOwner("cable:test", 100));
            h.OnServer(() => leases.SetOwnerChunks("scan:b", new[] { column }));
            h.Tick(6);
            Assert.Equal(1, leases.GetReferenceCount(column));
            Assert.NotNull(h.Server.GetChunkAtBlockPos(at));
            h.OnServer(() => leases.ReleaseOwner("scan:b", 200));
            h.Tick(1);
            Assert.NotNull(h.Server.GetChunkAtBlockPos(at));
            h.Tick(6);
            Assert.Null(h.Server.GetChunkAtBlockPos(at));
            Assert.Equal(0, leases.GetReferenceCount(column));
        }

        [Fact]
        public void ATurnedExtruderDrawsIronIntoCableSpools()
        {
            var h = Hosts.Start();
            // It faces from the player's look (east here), its drive axis runs north-south; a top block joins it.
            h.Execute("place gondolacablecar:cableextruder-north 512006 100 512006");
            Assert.Contains("gondolacablecar:cableextruder-east", h.Execute("look 512006 100 512006"));
            Assert.Contains("[dialog opened] GuiDialogBlockEntityQuern", h.Execute("use 512006 101 512006"));
            h.Execute("hold game:ingot-iron 3");
            h.Execute("inv 512006 100 512006");
            h.Execute("put 0");
            h.Execute("tick 20");
            Assert.DoesNotContain("1: ", h.Execute("inv 512006 100 512006"));
            // A windmill rotor at one end of its drive axis turns it.
            h.Execute("place game:windmillrotor-south 512006 100 512007");
            h.Execute("tick 700");
            // One ingot is left: too few for the next spool, so the extruder waits for input.
            string slots = h.Execute("inv 512006 100 512006");
            Assert.Contains("0: game:ingot-iron x1", slots);
            Assert.Contains("1: gondolacablecar:cablespool x1", slots);
            Assert.Contains("extruder-input", h.OnServer(() => ((BlockEntityCableExtruder)h.Server.BlockAccessor.GetBlockEntity(new BlockPos(512006, 100, 512006))).DialogValues().GetString("status")));
        }

        [Fact]
        public void TheExtrudersWindowTakesIronIntoItsInputSlot()
        {
            var h = Hosts.Start();
            h.Execute("place gondolacablecar:cableextruder-north 512006 100 512006");
            h.Execute("use 512006 100 512006");
            h.Execute("hold game:ingot-iron 3");
            h.Execute("click inputSlot 0");
            h.Execute("tick 2");
            Assert.Contains("0: game:ingot-iron x3", h.Execute("inv 512006 100 512006"));
            Assert.Contains("inputSlot GuiElementItemSlotGrid \"slots 0: game:ingot-iron x3\"", h.Execute("dialog"));
        }

        static ConstructionSiteState Site(Host h) => Assert.Single(GondolaCableCarModSystem.For(h.Sapi).ConstructionSites.Snapshot());

        [Fact]
        public void AStageWithoutItsMortarShowsTheMissingMaterialsOnTheClient()
        {
            var h = Hosts.Start();
            PlaceKit(h, "routeplanner", 0, 8, 3, "small-station");
            h.Execute("hold game:rock-granite 64");
            string output = h.Execute("use 512000 108 512003");
            Assert.Contains("[dialog opened] ConstructionErrorHud", output);
            Assert.Empty(Site(h).Built);
        }

        [Fact]
        public void SneakWithAnEmptyHandUndoesThePaidStageAndGivesItsMaterialsBack()
        {
            var h = Hosts.Start();
            PlaceKit(h, "routeplanner", 0, 8, 3, "small-station");
            h.Execute("craft game:mortar 64");
            h.Execute("hold game:rock-granite 64");
            h.Execute("use 512000 108 512003");
            Assert.Single(Site(h).Built);
            int mortar = h.Player.InventoryManagerNative.Hotbar[1].StackSize;
            // The stones left go into the bag, so the hand is empty.
            h.Execute("inv backpack");
            h.Execute("put 0");
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
            h.Execute("keys shift");
            h.Execute("use 512000 108 512003");
            Assert.Empty(Site(h).Built);
            // The stones paid come back into the player's slots, the mortar joins its stack.
            Assert.Equal(64, h.OnServer(() => SmallSpoolPayment.PlayerSlots(h.Player).Sum(s => s.Itemstack?.Collectible.Code.Path == "rock-granite" ? s.StackSize : 0)));
            Assert.True(h.Player.InventoryManagerNative.Hotbar[1].StackSize > mortar);
        }

        // The native save of returned items runs on the chunk thread's own clock (100 ms between attempts).
        static void TickUntil(Host h, System.Func<bool> done)
        {
            for (int i = 0; i < 400 && !done(); i++) { h.Tick(1); System.Threading.Thread.Sleep(10); }
        }

        [Fact]
        public void ABrokenSmallStationGivesItsMaterialsBackAsItemsInTheWorld()
        {
            var h = Hosts.Start();
            PlaceKit(h, "routeplanner", 0, 8, 3, "small-station");
            h.Execute("craft game:mortar 64");
            h.Execute("hold game:rock-granite 64");
            h.Execute("use 512000 108 512003");
            h.Execute("hold game:rock-granite 64");
            h.Execute("use 512000 108 512003");
            Assert.Equal(2, Site(h).Built.Count);
            h.Execute("break 512000 108 512003");
            TickUntil(h, () => Site(h).Refund?.Phase == ConstructionRefundPhase.Complete);
            Assert.Equal(ConstructionRefundPhase.Complete, Site(h).Refund.Phase);
            var items = h.Server.LoadedEntities.Values.OfType<Vintagestory.API.Common.EntityItem>().ToList();
            Assert.Equal(Site(h).Refund.Batch.Entities.Count, items.Count);
            Assert.Contains(items, i => i.Itemstack.Collectible.Code.Path == "rock-granite");
            Assert.Contains(items, i => i.Itemstack.Collectible.Code.Path == "mortar");
            Assert.Equal(0, h.Server.GetBlock(new BlockPos(512000, 108, 512003)).Id);
        }

        // Two medium-loop towers 20 blocks apart along their track, built at once from creative kits.
        static System.Collections.Generic.List<MediumLoopStructureRecord> MediumTowers(Host h)
        {
            h.Execute("/gamemode creative");
            PlaceKit(h, "kit-medium-loop-tower", 0, 8, 0, "medium-loop-tower");
            ClearSelection(h);
            Tp(h, 512000.5, 110, 512020.5);
            PlaceKit(h, "kit-medium-loop-tower", 0, 8, 20, "medium-loop-tower");
            return GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Snapshot().Circuits.SelectMany(c => c.Structures).OrderBy(t => t.Z).ToList();
        }

        // A spool click on a medium roller: the block of the structure, hit where the roller is, the player standing by it.
        internal static string ClickRoller(Host h, MediumLoopStructureRecord tower, string port)
        {
            var roller = MediumCableInteraction.RollerCenters(tower, port).First();
            Tp(h, roller.X, roller.Y - 1.5, roller.Z + 1);
            return Aim(h, new BlockPos(tower.X, tower.Y, tower.Z), roller);
        }

        // A `use` of the block at pos aimed at a point (its south face, where the player stands), the hit given from the block.
        internal static string Aim(Host h, BlockPos pos, Vec3d point) =>
            h.Execute(System.FormattableString.Invariant($"use {pos.X} {pos.Y} {pos.Z} at south {point.X - pos.X} {point.Y - pos.Y} {point.Z - pos.Z}"));

        [Fact]
        public void ASpoolJoinsTheRollersOfTwoMediumTowersIntoOneLoop()
        {
            var h = Hosts.Start();
            var towers = MediumTowers(h);
            Assert.Equal(2, towers.Count);
            h.Execute("hold gondolacablecar:cablespool 64");
            Assert.Contains("First cable connector selected.", ClickRoller(h, towers[0], "right"));
            ClickRoller(h, towers[1], "right");
            TickUntil(h, () => GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Snapshot().Circuits.Count == 1);
            var loop = Assert.Single(GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Snapshot().Circuits);
            Assert.Equal(2, loop.Structures.Count);
            var cable = Assert.Single(loop.Cables);
            Assert.Equal(new[] { "right", "right" }, new[] { cable.PortA, cable.PortB });
        }

        [Fact]
        public void AMediumCableAcrossTheTrackIsRefusedAtTheRoller()
        {
            var h = Hosts.Start();
            var towers = MediumTowers(h);
            h.Execute("hold gondolacablecar:cablespool 64");
            ClickRoller(h, towers[0], "right");
            Assert.Contains("The cable does not align with the roller.", ClickRoller(h, towers[1], "left"));
            Assert.Equal(2, GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Snapshot().Circuits.Count);
        }

        [Fact]
        public void ABlockInTheMediumCorridorIsPreviewedAndHoldsTheCableBack()
        {
            var h = Hosts.Start();
            var towers = MediumTowers(h);
            // A block where the cabins hang below the cable, halfway between the towers.
            h.Execute("place game:rock-granite 512004 115 512010");
            SmallCablePreviewMessage preview = null;
            h.OnClient(() => GondolaCableCarModSystem.For(h.Capi).MediumNetwork.PreviewReceived += m => preview = m);
            h.Execute("hold gondolacablecar:cablespool 64");
            ClickRoller(h, towers[0], "right");
            ClickRoller(h, towers[1], "right");
            int start = h.Output.Count;
            TickUntil(h, () => preview?.Status == 3);
            Assert.Equal(3, preview.Status);
            var obstacle = Assert.Single(preview.Obstacles);
            Assert.Equal((512004, 115, 512010), (obstacle.X, obstacle.Y, obstacle.Z));
            Assert.Contains("Clear the highlighted corridor", h.OutputSince(start));
            Assert.Equal(2, GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Snapshot().Circuits.Count);
        }

        [Fact]
        public void BreakingACabledMediumTowerDismantlesItAndCutsItsCable()
        {
            var h = Hosts.Start();
            var towers = MediumTowers(h);
            h.Execute("hold gondolacablecar:cablespool 64");
            ClickRoller(h, towers[0], "right");
            ClickRoller(h, towers[1], "right");
            TickUntil(h, () => GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Snapshot().Circuits.Count == 1);
            Tp(h, 512000.5, 110, 512001.5);
            int start = h.Output.Count;
            h.Execute("break 512000 108 512000");
            var sites = GondolaCableCarModSystem.For(h.Sapi).ConstructionSites;
            TickUntil(h, () => sites.ReturnDurablyComplete(towers[0].Id));
            for (int i = 0; i < 10; i++) { h.Tick(1); System.Threading.Thread.Sleep(30); }
            var loop = Assert.Single(GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Snapshot().Circuits);
            Assert.Equal(towers[1].Id, Assert.Single(loop.Structures).Id);
            Assert.Empty(loop.Cables);
            Assert.Equal(0, h.Server.GetBlock(new BlockPos(512000, 108, 512000)).Id);
            Assert.Equal(ConstructionRefundPhase.Complete, sites.Find(towers[0].Id).Refund.Phase);
            Assert.DoesNotContain("Error", h.OutputSince(start));
        }

        [Fact]
        public void ACabinCrossesUnloadedLandVirtuallyAndComesBackWhenItLoads()
        {
            var h = Hosts.Start();
            PlaceKit(h, "kit-station", 0, 0, 0);
            ClearSelection(h);
            Tp(h, 512000.5, 110, 512048.5);
            PlaceKit(h, "kit-station", 0, 0, 48);
            Tp(h, 512000.5, 110, 512000.5);
            h.Execute("/gamemode creative");
            h.Execute("hold gondolacablecar:cablespool");
            h.Execute("use 512000 100 512000");
            Tp(h, 512000.5, 110, 512048.5);
            h.Execute("use 512000 100 512048");
            Tp(h, 512000.5, 110, 512000.5);
            h.Execute("hold gondolacablecar:gondola-cabin");
            h.Execute("use 512000 100 512000");
            var route = Assert.Single(Routes(h).Routes);
            long cabin = route.Cabin.EntityId;
            // The player steps back out of view (2 chunks) of the far half of the route (column z 512032..512063): it unloads.
            Tp(h, 512000.5, 110, 511950.5);
            h.Tick(1);
            Assert.Null(h.Server.GetChunkAtBlockPos(new BlockPos(512000, 100, 512048)));
            TurnPorts(h);
            GearAway(h, route);
            TickUntil(h, () => h.Server.GetEntityById(cabin) == null);
            double left = Routes(h).GetRoute(route.RouteId).Cabin.DistanceAlongRoute;
            Assert.Contains($"[host] no entity {cabin}", h.Execute($"entity {cabin}"));
            // Without its entity the cabin still travels along the route.
            TickUntil(h, () => System.Math.Abs(Routes(h).GetRoute(route.RouteId).Cabin.DistanceAlongRoute - left) > 5);
            Assert.True(System.Math.Abs(Routes(h).GetRoute(route.RouteId).Cabin.DistanceAlongRoute - left) > 5);
            Assert.Contains($"[host] no entity {cabin}", h.Execute($"entity {cabin}"));
            // The player comes near the far station: its column loads and the cabin is back.
            Tp(h, 512000.5, 110, 512048.5);
            TickUntil(h, () => h.Server.GetEntityById(cabin) != null);
            Assert.Contains("gondolacablecar:cabin-universal at ", h.Execute($"entity {cabin}"));
            TickUntil(h, () => Routes(h).GetRoute(route.RouteId).Cabin.Direction == GondolaGearDirection.Neutral);
            Assert.Equal(0, Routes(h).GetRoute(route.RouteId).Cabin.Speed);
        }

        [Fact]
        public void ACabinAskedToStopAtTheMiddleStationWaitsThereOnItsWay()
        {
            var h = Hosts.Start();
            PlaceKit(h, "kit-station", 0, 0, 0);
            foreach (int z in new[] { 24, 48 })
            {
                ClearSelection(h);
                Tp(h, 512000.5, 110, 512000.5 + z);
                PlaceKit(h, "kit-station", 0, 0, z);
            }
            h.Execute("/gamemode creative");
            h.Execute("hold gondolacablecar:cablespool");
            foreach (var (a, b) in new[] { (0, 24), (24, 48) })
            {
                Tp(h, 512000.5, 110, 512000.5 + a);
                h.Execute($"use 512000 100 {512000 + a}");
                Tp(h, 512000.5, 110, 512000.5 + b);
                h.Execute($"use 512000 100 {512000 + b}");
            }
            Tp(h, 512000.5, 110, 512000.5);
            h.Execute("hold gondolacablecar:gondola-cabin");
            h.Execute("use 512000 100 512000");
            var route = Assert.Single(Routes(h).Routes);
            Assert.Equal(GondolaRouteValidity.Valid, route.Validity);
            var middle = route.Nodes.Single(n => n.Z == 512024);
            TurnPorts(h);
            h.OnClient(() => GondolaCableCarModSystem.For(h.Capi).Network.SendControl(new RouteControlMessage { RouteId = route.RouteId, NodeId = middle.NodeId, Command = (int)RouteControlCommand.RequestNextStop }));
            h.Pump();
            GearAway(h, route);
            TickUntil(h, () => Routes(h).GetRoute(route.RouteId).Cabin.LastDockedNodeId == middle.NodeId);
            var cabin = Routes(h).GetRoute(route.RouteId).Cabin;
            Assert.Equal(middle.NodeId, cabin.LastDockedNodeId);
            Assert.True(cabin.DwellSecondsRemaining > 0);
            Assert.Empty(cabin.RequestedStopNodeIds);
            // After the stop (15 s) the gear still holds: the cabin goes on to the far terminal.
            h.Tick(300);
            TickUntil(h, () => Routes(h).GetRoute(route.RouteId).Cabin.Direction == GondolaGearDirection.Neutral);
            Assert.NotEqual(middle.NodeId, Routes(h).GetRoute(route.RouteId).Cabin.LastDockedNodeId);
        }

        // A ceiling station (its kit's two clicks) against the underside of the granite at 512000 107 512000.
        internal static void PlaceCeilingStation(Host h)
        {
            h.Execute("hold gondolacablecar:kit-station-ceiling");
            h.Execute("tick");
            h.Execute("use 512000 107 512000 at down 0.5 0 0.5");
            h.Execute("tick 3");
            h.Execute("use 512000 107 512000 at down 0.5 0 0.5");
        }

        [Fact]
        public void ACeilingStationControlIsAPowerPortOfItsStation()
        {
            var h = Hosts.Start();
            for (int x = -2; x <= 2; x++) for (int z = -2; z <= 2; z++) h.Execute($"place game:rock-granite {512000 + x} 107 {512000 + z}");
            PlaceCeilingStation(h);
            var station = Assert.Single(Assert.Single(Routes(h).Routes).Nodes);
            string output = PlaceKit(h, "kit-stationcontrol", 3, 4, 0);
            Assert.DoesNotContain("Error", output);
            var control = Assert.Single(h.Server.BlockEntities.Values.OfType<BlockEntityCeilingStationControl>().ToList());
            Assert.Equal(station.NodeId, control.NodeId);
            Rotor(h, control.Pos, BlockFacing.DOWN);
            h.Tick(4);
            var sample = Assert.Single(Routes(h).GetNode(control.RouteId, station.NodeId).Power.PortSamples, p => p.Key == control.Pos.ToString());
            Assert.Equal(control.GetBehavior<BEBehaviorMPConsumer>().Network.networkId, sample.NetworkId);
        }

        // Rules the transport jobs rest on.

        static OrderedRoutePath TwoStations(double length)
        {
            RouteNodeRecord Node(string id, int z) => new() { NodeId = id, Kind = GondolaNodeKind.Station, X = 0, Y = 64, Z = z, CableAnchorY = 72 };
            var route = new RouteRecord { RouteId = "r" };
            route.Nodes.Add(Node("a", 0));
            route.Nodes.Add(Node("b", (int)length));
            route.Edges.Add(new RouteEdgeRecord { NodeAId = "a", NodeBId = "b", ApproximateLength = length, HorizontalLength = length });
            Assert.True(RouteTopology.TryBuildOrderedPath(route, new GondolaCableCarConfig(), out var path, out _, out _));
            return path;
        }

        [Fact]
        public void TooLittleDriveOrTheParkingLatchHoldsTheCabinAndATerminalEndsTheRunInNeutral()
        {
            var config = new GondolaCableCarConfig();
            var path = TwoStations(30);
            var weak = new CabinRouteState { Exists = true, Direction = GondolaGearDirection.Forward };
            GondolaCabinSimulation.Advance(weak, path, config, config.MinimumDriveContribution / 2, 0.25f, 0);
            Assert.Equal(0, weak.Speed);
            var latched = new CabinRouteState { Exists = true, Direction = GondolaGearDirection.Forward, ParkingLatch = true };
            GondolaCabinSimulation.Advance(latched, path, config, 10, 0.25f, 0);
            Assert.Equal(0, latched.Speed);
            var arriving = new CabinRouteState { Exists = true, Direction = GondolaGearDirection.Forward, DistanceAlongRoute = path.TotalLength - 0.01, Speed = 0.2 };
            var step = GondolaCabinSimulation.Advance(arriving, path, config, 10, 0.25f, 0);
            Assert.True(step.BroadcastStop);
            Assert.Equal(path.TotalLength, arriving.DistanceAlongRoute);
            Assert.Equal(GondolaGearDirection.Neutral, arriving.Direction);
            Assert.Equal(0, arriving.DwellSecondsRemaining);
        }

        [Fact]
        public void AStationDrawsItsStrongestPortAndADrivingSampleOutlastsAnIdleOne()
        {
            var power = new StationPowerCache();
            Assert.True(power.SampleDrivePort("a", true, true, 1, 1, 2, true, 0));
            Assert.True(power.SampleDrivePort("b", true, true, 2, 1, 5, true, 0));
            Assert.Equal(5, power.Contribution);
            Assert.Equal(2, power.MechanicalNetworkId);
            // An idle reading of the same turning network does not replace the loaded one.
            Assert.False(power.SampleDrivePort("b", true, true, 2, 1, 0.1f, false, 10));
            Assert.Equal(5, power.Contribution);
            // A port on a network still loading gives no reading; a disconnected one draws nothing.
            Assert.False(power.SampleDrivePort("a", true, false, 1, 1, 9, true, 20));
            power.SampleDrivePort("b", false, true, 0, 0, 5, true, 30);
            Assert.Equal(2, power.Contribution);
        }

        [Fact]
        public void AReturnIsConfirmedOnlyAtThePhaseItWasSavedAt()
        {
            var site = new ConstructionSiteState { SiteId = "s", Refund = new ConstructionRefundState { OperationId = System.Guid.NewGuid().ToString("N"), Phase = ConstructionRefundPhase.Prepared } };
            var authority = new ConstructionReturnAuthority();
            authority.Accept(new ConstructionReturnCheckpoint { WorldId = "host-world", Site = site }, _ => false);
            Assert.True(authority.Confirms(site));
            site.Refund.Phase = ConstructionRefundPhase.Delivered;
            Assert.False(authority.Confirms(site));
        }
    }
}
