using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Games.Tests
{
    // 006 through the host: the universal cabin's seats (a seat item attached to a bay's lower point, then mounted) and radios.
    public class Part006_SeatTests
    {
        // A universal cabin with an oak seat put on its front-left bay (held seat, ctrl, a click on the bay's lower point).
        static Entity CabinWithSeat(Host h) => Part006_RideTests.CabinWith(h, "gondolacablecar:gondola-seat-oak", "front-left-lower-ap");

        [Fact]
        public void ASeatPutOnAUniversalCabinsBayIsMountedFromItsSeatBox()
        {
            var h = Hosts.Start();
            var cabin = CabinWithSeat(h);
            Assert.Equal("gondola-seat-oak", h.OnServer(() => GondolaCabinModules.Inventory((EntityGondolaCabin)cabin)[0].Itemstack?.Collectible.Code.Path));
            Assert.True(h.OnServer(() => h.Player.InventoryManager.ActiveHotbarSlot.Empty));
            // The client's seat follows the server's seat data with the bay's own seat config (the seat sync guard).
            var clientSeat = h.OnClient(() => h.Client.GetEntityById(cabin.EntityId).GetBehavior<EntityBehaviorSeatable>().Seats.Single());
            Assert.Equal(("attachableseat-0", "front-left-lower-ap", 90f), (clientSeat.SeatId, clientSeat.Config.APName, clientSeat.Config.MountRotation.Y));
            Part006_RideTests.ClickBox(h, cabin, "front-left-seat-ap");
            var seat = h.OnServer(() => h.Player.Entity.MountedOn);
            Assert.IsType<GondolaCabinSeat>(seat);
            Assert.Equal("attachableseat-0", seat.SeatId);
        }

        [Fact]
        public void AClickOnADoorOfACabinWithASeatTogglesTheDoorAndSeatsNobody()
        {
            var h = Hosts.Start();
            var cabin = CabinWithSeat(h);
            Part006_RideTests.ClickBox(h, cabin, "leftDoorAP");
            Assert.False(h.OnServer(() => cabin.WatchedAttributes.GetBool(EntityGondolaCabin.LeftDoorOpenAttribute, true)));
            Assert.Null(h.OnClient(() => h.ClientPlayer.Entity.MountedOn));
            Assert.Null(h.OnServer(() => h.Player.Entity.MountedOn));
        }

        [Fact]
        public void WithCtrlAndAnEmptyHandTheSeatBoxTakesTheSeatOffAndLetsItsRiderOff()
        {
            var h = Hosts.Start();
            var cabin = CabinWithSeat(h);
            Part006_RideTests.ClickBox(h, cabin, "front-left-seat-ap");
            Assert.NotNull(h.OnServer(() => h.Player.Entity.MountedOn));
            // The click on the occupied seat's box goes to the bay's lower point: the seat comes back into the hand.
            h.Execute("keys ctrl");
            Part006_RideTests.ClickBox(h, cabin, "front-left-seat-ap");
            h.Execute("keys");
            Assert.Equal("gondola-seat-oak", h.OnServer(() => h.Player.InventoryManager.ActiveHotbarSlot.Itemstack?.Collectible.Code.Path));
            Assert.Null(h.OnServer(() => h.Player.Entity.MountedOn));
            Assert.Empty(h.OnServer(() => cabin.GetBehavior<EntityBehaviorSeatable>().Seats));
        }

        [Fact]
        public void ARouteCabinBackFromARestartTakesASeatAndARiderAndKeepsTheSeatOverTheNextStart()
        {
            var first = Hosts.Start();
            long id = Part006_TransportTests.RouteWithCabin(first).Cabin.EntityId;
            // Before the join the cabin's column is unloaded: it travels virtually, is loaded back into the world on the join and
            // takes clicks once its handover is confirmed on the chunk thread's clock.
            var h = Host.Start(first.Sapi.DataBasePath);
            Part006_CabinSizesTests.TickUntil(h, () => h.OnServer(() => h.Server.GetEntityById(id) is Entity e && !VirtualTransportInteractionLocks.IsLocked(e)));
            var cabin = h.OnServer(() => h.Server.GetEntityById(id));
            Part006_RideTests.Attach(h, cabin, "gondolacablecar:gondola-seat-oak", "front-left-lower-ap");
            Part006_RideTests.ClickBox(h, cabin, "front-left-seat-ap");
            Assert.Equal("attachableseat-0", h.OnServer(() => h.Player.Entity.MountedOn?.SeatId));
            h.Execute("keys shift");
            h.Tick(1);
            h.Execute("keys");
            Assert.Null(h.OnServer(() => h.Player.Entity.MountedOn));
            // The next start: the player, let off in the cabin, is moved out of its space before it comes back, with its seat.
            h = Host.Start(first.Sapi.DataBasePath);
            Part006_TransportTests.Tp(h, 512000.5, 110, 511990.5);
            Part006_CabinSizesTests.TickUntil(h, () => h.OnServer(() => h.Server.GetEntityById(id)) != null);
            cabin = h.OnServer(() => h.Server.GetEntityById(id));
            Assert.Equal("gondola-seat-oak", h.OnServer(() => GondolaCabinModules.Inventory((EntityGondolaCabin)cabin)[0].Itemstack?.Collectible.Code.Path));
        }

        [Fact]
        public void AUniversalCabinsLanternPointTakesALantern()
        {
            var h = Hosts.Start();
            var cabin = Part006_RideTests.CabinWith(h, "game:lantern-small-up", GondolaCabinModules.LanternAttachmentPoint);
            Assert.Equal("lantern-small-up", h.OnServer(() => GondolaCabinModules.Inventory((EntityGondolaCabin)cabin)[GondolaCabinModules.LanternSlotIndex].Itemstack?.Collectible.Code.Path));
        }

        [Fact]
        public void ARiderLetOffOneSeatIsSeatedOnTheSecondSeatWhoseBoxHeClicks()
        {
            var h = Hosts.Start();
            var cabin = CabinWithSeat(h);
            Part006_RideTests.ClickBox(h, cabin, "front-left-seat-ap");
            h.Execute("keys shift");
            h.Tick(1);
            Part006_RideTests.Attach(h, cabin, "gondolacablecar:gondola-seat-oak", "front-right-lower-ap");
            // The client picks the seat of the clicked box (its seats carry the bays' configs) and asks the server for it.
            Part006_RideTests.ClickBox(h, cabin, "front-right-seat-ap");
            Assert.Equal("attachableseat-2", h.OnServer(() => h.Player.Entity.MountedOn?.SeatId));
        }

        [Fact]
        public void CabinsOfTheirOwnKindToggleADoorAndSeatARiderInTheirBays()
        {
            var h = Hosts.Start();
            // The viking cabin's first bay is its viking-front-left, slot 29; the derelict has no doors (they count as open).
            foreach (var (kind, bay, slot) in new[] { ("luxury", "front-left", 0), ("viking", "viking-front-left", 29), ("derelict", "front-left", 0) })
            {
                var cabin = h.Spawn("gondolacablecar:cabin-" + kind, new Vec3d(512002.5, 110, 512002.5));
                h.Tick(2);
                Part006_RideTests.ClickBox(h, cabin, "leftDoorAP");
                Assert.Equal(kind == "derelict", h.OnServer(() => cabin.WatchedAttributes.GetBool(EntityGondolaCabin.LeftDoorOpenAttribute, true)));
                h.Execute("hold gondolacablecar:gondola-seat-oak 2");
                h.Execute("keys ctrl");
                // The derelict cabin takes nothing in its bay 2 (rear-left).
                if (kind == "derelict") Part006_RideTests.ClickBox(h, cabin, "rear-left-lower-ap");
                Part006_RideTests.ClickBox(h, cabin, bay + "-lower-ap");
                h.Execute("keys");
                h.Tick(2);
                Assert.Equal(1, h.OnServer(() => h.Player.InventoryManager.ActiveHotbarSlot.StackSize));
                Part006_RideTests.ClickBox(h, cabin, bay + "-seat-ap");
                Assert.Equal("attachableseat-" + slot, h.OnServer(() => h.Player.Entity.MountedOn?.SeatId));
                h.Execute("keys shift");
                h.Tick(1);
                h.Execute("keys");
            }
        }

        [Fact]
        public void ARadioPutInABayIsTunedInItsWindowAndHearsTheStationOnItsFrequency()
        {
            // One station broadcasts on 101.5 (the voice chat mod's stand-in reads its stations from the server's mod config).
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(data, "ModConfig"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(data, "ModConfig", "rpvoicechat-stations.json"), "{ \"101.5\": \"Gondola FM\" }");
            var h = Host.Start(data);
            // The voice chat mod's receiver (its stand-in, mod id rpvoicechat) in the front-left bay's lower slot.
            var cabin = Part006_RideTests.CabinWith(h, "rpvoicechat:radioreceiver-north", "front-left-lower-ap");
            Assert.Contains("[dialog opened] RadioReceiverDialog", Part006_RideTests.ClickBox(h, cabin, "front-left-lower-ap"));
            h.Execute("type frequency 101.5");
            h.Execute("click enabled");
            h.Tick(3);
            var state = h.OnServer(() => GondolaCabinModules.Inventory((EntityGondolaCabin)cabin)[0].Itemstack?.Attributes.GetTreeAttribute(GondolaRadioCompatibility.StateKey));
            Assert.Equal(("101.5", true, "Gondola FM"), (state?.GetString("frequency"), state?.GetBool("enabled"), state?.GetString("station")));
            // The window shows the station heard.
            Assert.Contains("Gondola FM", h.Execute("dialog"));
        }
    }
}
