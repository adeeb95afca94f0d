/*
 * Checks boarding platforms, roller exchange, small cabins and the large cabin's seats, workshop,
 * tool rack, doors and lever by driving the game host through text commands ("place", "hold",
 * "use", "break", "interact", "keys", "tick") and then reading server and client state. Each test
 * starts its own host with Hosts.Start, so state never carries over from another test. Static
 * helpers build the fixtures each scenario needs and return the handles the assertions read: a
 * ceiling station, a station with a worn roller, a linked small circuit, or a large cabin with the
 * player placed at a door or rack. Server-side state is changed only inside h.OnServer. h.Pump and
 * h.Tick advance the host so spawns, client requests and their answers are settled before anything
 * is asserted.
 */
using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

namespace Games.Tests
{
    // 006's boarding platforms, roller exchange and the large cabin, through the host (the player stands at 512000 110 512000).
    public class Part006_CabinTests
    {
        // A ceiling station hung under a granite roof at y 107; its boarding position is 6 blocks below, at 512000 100 512000.
        static void CeilingStation(Host h)
        {
            // Lays a 5×5 granite slab centred on the player's column at y 107. It must exist
            // before PlaceCeilingStation runs, because the station needs a roof to hang from.
            for (int x = -2; x <= 2; x++) for (int z = -2; z <= 2; z++) h.Execute($"place game:rock-granite {512000 + x} 107 {512000 + z}");
            Part006_TransportTests.PlaceCeilingStation(h);
        }

        /// <summary>
        /// Reads a 5×3 footprint at y 100, with x from -2 to 2 on the outer loop and z from -1 to 1
        /// on the inner one. A cell's index is therefore (x+2)*3 + (z+1); for example, index 7 is x
        /// 0, z 0, the centre under the station. Cells whose block has no code count as "air".
        /// </summary>
        static string[] PlatformCells(Host h) => Enumerable.Range(-2, 5).SelectMany(x => Enumerable.Range(-1, 3).Select(z => h.Server.GetBlock(new BlockPos(512000 + x, 100, 512000 + z)).Code?.Path ?? "air")).ToArray();

        [Fact]
        public void BoardingPlatformKitFurnishesTheSelectedCeilingStationAndBreakingAStepRemovesIt()
        {
            var h = Hosts.Start();
            CeilingStation(h);
            h.Execute("/gamemode survival");
            h.Execute("hold gondolacablecar:kit-stationplatform");
            // The clicked cell (x+3, z+3) lies outside the platform footprint, yet the platform
            // comes out centred under the station, so placement follows the station and not the
            // click.
            h.Execute("use 512003 100 512003");
            // The test runs in survival, so an empty slot shows that the one kit was spent.
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
            var cells = PlatformCells(h);
            Assert.Equal("stationplatform-master", cells[7]);
            // One master, six steps and eight plain parts make 15 cells, which fills the whole 5×3
            // footprint.
            Assert.Equal(6, cells.Count(c => c.StartsWith("stationplatform-step-")));
            Assert.Equal(8, cells.Count(c => c == "stationplatform-part"));
            // Breaking one step at x+2, z+1 must clear all fifteen cells. The command's output
            // becomes the failure message, so a refusal shows up in the test log.
            string o = h.Execute("break 512002 100 512001");
            Assert.True(PlatformCells(h).All(c => c == "air"), o);
            // Its materials come back: twelve oak slabs.
            Assert.Equal(12, h.Server.LoadedEntities.Values.OfType<Vintagestory.API.Common.EntityItem>().Where(e => e.Itemstack.Collectible.Code.Path.StartsWith("plankslab")).Sum(e => e.Itemstack.StackSize));
        }

        [Fact]
        public void AStationTakesOnePlatformAndOnlyOnAFreeFloor()
        {
            var h = Hosts.Start();
            CeilingStation(h);
            // This granite cell lies inside the footprint at x+1, z+1, and the refusal must name
            // exactly that cell.
            h.Execute("place game:rock-granite 512001 100 512001");
            h.Execute("hold gondolacablecar:kit-stationplatform");
            Assert.Contains("The boarding platform is blocked at 512001, 100, 512001.", h.Execute("use 512003 100 512003"));
            h.Execute("break 512001 100 512001");
            h.Execute("use 512003 100 512003");
            // The kit is held again so that the second refusal comes from the existing platform
            // and not from an empty hand.
            h.Execute("hold gondolacablecar:kit-stationplatform");
            Assert.Contains("This station already has a boarding platform.", h.Execute("use 512003 100 512003"));
        }

