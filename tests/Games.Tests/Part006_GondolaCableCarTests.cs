/*
 * Tests the cable-route model in two layers. The first tests build RouteRecord values in memory
 * with the Node, Cable and Line helpers and check how RouteTopology orders, validates and samples
 * a path, with no host involved. The remaining tests start a host, place kits by clicks, pay
 * construction sites stage by stage, link stations with the spool, place, drive and lift cabins,
 * and check that routes survive a save and reload and that a broken config file is left alone.
 * Helpers such as PlaceKit, PayEveryStage and LinkedStations bundle the command sequences several
 * tests share; each host test starts from its own host.
 */
using System.Collections.Generic;
using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.MathTools;
using Xunit;

namespace Games.Tests
{
    // Rules of the part's route model (RouteTopology, CabinRouteState). Needs the part's internals
    // (InternalsVisibleTo Games.Tests) and the route record files in the build.
    public class Part006_GondolaCableCarTests
    {
        /// <summary>
        /// A single default config serves every in-memory topology test. No test changes it.
        /// </summary>
        private static readonly GondolaCableCarConfig Config = new();

        /// <summary>
        /// Every node sits at y 64 with its cable anchor at 72, so the tests differ only in X and
        /// Z.
        /// </summary>
        private static RouteNodeRecord Node(string id, GondolaNodeKind kind, int x, int z = 0) =>
            new() { NodeId = id, Kind = kind, X = x, Y = 64, Z = z, CableAnchorY = 72 };

        private static RouteEdgeRecord Cable(string a, string b, double length) =>
            new() { NodeAId = a, NodeBId = b, ApproximateLength = length, HorizontalLength = length };

        /// <summary>
        /// Chains the nodes in the given order and sets each edge's length to the X difference. For
        /// nodes at 0, 20 and 50 the edges measure 20 and 30, so nodes must be listed with rising X
        /// to get positive lengths.
        /// </summary>
        private static RouteRecord Line(params RouteNodeRecord[] nodes)
        {
            var route = new RouteRecord { RouteId = "r" };
            route.Nodes.AddRange(nodes);
            for (int i = 0; i < nodes.Length - 1; i++)
                route.Edges.Add(Cable(nodes[i].NodeId, nodes[i + 1].NodeId, nodes[i + 1].X - nodes[i].X));
            return route;
        }

        [Fact]
        public void StationToStationLineIsOrderedFromTheFirstIdWithCumulativeDistances()
        {
            var route = Line(Node("b", GondolaNodeKind.Station, 0), Node("t", GondolaNodeKind.Tower, 20), Node("a", GondolaNodeKind.Station, 50));
            // Station "a" is listed last but starts the path. Measured from "a" at 50, the tower
            // at 20 is 30 along and "b" at 0 is 50 along.
            Assert.True(RouteTopology.TryBuildOrderedPath(route, Config, out var path, out var validity, out _));
            Assert.Equal(GondolaRouteValidity.Valid, validity);
            Assert.Equal(new[] { "a", "t", "b" }, path!.OrderedNodes.ConvertAll(n => n.NodeId));
            Assert.Equal(new List<double> { 0, 30, 50 }, path.CumulativeNodeDistances);
            Assert.Equal(50, path.TotalLength);
        }

        [Fact]
        public void EndGuidesOfTheirOwnStationAreLeftOffThePath()
        {
            // The guide at -4 is cabled to s1 as the line's first link, yet it must not appear
            // among the path's nodes.
            var guide = Node("g", GondolaNodeKind.StationGuide, -4);
            guide.AttachedStationNodeId = "s1";
            var route = Line(guide, Node("s1", GondolaNodeKind.Station, 0), Node("s2", GondolaNodeKind.Station, 30));
            Assert.True(RouteTopology.TryBuildOrderedPath(route, Config, out var path, out _, out _));
            Assert.DoesNotContain(path!.OrderedNodes, n => n.NodeId == "g");
        }

