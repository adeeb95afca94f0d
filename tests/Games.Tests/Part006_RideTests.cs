using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;
using Xunit;

namespace Games.Tests
{
    // 006 through the host: riding and lifting a large cabin, the universal cabin's seats, doors and plaques, large dismantling,
    // the saved state, anvil smithing in the large cabin.
    public class Part006_RideTests
    {
        // The large stations' side power ports, turned by a mechanical network.
        static void TurnSidePorts(Host h, float speed) => h.OnServer(() =>
        {
            foreach (var port in h.Server.BlockEntities.Values.OfType<BlockEntityLargeSingleSidePower>().ToList())
                port.GetBehavior<BEBehaviorLargeSingleSideConsumer>().Network = new MechanicalNetwork { networkId = 3, Speed = speed, NetworkTorque = 1 };
        });

        [Fact]
        public void TurnedSidePortsAndTheCaptainsLeverCarryALargeCabinWithItsSeatedRider()
        {
            var h = Hosts.Start();
            var cabin = Part006_LargeSystemTests.RouteWithCabin(h);
            var client = (EntityLargeGondolaCabin)h.Client.GetEntityById(cabin.EntityId);
            // A chair placed in the cabin (the placement packet), the gear set by the captain's lever, then the player seated.
            var cell = LargeHouseLayout.PlacementCells().First();
            var point = cabin.WorkplacePosition(cell);
            h.OnServer(() => h.Player.Entity.Pos.SetPos(point.X + 1.2, point.Y + 0.01, point.Z));
            var chair = Part006_WorkshopTests.Place(h, cabin, cell, "game:chair-plain");
            Assert.NotNull(chair);
            Assert.DoesNotContain("[error large-control]", Part006_LargeSystemTests.PullLever(h, cabin));
            h.OnServer(() => h.Player.Entity.Pos.SetPos(point.X + 1.2, point.Y + 0.01, point.Z));
            h.OnClient(() => { var e = h.ClientPlayer.Entity; e.ServerPos.SetFrom(e.Pos); });
            h.OnClient(() => client.RequestHouseSeat(chair.Value.Id));
            h.Pump();
            Assert.IsType<LargeFurnitureSeat>(h.Player.Entity.MountedOn);
            var before = cabin.Pos.XYZ.Clone();
            var rider = h.Player.Entity.Pos.XYZ.Clone();
            double start = Part006_LargeSystemTests.Routes(h)[0].Cabin.DistanceAlongRoute;
            // Without power the cabin stays; the turned side ports drive it along the route.
            h.Tick(20);
            Assert.Equal(start, Part006_LargeSystemTests.Routes(h)[0].Cabin.DistanceAlongRoute);
            TurnSidePorts(h, 1);
            h.Tick(200);
            double moved = Part006_LargeSystemTests.Routes(h)[0].Cabin.DistanceAlongRoute;
            Assert.True(System.Math.Abs(moved - start) > 1);
            Assert.True(cabin.Pos.XYZ.DistanceTo(before) > 1);
            Assert.IsType<LargeFurnitureSeat>(h.Player.Entity.MountedOn);
            Assert.True(h.Player.Entity.Pos.XYZ.DistanceTo(rider) > 1);
        }
    }
}