        // A station with its middle roller worn to a quarter; returns the block whose top the player clicks to reach that roller.
        static (BlockEntityCableNode Node, BlockPos Roller) WornStation(Host h)
        {
            Part006_TransportTests.PlaceKit(h, "kit-station", 0, 0, 0);
            var node = (BlockEntityCableNode)h.Server.BlockAccessor.GetBlockEntity(new BlockPos(512000, 100, 512000));
            // Index 1 of the roller locations is the middle roller. Its Center is an offset from
            // the station block.
            var middle = GondolaRollerWear.Locations(node)[1].Center;
            // X and Z are truncated. Y is rounded and lowered by one so that the top face of this
            // block, where the click lands, sits at the roller's height.
            var roller = new BlockPos(512000 + (int)middle.X, 100 + (int)System.Math.Round(middle.Y) - 1, 512000 + (int)middle.Z);
            // Guards the fixture: a click at the top centre of that block must pick roller 1. If
            // it didn't, the swap tests would exercise a different roller.
            Assert.Equal(1, RollerInteraction.Pick(GondolaRollerWear.Locations(node), roller.ToVec3d().Add(0.5, 1, 0.5), GondolaRollerWear.Origin(node), GondolaRollerWear.Heading(node)));
            h.OnServer(() =>
            {
                // Wear is changed on the server thread only. It is then written to a TreeAttribute
                // and read back, so the node holds the 0.25 as it would after going through its
                // saved form.
                node.WheelWear.Parts[RollerWearCodec.PartCode(1)].Durability = 0.25f;
                var tree = new TreeAttribute();
                GondolaRollerWear.Write(node, tree);
                GondolaRollerWear.Read(node, tree);
            });
            // Puts the player one block lower and two blocks further along Z than the clicked
            // cell, within reach of its top face.
            Part006_TransportTests.Tp(h, roller.X + 0.5, roller.Y - 1, roller.Z + 2.5);
            return (node, roller);
        }

        [Fact]
        public void AHeldWheelReplacesTheWornRollerAndTheWornWheelIsGivenBack()
        {
            var h = Hosts.Start();
            var (node, roller) = WornStation(h);
            h.Execute("/gamemode survival");
            // Two wheels are held. After the swap one stays in hand, and the worn wheel must come
            // back as its own stack.
            h.Execute("hold gondolacablecar:metalwheel 2");
            h.Execute($"use {roller.X} {roller.Y} {roller.Z}");
            Assert.Equal(1f, node.WheelWear.Parts[RollerWearCodec.PartCode(1)].Durability);
            Assert.Equal(1, h.Player.InventoryManagerNative.Hotbar[0].StackSize);
            // Skip(1) leaves out the hand slot. Single then requires exactly one other filled
            // slot, so no duplicate is handed out.
            var returned = h.Player.InventoryManagerNative.Hotbar.Select(s => s.Itemstack).Skip(1).Single(s => s != null);
            // The returned wheel keeps the worn roller's 0.25 durability on its item data.
            Assert.Equal(0.25f, RollerWearCodec.ReadItem(returned).Durability);
        }

        [Fact]
        public void AWheelOfAnotherKindIsRefusedAndACreativeSwapGivesNothingBack()
        {
            var h = Hosts.Start();
            var (node, roller) = WornStation(h);
            // No gamemode is set here, so the host's default mode applies. A turnaround wheel is
            // not a matching part, and the durability must stay at 0.25.
            h.Execute("hold gondolacablecar:turnaround-wheel");
            h.Execute($"use {roller.X} {roller.Y} {roller.Z}");
            Assert.Equal(0.25f, node.WheelWear.Parts[RollerWearCodec.PartCode(1)].Durability);
            h.Execute("hold gondolacablecar:metalwheel");
            h.Execute($"use {roller.X} {roller.Y} {roller.Z}");
            Assert.Equal(1f, node.WheelWear.Parts[RollerWearCodec.PartCode(1)].Durability);
            // The swap succeeded, yet the held stack is still 1 and every other slot stays empty:
            // nothing is spent and nothing is given back.
            Assert.Equal(1, h.Player.InventoryManagerNative.Hotbar[0].StackSize);
            Assert.All(h.Player.InventoryManagerNative.Hotbar.Skip(1), s => Assert.True(s.Empty));
        }

