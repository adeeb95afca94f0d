using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;
using Xunit;

namespace Games.Tests
{
    // 006's large-cabin workshops, through the host: furniture placed by a shift-click on its cell (the placement request 7650).
    public class Part006_WorkshopTests
    {
        // The cabin's furnishings as its client copy reads them from the layout the server publishes (`entity <id>` prints it).
        internal static LargeHouseModulePlacement[] Layout(Host h, Entity cabin) =>
            h.OnClient(() => ((EntityLargeGondolaCabin)h.Client.GetEntityById(cabin.EntityId)).PublicHouseLayout.ToArray());

        // A large cabin with the player beside its first furnishable cell.
        internal static (EntityLargeGondolaCabin Server, EntityLargeGondolaCabin Client, LargeHouseCell Cell) Cabin(Host h)
        {
            var cabin = (EntityLargeGondolaCabin)h.Spawn("gondolacablecar:cabin-large", new Vec3d(512000.5, 100, 512000.5));
            h.Pump();
            var cell = LargeHouseLayout.PlacementCells().First();
            var point = cabin.WorkplacePosition(cell);
            Part006_TransportTests.Tp(h, point.X + 1.2, point.Y + 0.01, point.Z);
            h.Execute("/gamemode survival");
            return (cabin, (EntityLargeGondolaCabin)h.Client.GetEntityById(cabin.EntityId), cell);
        }

        // Holds the item and places it by a shift-click on the cell (the client's placement request 7650); a tick brings the
        // new layout to the client's copy of the cabin; returns the placed module, or null.
        internal static LargeHouseModulePlacement? Place(Host h, EntityLargeGondolaCabin cabin, LargeHouseCell cell, string item, int n = 1, int rotation = 0)
        {
            var before = Layout(h, cabin).Select(p => p.Id).ToHashSet();
            h.Execute($"hold {item} {n}");
            // The player turns the way the module is to face from the cabin's (a forge, oven or bloomery base faces back to
            // the player; a bed's head goes one quarter turn on, its foot on this cell), then shift and a click on the cell.
            int facing = item.StartsWith("game:forge") || item.StartsWith("game:clayoven") || item.StartsWith("game:bloomerybase") ? rotation + 2
                : item.StartsWith("game:bed-") ? rotation + 1 : rotation;
            var at = h.OnServer(() => h.Player.Entity.Pos.XYZ);
            Part006_TransportTests.Tp(h, at.X, at.Y, at.Z, (cabin.Pos.Yaw + facing * System.Math.PI / 2) * 180 / System.Math.PI);
            h.Execute("keys shift");
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Execute("keys");
            h.Execute("tick");
            var placed = Layout(h, cabin).Where(p => !before.Contains(p.Id)).ToArray();
            return placed.Length == 0 ? null : placed.Last();
        }

        // A click on the module's cell (the client's open request, 7600); returns the output since.
        internal static string Open(Host h, EntityLargeGondolaCabin client, System.Guid module)
        {
            int st = h.Output.Count;
            var placed = Layout(h, client).Single(p => p.Id == module);
            h.Execute($"interact {client.EntityId} {LargeHousePicking.CellIndex(placed.Cell, 0)}");
            h.Pump();
            return h.OutputSince(st);
        }

        [Fact]
        public void ALabeledChestPlacedInTheCabinOpensItsInventory()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Cabin(h);
            var chest = Place(h, cabin, cell, "game:labeledchest-east");
            Assert.NotNull(chest);
            Assert.Equal(LargeHouseModuleKind.Container, chest.Value.Kind);
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
            Assert.Contains("[dialog opened]", Open(h, client, chest.Value.Id));
            Assert.Equal(LargeWorkshopOpenStatus.Opened, client.LastWorkplaceOpenStatus);
            // A shift-click with a pigment in hand opens the label's window; saved, the label is written in the pigment's colour.
            h.Execute("hold game:pigment-ochre 2");
            h.Execute("keys shift");
            Assert.Contains("[dialog opened] GuiDialogTextInput", h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}"));
            h.Execute("keys");
            h.Execute("type text Tools");
            h.Execute("click save");
            h.Execute("tick");
            Assert.Contains("\"labelText\":\"Tools\"", h.Execute($"entity {cabin.EntityId}"));
            var labeled = Layout(h, cabin).Single(p => p.Id == chest.Value.Id);
            Assert.Equal("Tools", labeled.LabelText);
            Assert.Equal(Vintagestory.API.MathTools.ColorUtil.ToRgba(255, 204, 119, 34), labeled.LabelColor);
            Assert.Equal(1, labeled.LabelRevision);
        }
    
