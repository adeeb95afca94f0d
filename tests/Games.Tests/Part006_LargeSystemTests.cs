using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Games.Tests
{
    // 006's large system through the host: the large cabin's workshops burning, and the returned cabin kit picked up.
    public class Part006_LargeSystemTests
    {
        // A shift-click on the forge's cell with the held stack (the client's forge click).
        static void Insert(Host h, EntityLargeGondolaCabin client, System.Guid module, string item, int n = 1)
        {
            h.Execute($"hold {item} {n}");
            h.Execute("keys shift");
            var forge = Part006_WorkshopTests.Layout(h, client).Single(p => p.Id == module);
            h.Execute($"interact {client.EntityId} {LargeHousePicking.CellIndex(forge.Cell, 0)}");
            h.Pump();
            h.Execute("keys");
        }

        // The hotbar stack of a material a large stage is paid with (oak, granite, iron; the engineered parts are the mod's items).
        static string Code(ConstructionMaterial m) => m switch
        {
            ConstructionMaterial.CleanStone => "game:rock-granite", ConstructionMaterial.FloorBlock => "game:planks-oak-ud",
            ConstructionMaterial.DebarkedLogs => "game:debarkedlog-oak-ud", ConstructionMaterial.Boards => "game:plank-oak",
            ConstructionMaterial.Rod => "game:rod-iron", ConstructionMaterial.Wheel => "gondolacablecar:metalwheel",
            ConstructionMaterial.Mortar => "game:mortar", _ => "gondolacablecar:" + m.ToString().ToLowerInvariant()
        };

        // A large structure placed by the planner's placement packet (z blocks along the route), then each stage paid by a `use`
        // on its site block with the stage's materials in the inventory (the main one in hand); the last stage completes it.
        internal static LargeSingleNode Build(Host h, string profile, int z, bool clearSelection)
        {
            if (clearSelection) Part006_TransportTests.ClearSelection(h);
            Part006_TransportTests.Tp(h, 512000.5, 110, 512000.5 + z);
            Part006_TransportTests.PlaceKit(h, "routeplanner", 0, 8, z, profile);
            var site = GondolaCableCarModSystem.For(h.Sapi).ConstructionSites.Snapshot().Last();
            // The placeholder models put every stage's assembly point in the site block 5 east of the origin.
            var at = new BlockPos(site.X + 5, site.Y, site.Z);
            Part006_TransportTests.Tp(h, at.X + 0.5, at.Y + 1, at.Z + 2.5);
            foreach (var stage in LargeSingleConstructionAssembly.For(site).Stages)
            {
                // The main material held, the rest crafted into the inventory.
                bool held = false;
                foreach (var ingredient in stage.Ingredients)
                    for (int left = ingredient.Quantity; left > 0; left -= 64)
                    {
                        h.Execute((held ? "craft " : "hold ") + Code(ingredient.Material) + " " + System.Math.Min(64, left));
                        held = true;
                    }
                h.Execute($"use {at.X} {at.Y} {at.Z}");
            }
            return GondolaCableCarModSystem.For(h.Sapi).LargeWorld.Store.FindNode(site.SiteId)?.Nodes.Single(n => n.Id == site.SiteId);
        }

        // A spool click on the node's roller: its structure block, hit at the roller, the player standing below it.
        static string ClickRoller(Host h, LargeSingleNode node)
        {
            var roller = LargeSingleCableInteraction.RollerCenter(node);
            Part006_TransportTests.Tp(h, roller.X, roller.Y - 1.5, roller.Z + 1);
            return Part006_TransportTests.Aim(h, new BlockPos(node.X + 5, node.Y, node.Z), roller);
        }

        internal static LargeSingleRouteRecord[] Routes(Host h) => GondolaCableCarModSystem.For(h.Sapi).LargeWorld.Store.Snapshot();

        // Two roofed stations 60 blocks apart along z, each with its entry towards the other, the entries' rollers joined by the spool.
        internal static (LargeSingleNode A, LargeSingleNode B) LargeRoute(Host h, System.Action<LargeSingleCablePreviewMessage> preview = null)
        {
            h.Execute("/gamemode survival");
            Build(h, "large-single-roofed-station", 0, true);
            var a = Build(h, "large-single-entry", 15, false);
            Build(h, "large-single-roofed-station", 60, true);
            var b = Build(h, "large-single-entry", 45, false);
            if (preview != null) h.OnClient(() => GondolaCableCarModSystem.For(h.Capi).LargePlanningNetwork.PreviewReceived += preview);
            h.Execute("hold gondolacablecar:cablespool 64");
            Assert.Contains("First cable connector selected.", ClickRoller(h, a));
            ClickRoller(h, b);
            for (int i = 0; i < 400 && Routes(h).Length != 1; i++) { h.Tick(1); System.Threading.Thread.Sleep(5); }
            return (a, b);
        }

        [Fact]
        public void PaidLargeStationsAndEntriesAreJoinedByTheSpoolIntoOneRouteAfterTheServersPreview()
        {
            var h = Hosts.Start();
            LargeSingleCablePreviewMessage preview = null;
            var (a, b) = LargeRoute(h, m => preview ??= m);
            var route = Assert.Single(Routes(h));
            Assert.Equal(4, route.Nodes.Count);
            Assert.Equal(3, route.Cables.Count);
            Assert.Contains(route.Cables, c => c.Matches(a.Id, b.Id));
            // The client had the server's preview of the cable between the two entries (its status and sag) first.
            Assert.NotNull(preview);
            Assert.Equal((a.Id, b.Id), (preview.First, preview.Second));
            Assert.True(preview.Sag > 0);
        }

        [Fact]
        public void TheRollerMountOfATowerIsPaidWithTheEngineeredFittingOnly()
        {
            var stage = LargeSingleConstructionAssembly.For(LargeSingleStructureKind.Tower).Stages.Single(s => s.Code == "roller-mount-0");
            var fitting = new ItemStack(new Item { Code = new AssetLocation("gondolacablecar:engineeredmetalfitting") }, 2);
            var rod = new ItemStack(new Item { Code = new AssetLocation("game:rod-iron") }, 2);
            Assert.True(ConstructionMaterials.Matches(fitting, stage.Ingredients.Single(), null));
            Assert.False(ConstructionMaterials.Matches(rod, stage.Ingredients.Single(), null));
        }

        // The large route with its cabin placed from the kit at the first station.
        internal static EntityLargeGondolaCabin RouteWithCabin(Host h)
        {
            LargeRoute(h);
            var station = Routes(h)[0].Nodes.First(n => n.Kind == LargeSingleStructureKind.RoofedStation);
            // The player looks along the route (the house faces the way the player looks; the lever's first gear drives it forward).
            Part006_TransportTests.Tp(h, station.X + 5.5, station.Y + 1, station.Z + 2.5, station.Z > 512030 ? 0 : 180);
            h.Execute("hold gondolacablecar:large-gondola-cabin");
            h.Execute($"use {station.X + 5} {station.Y} {station.Z}");
            for (int i = 0; i < 100 && !h.Server.LoadedEntities.Values.OfType<EntityLargeGondolaCabin>().Any(); i++) { h.Tick(1); System.Threading.Thread.Sleep(5); }
            var cabin = h.Server.LoadedEntities.Values.OfType<EntityLargeGondolaCabin>().FirstOrDefault();
            // The placement's save runs on the chunk thread's clock; the cabin takes no interaction until it is confirmed.
            for (int i = 0; i < 600 && cabin != null && VirtualTransportInteractionLocks.IsLocked(cabin); i++) { h.Tick(1); System.Threading.Thread.Sleep(10); }
            return cabin;
        }

        [Fact]
        public void TheCaptainsLeverOfACabinOnItsRouteSetsTheRoutesGear()
        {
            var h = Hosts.Start();
            var cabin = RouteWithCabin(h);
            Assert.Equal(GondolaGearDirection.Neutral, Routes(h)[0].Cabin.Direction);
            Assert.DoesNotContain("[error large-control]", PullLever(h, cabin));
            Assert.NotEqual(GondolaGearDirection.Neutral, Routes(h)[0].Cabin.Direction);
        }

        // The player inside, 1.2 blocks from the captain's lever, pulls it (the client's control request); returns the output since.
        internal static string PullLever(Host h, EntityLargeGondolaCabin cabin)
        {
            var c = LargeCabinControlGeometry.Centre;
            double len = System.Math.Sqrt(c.X * c.X + c.Z * c.Z);
            var eye = LargeHousePicking.ToWorld(new Vec3d(c.X * (1 - 1.2 / len), c.Y + 0.3, c.Z * (1 - 1.2 / len)), cabin.Pos.XYZ, cabin.Pos.Yaw);
            Part006_TransportTests.Tp(h, eye.X - h.Player.Entity.LocalEyePos.X, eye.Y - h.Player.Entity.LocalEyePos.Y, eye.Z - h.Player.Entity.LocalEyePos.Z);
            int st = h.Output.Count;
            h.Execute($"interact {cabin.EntityId} 410");
            return h.OutputSince(st);
        }

        [Fact]
        public void ALargeCabinKitUsedOnACompletedStationPutsItsCabinOnTheRoute()
        {
            var h = Hosts.Start();
            var cabin = RouteWithCabin(h);
            Assert.NotNull(cabin);
            Assert.Single(h.Server.LoadedEntities.Values.OfType<EntityLargeGondolaCabin>());
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
            Assert.Equal(cabin.EntityId, Routes(h)[0].Cabin.EntityId);
        }

        [Fact]
        public void AForgeInTheCabinBurnsItsCharcoalLitByATorchAndHeatsTheIngot()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Part006_WorkshopTests.Cabin(h);
            var forge = Part006_WorkshopTests.Place(h, cabin, cell, "game:forge");
            Assert.NotNull(forge);
            var module = forge.Value.Id;
            // Charcoal burns above 1000 degrees (its combustible properties): one a click goes to the fuel slot, the ingot to the work slot.
            Insert(h, client, module, "game:charcoal", 4);
            Assert.Equal(3, h.Player.InventoryManager.ActiveHotbarSlot.StackSize);
            Insert(h, client, module, "game:ingot-iron");
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
            Assert.Contains("\"fuelCode\":\"game:charcoal\"", h.Execute($"entity {cabin.EntityId}"));
            // Lit by a torch held on it for two seconds (the client's ignition begin and finish packets, 7640 and 7641).
            h.Execute("hold game:torch-basic-lit-up");
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)} 2");
            Assert.Contains("\"burning\":true", h.Execute($"entity {cabin.EntityId}"));
            // 200 ticks are 10 s, a sixth of a game hour: the forge heats the ingot by 1500 degrees an hour. An empty hand takes it back.
            h.Tick(200);
            // The client draws the burning forge (its coals' shape named by the forge's coalshapeloc) with the cabin's workplaces.
            Assert.DoesNotContain("workplace renderer stopped", h.OutputSince(0));
            h.Execute("inv backpack");
            h.Execute("put 0");
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Execute("tick 2");
            Assert.Contains("0: game:ingot-iron x1", h.Execute("inv hotbar"));
            float temperature = h.OnServer(() => { var s = h.Player.InventoryManager.ActiveHotbarSlot.Itemstack; return s.Collectible.GetTemperature(h.Server, s); });
            Assert.InRange(temperature, 150, 1100);
        }

        [Fact]
        public void TheCabinForgesCharcoalStaysInItOverARestart()
        {
            var first = Hosts.Start();
            var (cabin, client, cell) = Part006_WorkshopTests.Cabin(first);
            Insert(first, client, Part006_WorkshopTests.Place(first, cabin, cell, "game:forge").Value.Id, "game:charcoal", 4);
            // The next start on the same data folder: an empty hand's click loads the forge, which still has its charcoal.
            var h = Host.Start(first.Sapi.DataBasePath);
            Part006_CabinSizesTests.TickUntil(h, () => h.OnServer(() => h.Server.GetEntityById(cabin.EntityId)) != null);
            var point = cabin.WorkplacePosition(cell);
            Part006_TransportTests.Tp(h, point.X + 1.2, point.Y + 0.01, point.Z);
            h.Execute("inv backpack");
            h.Execute("put 0");
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Execute("tick 5");
            Assert.Contains("\"fuelCode\":\"game:charcoal\"", h.Execute($"entity {cabin.EntityId}"));
        }
    }
}