        [Fact]
        public void EveryWheelASmallProfileBuildsHasAWearPart()
        {
            // For each small profile, the roller codes of its construction stages, in stage order,
            // must equal the codes of its wear layout in the same order. A wheel with no wear
            // part, a part with no wheel, or a different order fails the comparison.
            foreach (var (profile, kind) in new[] { ("small-station", SmallStructureKind.Station), ("small-entry", SmallStructureKind.Entry),
                ("small-double-tower", SmallStructureKind.DoubleTower), ("small-single-tower", SmallStructureKind.SingleTower), ("small-turnaround", SmallStructureKind.Turnaround) })
                Assert.Equal(ConstructionProfiles.All[profile].Stages.Where(s => s.RollerCode != null).Select(s => s.RollerCode),
                    RollerWearLayout.Small(new SmallStructureRecord { Kind = kind }).Select(l => l.Code));
        }

        // A large cabin with the player inside, 1.5 blocks in from the handle of its left door.
        static (EntityLargeGondolaCabin Server, EntityLargeGondolaCabin Client) LargeCabinAtTheLeftDoor(Host h, double inside = 1.5)
        {
            var cabin = (EntityLargeGondolaCabin)h.Spawn("gondolacablecar:cabin-large", new Vec3d(512000.5, 100, 512000.5));
            // Pumping lets the spawned cabin reach the client, so the client copy can be looked up
            // at the end.
            h.Pump();
            var handle = LargeHouseDoorGeometry.Handles(LargeHouseDoor.Left, cabin.HouseDoors)[0];
            // c is the centre of the left door's first handle box, in the cabin's local
            // coordinates.
            var c = new Vec3d((handle.X1 + handle.X2) / 2, (handle.Y1 + handle.Y2) / 2, (handle.Z1 + handle.Z2) / 2);
            // Scales the horizontal part of c so the point moves `inside` blocks toward the
            // cabin's vertical axis. For example, a handle 3 blocks out with inside 1.5 gives a
            // factor of 0.5 and a point 1.5 blocks out. With inside 6 the point ends up far from
            // the handle.
            double inward = 1 - inside / System.Math.Sqrt(c.X * c.X + c.Z * c.Z);
            var eye = LargeHousePicking.ToWorld(new Vec3d(c.X * inward, c.Y, c.Z * inward), cabin.Pos.XYZ, cabin.Pos.Yaw);
            // Tp places the feet, so the eye offset is subtracted to put the player's eye exactly
            // on the computed point.
            Part006_TransportTests.Tp(h, eye.X - h.Player.Entity.LocalEyePos.X, eye.Y - h.Player.Entity.LocalEyePos.Y, eye.Z - h.Player.Entity.LocalEyePos.Z);
            return (cabin, (EntityLargeGondolaCabin)h.Client.GetEntityById(cabin.EntityId));
        }

        // Two small stations 20 apart, each with its turnaround behind and its entry in front (complete kits, placed by two
        // clicks from beside each spot), then with the spool held each entry roller clicked and the facing one (left, right).
        internal static SmallCircuitRecord SmallCircuit(Host h, bool cables = true)
        {
            void Place(string kit, int z)
            {
                // Stands the player 2.5 blocks to the side of the spot so the kit's two clicks are
                // within reach.
                Part006_TransportTests.Tp(h, 512002.5, 101, z + 0.5);
                Part006_TransportTests.PlaceKit(h, kit, 0, 0, z - 512000);
            }
            // The first circuit has its station at z+0, the turnaround behind at z-5 and the entry
            // in front at z+5.
            Place("kit-small-station", 512000); Place("kit-small-turnaround", 511995); Place("kit-small-entry", 512005);
            // Clears the selection so the second station's kit is not attached to the first
            // station.
            Part006_TransportTests.ClearSelection(h);
            // The mirrored circuit has its station at z+20, turnaround at z+25 and entry at z+15,
            // so the two entries face each other 10 blocks apart.
            Place("kit-small-station", 512020); Place("kit-small-turnaround", 512025); Place("kit-small-entry", 512015);
            var store = GondolaCableCarModSystem.For(h.Sapi).SmallCircuits;
            // Sorting by Z puts the entry at z+5 first and the one at z+15 second.
            var entries = store.Records.SelectMany(c => c.Structures).Where(s => s.Kind == SmallStructureKind.Entry).OrderBy(s => s.Z).ToArray();
            // The block whose top the click hits at the entry's roller.
            BlockPos Roller(SmallStructureRecord e, string port) =>
                Enumerable.Range(-3, 7).SelectMany(x => Enumerable.Range(0, 6).Select(y => new BlockPos(e.X + x, e.Y + y, e.Z)))
                    .First(p => h.Server.BlockAccessor.GetBlockEntity(p) is BlockEntitySmallStructure be && be.Structure?.Id == e.Id && SmallCircuitConnections.PickRoller(e, p.ToVec3d().Add(0.5, 1, 0.5)) == port);
            h.Execute("/gamemode creative");
            h.Execute("hold gondolacablecar:cablespool");
            // With cables false no lane is linked, and the circuit stays open. Each lane clicks
            // both entries' rollers in turn, with 30 ticks after each click.
            foreach (var lane in cables ? new[] { "left", "right" } : new string[0])
                foreach (var p in new[] { Roller(entries[0], lane), Roller(entries[1], lane) }) { h.Execute($"use {p.X} {p.Y} {p.Z}"); h.Tick(30); }
            h.Execute("/gamemode survival");
            Part006_TransportTests.Tp(h, 512000.5, 101, 512002.5);
            // Returns the circuit record that now holds the first entry.
            return store.FindStructure(entries[0].Id);
        }

