using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Xunit;

namespace Games.Tests
{
    // 006 through the host: riding and lifting a large cabin, the universal cabin's seats, doors and plaques, large dismantling,
    // the saved state, anvil smithing in the large cabin.
    public class Part006_RideTests
    {
        // The first large station side power port, turned by a windmill rotor beside it.
        static void TurnSidePorts(Host h)
        {
            var port = h.OnServer(() => h.Server.BlockEntities.Values.OfType<BlockEntityLargeSingleSidePower>().First());
            Part006_TransportTests.Rotor(h, port.Pos, BlockFacing.FromCode(port.Block.Variant["port"]));
        }

        [Fact]
        public void TurnedSidePortsAndTheCaptainsLeverCarryALargeCabinWithItsSeatedRider()
        {
            var h = Hosts.Start();
            var cabin = Part006_LargeSystemTests.RouteWithCabin(h);
            var client = (EntityLargeGondolaCabin)h.Client.GetEntityById(cabin.EntityId);
            // A chair placed in the cabin (a shift-click on its cell), the gear set by the captain's lever, then the player seated.
            var cell = LargeHouseLayout.PlacementCells().First();
            var point = cabin.WorkplacePosition(cell);
            Part006_TransportTests.Tp(h, point.X + 1.2, point.Y + 0.01, point.Z);
            var chair = Part006_WorkshopTests.Place(h, cabin, cell, "game:chair-plain");
            Assert.NotNull(chair);
            Assert.DoesNotContain("[error large-control]", Part006_LargeSystemTests.PullLever(h, cabin));
            Part006_TransportTests.Tp(h, point.X + 1.2, point.Y + 0.01, point.Z);
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            Assert.IsType<LargeFurnitureSeat>(h.Player.Entity.MountedOn);
            var before = cabin.Pos.XYZ.Clone();
            var rider = h.Player.Entity.Pos.XYZ.Clone();
            double start = Part006_LargeSystemTests.Routes(h)[0].Cabin.DistanceAlongRoute;
            // Without power the cabin stays; the turned side ports drive it along the route.
            h.Tick(20);
            Assert.Equal(start, Part006_LargeSystemTests.Routes(h)[0].Cabin.DistanceAlongRoute);
            TurnSidePorts(h);
            h.Tick(200);
            double moved = Part006_LargeSystemTests.Routes(h)[0].Cabin.DistanceAlongRoute;
            Assert.True(System.Math.Abs(moved - start) > 1);
            Assert.True(cabin.Pos.XYZ.DistanceTo(before) > 1);
            Assert.IsType<LargeFurnitureSeat>(h.Player.Entity.MountedOn);
            Assert.True(h.Player.Entity.Pos.XYZ.DistanceTo(rider) > 1);
        }

        [Fact]
        public void ALargeControlBuiltAtAStationAndTurnedDrivesTheRoute()
        {
            var h = Hosts.Start();
            var cabin = Part006_LargeSystemTests.RouteWithCabin(h);
            var route = Part006_LargeSystemTests.Routes(h)[0];
            var station = route.Nodes.Single(n => n.Id == route.Cabin.LastDockedNodeId);
            // The station selected with the planner (a click on its structure block); its profile large-single-control chosen in
            // its menu and placed at a control spot.
            Part006_TransportTests.Tp(h, station.X + 5.5, station.Y + 1, station.Z + 2.5);
            h.Execute("hold gondolacablecar:routeplanner");
            Assert.Contains("Selected ", h.Execute($"use {station.X + 5} {station.Y} {station.Z}"));
            var at = LargeSingleControls.Positions(station)[0];
            Part006_TransportTests.Tp(h, at.X + 0.5, at.Y, at.Z + 1.5);
            Part006_TransportTests.PlaceKit(h, "routeplanner", at.X - 512000, at.Y - 100, at.Z - 512000, "large-single-control");
            var site = GondolaCableCarModSystem.For(h.Sapi).ConstructionSites.Snapshot().Last();
            Assert.Equal("large-single-control", site.ProfileCode);
            // Its three stages: an axle, a plank block, a copper rod; the last completes it into the control block.
            foreach (var code in new[] { "game:woodenaxle-ud", "game:planks-oak-ud", "game:rod-copper" })
            {
                h.Execute("hold " + code);
                h.Execute($"use {site.X} {site.Y} {site.Z}");
            }
            var control = h.OnServer(() => h.Server.BlockAccessor.GetBlockEntity(new BlockPos(site.X, site.Y, site.Z)) as BlockEntityLargeSingleControl);
            Assert.NotNull(control);
            // The completion is confirmed on the chunk thread's clock; then the station holds its control.
            for (int i = 0; i < 400 && Part006_LargeSystemTests.Routes(h)[0].Nodes.Single(n => n.Id == station.Id).Controls.Count == 0; i++) { h.Tick(1); System.Threading.Thread.Sleep(5); }
            Assert.Single(Part006_LargeSystemTests.Routes(h)[0].Nodes.Single(n => n.Id == station.Id).Controls);
            // Turned, with the gear set, the control alone drives the cabin along the route.
            Assert.DoesNotContain("[error large-control]", Part006_LargeSystemTests.PullLever(h, cabin));
            double start = Part006_LargeSystemTests.Routes(h)[0].Cabin.DistanceAlongRoute;
            Part006_TransportTests.Rotor(h, control.Pos, BlockFacing.DOWN);
            h.Tick(200);
            Assert.True(System.Math.Abs(Part006_LargeSystemTests.Routes(h)[0].Cabin.DistanceAlongRoute - start) > 1);
        }

