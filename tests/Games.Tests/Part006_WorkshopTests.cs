using System.Linq;
using GameHost;
using GondolaCableCar;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;
using Xunit;

namespace Games.Tests
{
    // 006's large-cabin workshops, through the host: furniture placed by a shift-click on its cell (the placement request 7650).
    public class Part006_WorkshopTests
    {
        internal static LargeHouseWorkshopRuntime House(EntityLargeGondolaCabin cabin) =>
            (LargeHouseWorkshopRuntime)typeof(EntityLargeGondolaCabin).GetField("house", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(cabin);

        // The workshop session the client holds open (its forge, oven, bloomery or mold), or null.
        static object ClientForge(EntityLargeGondolaCabin client) =>
            typeof(EntityLargeGondolaCabin).GetField("clientForge", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(client);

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
            var before = House(cabin).Furnishings.Placements.Select(p => p.Id).ToHashSet();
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
            var placed = House(cabin).Furnishings.Placements.Where(p => !before.Contains(p.Id)).ToArray();
            return placed.Length == 0 ? null : placed.Last();
        }

        // A click on the module's cell (the client's open request, 7600); returns the output since.
        internal static string Open(Host h, EntityLargeGondolaCabin client, System.Guid module)
        {
            int st = h.Output.Count;
            House((EntityLargeGondolaCabin)h.Server.GetEntityById(client.EntityId)).Furnishings.TryGetPlacement(module, out var placed);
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
            h.Pump();
            Assert.True(House(cabin).Furnishings.TryGetPlacement(chest.Value.Id, out var labeled));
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
            h.OnClient(() => { var e = h.ClientPlayer.Entity; e.ServerPos.SetFrom(e.Pos); });
            h.OnClient(() => client.RequestForge(oven.Value.Id));
            h.Pump();
            Assert.Equal(LargeWorkshopOpenStatus.Opened, client.LastForgeStatus);
            // A right click on the oven (its interaction request) puts the held bread in; with an empty hand, one takes it out.
            h.Execute("hold game:bread-spelt 1");
            void Click() { h.OnClient(() => client.RequestForgeClick(oven.Value.Id, LargeForgeAction.Interact, h.ClientPlayer.InventoryManager.ActiveHotbarSlot)); h.Pump(); h.Pump(); }
            Click();
            Assert.DoesNotContain("bread", h.Execute("inv"));
            Click();
            Assert.Contains("0: game:bread-spelt x1", h.Execute("inv"));
        }
    
        [Fact]
        public void AnAnvilStandsInTheCabinAndAnswersTheClientsInspection()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Cabin(h);
            var anvil = Place(h, cabin, cell, "game:anvil-iron");
            Assert.NotNull(anvil);
            Assert.Equal(LargeHouseModuleKind.Anvil, anvil.Value.Kind);
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
            // An empty hand takes nothing from an empty anvil.
            Assert.True(House(cabin).Furnishings.TryGet(anvil.Value.Id, out var module));
            bool take = true, inspect = false;
            h.OnServer(() =>
            {
                take = cabin.TryUseAnvil(h.Player, new LargeAnvilRequest(cabin.CabinIdentity, anvil.Value.Id, module.StateRevision, LargeAnvilAction.Take));
                inspect = cabin.TryUseAnvil(h.Player, new LargeAnvilRequest(cabin.CabinIdentity, anvil.Value.Id, module.StateRevision, LargeAnvilAction.Inspect));
            });
            Assert.False(take);
            Assert.True(inspect);
        }
    
        [Fact]
        public void AHotIngotOnTheCabinsAnvilIsHammeredIntoItsRecipesRod()
        {
            var h = Hosts.Start();
            var (cabin, _, cell) = Cabin(h);
            var anvil = Place(h, cabin, cell, "game:anvil-iron");
            Assert.NotNull(anvil);
            ITreeAttribute Native() { House(cabin).Furnishings.TryGet(anvil.Value.Id, out var m); return m.State.GetTreeAttribute("workplace").GetTreeAttribute("native"); }
            bool Use(LargeAnvilAction action, int x = 0, int y = 0, int z = 0) => h.OnServer(() =>
            {
                House(cabin).Furnishings.TryGet(anvil.Value.Id, out var m);
                return cabin.TryUseAnvil(h.Player, new LargeAnvilRequest(cabin.CabinIdentity, anvil.Value.Id, m.StateRevision, action, x, y, z));
            });
            h.Execute("hold game:ingot-iron");
            // A cold ingot is not workable; heated past its working temperature it lies on the anvil, and the one recipe for it is chosen.
            Assert.False(Use(LargeAnvilAction.Place));
            h.OnServer(() => { var s = h.Player.InventoryManager.ActiveHotbarSlot.Itemstack; s.Collectible.SetTemperature(h.Sapi.World, s, 900); });
            Assert.True(Use(LargeAnvilAction.Place));
            int rod = h.OnServer(() => h.Sapi.GetSmithingRecipes().Single(r => r.Output.Code.Path == "rod-iron").RecipeId);
            Assert.Equal(rod, Native().GetInt("selectedRecipeId", -1));
            // The rod is the ingot's bottom layer: each hammer hit on the top layer knocks one voxel off; the last one finishes the rod.
            h.Execute("hold game:hammer-iron");
            for (int x = 0; x < ItemIngot.SizeX; x++)
                for (int z = 0; z < ItemIngot.SizeZ; z++)
                    Assert.True(Use(LargeAnvilAction.Strike, x, 1, z));
            Assert.Null(Native().GetItemstack("workItemStack"));
            Assert.Contains(h.OnServer(() => h.Player.InventoryManager.Inventories.Values.SelectMany(i => i).ToList()), s => s.Itemstack?.Collectible.Code.Path == "rod-iron");
        }

