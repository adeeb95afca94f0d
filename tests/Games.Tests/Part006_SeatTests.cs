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
        public void ARadioPutInABayOpensItsTuningWindowWhenItsBoxIsClicked()
        {
            var h = Hosts.Start();
            // The voice chat mod's receiver (its stand-in, mod id rpvoicechat) in the front-left bay's lower slot.
            var cabin = Part006_RideTests.CabinWith(h, "rpvoicechat:radioreceiver-north", "front-left-lower-ap");
            var state = h.OnServer(() => GondolaCabinModules.Inventory((EntityGondolaCabin)cabin)[0].Itemstack?.Attributes.GetTreeAttribute(GondolaRadioCompatibility.StateKey));
            Assert.Equal("100.0", state?.GetString("frequency"));
            Assert.Contains("[dialog opened] RadioReceiverDialog", Part006_RideTests.ClickBox(h, cabin, "front-left-lower-ap"));
        }
    }
}