        [Fact]
        public void ABedTakesTwoCellsAndATiredPlayerSleepsInIt()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Cabin(h);
            var bed = LargeHouseLayout.PlacementCells().Select(c => Place(h, cabin, c, "game:bed-oak-head-north")).FirstOrDefault(p => p != null);
            Assert.NotNull(bed);
            Assert.Equal(LargeHouseModuleKind.Bed, bed.Value.Kind);
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
            // The player of the game carries its tiredness; a rested one is refused, a tired one lies down.
            var tiredness = new Vintagestory.GameContent.EntityBehaviorTiredness(h.Player.Entity) { Tiredness = 4 };
            h.OnServer(() => h.Player.Entity.AddBehavior(tiredness));
            var point = cabin.WorkplacePosition(bed.Value.Cell);
            Part006_TransportTests.Tp(h, point.X + 1.2, point.Y + 0.01, point.Z);
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(bed.Value.Cell, 0)}");
            h.Pump();
            Assert.Null(h.Player.Entity.MountedOn);
            tiredness.Tiredness = 12;
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(bed.Value.Cell, 0)}");
            h.Pump();
            Assert.IsType<LargeBedSeat>(h.Player.Entity.MountedOn);
        }

        [Fact]
        public void ALanternHangsOnALightMountAndLightsTheCabin()
        {
            var h = Hosts.Start();
            var (cabin, client, _) = Cabin(h);
            var mount = LargeHouseLightMounts.Cells().First(c => !LargeHouseLightMounts.LanternOnly(c));
            var local = LargeHousePicking.ToLocal(cabin.WorkplacePosition(mount), cabin.Pos.XYZ, cabin.Pos.Yaw);
            double inward = 1 - 1.5 / System.Math.Sqrt(local.X * local.X + local.Z * local.Z);
            var eye = LargeHousePicking.ToWorld(new Vec3d(local.X * inward, local.Y, local.Z * inward), cabin.Pos.XYZ, cabin.Pos.Yaw);
            Part006_TransportTests.Tp(h, eye.X - h.Player.Entity.LocalEyePos.X, eye.Y - h.Player.Entity.LocalEyePos.Y, eye.Z - h.Player.Entity.LocalEyePos.Z);
            var lamp = Place(h, cabin, mount, "game:lantern-small-up");
            Assert.NotNull(lamp);
            Assert.Equal(LargeHouseModuleKind.Lamp, lamp.Value.Kind);
            Assert.Equal("game:lantern-small-north", lamp.Value.BlockCode);
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
        }
    
        [Fact]
        public void FourFirewoodMakeAFirepitWorkshopThatOpens()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Cabin(h);
            Assert.Null(Place(h, cabin, cell, "game:firewood", 3));
            var pit = Place(h, cabin, cell, "game:firewood", 5);
            Assert.NotNull(pit);
            Assert.Equal(LargeHouseModuleKind.Firepit, pit.Value.Kind);
            Assert.Equal(1, h.Player.InventoryManager.ActiveHotbarSlot.StackSize);
            var o = Open(h, client, pit.Value.Id);
            Assert.Contains("[dialog opened]", o);
            Assert.Equal(LargeWorkshopOpenStatus.Opened, client.LastWorkplaceOpenStatus);
            // Its firewood is its fuel: a lit torch held on it over 3 s (ignition 7640, then 7641) lights it, and it heats up.
            h.Execute("key escape");
            h.Execute("hold game:torch-basic-lit-up");
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)} 4");
            h.Execute("tick 200");
            var fire = System.Text.RegularExpressions.Regex.Match(h.Execute($"entity {cabin.EntityId}"), "\"temperature\":(\\d+)");
            Assert.True(int.Parse(fire.Groups[1].Value) > 100);
        }
    
        [Fact]
        public void TheFirepitWindowsFuelSlotTakesTheHeldFirewood()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Cabin(h);
            var pit = Place(h, cabin, cell, "game:firewood", 4);
            Open(h, client, pit!.Value.Id);
            Assert.Contains("fuelslot GuiElementItemSlotGrid \"slots 0: game:firewood x4\"", h.Execute("dialog"));
            h.Execute("hold game:firewood 3");
            h.Execute("click fuelslot 0");
            h.Execute("tick 2");
            h.Execute("key escape");
            Open(h, client, pit.Value.Id);
            Assert.Contains("\"slots 0: game:firewood x7\"", h.Execute("dialog"));
        }

        [Fact]
        public void AForgeInTheCabinTakesTheHeldIngotOnShiftClick()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Cabin(h);
            var forge = Place(h, cabin, cell, "game:forge");
            Assert.NotNull(forge);
            Assert.Equal(LargeHouseModuleKind.Forge, forge.Value.Kind);
            h.Execute("hold game:ingot-iron");
            h.Execute("keys shift");
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Execute("keys");
            h.Pump();
            Assert.Equal(LargeWorkshopOpenStatus.Opened, client.LastForgeStatus);
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
        }
    
        [Fact]
        public void AClayOvenPlacedInTheCabinFacesNorthOpensAsAWorkshopAndTakesTheHeldBreadInAndOut()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Cabin(h);
            var oven = Place(h, cabin, cell, "game:clayoven-east");
            Assert.NotNull(oven);
            Assert.Equal(LargeHouseModuleKind.Oven, oven.Value.Kind);
            Assert.Equal("game:clayoven-north", oven.Value.BlockCode);
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
            // A click on it with an empty hand opens its session (7630).
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Execute("tick 2");
            Assert.Equal(LargeWorkshopOpenStatus.Opened, client.LastForgeStatus);
            // Held bread takes the right click itself (the player starts eating), so its interaction request goes as the
            // client's click would send it; an empty hand's click takes the bread out again.
            h.Execute("hold game:bread-spelt 1");
            h.OnClient(() => client.RequestForgeClick(oven.Value.Id, LargeForgeAction.Interact, h.ClientPlayer.InventoryManager.ActiveHotbarSlot));
            h.Execute("tick 2");
            Assert.DoesNotContain("bread", h.Execute("inv"));
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Execute("tick 2");
            Assert.Contains("0: game:bread-spelt x1", h.Execute("inv"));
        }
    
        // An iron ingot heated in the cabin's forge on another cell than the anvil's: charcoal and the ingot put in with shift, lit by
        // a torch held on it, half a game hour (600 ticks) at 1500 degrees an hour; an empty hand takes it back, and the player
        // steps back to the anvil's cell.
        static void HotIngot(Host h, EntityLargeGondolaCabin cabin, LargeHouseCell anvil)
        {
            var forgeCell = LargeHouseLayout.PlacementCells().Where(LargeHouseLayout.CanFurnish).First(c => c != anvil && c.Deck == anvil.Deck);
            var near = cabin.WorkplacePosition(forgeCell);
            Part006_TransportTests.Tp(h, near.X + 1.2, near.Y + 0.01, near.Z);
            Assert.NotNull(Place(h, cabin, forgeCell, "game:forge"));
            string forge = $"interact {cabin.EntityId} {LargeHousePicking.CellIndex(forgeCell, 0)}";
            foreach (var item in new[] { "game:charcoal 4", "game:ingot-iron" })
            {
                h.Execute("hold " + item);
                h.Execute("keys shift");
                h.Execute(forge);
                h.Execute("keys");
            }
            h.Execute("hold game:torch-basic-lit-up");
            h.Execute(forge + " 2");
            h.Execute("tick 600");
            h.Execute("inv backpack");
            h.Execute("put 0");
            h.Execute(forge);
            h.Execute("tick 2");
            Assert.Contains("0: game:ingot-iron x1", h.Execute("inv hotbar"));
            var back = cabin.WorkplacePosition(anvil);
            Part006_TransportTests.Tp(h, back.X + 1.2, back.Y + 0.01, back.Z);
        }

        [Fact]
        public void AHotIngotOnTheCabinsAnvilIsHammeredIntoItsRecipesRod()
        {
            var h = Hosts.Start();
            var (cabin, _, cell) = Cabin(h);
            var anvil = Place(h, cabin, cell, "game:anvil-iron");
            Assert.NotNull(anvil);
            Assert.Contains("\"block\":\"game:anvil-iron\"", h.Execute($"entity {cabin.EntityId}"));
            void Use() { h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}"); h.Execute("tick 5"); }
            h.Execute("hold game:ingot-iron");
            // A cold ingot is not workable and stays in the hand.
            Use();
            Assert.Contains("0: game:ingot-iron x1", h.Execute("inv hotbar"));
            HotIngot(h, cabin, cell);
            // Heated past its working temperature, it goes on the anvil, and the one recipe for it is chosen.
            Use();
            Assert.DoesNotContain("ingot-iron", h.Execute("inv hotbar"));
            // The rod is the ingot's bottom layer: each hammer hit on the top layer knocks one voxel off; the last one finishes the rod.
            h.Execute("hold game:hammer-iron");
            // Aimed at the anvil with the hammer, the client asks for its voxels, then each voxel is a box to strike.
            h.Execute($"hit {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Execute("tick 5");
            for (int x = 0; x < ItemIngot.SizeX; x++)
                for (int z = 0; z < ItemIngot.SizeZ; z++)
                    h.Execute($"hit {cabin.EntityId} {LargeAnvilVisual.VoxelIndex(x, 1, z)}");
            Assert.Contains("game:rod-iron x1", h.Execute("inv"));
        }

        [Fact]
        public void TheHammersSplitModeCutsAVoxelOffAndItsUpsetModePushesOneTurnedByThePlayersYaw()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Cabin(h);
            var anvil = Place(h, cabin, cell, "game:anvil-iron");
            byte[,,] Voxels() => h.OnClient(() => client.AnvilVisual.Voxels);
            // A hammer's left click on the voxel's box (LargeAnvilVisual.VoxelIndex) strikes it.
            void Strike(int x, int y, int z) { h.Execute("tick 5"); h.Execute($"hit {cabin.EntityId} {LargeAnvilVisual.VoxelIndex(x, y, z)}"); h.Execute("tick 5"); }
            // The mode key, with the anvil looked at, opens the hammer's modes; the one clicked goes to the server's hammer.
            void Pick(int mode)
            {
                h.Execute($"look {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
                h.Execute("key toolmodeselect");
                h.Execute("tick 2");
                // The six modes' grid as `dialog` lists it (its place and size on the screen): a click on the mode's slot.
                string shown = h.Execute("dialog");
                var grid = System.Text.RegularExpressions.Regex.Match(shown, @"modes GuiElementSkillItemGrid (\d+),(\d+) (\d+)x(\d+)");
                Assert.True(grid.Success, shown);
                int[] g = Enumerable.Range(1, 4).Select(i => int.Parse(grid.Groups[i].Value)).ToArray();
                int x = g[0], y = g[1] + g[3] / 2, w = g[2], count = 6;
                h.Execute($"click {(int)(x + (mode + 0.5) * w / count)} {(int)y}");
                Assert.Contains("toolMode=" + mode, h.Execute("inv hotbar"));
            }
            HotIngot(h, cabin, cell);
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Execute("hold game:hammer-iron");
            // The strike's yaw is the player's plus the cabin's (the anvil is not turned): half a turn in all leaves the modes' faces as they are.
            var at = h.OnServer(() => h.Player.Entity.Pos.XYZ);
            Part006_TransportTests.Tp(h, at.X, at.Y, at.Z, 180 - cabin.Pos.Yaw * 180 / System.Math.PI);
            Pick(5);
            Strike(0, 1, 0);
            Assert.Equal(0, Voxels()[0, 1, 0]);
            // Mode 4 pushes west, into the cut cell.
            Pick(4);
            Strike(1, 1, 0);
            Assert.Equal((1, 0), (Voxels()[0, 1, 0], Voxels()[1, 1, 0]));
        }

        [Fact]
        public void BellowsBesideAForgeFaceItAndAPumpBlowsIntoThatForge()
        {
            var h = Hosts.Start();
            var (cabin, client, _) = Cabin(h);
            // A forge (rotation 1) and the free cell one step towards +X from it, on the same deck.
            var cells = LargeHouseLayout.PlacementCells().Where(LargeHouseLayout.CanFurnish).ToArray();
            var (forgeCell, bellowsCell) = cells.SelectMany(f => cells.Where(b => b.Deck == f.Deck && System.Math.Abs(LargeHouseLayout.X(b) - LargeHouseLayout.X(f) - 1) < 1e-7
                && System.Math.Abs(LargeHouseLayout.Z(b) - LargeHouseLayout.Z(f)) < 1e-7).Select(b => (f, b))).First();
            var point = cabin.WorkplacePosition(forgeCell);
            Part006_TransportTests.Tp(h, point.X + 1.2, point.Y + 0.01, point.Z);
            var forge = Place(h, cabin, forgeCell, "game:forge", rotation: 1);
            Assert.NotNull(forge);
            // The player steps 1.2 blocks from the bellows cell towards the cabin's middle.
            var local = LargeHousePicking.ToLocal(cabin.WorkplacePosition(bellowsCell), cabin.Pos.XYZ, cabin.Pos.Yaw);
            double inward = 1 - 1.2 / System.Math.Sqrt(local.X * local.X + local.Z * local.Z);
            var near = LargeHousePicking.ToWorld(new Vec3d(local.X * inward, local.Y + 0.01, local.Z * inward), cabin.Pos.XYZ, cabin.Pos.Yaw);
            Part006_TransportTests.Tp(h, near.X, near.Y, near.Z);
            var bellows = Place(h, cabin, bellowsCell, "game:bellows-small-east");
            Assert.NotNull(bellows);
            Assert.Equal(LargeHouseModuleKind.Bellows, bellows.Value.Kind);
            Assert.Equal(3, bellows.Value.Rotation);
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(bellowsCell, 0)}");
            // The stroke waits on the server for the bellows' delay, aimed at the forge (the stand-in forge takes no air).
            Assert.True(cabin.House.Furnishings.TryGet(bellows.Value.Id, out var module));
            Assert.True(module.State.GetBool("bellowsPending"));
            Assert.Equal(forge.Value.Id.ToString("N"), module.State.GetString("bellowsReceiver"));
        }
    
        [Theory]
        [InlineData("game:toolmold-fired-axe", (int)LargeHouseModuleKind.ToolMold)]
        [InlineData("game:ingotmold-fired", (int)LargeHouseModuleKind.IngotMold)]
        [InlineData("game:moldrack-normal-east", (int)LargeHouseModuleKind.MoldRack)]
        public void FiredMoldsAndTheMoldRackStandInTheCabinAndOpen(string code, int kind)
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Cabin(h);
            // An unfired mold is no workplace.
            if (code.Contains("fired")) Assert.Null(Place(h, cabin, cell, code.Replace("fired", "raw")));
            var mold = Place(h, cabin, cell, code);
            Assert.NotNull(mold);
            Assert.Equal(kind, (int)mold.Value.Kind);
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
            // A click aimed at the mold's near half (its cell's middle, a quarter block across, from the cabin's position).
            var half = cabin.WorkplacePosition(cell).Add(-0.25, 0.2, 0).Sub(cabin.Pos.XYZ);
            h.Execute(System.FormattableString.Invariant($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)} at {half.X} {half.Y} {half.Z}"));
            h.Pump();
            Assert.Equal(LargeWorkshopOpenStatus.Opened, client.LastForgeStatus);
        }
    
        [Fact]
        public void BothIngotMoldsOfACellStayOverARestart()
        {
            var first = Hosts.Start();
            foreach (var line in new[] { "spawn gondolacablecar:cabin-large 512000 100 512000", "tick 2", "/tp 511995.7 100.51 511997.75 0", "/gamemode survival",
                "hold game:ingotmold-fired 2", "keys shift", "interact 2 8192", "keys", "tick", "keys shift", "interact 2 8192 at -5.5 0.7 -2.25", "keys", "tick 2" })
                first.Execute(line);
            // The next start: the half aimed at still holds its mold, which an empty hand takes back.
            var h = Host.Start(first.Sapi.DataBasePath);
            Part006_CabinSizesTests.TickUntil(h, () => h.OnServer(() => h.Server.GetEntityById(2)) != null);
            h.Execute("/tp 511995.7 100.51 511997.75 0");
            h.Execute("interact 2 8192 at -5.25 0.7 -2.25");
            h.Execute("tick 2");
            Assert.Contains("0: game:ingotmold-fired x1", h.Execute("inv hotbar"));
        }

        [Fact]
        public void ABloomeryStandsInAHighEnoughCellAndOpens()
        {
            var h = Hosts.Start();
            var (cabin, client, _) = Cabin(h);
            var cell = LargeHouseLayout.PlacementCells().First(c => LargeHouseLayout.CanFurnish(c) && LargeHouseLayout.Clearance(c) >= 1.625);
            var point = cabin.WorkplacePosition(cell);
            Part006_TransportTests.Tp(h, point.X + 1.2, point.Y + 0.01, point.Z);
            var bloomery = Place(h, cabin, cell, "game:bloomerybase-east");
            Assert.NotNull(bloomery);
            Assert.Equal(LargeHouseModuleKind.Bloomery, bloomery.Value.Kind);
            // A click on its cell with an empty hand opens its session.
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Pump();
            Assert.Equal(LargeWorkshopOpenStatus.Opened, client.LastForgeStatus);
        }

        [Fact]
        public void ACrucibleOfMoltenMetalPoursIntoAnIngotMold()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Cabin(h);
            Assert.NotNull(Place(h, cabin, cell, "game:ingotmold-fired"));
            // The stand-in game smelts no ore in a crucible, so the player is handed one of molten copper (100 units, 1200°).
            h.OnServer(() =>
            {
                var crucible = new ItemStack(h.Server.GetBlock(new AssetLocation("game:crucible-smelted")));
                crucible.Attributes.SetItemstack("output", new ItemStack(h.Server.GetItem(new AssetLocation("game:ingot-copper"))));
                crucible.Attributes.SetInt("units", 100);
                crucible.Collectible.SetTemperature(h.Server, crucible, 1200);
                h.Player.InventoryManager.ActiveHotbarSlot.Itemstack = crucible;
                h.Player.InventoryManager.ActiveHotbarSlot.MarkDirty();
            });
            h.Pump();
            // The right button held 3 s on the mold: the pour starts after half a second and runs until the crucible is empty.
            var half = cabin.WorkplacePosition(cell).Add(-0.25, 0.2, 0).Sub(cabin.Pos.XYZ);
            h.Execute(System.FormattableString.Invariant($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)} 3 at {half.X} {half.Y} {half.Z}"));
            Assert.Contains("0: game:crucible-burned x1", h.Execute("inv hotbar"));
            Assert.Contains("\"fill0\":100", h.Execute($"entity {cabin.EntityId}"));
        }

        [Fact]
        public void ACrateInTheCabinTakesTheHeldStackAndGivesItBack()
        {
            var h = Hosts.Start();
            var (cabin, _, cell) = Cabin(h);
            Assert.NotNull(Place(h, cabin, cell, "game:crate"));
            // Shift and a click with a stack put it in; a plain click takes it out.
            int box = LargeHousePicking.CellIndex(cell, 0);
            foreach (var line in new[] { "hold game:charcoal 10", "keys shift", $"interact {cabin.EntityId} {box}", "keys", "tick 3" }) h.Execute(line);
            Assert.Contains("\"crateCount\":10,\"crateCode\":\"game:charcoal\"", h.Execute($"entity {cabin.EntityId}"));
            Assert.DoesNotContain("0: ", h.Execute("inv hotbar"));
            h.Execute($"interact {cabin.EntityId} {box}");
            h.Execute("tick 3");
            Assert.Contains("0: game:charcoal x10", h.Execute("inv hotbar"));
        }

        [Fact]
        public void ARightClickBesideAnOpenWorkshopWindowReachesTheCabinUnderTheMouse()
        {
            var h = Hosts.Start();
            h.Execute("spawn gondolacablecar:cabin-large 512000 100 512000");
            foreach (var line in new[] { "tick 2", "/tp 511995.7 100.51 511997.75 0", "/gamemode survival",
                "hold game:crate", "keys shift", "interact 2 8192", "keys", "tick", "hold game:charcoal 10", "keys shift", "interact 2 8192", "keys", "tick 3",
                "hold game:labeledchest-east", "keys shift", "interact 2 8194", "keys", "tick 3" })
                h.Execute(line);
            Assert.Contains("[dialog opened] LargeContainerDialog", h.Execute("interact 2 8194"));
            h.Execute("/tp 511995.5 100.51 512001.5 0");
            h.Execute("tick");
            // The crate is under the mouse at 700 800, beside the chest's window: the right click takes its charcoal, the window stays open.
            h.Execute("click 700 800 right");
            h.Execute("tick 3");
            Assert.Contains("0: game:charcoal x10", h.Execute("inv hotbar"));
            Assert.Contains("[dialog] LargeContainerDialog", h.Execute("dialog"));
        }
    }
}