        [Fact]
        public void BranchesLoopsGapsAndTowerEndsDoNotRun()
        {
            var branch = Line(Node("a", GondolaNodeKind.Station, 0), Node("t", GondolaNodeKind.Tower, 20), Node("b", GondolaNodeKind.Station, 40));
            // A third cable from tower "t" makes a branch, which is reported Invalid rather than
            // Incomplete.
            branch.Nodes.Add(Node("c", GondolaNodeKind.Station, 20, 20));
            branch.Edges.Add(Cable("t", "c", 20));
            Assert.False(RouteTopology.TryBuildOrderedPath(branch, Config, out _, out var v1, out _));
            Assert.Equal(GondolaRouteValidity.Invalid, v1);

            var gap = Line(Node("a", GondolaNodeKind.Station, 0), Node("b", GondolaNodeKind.Station, 20));
            // Station "c" has no cable, so the route is Incomplete.
            gap.Nodes.Add(Node("c", GondolaNodeKind.Station, 60));
            Assert.False(RouteTopology.TryBuildOrderedPath(gap, Config, out _, out var v2, out _));
            Assert.Equal(GondolaRouteValidity.Incomplete, v2);

            // A line that ends at a tower instead of a station is also Incomplete.
            var towerEnd = Line(Node("a", GondolaNodeKind.Station, 0), Node("t", GondolaNodeKind.Tower, 20));
            Assert.False(RouteTopology.TryBuildOrderedPath(towerEnd, Config, out _, out var v3, out _));
            Assert.Equal(GondolaRouteValidity.Incomplete, v3);
        }

        [Fact]
        public void PoseIsClampedToThePathAndNearestNodePrefersTheEarlierOnATie()
        {
            var route = Line(Node("a", GondolaNodeKind.Station, 0), Node("b", GondolaNodeKind.Station, 20), Node("c", GondolaNodeKind.Station, 40));
            RouteTopology.TryBuildOrderedPath(route, Config, out var path, out _, out _);
            // A distance of 99 lies beyond the 40-block path and clamps to the last node. Its X
            // reads 40.5, the centre of that node's block; -5 likewise clamps to 0.5.
            Assert.Equal(40.5, RouteTopology.PoseAtDistance(path!, 99).Position.X, 6);
            Assert.Equal(0.5, RouteTopology.PoseAtDistance(path!, -5).Position.X, 6);
            // Distance 10 lies exactly halfway between a (0) and b (20), and the tie goes to the
            // earlier index 0. Distance 11 is nearer b.
            Assert.Equal(0, RouteTopology.NearestNodeIndex(path!, 10));
            Assert.Equal(1, RouteTopology.NearestNodeIndex(path!, 11));
        }

        // The jobs, through the host, near the player (spawned at 512000 110 512000); kits placed by two clicks.
        static string PlaceKit(Host h, string kit, int x, int y, int z, string profile = "") => Part006_TransportTests.PlaceKit(h, kit, x, y, z, profile);

        static GondolaRouteManager Routes(Host h) => GondolaCableCarModSystem.For(h.Sapi).RouteManager;

        [Fact]
        public void StationKitStartsARouteAndTheSelectedStationIsExtendedByATower()
        {
            var h = Hosts.Start();
            var output = PlaceKit(h, "kit-station", 0, 0, 0);
            Assert.Contains("Station placed as a new provisional route component", output);
            output = PlaceKit(h, "kit-tower", 0, 0, 20);
            Assert.Contains("Tower placed and added to the selected route", output);
        }

        [Fact]
        public void RoutePlannerSelectsAStationNodeAndSneakClearsTheSelection()
        {
            var h = Hosts.Start();
            PlaceKit(h, "kit-station", 0, 0, 0);
            h.Execute("hold gondolacablecar:routeplanner");
            // With shift held, using the station clears the selection. Released, the same use
            // selects the node again.
            h.Execute("keys shift");
            Assert.Contains("Route planner selection cleared.", h.Execute("use 512000 100 512000"));
            Assert.False(GondolaUtil.ReadPlannerSelection(h.Player.Entity).IsSet);
            h.Execute("keys");
            Assert.Contains("Selected Station node", h.Execute("use 512000 100 512000"));
            // The selected node is the first node of the route that the selection names.
            Assert.Equal(Routes(h).GetRoute(GondolaUtil.ReadPlannerSelection(h.Player.Entity).RouteId).Nodes[0].NodeId, GondolaUtil.ReadPlannerSelection(h.Player.Entity).NodeId);
        }