        [Fact]
        public void ASmallCabinKitPutsItsCabinOnTheCircuitAtTheClickedStation()
        {
            var h = Hosts.Start();
            var circuit = SmallCircuit(h);
            // Six structures (two stations, two turnarounds, two entries) in one record show the
            // two cables joined both halves into one circuit.
            Assert.Equal(6, circuit.Structures.Count);
            h.Execute("hold gondolacablecar:gondola-cabin-small");
            h.Execute("use 512000 100 512000");
            // The ticks let the cabin entity spawn before it is looked up.
            h.Tick(20);
            var cabin = Assert.Single(h.Server.LoadedEntities.Values.OfType<EntitySmallGondolaCabin>());
            var record = Assert.Single(GondolaCableCarModSystem.For(h.Sapi).SmallCircuits.Find(circuit.CircuitId).Cabins);
            Assert.Equal(cabin.EntityId, record.EntityId);
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
        }

        [Fact]
        public void APlannerSmallCabinSiteIsPaidStageByStageIntoAFinishedCabinTheLiftingToolTakes()
        {
            var h = Hosts.Start();
            h.Execute("place game:rock-granite 512000 107 512003");
            // The planner site lands at 512000 108 512003, one block above the granite placed just
            // before.
            Part006_TransportTests.PlaceKit(h, "routeplanner", 0, 8, 3, "cabin-build-small");
            var sites = GondolaCableCarModSystem.For(h.Sapi).ConstructionSites;
            // Seven payments follow the stages in order. The last one crafts the iron rods into a
            // plate first and pays with that.
            foreach (var held in new[] { "game:plank-oak 12", "game:plank-oak 16", "game:debarkedlog-oak-ud 6", "game:plank-oak 12", "game:glass-plain 8", "game:plank-oak 12", "game:rod-iron 4" })
            {
                h.Execute("hold " + held);
                if (held == "game:rod-iron 4") h.Execute("craft game:metalplate-iron");
                h.Execute("use 512000 108 512003");
            }
            // A null NextStage means every stage has been paid.
            Assert.Null(Assert.Single(sites.Snapshot()).NextStage());
            Assert.Contains("The cabin is finished", h.Execute("look 512000 108 512003 at up 0.5 1 0.5"));
            h.Execute("hold gondolacablecar:liftingtool");
            h.Execute("use 512000 108 512003");
            h.Tick(20);
            Assert.Contains(h.Server.LoadedEntities.Values.OfType<EntityItem>(), e => e.Itemstack.Collectible.Code.Path == "gondola-cabin-small");
        }

        [Fact]
        public void ASmallCabinNeedsAStationOfAClosedCircuitInReach()
        {
            var h = Hosts.Start();
            SmallCircuit(h, cables: false);
            h.Execute("hold gondolacablecar:gondola-cabin-small");
            // The block at z+5 is an entry, not a station, so the kit asks for a station.
            Assert.Contains("Place the small cabin at a small gondola station.", h.Execute("use 512000 100 512005"));
            // A station of the unlinked, open circuit is refused with the small-cabin error tag.
            Assert.Contains("[error small-cabin]", h.Execute("use 512000 100 512000"));
            // Twelve blocks away along Z and ten above, the station is out of reach.
            Part006_TransportTests.Tp(h, 512000.5, 110, 512012.5);
            Assert.Contains("The station must be in reach", h.Execute("use 512000 100 512000"));
            Assert.Empty(h.Server.LoadedEntities.Values.OfType<EntitySmallGondolaCabin>());
        }

