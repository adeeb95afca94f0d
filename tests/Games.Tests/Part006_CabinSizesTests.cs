using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Xunit;

namespace Games.Tests
{
    // 006's cabins of each size lifted, picked up and ridden, through the host (the player stands at 512000 110 512000).
    public class Part006_CabinSizesTests
    {
        // A right click on the entity with the held item, from the host (the held item gets the click first).
        internal static void UseHeldOn(Host h, Entity e) => h.Execute("interact " + e.EntityId);

        // The virtual transport's saves run on the chunk thread's own clock (100 ms between attempts, 1 s between retries).
        internal static void TickUntil(Host h, System.Func<bool> done)
        {
            for (int i = 0; i < 600 && !done(); i++) { h.Tick(1); System.Threading.Thread.Sleep(10); }
        }

        [Fact]
        public void TheLiftingToolTakesASmallCabinOffItsCircuitIntoTheInventory()
        {
            var h = Hosts.Start();
            var circuit = Part006_CabinTests.SmallCircuit(h);
            h.Execute("hold gondolacablecar:gondola-cabin-small-rustic");
            h.Execute("use 512000 100 512000");
            h.Tick(20);
            var cabin = Assert.Single(h.Server.LoadedEntities.Values.OfType<EntitySmallGondolaCabin>());
            Assert.Equal("cabin-small-rustic", cabin.Code.Path);
            h.Execute("hold gondolacablecar:liftingtool");
            UseHeldOn(h, cabin);
            TickUntil(h, () => GondolaCableCarModSystem.For(h.Sapi).SmallCircuits.Find(circuit.CircuitId).Cabins.Count == 0);
            Assert.Empty(GondolaCableCarModSystem.For(h.Sapi).SmallCircuits.Find(circuit.CircuitId).Cabins);
            Assert.Null(h.Server.GetEntityById(cabin.EntityId));
            // The cabin comes back as its kit, picked into a free backpack slot; the pickup stamp is gone and the tool paid the small cabin's 5.
            Assert.DoesNotContain(h.Server.LoadedEntities.Values.OfType<EntityItem>(), e => e.Itemstack.Collectible.Code.Path == "gondola-cabin-small-rustic");
            var bag = Assert.Single(SmallSpoolPayment.PlayerSlots(h.Player), s => s is ItemSlotBackpack && !s.Empty);
            Assert.Equal("gondola-cabin-small-rustic", bag.Itemstack.Collectible.Code.Path);
            Assert.Null(bag.Itemstack.Attributes.GetTreeAttribute(CabinPickupDelivery.Attribute));
            Assert.Equal(200 - 5, CabinPickupDelivery.Remaining(h.Player.InventoryManager.ActiveHotbarSlot.Itemstack));
        }

        [Fact]
        public void ASmallCabinsDoorTogglesAndASeatInItsLowerSlotSeatsTheRider()
        {
            var h = Hosts.Start();
            Part006_CabinTests.SmallCircuit(h);
            h.Execute("hold gondolacablecar:gondola-cabin-small");
            h.Execute("use 512000 100 512000");
            h.Tick(20);
            var cabin = Assert.Single(h.Server.LoadedEntities.Values.OfType<EntitySmallGondolaCabin>());
            // Its boxes are its shape's points: 1 small-lower-ap, 2 small-upper-ap, 3 small-seat-ap, 4 and 5 the doors.
            h.Execute($"interact {cabin.EntityId} 4");
            h.Tick(2);
            Assert.False(h.OnServer(() => cabin.WatchedAttributes.GetBool("smallLeftDoorOpen", true)));
            h.Execute("hold gondolacablecar:gondola-seat-oak");
            h.Execute("keys ctrl");
            h.Execute($"interact {cabin.EntityId} 1");
            h.Execute("keys");
            h.Tick(2);
            h.Execute($"interact {cabin.EntityId} 3");
            Assert.Equal("attachableseat-0", h.OnServer(() => h.Player.Entity.MountedOn?.SeatId));
        }

        [Fact]
        public void ARiderStandingOnTheRouteCabinsFloorIsCarriedAlongAsItMoves()
        {
            var h = Hosts.Start();
            var route = Part006_TransportTests.RouteWithCabin(h);
            var cabin = h.Client.GetEntityById(route.Cabin.EntityId);
            var rider = h.ClientPlayer.Entity;
            // One step of the client player's physics (the game runs it each frame on the client).
            var physics = new Vintagestory.GameContent.EntityBehaviorPlayerPhysics(rider);
            void Step() => h.OnClient(() => physics.SimPhysics(1 / 60f, rider.Pos));
            h.Tick(3);
            h.OnClient(() => rider.Pos.SetPos(cabin.Pos.X, cabin.Pos.Y + GondolaStandingPlatformRuntime.FloorHeight, cabin.Pos.Z));
            Step();
            var start = cabin.Pos.XYZ;
            var offset = rider.Pos.XYZ.SubCopy(start);
            Part006_TransportTests.TurnPorts(h);
            Part006_TransportTests.GearAway(h, route);
            for (int i = 0; i < 30; i++) { h.Tick(); Step(); }
            // The client's cabin follows the server's along the route; the rider keeps his place on its floor.
            Assert.True(cabin.Pos.XYZ.DistanceTo(start) > 0.3);
            Assert.True(rider.Pos.XYZ.SubCopy(cabin.Pos.XYZ).DistanceTo(offset) < 0.05);
        }