        [Fact]
        public void TheHammersSplitModeCutsAVoxelOffAndItsUpsetModePushesOneTurnedByThePlayersYaw()
        {
            var h = Hosts.Start();
            var (cabin, client, cell) = Cabin(h);
            var anvil = Place(h, cabin, cell, "game:anvil-iron");
            byte[] Voxels() { House(cabin).Furnishings.TryGet(anvil.Value.Id, out var m); return m.State.GetTreeAttribute("workplace").GetTreeAttribute("native").GetBytes("voxels"); }
            void Strike(int x, int y, int z) { Assert.True(h.OnClient(() => client.SendAnvilAction(LargeAnvilAction.Strike, x, y, z))); h.Pump(); }
            // The mode key, with the anvil looked at, opens the hammer's modes; the one clicked goes to the server's hammer.
            void Pick(int mode)
            {
                h.OnClient(() => h.ClientPlayer.Entity.EntitySelection = new EntitySelection { Entity = client, Position = client.Pos.XYZ, SelectionBoxIndex = LargeHousePicking.CellIndex(cell, 0) });
                h.Execute("key toolmodeselect");
                h.Pump();
                // The modes' grid as `dialog` lists it (position and size on the screen): a click on the mode's slot.
                var (x, y, w, count) = h.OnClient(() =>
                {
                    var grid = h.Capi.Gui.OpenedGuis.OfType<LargeAnvilModeDialog>().Single().SingleComposer.GetSkillItemGrid("modes");
                    grid.Bounds.CalcWorldBounds();
                    return (grid.Bounds.renderX, grid.Bounds.renderY + grid.Bounds.InnerHeight / 2, grid.Bounds.InnerWidth, grid.skillItems.Count);
                });
                h.Execute($"click {(int)(x + (mode + 0.5) * w / count)} {(int)y}");
                Assert.Equal(mode, h.OnServer(() => h.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetInt("toolMode")));
            }
            h.Execute("hold game:ingot-iron");
            h.OnServer(() => { var s = h.Player.InventoryManager.ActiveHotbarSlot.Itemstack; s.Collectible.SetTemperature(h.Sapi.World, s, 900); });
            Assert.True(h.OnServer(() => cabin.TryUseAnvil(h.Player, new LargeAnvilRequest(cabin.CabinIdentity, anvil.Value.Id, House(cabin).Furnishings.TryGet(anvil.Value.Id, out var m) ? m.StateRevision : -1, LargeAnvilAction.Place))));
            h.Execute("hold game:hammer-iron");
            // The strike's yaw is the player's plus the cabin's (the anvil is not turned): half a turn in all leaves the modes' faces as they are.
            h.OnServer(() => h.Player.Entity.Pos.Yaw = (float)System.Math.PI - cabin.Pos.Yaw);
            int At(int x, int y, int z) => (x * 6 + y) * 16 + z;
            Pick(5);
            Strike(0, 1, 0);
            Assert.Equal(0, Voxels()[At(0, 1, 0)]);
            // Mode 4 pushes west, into the cut cell.
            Pick(4);
            Strike(1, 1, 0);
            Assert.Equal((1, 0), (Voxels()[At(0, 1, 0)], Voxels()[At(1, 1, 0)]));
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
            h.Pump();
            Assert.True(House(cabin).Furnishings.TryGet(bellows.Value.Id, out var module));
            Assert.True(module.State.GetBool("bellowsPending"));
            Assert.Equal(forge.Value.Id.ToString("N"), module.State.GetString("bellowsReceiver"));
        }
    
        [Theory]
        [InlineData("game:toolmold-fired-axe", (int)LargeHouseModuleKind.ToolMold)]
        [InlineData("game:ingotmold-fired", (int)LargeHouseModuleKind.IngotMold)]
        [InlineData("game:moldrack-east", (int)LargeHouseModuleKind.MoldRack)]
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
            Assert.Null(ClientForge(client));
            // A click on its cell with an empty hand opens its session.
            h.Execute($"interact {cabin.EntityId} {LargeHousePicking.CellIndex(cell, 0)}");
            h.Pump();
            Assert.Equal(LargeWorkshopOpenStatus.Opened, client.LastForgeStatus);
            Assert.NotNull(ClientForge(client));
        }
    }
}