        [Fact]
        public void ALargeCabinStoppedAtAnEntryIsLiftedOffItsRouteIntoTheInventory()
        {
            var h = Hosts.Start();
            var cabin = Part006_LargeSystemTests.RouteWithCabin(h);
            // At its station (a terminal of the route, not a boarding stop) the lifting tool is refused.
            Part006_TransportTests.Tp(h, cabin.Pos.X, cabin.Pos.Y + 1, cabin.Pos.Z - 4);
            h.Execute("hold gondolacablecar:liftingtool");
            int st = h.Output.Count;
            Part006_CabinSizesTests.UseHeldOn(h, cabin);
            h.Pump();
            Assert.Contains("gondola-lifting", h.OutputSince(st));
            // Driven towards the far station, the gear is put in neutral at the first entry, where the cabin stops.
            var route = Part006_LargeSystemTests.Routes(h)[0];
            Assert.True(LargeSingleTopology.TryPath(route, GondolaCableCarModSystem.For(h.Sapi).Config, out var path, out _, out _));
            double start = route.Cabin.DistanceAlongRoute;
            TurnSidePorts(h);
            h.Execute("hold game:plank-oak");
            Part006_LargeSystemTests.PullLever(h, cabin);
            h.Tick(20);
            // The next entry ahead (a boarding stop: the path's Station kind).
            int sign = System.Math.Sign(Part006_LargeSystemTests.Routes(h)[0].Cabin.DistanceAlongRoute - start);
            double entry = Enumerable.Range(0, path.OrderedNodes.Count).Where(i => path.OrderedNodes[i].Kind == GondolaNodeKind.Station)
                .Select(i => path.CumulativeNodeDistances[i]).OrderBy(d => sign * (d - start)).First(d => sign * (d - start) > 0);
            for (int i = 0; i < 600; i++)
            {
                h.Tick(1);
                var c = Part006_LargeSystemTests.Routes(h)[0].Cabin;
                if (System.Math.Abs(entry - c.DistanceAlongRoute) <= 0.5) break;
            }
            var lever = Part006_LargeSystemTests.PullLever(h, cabin);
            for (int i = 0; i < 400 && Part006_LargeSystemTests.Routes(h)[0].Cabin.Speed > 0; i++) h.Tick(1);
            route = Part006_LargeSystemTests.Routes(h)[0];
            Assert.True(GondolaGearDirection.Neutral == route.Cabin.Direction, lever + " " + route.Cabin.DistanceAlongRoute + " " + entry);
            Assert.InRange(route.Cabin.DistanceAlongRoute, entry - GondolaLiftingRules.BoardingHalfLength, entry + GondolaLiftingRules.BoardingHalfLength);
            // The player steps out beside the house and lifts it: the house leaves the route and comes back as its kit.
            var beside = LargeHousePicking.ToWorld(new Vec3d(0, 0, -4.5), cabin.Pos.XYZ, cabin.Pos.Yaw);
            Part006_TransportTests.Tp(h, beside.X, beside.Y, beside.Z);
            h.Execute("hold gondolacablecar:liftingtool");
            st = h.Output.Count;
            Part006_CabinSizesTests.UseHeldOn(h, cabin);
            h.Pump();
            var lifted = h.OutputSince(st);
            Assert.False(lifted.Contains("gondola-lifting"), lifted);
            Part006_CabinSizesTests.TickUntil(h, () => !Part006_LargeSystemTests.Routes(h)[0].Cabin.Exists);
            Assert.False(Part006_LargeSystemTests.Routes(h)[0].Cabin.Exists);
            Assert.Null(h.Server.GetEntityById(cabin.EntityId));
            Part006_CabinSizesTests.TickUntil(h, () => SmallSpoolPayment.PlayerSlots(h.Player).Any(s => s.Itemstack?.Collectible.Code.Path == "large-gondola-cabin"));
            Assert.Contains(SmallSpoolPayment.PlayerSlots(h.Player), s => s.Itemstack?.Collectible.Code.Path == "large-gondola-cabin");
        }