        [Fact]
        public void PlannerPlacesASmallStationConstructionSite()
        {
            var h = Hosts.Start();
            // Offsets 0, 8, 3 put the site at 512000 108 512003, where PayEveryStage pays it.
            var output = PlaceKit(h, "routeplanner", 0, 8, 3, "small-station");
            var site = Assert.Single(GondolaCableCarModSystem.For(h.Sapi).ConstructionSites.Snapshot());
            Assert.Equal("small-station", site.ProfileCode);
        }

        // Pays every stage of the small station site at 512000 108 512003 with the material it asks for.
        static void PayEveryStage(Host h, ConstructionSiteWorld sites)
        {
            // Reads the snapshot again after each payment. The loop ends when NextStage is null,
            // and fails at once if a stage's code does not move on.
            for (var stage = Assert.Single(sites.Snapshot()).NextStage(); stage != null; stage = Assert.Single(sites.Snapshot()).NextStage())
            {
                // Maps each stage's main material to an item to hold. A rod stage takes copper or
                // iron by the first ingredient's metal, and every other material falls back to 64
                // granite.
                string held = stage.MainMaterial switch
                {
                    ConstructionMaterial.Rod => stage.Ingredients[0].Metals == ConstructionMetals.Copper ? "game:rod-copper" : "game:rod-iron",
                    ConstructionMaterial.Axle => "game:woodenaxle-ud", ConstructionMaterial.Planks => "game:planks-oak-ud 64",
                    ConstructionMaterial.WheelPart => "gondolacablecar:metalwheel", _ => "game:rock-granite 64"
                };
                h.Execute("hold " + held);
                string step = h.Execute("use 512000 108 512003");
                Assert.True(Assert.Single(sites.Snapshot()).NextStage()?.Code != stage.Code, stage.Code + " was not paid: " + step);
            }
        }

        static ConstructionSiteWorld SmallStationSite(Host h)
        {
            PlaceKit(h, "routeplanner", 0, 8, 3, "small-station");
            // Puts 64 mortar into the inventory before any payment. The payment helpers never hold
            // mortar themselves.
            h.Execute("craft game:mortar 64");
            return GondolaCableCarModSystem.For(h.Sapi).ConstructionSites;
        }

        [Fact]
        public void SmallStationSiteIsPaidStageByStageAndCompleted()
        {
            var h = Hosts.Start();
            var sites = SmallStationSite(h);
            h.Execute("hold game:rock-granite 64");
            var first = Assert.Single(sites.Snapshot()).NextStage();
            h.Execute("use 512000 108 512003");
            Assert.NotEqual(first.Code, Assert.Single(sites.Snapshot()).NextStage().Code);
            // The granite ends up in hotbar slot 1 and loses the first stage's second ingredient
            // quantity. For instance, a quantity of 10 would leave 54.
            Assert.Equal(64 - first.Ingredients[1].Quantity, h.Player.InventoryManagerNative.Hotbar[1].StackSize);
            PayEveryStage(h, sites);
            // One more use after the last stage completes the site.
            h.Execute("use 512000 108 512003");
            Assert.Equal(ConstructionCompletionPhase.Complete, Assert.Single(sites.Snapshot()).Phase);
            Assert.IsType<BlockEntitySmallStructure>(h.Server.BlockAccessor.GetBlockEntity(new BlockPos(512000, 108, 512003)));
            // The finished structure is registered in the small-circuit store under the site's id.
            Assert.NotNull(GondolaCableCarModSystem.For(h.Sapi).SmallCircuits.FindStructure(Assert.Single(sites.Snapshot()).SiteId));
        }