        static int Cables(Host h) => GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Snapshot().Circuits.Sum(c => c.Cables.Count(k => !k.BuiltIn));
        // Two medium-loop stations 40 apart along z, each with its turnaround behind and its entry in front (creative kits),
        // the entries' rollers joined left to left and right to right.
        static MediumCircuitRecord MediumLoop(Host h)
        {
            h.Execute("/gamemode creative");
            foreach (var (z, turn, entry) in new[] { (0, -13, 10), (40, 53, 30) })
            {
                Part006_TransportTests.ClearSelection(h);
                Part006_TransportTests.Tp(h, 512000.5, 110, 512000.5 + z);
                Part006_TransportTests.PlaceKit(h, "kit-medium-loop-station", 0, 8, z, "medium-loop-station");
                foreach (var (kit, at) in new[] { ("turnaround", turn), ("entry", entry) })
                {
                    Part006_TransportTests.Tp(h, 512000.5, 110, 512000.5 + at);
                    Part006_TransportTests.PlaceKit(h, "kit-medium-loop-" + kit, 0, 8, at, "medium-loop-" + kit);
                }
            }
            var entries = GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Snapshot().Circuits.SelectMany(c => c.Structures).Where(s => s.Kind == MediumLoopStructureKind.Entry).OrderBy(s => s.Z).ToArray();
            Assert.Equal(2, entries.Length);
            h.Execute("hold gondolacablecar:cablespool");
            foreach (var lane in new[] { "left", "right" })
            {
                int cables = Cables(h);
                Part006_TransportTests.ClickRoller(h, entries[0], lane);
                Part006_TransportTests.ClickRoller(h, entries[1], lane);
                TickUntil(h, () => Cables(h) > cables);
            }
            return Assert.Single(GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Snapshot().Circuits);
        }

        [Fact]
        public void ACabinKitUsedOnAMediumLoopStationPutsItsCabinOnTheLoop()
        {
            var h = Hosts.Start();
            var loop = MediumLoop(h);
            var station = loop.Structures.First(s => MediumLoopGeometry.IsStation(s.Kind));
            Part006_TransportTests.Tp(h, station.X + 0.5, station.Y + 1, station.Z + 2.5);
            h.Execute("hold gondolacablecar:gondola-cabin-luxury");
            h.Execute($"use {station.X} {station.Y} {station.Z}");
            TickUntil(h, () => GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Find(loop.CircuitId).Cabins.Count > 0);
            Assert.Equal("luxury", Assert.Single(GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Find(loop.CircuitId).Cabins).Variant);
        }

        [Fact]
        public void AMediumLoopTurnedAtItsStationsSidePortsRunsItsCabinFromTheCabinsLever()
        {
            var h = Hosts.Start();
            var loop = MediumLoop(h);
            var station = loop.Structures.First(s => MediumLoopGeometry.IsStation(s.Kind));
            Part006_TransportTests.Tp(h, station.X + 0.5, station.Y + 1, station.Z + 2.5);
            h.Execute("hold gondolacablecar:gondola-cabin");
            h.Execute($"use {station.X} {station.Y} {station.Z}");
            TickUntil(h, () => h.Server.LoadedEntities.Values.OfType<EntityGondolaCabin>().FirstOrDefault() is { } c && !VirtualTransportInteractionLocks.IsLocked(c));
            var cabin = h.Server.LoadedEntities.Values.OfType<EntityGondolaCabin>().First();
            // Each station's power ports stand 8 blocks out along the track; a rotor against each turns them.
            Assert.Contains("medium-loop-power-north", h.Execute("look 512000 108 511992"));
            foreach (var z in new[] { 511991, 512031 }) h.Execute($"place game:windmillrotor-north 512000 108 {z}");
            foreach (var z in new[] { 512009, 512049 }) h.Execute($"place game:windmillrotor-south 512000 108 {z}");
            h.Tick(20);
            var start = cabin.Pos.XYZ;
            Part006_TransportTests.Tp(h, cabin.Pos.X + 1.5, cabin.Pos.Y, cabin.Pos.Z);
            Part006_RideTests.ClickBox(h, cabin, "leverAP");
            h.Tick(100);
            Assert.True(cabin.Pos.XYZ.DistanceTo(start) > 3);
            Part006_RideTests.ClickBox(h, cabin, "leverAP");
            h.Tick(100);
            Assert.Equal(0, GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Find(loop.CircuitId).Speed);
        }
    }
}