        [Fact]
        public void SmallCircuitsMediumLoopsLargeRoutesAndConstructionSitesAreSavedUnderTheirKeysAndReloaded()
        {
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            var h = Host.Start(data);
            Part006_CabinTests.SmallCircuit(h, false);
            h.Execute("/gamemode creative");
            Part006_TransportTests.ClearSelection(h);
            Part006_TransportTests.Tp(h, 512000.5, 110, 512040.5);
            Part006_TransportTests.PlaceKit(h, "kit-medium-loop-tower", 0, 8, 40, "medium-loop-tower");
            h.Execute("/gamemode survival");
            Part006_LargeSystemTests.Build(h, "large-single-roofed-station", 80, true);
            var mod = GondolaCableCarModSystem.For(h.Sapi);
            int small = mod.SmallCircuits.Records.Count(), medium = mod.MediumCircuits.Snapshot().Circuits.Count, sites = mod.ConstructionSites.Snapshot().Length;
            Assert.True(small > 0 && medium > 0 && sites > 0);
            h.Stop();
            foreach (var key in new[] { "gondolacablecar:small-circuits", "gondolacablecar-medium-circuits-v1", "gondolacablecar:large-single-routes", "gondolacablecar:construction-sites-v1" })
                Assert.True(h.Server.SaveGameNative.GetData(key) != null, key);
            var again = GondolaCableCarModSystem.For(Host.Start(data).Sapi);
            Assert.Equal(small, again.SmallCircuits.Records.Count());
            Assert.Equal(medium, again.MediumCircuits.Snapshot().Circuits.Count);
            Assert.Equal(sites, again.ConstructionSites.Snapshot().Length);
            Assert.Single(again.LargeWorld.Store.Snapshot());
        }

        [Fact]
        public void BreakingACabledLargeStationDismantlesItWithItsEntry()
        {
            var h = Hosts.Start();
            var (a, b) = Part006_LargeSystemTests.LargeRoute(h);
            var route = Part006_LargeSystemTests.Routes(h)[0];
            var station = route.Nodes.Single(n => n.Id == a.StationId);
            // The player beside the station's structure block breaks it.
            Part006_TransportTests.Tp(h, station.X + 5.5, station.Y + 1, station.Z + 2.5);
            h.Execute($"break {station.X + 5} {station.Y} {station.Z}");
            Part006_CabinSizesTests.TickUntil(h, () => Part006_LargeSystemTests.Routes(h).SelectMany(r => r.Nodes).All(n => n.Id != station.Id));
            var nodes = Part006_LargeSystemTests.Routes(h).SelectMany(r => r.Nodes).ToArray();
            Assert.DoesNotContain(nodes, n => n.Id == station.Id || n.Id == a.Id);
            Assert.Contains(nodes, n => n.Id == b.Id);
        }

        // A universal cabin with the held item put on an attachment point's box by a ctrl-click.
        internal static Entity CabinWith(Host h, string item, string box)
        {
            var cabin = h.Spawn("gondolacablecar:cabin-universal", new Vec3d(512002.5, 110, 512002.5));
            Attach(h, cabin, item, box);
            return cabin;
        }

        // The item held put on the cabin's box (ctrl and a click on it).
        internal static void Attach(Host h, Entity cabin, string item, string box)
        {
            h.Execute("hold " + item);
            h.Execute("keys ctrl");
            ClickBox(h, cabin, box);
            h.Execute("keys");
            h.Tick(2);
        }

        // A click on one of the universal cabin's selection boxes (its shape's attachment point of that code).
        internal static string ClickBox(Host h, Entity cabin, string code)
        {
            int index = h.OnServer(() => System.Array.FindIndex(cabin.GetBehavior<EntityBehaviorGondolaSelectionBoxes>().selectionBoxes, b => b.AttachPoint?.Code == code)) + 1;
            Assert.True(index > 0, code);
            return h.Execute($"interact {cabin.EntityId} {index}");
        }

        [Fact]
        public void AClickOnTheUniversalCabinsDoorBoxOpensAndClosesThatDoor()
        {
            var h = Hosts.Start();
            var cabin = h.Spawn("gondolacablecar:cabin-universal", new Vec3d(512002.5, 110, 512002.5));
            bool Open(string attribute) => h.OnServer(() => cabin.WatchedAttributes.GetBool(attribute, true));
            Assert.True(Open(EntityGondolaCabin.LeftDoorOpenAttribute));
            ClickBox(h, cabin, "leftDoorAP");
            Assert.False(Open(EntityGondolaCabin.LeftDoorOpenAttribute));
            Assert.True(Open(EntityGondolaCabin.RightDoorOpenAttribute));
            ClickBox(h, cabin, "leftDoorAP");
            Assert.True(Open(EntityGondolaCabin.LeftDoorOpenAttribute));
            // The right door's box toggles the right door.
            ClickBox(h, cabin, "rightDoorAP");
            Assert.False(Open(EntityGondolaCabin.RightDoorOpenAttribute));
        }
    }
}