        // A medium loop entry is planned from the selected medium station: its site snaps 10 blocks out along the
        // station, and each use with the stage's material held pays the next stage until the entry stands.
        [Fact]
        public void MediumEntrySiteBesideTheSelectedStationIsPaidToTheEnd()
        {
            var h = Hosts.Start();
            h.Execute("/gamemode creative");
            PlaceKit(h, "kit-medium-loop-station", 0, 8, 3);
            h.Execute("/gamemode survival");
            h.Execute("hold gondolacablecar:routeplanner");
            // The planner selects the medium station, and the ticks let the selection settle
            // before the player moves.
            h.Execute("use 512000 108 512003");
            h.Tick(3);
            Part006_TransportTests.Tp(h, 512000.5, 109, 512011.5);
            PlaceKit(h, "routeplanner", 0, 8, 13, "medium-loop-entry");
            var sites = GondolaCableCarModSystem.For(h.Sapi).ConstructionSites;
            ConstructionSiteState Entry() => sites.Snapshot().Single(s => s.ProfileCode == "medium-loop-entry");
            // The site is placed exactly at 512000 108 512013, 10 blocks from the station at
            // 512003.
            Assert.Equal((512000, 108, 512013), (Entry().X, Entry().Y, Entry().Z));
            for (var stage = Entry().NextStage(); stage != null; stage = Entry().NextStage())
            {
                // Holds exactly the first ingredient's quantity of the stage's material.
                h.Execute("hold " + stage.MainMaterial switch
                {
                    ConstructionMaterial.DebarkedLogs => "game:debarkedlog-oak-ud", ConstructionMaterial.Planks => "game:planks-oak-ud",
                    ConstructionMaterial.Rod => "game:rod-iron", _ => "gondolacablecar:metalwheel"
                } + " " + stage.Ingredients[0].Quantity);
                h.Execute("use 512000 108 512013");
                // On the last stage NextStage is null, and its null code still differs from the
                // paid stage's code.
                Assert.NotEqual(stage.Code, Entry().NextStage()?.Code);
            }
            h.Tick(5);
            Assert.Equal(ConstructionCompletionPhase.Complete, Entry().Phase);
            Assert.Contains("medium-loop-structure \"Medium loop entry\"", h.Execute("look 512000 108 512013"));
        }

        [Fact]
        public void BrokenSmallStationIsRefunded()
        {
            var h = Hosts.Start();
            var sites = SmallStationSite(h);
            PayEveryStage(h, sites);
            h.Execute("use 512000 108 512003");
            string id = Assert.Single(sites.Snapshot()).SiteId;
            h.Execute("break 512000 108 512003");
            // The structure goes; its materials come back as items at the site once their native save is read back.
            for (int i = 0; i < 400 && Assert.Single(sites.Snapshot()).Refund?.Phase != ConstructionRefundPhase.Complete; i++) { h.Tick(1); System.Threading.Thread.Sleep(10); }
            Assert.Null(GondolaCableCarModSystem.For(h.Sapi).SmallCircuits.FindStructure(id));
            Assert.Contains("air", h.Execute("look 512000 108 512003"));
            Assert.Equal(ConstructionRefundPhase.Complete, Assert.Single(sites.Snapshot()).Refund.Phase);
            Assert.Contains(h.Server.LoadedEntities.Values.OfType<Vintagestory.API.Common.EntityItem>(), e => e.Itemstack.Collectible.Code.Path == "metalwheel");
        }

        [Fact]
        public void RoutesAreSavedUnderTheirKeyAndReloaded()
        {
            // A fresh temporary directory gives this host a save of its own, which the second
            // start reads back.
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            var h = Host.Start(data);
            PlaceKit(h, "kit-station", 0, 0, 0);
            PlaceKit(h, "kit-tower", 0, 0, 20);
            // Stopping the host writes the save, and the routes key must then hold data.
            h.Stop();
            Assert.NotNull(h.Server.SaveGameNative.GetData("gondolacablecar:routes"));
            // Offset 0 reads the reloaded host's output from its very start.
            int start = 0;
            var again = Host.Start(data);
            Assert.Contains("Loaded 1 cable route(s).", again.OutputSince(start));
            // The one route comes back with both of its nodes.
            Assert.Equal(2, Assert.Single(Routes(again).Routes).Nodes.Count);
            // The station's blocks come back with the save, and the planner selects the route's station again.
            Assert.Contains("gondolacablecar:station-north", again.Execute("look 512000 100 512000"));
            again.Execute("hold gondolacablecar:routeplanner");
            Assert.Contains("Selected Station node", again.Execute("use 512000 100 512000"));
        }

        [Fact]
        public void AConfigFileThatDoesNotParseIsLeftAsTheUserWroteIt()
        {
            // The user's file lacks a comma: the part starts on its defaults and does not write them over the file.
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            string file = System.IO.Path.Combine(data, "ModConfig", "GondolaCableCarConfig.json");
            // The comma between the TowerHeight and MaxCurveDegrees entries is missing, so the
            // JSON does not parse.
            const string text = "{ \"ConfigVersion\": 3, \"TowerHeight\": 20 \"MaxCurveDegrees\": 10 }";
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            System.IO.File.WriteAllText(file, text);
            var h = Host.Start(data);
            Assert.Contains("Could not load config, using defaults", h.OutputSince(0));
            // The file must still read exactly as written.
            Assert.Equal(text, System.IO.File.ReadAllText(file));
        }

