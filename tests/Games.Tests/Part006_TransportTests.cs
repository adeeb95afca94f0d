using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;
using Xunit;

namespace Games.Tests
{
    // 006 transport jobs through the host: power ports, the route simulation, virtual transport, leases, audio,
    // cables of the medium and large systems, the extruder, dismantling, construction undo and refunds.
    public class Part006_TransportTests
    {
        static string PlaceKit(Host h, string kit, int x, int y, int z, string profile = "")
        {
            h.Execute("hold gondolacablecar:" + kit);
            int start = h.Output.Count;
            x += 512000; y += 100; z += 512000;
            h.OnClient(() => GondolaCableCarModSystem.For(h.Capi).Network.SendStructurePlacement(new StructurePlacementRequestMessage
                { X = x, Y = y, Z = z, FaceIndex = BlockFacing.UP.Index, HasPlacementYaw = true, ConstructionProfileCode = profile,
                  HasExpectedTarget = true, ExpectedX = x, ExpectedY = y, ExpectedZ = z,
                  HasConfirmation = true, ConfirmationX = x, ConfirmationY = y - 1, ConfirmationZ = z, ConfirmationHitX = 0.5, ConfirmationHitY = 1, ConfirmationHitZ = 0.5 }));
            h.Pump();
            return h.OutputSince(start);
        }

        static GondolaRouteManager Routes(Host h) => GondolaCableCarModSystem.For(h.Sapi).RouteManager;

        // Two stations 24 blocks apart, linked by a cable, with a cabin at the first.
        static RouteRecord RouteWithCabin(Host h)
        {
            PlaceKit(h, "kit-station", 0, 0, 0);
            h.OnServer(() => GondolaUtil.ClearPlannerSelection(h.Player.Entity));
            PlaceKit(h, "kit-station", 0, 0, 24);
            h.Player.WorldDataNative.CurrentGameMode = Vintagestory.API.Common.EnumGameMode.Creative;
            h.Execute("hold gondolacablecar:cablespool");
            h.Execute("use 512000 100 512000");
            h.Execute("use 512000 100 512024");
            h.Execute("hold gondolacablecar:gondola-cabin");
            h.Execute("use 512000 100 512000");
            return Assert.Single(Routes(h).Routes);
        }

        // The station's power ports, turned by a mechanical network (the shaft of a windmill or a treadmill).
        static void TurnPorts(Host h, float speed) => h.OnServer(() =>
        {
            foreach (var port in h.Server.BlockEntities.Values.OfType<BlockEntityStationPowerPort>().ToList())
                port.GetBehavior<BEBehaviorMPConsumer>().Network = new MechanicalNetwork { networkId = 1, Speed = speed, NetworkTorque = 1 };
        });

        // Sends the gear that leads away from the cabin's end station (the path's order follows the route's ids).
        static void GearAway(Host h, RouteRecord route) => Control(h, route, route.Cabin.DistanceAlongRoute < 1 ? RouteControlCommand.GearForward : RouteControlCommand.GearReverse);

        static void Control(Host h, RouteRecord route, RouteControlCommand command)
        {
            h.OnClient(() => GondolaCableCarModSystem.For(h.Capi).Network.SendControl(new RouteControlMessage { RouteId = route.RouteId, Command = (int)command }));
            h.Pump();
        }

        [Fact]
        public void TurnedPowerPortsDriveTheCabinAlongTheRoute()
        {
            var h = Hosts.Start();
            var route = RouteWithCabin(h);
            double start = route.Cabin.DistanceAlongRoute;
            var cabin = h.Server.GetEntityById(route.Cabin.EntityId);
            var before = cabin.Pos.XYZ.Clone();
            TurnPorts(h, 1);
            GearAway(h, route);
            h.Tick(40);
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
            TurnPorts(h, 1);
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
            var column = OperationalChunkWindow.AtBlock(512000, 512064);
            long index = h.Server.WorldMap.MapChunkIndex2D(column.X, column.Z);
            var unloader = new Vintagestory.Server.ServerSystemUnloadChunks(null);
            h.OnServer(() => leases.SetOwnerChunks("cable:test", new[] { column }));
            h.Tick(1);
            Assert.True(leases.IsOwnerReady("cable:test"));
            Assert.Empty(unloader.FindUnloadableChunkColumnCandidates(h.Server, new[] { index }));
            h.OnServer(() => leases.ReleaseOwner("cable:test", 200));
            Assert.Empty(unloader.FindUnloadableChunkColumnCandidates(h.Server, new[] { index }));
            h.Tick(6);
            Assert.Equal(new[] { index }, unloader.FindUnloadableChunkColumnCandidates(h.Server, new[] { index }));
            Assert.Equal(0, leases.GetReferenceCount(column));
        }