        [Fact]
        public void AQuernPlacedInTheLargeCabinOpensAsAWorkshopSession()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Part006_WorkshopTests.Cabin(h);
            var quern = Part006_WorkshopTests.Place(h, cabin, cell, "game:quern-granite");
            Assert.Equal(LargeHouseModuleKind.Quern, quern?.Kind);
            // A click on the quern (the client's open request, 7600) is answered with an open session on its inventory.
            Assert.Contains("[dialog opened] LargeContainerDialog", Part006_WorkshopTests.Open(h, client, quern.Value.Id));
            Assert.Equal(LargeWorkshopOpenStatus.Opened, client.LastWorkplaceOpenStatus);
            // The session registers an inventory on the player under the "gccworkplace-" prefix.
            Assert.Contains(h.Player.InventoryManager.Inventories.Keys, id => id.StartsWith("gccworkplace-"));
            // A click on the window's input slot puts the held stack in through the session.
            h.Execute("hold game:grain-spelt 4");
            h.Execute("click slots 0");
            Assert.Contains("slots 0: game:grain-spelt x4", h.Execute("dialog"));
            // With its window open, the right button held on the quern turns it (7664 while held): 4 s grind one grain.
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)} 5");
            h.Pump();
            Assert.Contains("slots 1: game:flour-spelt x1", h.Execute("dialog"));
        }

        [Fact]
        public void AChairPlacedInTheLargeCabinIsASeatThePlayerSitsOnAndTakesBack()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Part006_WorkshopTests.Cabin(h);
            // Without shift the click places nothing: the chair stays in hand.
            h.Execute("hold game:chair-plain");
            // The "interact" is sent without any key held, and the layout stays empty.
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Execute("tick");
            Assert.Empty(Part006_WorkshopTests.Layout(h, cabin));
            var seat = Part006_WorkshopTests.Place(h, cabin, cell, "game:chair-plain");
            Assert.Equal(LargeHouseModuleKind.Seat, seat?.Kind);
            // The seat occupies exactly the cell it was placed on, and the placement spent the
            // held chair.
            Assert.Equal(cell, seat.Value.Cell);
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
            // A click on the chair seats the player (7654).
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            Assert.Contains("mounted on: ", h.Execute($"entity {h.Player.Entity.EntityId}"));
            // Sneak gets the player off the chair; shift with an empty hand then takes the chair back into the hand (7651).
            h.Execute("keys shift");
            Assert.DoesNotContain("mounted on: ", h.Execute($"entity {h.Player.Entity.EntityId}"));
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Execute("keys");
            h.Execute("tick");
            Assert.Empty(Part006_WorkshopTests.Layout(h, cabin));
            Assert.Contains("0: game:chair-plain x1", h.Execute("inv hotbar"));
        }

        // A large cabin with the gold tool rack hung on its wall cell, the player a block in front of it (the rack hangs on the
        // fore side of the partition, facing the fore end).
        static (EntityLargeGondolaCabin Cabin, System.Guid Rack) LargeCabinWithAToolRack(Host h)
        {
            var cabin = (EntityLargeGondolaCabin)h.Spawn("gondolacablecar:cabin-large", new Vec3d(512000.5, 100, 512000.5));
            h.Pump();
            // Converts the rack cell's world position into cabin-local coordinates. The eye is
            // then set one block along local +X and half a block up, and converted back to world
            // space.
            var local = LargeHousePicking.ToLocal(cabin.WorkplacePosition(LargeHouseWallFixtures.RackCell), cabin.Pos.XYZ, cabin.Pos.Yaw);
            var eye = LargeHousePicking.ToWorld(new Vec3d(local.X + 1, local.Y + 0.5, local.Z), cabin.Pos.XYZ, cabin.Pos.Yaw);
            Part006_TransportTests.Tp(h, eye.X - h.Player.Entity.LocalEyePos.X, eye.Y - h.Player.Entity.LocalEyePos.Y, eye.Z - h.Player.Entity.LocalEyePos.Z);
            h.Execute("/gamemode survival");
            h.Execute("hold gondolacablecar:toolrack-gold");
            // The rack is placed while shift is held. The keys are released and a tick lets the
            // placement settle.
            h.Execute("keys shift");
            h.Execute($"interact {cabin.EntityId} {LargeHouseWallFixtures.Index(LargeHouseWallFixtures.RackCell)}");
            h.Execute("keys");
            h.Execute("tick");
            // Single with a predicate requires exactly one tool rack in the layout.
            return (cabin, Assert.Single(Part006_WorkshopTests.Layout(h, cabin), p => p.Kind == LargeHouseModuleKind.ToolRack).Id);
        }

        // A click on the first rack slot's box (the client's rack request, 7657); returns the cabin as `entity` prints it then, its layout
        // with the rack's tools.
        static string ClickRack(Host h, EntityLargeGondolaCabin cabin)
        {
            // ToolIndex with slot 0 addresses the first slot's box on the rack cell.
            h.Execute($"interact {cabin.EntityId} {LargeToolRackFurniture.ToolIndex(LargeHouseWallFixtures.RackCell, 0)}");
            // The tick lets the server apply the request before the cabin is printed.
            h.Execute("tick");
            return h.Execute($"entity {cabin.EntityId}");
        }

        [Fact]
        public void TheCabinsToolRackHoldsTheHeldToolAndGivesItBack()
        {
            var h = Hosts.Start();
            var (cabin, rack) = LargeCabinWithAToolRack(h);
            h.Execute("hold game:hammer-iron");
            // The first click hangs the hammer and takes it from the hotbar. The second click
            // gives it back into slot 0.
            Assert.Contains("hammer-iron", ClickRack(h, cabin));
            Assert.DoesNotContain("hammer-iron", h.Execute("inv hotbar"));
            Assert.DoesNotContain("hammer-iron", ClickRack(h, cabin));
            Assert.Contains("0: game:hammer-iron x1", h.Execute("inv hotbar"));
            // Only tools hang on it: a plank stays in hand.
            h.Execute("hold game:plank-oak");
            Assert.DoesNotContain("plank-oak", ClickRack(h, cabin));
            Assert.Contains("0: game:plank-oak x1", h.Execute("inv hotbar"));
        }

        [Fact]
        public void TheLargeCabinsDoorTogglesOnTheClientsRequest()
        {
            var h = Hosts.Start();
            var (cabin, client) = LargeCabinAtTheLeftDoor(h);
            h.Execute($"interact {cabin.EntityId} 400");
            h.Pump();
            // After one accepted toggle the door is open and the door revision reads 1.
            Assert.True(cabin.WatchedAttributes.GetBool("largeLeftDoorOpen"));
            Assert.Equal(1, cabin.WatchedAttributes.GetLong("largeDoorRevision"));
        }

        [Fact]
        public void TheCaptainsLeverOfACabinOffAnyRouteIsRefusedWithTheReason()
        {
            var h = Hosts.Start();
            var cabin = (EntityLargeGondolaCabin)h.Spawn("gondolacablecar:cabin-large", new Vec3d(512000.5, 100, 512000.5));
            h.Pump();
            Assert.Contains("[error large-control] The Huge route owner is unavailable.", Part006_LargeSystemTests.PullLever(h, cabin));
        }

        [Fact]
        public void AStaleDoorRevisionOrAHandleOutOfReachChangesNothing()
        {
            var h = Hosts.Start();
            // With inside 6 the player stands far from the handle, so the click must leave the
            // door shut.
            var (cabin, client) = LargeCabinAtTheLeftDoor(h, 6);
            h.Execute($"interact {cabin.EntityId} 400");
            h.Pump();
            Assert.False(cabin.WatchedAttributes.GetBool("largeLeftDoorOpen"));
            // A fresh host gives the second case its own cabin with the player at normal reach.
            h = Hosts.Start();
            (cabin, client) = LargeCabinAtTheLeftDoor(h);
            // The revision is raised on the server only, right before the click, so the request's
            // revision no longer matches and is ignored.
            h.OnServer(() => cabin.WatchedAttributes.SetLong("largeDoorRevision", 3));
            h.Execute($"interact {cabin.EntityId} 400");
            h.Pump();
            Assert.False(cabin.WatchedAttributes.GetBool("largeLeftDoorOpen"));
        }
    }
}