        [Fact]
        public void ServerPreviewsACableBetweenStationAndTower()
        {
            var h = Hosts.Start();
            PlaceKit(h, "kit-station", 0, 0, 0);
            PlaceKit(h, "kit-tower", 0, 0, 20);
            CablePreviewResultMessage preview = null;
            // The handler is attached on the client thread and keeps the last preview message the
            // server sends.
            h.OnClient(() => GondolaCableCarModSystem.For(h.Capi).Network.CablePreviewReceivedClient += m => preview = m);
            // The spool's first click on the station, then the player aims at the tower: the client asks the server.
            h.Execute("hold gondolacablecar:cablespool 64");
            h.Execute("use 512000 100 512000");
            // Looking at the tower after the first click makes the client ask for a preview, and
            // the two ticks let the answer arrive.
            h.Execute("look 512000 100 512020 0");
            h.Execute("tick 2");
            // Status is carried as an int and compared with the enum's value. The reason text
            // becomes the failure message.
            Assert.True(preview.Status == (int)CablePreviewStatus.Valid, preview.Reason);
            Assert.True(preview.Sag > 0);
        }

        [Fact]
        public void SpoolLinksTwoStationsWithACable()
        {
            var h = Hosts.Start();
            PlaceKit(h, "kit-station", 0, 0, 0);
            Part006_TransportTests.ClearSelection(h);
            PlaceKit(h, "kit-station", 0, 0, 24);
            h.Execute("hold gondolacablecar:cablespool 64");
            Assert.Contains("First cable connector selected.", h.Execute("use 512000 100 512000"));
            // In survival the cable is paid with spools from the player's own inventories.
            h.Execute("use 512000 100 512024");
            // Linking stations 24 apart spent exactly one spool from the 64 held.
            Assert.Equal(63, h.Player.InventoryManagerNative.Hotbar[0].StackSize);
            var route = Assert.Single(Routes(h).Routes);
            Assert.Single(route.Edges);
            Assert.Equal(GondolaRouteValidity.Valid, route.Validity);
        }

        static RouteRecord LinkedStations(Host h)
        {
            PlaceKit(h, "kit-station", 0, 0, 0);
            Part006_TransportTests.ClearSelection(h);
            PlaceKit(h, "kit-station", 0, 0, 24);
            // The cable is linked in creative. The helper returns the one route that now joins
            // both stations.
            h.Execute("/gamemode creative");
            h.Execute("hold gondolacablecar:cablespool");
            h.Execute("use 512000 100 512000");
            h.Execute("use 512000 100 512024");
            return Assert.Single(Routes(h).Routes);
        }

        [Fact]
        public void CabinKitPlacesACabinAtAStation()
        {
            var h = Hosts.Start();
            var route = LinkedStations(h);
            h.Execute("hold gondolacablecar:gondola-cabin");
            var output = h.Execute("use 512000 100 512000");
            Assert.True(route.Cabin.Exists);
            Assert.IsType<EntityGondolaCabin>(h.Server.GetEntityById(route.Cabin.EntityId));
        }