        [Fact]
        public void ATurnedExtruderDrawsIronIntoCableSpools()
        {
            var h = Hosts.Start();
            h.Execute("place gondolacablecar:cableextruder-north 512004 100 512004");
            var extruder = Assert.IsType<BlockEntityCableExtruder>(h.Server.BlockAccessor.GetBlockEntity(new BlockPos(512004, 100, 512004)));
            Assert.IsType<BlockCableExtruderTop>(h.Server.GetBlock(new BlockPos(512004, 101, 512004)));
            Assert.Contains("[dialog opened] GuiDialogBlockEntityQuern", h.Execute("use 512004 101 512004"));
            h.OnServer(() => extruder.Inventory[0].Itemstack = new Vintagestory.API.Common.ItemStack(h.Server.GetItem(new Vintagestory.API.Common.AssetLocation("game:ingot-iron")), 3));
            h.Tick(20);
            Assert.True(extruder.Inventory[1].Empty);
            h.OnServer(() => extruder.GetBehavior<BEBehaviorCableExtruderConsumer>().Network = new MechanicalNetwork { networkId = 2, Speed = 10, NetworkTorque = 1 });
            h.Tick(100);
            Assert.Equal("gondolacablecar:cablespool", extruder.Inventory[1].Itemstack?.Collectible.Code.ToString());
            Assert.Equal(1, extruder.Inventory[1].StackSize);
            // One ingot is left: too few for the next spool, so the extruder waits for input.
            Assert.Equal(1, extruder.Inventory[0].StackSize);
            Assert.Equal("extruder-input", extruder.DialogValues().GetString("status"));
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
            h.OnServer(() => h.Player.InventoryManagerNative.Hotbar[1].Itemstack = new Vintagestory.API.Common.ItemStack(h.Server.GetItem(new Vintagestory.API.Common.AssetLocation("game:mortar")), 64));
            h.Execute("hold game:rock-granite 64");
            h.Execute("use 512000 108 512003");
            Assert.Single(Site(h).Built);
            int mortar = h.Player.InventoryManagerNative.Hotbar[1].StackSize;
            int left = h.Player.InventoryManagerNative.Hotbar[0].StackSize;
            h.OnServer(() => h.Player.InventoryManagerNative.Hotbar[0].Itemstack = null);
            h.Execute("keys shift");
            h.Execute("use 512000 108 512003");
            Assert.Empty(Site(h).Built);
            // The stones paid come back into the player's (emptied) slots, the mortar joins its stack.
            Assert.Equal(64 - left, h.OnServer(() => SmallSpoolPayment.PlayerSlots(h.Player).Sum(s => s.Itemstack?.Collectible.Code.Path == "rock-granite" ? s.StackSize : 0)));
            Assert.True(h.Player.InventoryManagerNative.Hotbar[1].StackSize > mortar);
        }

        // The native save of returned items runs on the chunk thread's own clock (100 ms between attempts).
        static void TickUntil(Host h, System.Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) { h.Tick(1); System.Threading.Thread.Sleep(30); }
        }

        [Fact]
        public void ABrokenSmallStationGivesItsMaterialsBackAsItemsInTheWorld()
        {
            var h = Hosts.Start();
            PlaceKit(h, "routeplanner", 0, 8, 3, "small-station");
            h.OnServer(() => h.Player.InventoryManagerNative.Hotbar[1].Itemstack = new Vintagestory.API.Common.ItemStack(h.Server.GetItem(new Vintagestory.API.Common.AssetLocation("game:mortar")), 64));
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
            h.Player.WorldDataNative.CurrentGameMode = Vintagestory.API.Common.EnumGameMode.Creative;
            PlaceKit(h, "kit-medium-loop-tower", 0, 8, 0, "medium-loop-tower");
            h.OnServer(() => GondolaUtil.ClearPlannerSelection(h.Player.Entity));
            h.OnServer(() => h.Player.Entity.TeleportTo(new Vec3d(512000.5, 110, 512020.5)));
            PlaceKit(h, "kit-medium-loop-tower", 0, 8, 20, "medium-loop-tower");
            return GondolaCableCarModSystem.For(h.Sapi).MediumCircuits.Snapshot().Circuits.SelectMany(c => c.Structures).OrderBy(t => t.Z).ToList();
        }

        // A spool click on a medium roller: the block of the structure, hit where the roller is, the player standing by it.
        static string ClickRoller(Host h, MediumLoopStructureRecord tower, string port)
        {
            var roller = MediumCableInteraction.RollerCenters(tower, port).First();
            var pos = new BlockPos(tower.X, tower.Y, tower.Z);
            h.OnServer(() => h.Player.Entity.TeleportTo(new Vec3d(roller.X, roller.Y - 1.5, roller.Z + 1)));
            int start = h.Output.Count;
            h.OnServer(() =>
            {
                var slot = h.Player.InventoryManager.ActiveHotbarSlot;
                var handling = Vintagestory.API.Common.EnumHandHandling.NotHandled;
                slot.Itemstack.Collectible.OnHeldInteractStart(slot, h.Player.Entity,
                    new Vintagestory.API.Common.BlockSelection { Position = pos, HitPosition = roller.SubCopy(pos.X, pos.Y, pos.Z) }, null, true, ref handling);
            });
            h.Pump();
            return h.OutputSince(start);
        }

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
    }
}