        [Fact]
        public void StationLeverShiftsTheCabinsGearThroughNeutral()
        {
            var h = Hosts.Start();
            var route = LinkedStations(h);
            // The cabin at the station the route's path starts from: forward leads along the route, reverse off its end.
            Assert.True(Routes(h).TryGetOrderedPath(route, out var path));
            var first = path!.OrderedNodes[0];
            h.Execute("hold gondolacablecar:gondola-cabin");
            h.Execute($"use {first.X} {first.Y} {first.Z}");
            BlockPos lever = null;
            // Searches a 17×13×17 box around the path's first node and stops at the first block
            // whose code starts with "stationcontrollever-".
            for (int x = -8; x <= 8 && lever == null; x++) for (int y = -2; y <= 10 && lever == null; y++) for (int z = -8; z <= 8 && lever == null; z++)
                if (h.Server.GetBlock(new BlockPos(first.X + x, first.Y + y, first.Z + z)).Code?.Path.StartsWith("stationcontrollever-") == true) lever = new BlockPos(first.X + x, first.Y + y, first.Z + z);
            Assert.NotNull(lever);
            h.Execute("hold game:mortar");
            // Each pull uses the lever and returns the route cabin's gear direction right after.
            GondolaGearDirection Pull() { h.Execute($"use {lever.X} {lever.Y} {lever.Z}"); return Routes(h).GetRoute(route.RouteId).Cabin.Direction; }
            // A cabin never driven starts forward; without mechanical power at the station ports it stays at rest.
            Assert.Equal(GondolaGearDirection.Forward, Pull());
            h.Tick(40);
            // Forty ticks later the cabin is still forward, with zero speed and zero distance,
            // because no power reaches the station.
            Assert.Equal((GondolaGearDirection.Forward, 0.0, 0.0), (Routes(h).GetRoute(route.RouteId).Cabin.Direction, Routes(h).GetRoute(route.RouteId).Cabin.Speed, Routes(h).GetRoute(route.RouteId).Cabin.DistanceAlongRoute));
            // Every gear goes back to neutral, and neutral on to the gear opposite the last one.
            Assert.Equal(GondolaGearDirection.Neutral, Pull());
            Assert.Equal(GondolaGearDirection.Reverse, Pull());
            // Reverse leads past the terminal the cabin stands at: the terminal releases it at once.
            h.Tick(1);
            Assert.Equal(GondolaGearDirection.Neutral, Routes(h).GetRoute(route.RouteId).Cabin.Direction);
            Assert.Equal(GondolaGearDirection.Forward, Pull());
        }

        [Fact]
        public void LiftingToolTakesTheCabinOffItsRoute()
        {
            var h = Hosts.Start();
            var route = LinkedStations(h);
            // A route kit of its own kind installs its own cabin, and lifting gives that kit back.
            h.Execute("hold gondolacablecar:gondola-cabin-viking");
            h.Execute("use 512000 100 512000");
            // The viking kit installs a "cabin-viking" entity as the route's cabin.
            long cabin = Routes(h).GetRoute(route.RouteId).Cabin.EntityId;
            Assert.Equal("cabin-viking", h.Server.GetEntityById(cabin).Code.Path);
            h.Execute("hold gondolacablecar:liftingtool");
            h.Execute($"interact {cabin}");
            Assert.False(Routes(h).GetRoute(route.RouteId).Cabin.Exists);
            Assert.Null(h.Server.GetEntityById(cabin));
            // Lifting clears the route's cabin, removes the entity and puts the same kit into the
            // backpack.
            Assert.Contains("gondolacablecar:gondola-cabin-viking x1", h.Execute("inv backpack"));
        }

        [Fact]
        public void ACabinWithASeatInItsBayIsNotLifted()
        {
            var h = Hosts.Start();
            var route = LinkedStations(h);
            h.Execute("hold gondolacablecar:gondola-cabin");
            h.Execute("use 512000 100 512000");
            long cabin = Routes(h).GetRoute(route.RouteId).Cabin.EntityId;
            h.Execute("hold gondolacablecar:gondola-seat-oak");
            // The seat is put into the bay while ctrl is held, and the keys are released before
            // the lifting tool is used.
            h.Execute("keys ctrl");
            h.Execute($"interact {cabin} 5");
            h.Execute("keys");
            h.Execute("hold gondolacablecar:liftingtool");
            Assert.Contains("Take the seats, modules and stored items out of the gondola before lifting it.", h.Execute($"interact {cabin}"));
            Assert.True(Routes(h).GetRoute(route.RouteId).Cabin.Exists);
            Assert.NotNull(h.Server.GetEntityById(cabin));
        }

        [Fact]
        public void TheToolModeKeyWithThePlannerInHandOpensOneConstructionMenu()
        {
            var h = Hosts.Start();
            // Without the planner in hand the key opens nothing.
            Assert.DoesNotContain("[dialog opened]", h.Execute("key toolmodeselect"));
            h.Execute("hold gondolacablecar:routeplanner");
            Assert.Contains("[dialog opened] GuiDialogConstructionRadial", h.Execute("key toolmodeselect"));
            // A second press while the menu is open is consumed: no second menu.
            Assert.DoesNotContain("[dialog opened]", h.Execute("key toolmodeselect"));
        }
    }
}
