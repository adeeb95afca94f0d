/*
 * Checks the display library inside a started game host. It covers putting items on grid cells and
 * taking them back, the edge and overlap checks, stacking, window panes, wheel rotation and
 * height, the placement ghost, server rules reaching the client, measured item sizes, the haunting
 * command and timer, light from stored items, material-aware recipes and handbook changes. Most
 * tests start through WithCase, which places a block at At, moves the player two blocks along z
 * and fills the hand. They then click cells by the id of their selection box through Click. Some
 * state is static and shared by every host in the process, such as PaneChanged, ForceFootprintBox
 * and the windows list, so tests that touch it stay apart and unhook their handlers.
 */
using System.IO;
using System.Linq;
using GameHost;
using UniversalDisplayLib;
using UniversalDisplayLib.Materials;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

namespace Games.Tests
{
    public class Part008_UniversalDisplayLibTests
    {
        const string Case = "universaldisplaylib:displaycase";
        const string Window = "universaldisplaylib:windowdisplay-closed";
        /// <summary>
        /// Every display in these tests sits at this one position, so Server, Client and Click need
        /// no coordinates.
        /// </summary>
        static readonly BlockPos At = new BlockPos(10, 110, 10);

        static BEUniversalDisplay Server(Host h) => (BEUniversalDisplay)h.Server.GetBlockEntity(At);
        static BEUniversalDisplay Client(Host h) => (BEUniversalDisplay)h.Client.GetBlockEntity(At);

        /// <summary>Right-clicks (or with "look" aims at) the display's box with this id (a cell such as "0-8-8" or "p-0-8-8") by its selection box index.</summary>
        static string Click(Host h, string boxId, string verb = "use")
        {
            // A use searches the server entity's boxes and a look searches the client's. If no box
            // has the id, FindIndex gives -1 and that value is passed on as the box index.
            int box = System.Array.FindIndex((verb == "use" ? Server(h) : Client(h)).GetSelectionBoxes(), b => (b as CuboidfWithId)?.Id == boxId);
            // The use command takes a 0 before the box index, while look takes the index directly.
            return h.Execute(verb == "use" ? $"use {At.X} {At.Y} {At.Z} 0 {box}" : $"look {At.X} {At.Y} {At.Z} {box}");
        }

        /// <summary>The held stack put away in hotbar slot 5, so the hand is empty.</summary>
        static void EmptyHand(Host h) { h.Execute("inv hotbar"); h.Execute("put 5"); }

        /// <summary>
        /// The defaults give a display case with two trinkets in hand. Passing null for held leaves
        /// the hand empty, and data goes to Host.Start as its data folder.
        /// </summary>
        static Host WithCase(string block = Case, string held = "universaldisplaylib:trinket", int n = 2, string data = null)
        {
            var h = Host.Start(data);
            h.Execute($"place {block} {At.X} {At.Y} {At.Z}");
            h.Execute($"/tp {At.X} {At.Y} {At.Z + 2}");
            if (held != null) h.Execute($"hold {held} {n}");
            return h;
        }

        [Fact]
        public void PutsAnItemOnASurfaceAndTakesItBack()
        {
            var h = WithCase();
            Click(h, "0-8-8");
            Assert.Contains("\nTrinket", h.Execute($"look {At.X} {At.Y} {At.Z}"));
            // The stored item's slot id is the id of the cell it was put on.
            Assert.Equal("trinket", Server(h).SlotById("0-8-8")?.Itemstack.Collectible.Code.Path);
            // One of the two trinkets was used.
            Assert.Contains("0: universaldisplaylib:trinket x1", h.Execute("inv hotbar"));

            EmptyHand(h);
            // Taking back aims at the stored item's box, which has the cell id with a p- prefix,
            // not at the surface cell.
            Click(h, "p-0-8-8");
            Assert.DoesNotContain("Trinket", h.Execute($"look {At.X} {At.Y} {At.Z}"));
            Assert.Contains("0: universaldisplaylib:trinket x1", h.Execute("inv hotbar"));
        }

        [Fact]
        public void PlacementRefusesCellsOutsideTheSurfaceAndOverlaps()
        {
            var h = WithCase(n: 3);
            // A 4-wide item centred at x=1 would hang over the edge.
            Assert.Contains("[error outofbounds] The item would stick out past the edge of the display.", Click(h, "0-1-8"));
            // A refused placement creates no slot for that cell.
            Assert.Null(Server(h).SlotById("0-1-8"));
            Click(h, "0-8-8");
            Assert.Contains("[error shelffull] There is no room left here for this item.", Click(h, "0-9-8"));   // overlaps the first one
            Assert.Null(Server(h).SlotById("0-9-8"));
            // Three trinkets minus the one placed leaves two, which shows the refused clicks used
            // nothing.
            Assert.Contains("0: universaldisplaylib:trinket x2", h.Execute("inv hotbar"));
        }

        [Fact]
        public void StackableItemsStackUpTheColumnUntilTheSurfaceIsFull()
        {
            var h = WithCase(held: "universaldisplaylib:crate", n: 4);
            // The crate is 3 high on an 8 high surface: two fit on the floor cell, a third's base (6) is still inside, a fourth's (9) is not.
            for (int i = 0; i < 4; i++) Click(h, "0-8-8");
            string stored = h.Execute($"inv {At.X} {At.Y} {At.Z}");
            // The three stored crates take three separate slots.
            Assert.Contains("(3 slots)", stored);
            // Splitting on the stack text gives one more piece than there are matches, so
            // subtracting 1 counts the stored crates.
            Assert.Equal(3, stored.Split("universaldisplaylib:crate x1").Length - 1);
            // The fourth click was refused, so one crate of the four stays in hand.
            Assert.Contains("0: universaldisplaylib:crate x1", h.Execute("inv hotbar"));
        }

        [Fact]
        public void WindowPaneOpensAndClosesItselfAgain()
        {
            var h = WithCase(Window, held: null);
            h.Execute($"use {At.X} {At.Y} {At.Z}");      // no shape, so no pane box: a plain use is pane 0
            // paneStates is indexed by pane, and true means open.
            Assert.True(Server(h).paneStates[0]);
            Assert.Contains("[block] universaldisplaylib:windowdisplay-open", h.Execute($"look {At.X} {At.Y} {At.Z}"));   // an open sealing pane opens the room
            h.Tick(60);                              // auto-close after 2 s
            Assert.False(Server(h).paneStates[0]);
            Assert.Contains("[block] universaldisplaylib:windowdisplay-closed", h.Execute($"look {At.X} {At.Y} {At.Z}"));
        }

        [Fact]
        public void CtrlAndAWrenchOnTheWindowSwapItForTheNextBlockOfItsLadder()
        {
            var h = WithCase(Window, held: "game:wrench-iron", n: 1);
            h.Execute($"use {At.X} {At.Y} {At.Z}");
            // Without a modifier, the wrench use acts like a plain hand and opens the pane.
            Assert.Contains("[block] universaldisplaylib:windowdisplay-open", h.Execute($"look {At.X} {At.Y} {At.Z}"));   // without ctrl the window opens
            h.Execute("keys ctrl");
            h.Execute($"use {At.X} {At.Y} {At.Z}");
            // With ctrl, the same use replaces the window with the next block, the display case.
            Assert.Contains("[block] universaldisplaylib:displaycase", h.Execute($"look {At.X} {At.Y} {At.Z}"));
        }

        [Fact]
        public void WheelTurnsAndRaisesAStoredItemWithinReach()
        {
            var h = WithCase();
            Click(h, "0-8-8");
            EmptyHand(h);                            // an empty hand aims at the stored item, not at the surface
            h.Tick(2);
            Click(h, "p-0-8-8", "look");
            h.Execute("keys ctrl");
            // Ctrl with one wheel step turns the stored item by 15 degrees.
            h.Execute("wheel 1");
            h.Execute("keys shift");
            // Shift with one wheel step raises it by 0.25 voxels.
            h.Execute("wheel 1");
            Assert.Equal(15f, Server(h).customRotationDegBySlot["0-8-8"]);
            Assert.Equal(0.25f, Server(h).ChosenHeightVoxels("0-8-8"));

            h.Execute($"/tp {At.X + 20} {At.Y} {At.Z}");   // out of the 12 block reach: ignored
            h.Execute("wheel 1");
            Assert.Equal(0.25f, Server(h).ChosenHeightVoxels("0-8-8"));
        }

        [Fact]
        public void PlacementRotationAndHeightFollowThePlayerAndAreKeptInRange()
        {
            var h = WithCase();
            Click(h, "0-8-8", "look");
            h.Execute("keys ctrl");
            // Before any item is placed, the wheel sets the placement rotation instead. One step
            // down from 0 gives -15, which wraps to 345.
            Assert.Contains("[error windowdisplayrotate] Placement rotation: 345°", h.Execute("wheel -1"));
            h.Execute("keys shift");
            string raised = "";
            for (int i = 0; i < 40; i++) raised = h.Execute("wheel 1");   // 10 voxels up, held at the 8 voxel limit
            // Forty steps of 0.25 make 10 voxels, but the reported height stays at 8.
            Assert.Contains("Placement height: 8 voxels", raised);
            // Keys with no argument releases ctrl and shift, so the later click is a plain
            // placement.
            h.Execute("keys");
            // The rotation and height chosen with the wheel are kept per player on the server.
            Assert.Equal(345, PlacementRotation.For(h.Sapi, h.Player));
            Assert.Equal(8f, PlacementHeight.For(h.Sapi, h.Player));
            Click(h, "0-8-8");                      // placing uses them, then resets them
            Assert.Equal(345f, Server(h).customRotationDegBySlot["0-8-8"]);
            Assert.Equal(0, PlacementRotation.For(h.Sapi, h.Player));
        }

        [Fact]
        public void HotkeyTogglesThePlacementOutline()
        {
            var h = Hosts.Start();
            // The key press reports its new state through the error-style chat line.
            Assert.Contains("[chat] [error windowdisplaybox] Placement outline shown", h.Execute("key windowdisplaybox"));
            // ForceFootprintBox is static, so the toggle holds for every host in the process until
            // it is pressed again.
            Assert.True(BlockBehaviorDisplaySurfaces.ForceFootprintBox);
            Assert.Contains("[chat] [error windowdisplaybox] Placement outline hidden", h.Execute("key windowdisplaybox"));
            Assert.False(BlockBehaviorDisplaySurfaces.ForceFootprintBox);
        }

        [Fact]
        public void UdeditOpensTheItemTunerForTheHeldItem()
        {
            var h = Hosts.Start();
            // With an empty hand, .udedit opens no tuner.
            Assert.DoesNotContain("[dialog opened] GuiDialogItemTuner", h.Execute(".udedit"));
            h.Execute("hold game:plank-oak 1");
            string said = h.Execute(".udedit");
            Assert.Contains("[dialog opened] GuiDialogItemTuner", said);
            // The tuner reports the held item's current size in voxels.
            Assert.Contains("8 x 2 x 8 voxels", said);

            h.Execute("type size-0 6");
            h.Execute("type rotation-1 90");
            // The setsize button writes the edited width to the tuning log and reports that in
            // chat.
            Assert.Contains("[chat] Display entries written to", h.Execute("click setsize"));
            h.Execute("click settransform");
            string written = File.ReadAllText(TuningFiles.LogPath);
            // The log holds JSON with this exact spacing; any other formatting would make these
            // text matches fail.
            Assert.Contains("\"width\": 6,", written);
            Assert.Contains("\"rotation\": { \"x\": 0, \"y\": 90, \"z\": 0 }", written);
            h.Execute("key escape");
            // After closing, reopening the tuner shows the written width of 6 in place of 8.
            Assert.Contains("6 x 2 x 8 voxels", h.Execute(".udedit"));
        }

        [Fact]
        public void PlacementGhostFollowsTheAimedCellAndTheWheel()
        {
            // A GUID-named data folder gives this host its own config, with the ghost turned on.
            string dir = Path.Combine(Path.GetTempPath(), "udl-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "ModConfig"));
            File.WriteAllText(Path.Combine(dir, "ModConfig", UniversalDisplayLibConfig.FileName), "{\"PlacementGhost\": true}");
            var h = WithCase(data: dir);
            // One of the two trinkets is placed, so the hand still holds one for the ghost to
            // preview.
            Click(h, "0-4-4");
            Click(h, "0-8-8", "look");
            h.Tick(1);
            // The mod registers the ghost and each frame renders it; its pose is not printed: the test reads the registered renderer.
            var ghost = ((Vintagestory.Client.NoObf.ClientEventManager)h.Capi.Event).Renderers.Select(r => r.renderer).OfType<PlacementGhostRenderer>().Single();
            // The pose is taken before the wheel step so it can be compared afterwards.
            var before = ghost.LastMatrix;
            h.Execute("keys ctrl");
            Assert.DoesNotContain("Placement rotation", h.Execute("wheel -1"));   // the ghost shows it
            h.Execute("keys");
            h.Tick(1);
            // The ghost stays on the aimed cell after the rotation changes.
            Assert.Equal("0-8-8", ghost.LastSlotId);
            Assert.NotEqual(before, ghost.LastMatrix);   // the same cell at the new rotation
        }

        [Fact]
        public void ServerRulesReachTheClientOnJoinAndAfterAConfigReload()
        {
            var h = Hosts.Start();
            // On join, the client holds the default rules: an 8 voxel height limit and precise
            // placement.
            Assert.Equal(8f, PlacementHeight.ServerLimit);
            Assert.True(ServerRules.Precise);

            // The config edited on disk, then the event a config mod pushes (the stand-in game has no such mod): the test pushes it.
            string file = Path.Combine(h.Sapi.GetOrCreateDataPath("ModConfig"), UniversalDisplayLibConfig.FileName);
            // The edit relies on exact text replacement, so if the saved file's formatting
            // differs, nothing changes and the asserts below fail.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"HeightLimitVoxels\": 8.0", "\"HeightLimitVoxels\": 4.0").Replace("\"PrecisePlacement\": true", "\"PrecisePlacement\": false"));
            h.Sapi.Event.PushEvent("imm.universaldisplaylib", new TreeAttribute());
            // The ticks let the reloaded rules travel from the server to the client.
            h.Tick(3);
            Assert.Equal(4f, PlacementHeight.ServerLimit);
            Assert.False(ServerRules.Precise);
            // With precise placement off, the client's first grid box is 1/16 of a block wide,
            // checked to 3 decimal places.
            Assert.Equal(1f / 16f, ((BlockBehaviorDisplaySurfaces)h.Client.GetBlock(new AssetLocation(Case)).BlockBehaviors[0]).GridBoxes[0].Width, 3);
        }

        [Fact]
        public void MeasuredSizeSentByTheClientIsUsedByTheServer()
        {
            var h = Hosts.Start();
            var item = h.Server.GetItem(new AssetLocation("universaldisplaylib:crate"));
            var slot = new DummySlot(new ItemStack(item));
            Assert.False(MeasuredItemSizes.Applies(slot, "shelf"));       // a declared size is never measured
            var pot = new DummySlot(new ItemStack(h.Server.GetItem(new AssetLocation("universaldisplaylib:trinket"))));
            // The trinket has no declared size for the display surface, so its size comes from
            // measuring.
            Assert.True(MeasuredItemSizes.Applies(pot, "display"));
            // The key joins the item code and surface name with a double bar. The second packet's
            // key matches no item.
            UniversalDisplayLibMod.ClientChannel.SendPacket(new MeasuredItemSizePacket { Key = "universaldisplaylib:trinket||display", Width = 3, Height = 5, Length = 2 });
            UniversalDisplayLibMod.ClientChannel.SendPacket(new MeasuredItemSizePacket { Key = "bad", Width = 100, Height = 5, Length = 2 });
            h.Pump();
            // After the packets are delivered, the server returns the size the client measured.
            Assert.Equal(new Size3f(3, 5, 2), BlockBehaviorDisplaySurfaces.GetItemSize(pot, "display"));
            Assert.True(MeasuredItemSizes.TryGet(pot, "display", out _));
        }

        [Fact]
        public void UdhauntSwitchesTheHauntingOffAndKeepsItInTheWorld()
        {
            var h = WithCase(Window, held: null);
            Assert.Contains("The Halloween haunting is off on this world.", h.Execute("/udhaunt off"));
            // The off switch is saved to its own JSON file in the world's ModConfig folder.
            Assert.Contains("\"Off\": true", File.ReadAllText(Path.Combine(h.Sapi.GetOrCreateDataPath("ModConfig"), "universaldisplaylib-halloween.json")));
            Assert.Contains("The Halloween haunting is on again.", h.Execute("/udhaunt on"));
            Assert.Contains("Boo.", h.Execute("/udhaunt"));
        }

        [Fact]
        public void MaterialsKitReadsItsKindsAndKnowsTheirItems()
        {
            var h = Hosts.Start();
            var kit = MaterialsSystem.Instance;
            Assert.Contains("wood", kit.Kinds);
            Assert.True(kit.TryMaterialOfItem(new AssetLocation("game:plank-oak"), out string kind, out string code));
            Assert.Equal(("wood", "oak"), (kind, code));
            Assert.False(kit.TryMaterialOfItem(new AssetLocation("game:plank-birch"), out _, out _));
        }

        [Fact]
        public void LegacyTallWindowSegmentWithNoWindowBelowIsRemoved()
        {
            var h = WithCase(held: null);            // a display below that does not reach up into the segment's cell
            var up = At.UpCopy();
            h.Execute($"place universaldisplaylib:windowsegment {up.X} {up.Y} {up.Z}");
            Assert.Equal("windowsegment", h.OnServer(() => h.Server.GetBlock(up).Code.Path));
            Assert.Contains("Removed an old tall-window segment", h.Execute("tick 20"));
            Assert.Equal(0, h.OnServer(() => h.Server.GetBlock(up).Id));
            Assert.Equal("displaycase", h.OnServer(() => h.Server.GetBlock(At).Code.Path));
        }

        [Fact]
        public void HalloweenHauntingOpensANearWindowInSeasonOrWhenForced()
        {
            // InSeason is checked on the days at both ends of its window and on the days just
            // outside it.
            Assert.True(HalloweenWindows.InSeason(new System.DateTime(2026, 10, 25)) && HalloweenWindows.InSeason(new System.DateTime(2026, 11, 1)));
            Assert.False(HalloweenWindows.InSeason(new System.DateTime(2026, 10, 24)) || HalloweenWindows.InSeason(new System.DateTime(2026, 11, 2)));
            var h = Hosts.Start();
            var far = new BlockPos(5000, 110, 5000);   // the live windows list is process-wide: keep away from the other tests' windows
            h.Execute($"place {Window} {far.X} {far.Y} {far.Z}");
            h.Execute($"/tp {far.X} {far.Y} {far.Z + 2}");
            int opened = 0;
            // The handler counts only openings raised by this host's server, because PaneChanged
            // is static and other hosts can raise it too.
            System.Action<BEUniversalDisplay, int, bool> seen = (be, pane, open) => { if (open && ReferenceEquals(be.Api, h.Sapi)) opened++; };
            BEUniversalDisplay.PaneChanged += seen;
            // The finally unhooks the handler even when an assert fails, so later tests do not
            // count into this one.
            try
            {
                h.Execute("/udhaunt off");           // switched off: the 5 s timer leaves the window alone, whatever the date
                // With the haunting switched off, 2600 ticks pass without any window opening.
                h.Tick(2600);
                Assert.Equal(0, opened);
                Assert.Contains("Halloween windows forced on", h.Execute("/udhaunt season on"));
                for (int i = 0; i < 3000 && opened == 0; i++) h.Tick();   // a player's first wait is 30 to 120 s
                // Once the season is forced on, exactly one opening is seen before the loop ends.
                Assert.Equal(1, opened);
                // Calling season with no argument goes back to following the calendar.
                Assert.Contains("Halloween windows follow the calendar", h.Execute("/udhaunt season"));
            }
            finally { BEUniversalDisplay.PaneChanged -= seen; }
        }

        [Fact]
        public void AStoredLampLightsTheDisplayUntilItIsTakenOff()
        {
            var h = WithCase(held: "universaldisplaylib:lamp", n: 1);
            // Light is read on the server thread, from the block at At and through the server's
            // block accessor.
            byte[] Light() => h.OnServer(() => h.Server.GetBlock(At).GetLightHsv(h.Server.BlockAccessor, At));
            // An empty display gives three zero bytes.
            Assert.Equal(new byte[3], Light());
            Click(h, "0-8-8");
            // A stored lamp passes its light value to the display block, and taking the lamp off
            // returns it to zero.
            Assert.Equal(new byte[] { 7, 7, 14 }, Light());
            Click(h, "p-0-8-8");
            Assert.Equal(new byte[3], Light());
        }

        [Fact]
        public void GridRecipeMatchesOnlyOneMaterialAndWritesItIntoTheOutput()
        {
            var h = Hosts.Start();
            var recipe = new GridRecipe
            {
                Name = new AssetLocation("universaldisplaylib:bench"), IngredientPattern = "PP", Width = 2, Height = 1,
                Attributes = new JsonObject(Newtonsoft.Json.Linq.JToken.Parse("{ \"udMaterials\": { \"P\": \"wood\" } }")),
                Output = new CraftingRecipeIngredient { Type = EnumItemClass.Block, Code = new AssetLocation("universaldisplaylib:bench") },
            };
            recipe.Ingredients["P"] = new CraftingRecipeIngredient { Type = EnumItemClass.Item, Code = new AssetLocation("game:plank-*") };
            ItemSlot Plank(string wood) => new DummySlot(new ItemStack(h.Server.GetItem(new AssetLocation("game:plank-" + wood))));
            // The grid has nine slots with the two planks in the first row, matching the 2 by 1
            // pattern in a 3 wide grid.
            ItemSlot[] Grid(string a, string b) => new ItemSlot[] { Plank(a), Plank(b), new DummySlot(), new DummySlot(), new DummySlot(), new DummySlot(), new DummySlot(), new DummySlot(), new DummySlot() };
            // Ingredients are resolved again on the server thread before each match.
            bool Matches(string a, string b) => h.OnServer(() => { recipe.ResolveIngredients(h.Server); return recipe.Matches(h.Player, h.Server, Grid(a, b), 3); });
            Assert.True(Matches("oak", "oak"));
            Assert.False(Matches("oak", "pine"));    // two materials of one kind
            // Birch planks match game:plank-* but not the kit's wood list, so the recipe is
            // refused.
            Assert.False(Matches("birch", "birch")); // not a material of the kit
            var output = new DummySlot();
            h.OnServer(() => recipe.GenerateOutputStack(Grid("pine", "pine"), output));
            // The output stack records the matched wood under types, keyed by the kind.
            Assert.Equal("pine", output.Itemstack.Attributes.GetTreeAttribute("types").GetString("wood"));
        }

        [Fact]
        public void HandbookPageOfAMaterialIsCreatedByTheRecipeThatMakesThatMaterial()
        {
            var h = Hosts.Start();
            var bench = h.Client.GetBlock(new AssetLocation("universaldisplaylib:bench"));
            ItemStack Bench(string wood, bool placed)
            {
                var stack = new ItemStack(bench);
                stack.Attributes.GetOrAddTreeAttribute("types").SetString("wood", wood);
                // The page's stack carries an extra attribute, so matching it against the recipe
                // output cannot rely on full stack equality.
                if (placed) stack.Attributes.SetInt("placed", 1);   // an attribute the recipe's output does not carry
                return stack;
            }
            h.Client.GridRecipes.Add(new GridRecipe { Name = new AssetLocation("universaldisplaylib:bench"), Output = new CraftingRecipeIngredient { ResolvedItemStack = Bench("oak", false) } });
            var page = new Vintagestory.GameContent.CollectibleBehaviorHandbookTextAndExtraInfo(bench);
            System.Collections.Generic.List<string> Info(string wood) => h.OnClient(() => page.GetHandbookInfo(new DummySlot(Bench(wood, true)), h.Capi, new ItemStack[0], null));
            // Only the oak page lists the recipe whose output is oak.
            Assert.Contains("universaldisplaylib:bench", Info("oak"));
            Assert.DoesNotContain("universaldisplaylib:bench", Info("pine"));
        }

        [Fact]
        public void HandbookSlideshowShowsOnlyTheRecipesOfThePagesMaterial()
        {
            var h = Hosts.Start();
            var bench = h.Client.GetBlock(new AssetLocation("universaldisplaylib:bench"));
            ItemStack Bench(string wood) { var stack = new ItemStack(bench); stack.Attributes.GetOrAddTreeAttribute("types").SetString("wood", wood); return stack; }
            GridRecipe Makes(string wood) => new GridRecipe { Name = new AssetLocation("universaldisplaylib:bench-" + wood), Output = new CraftingRecipeIngredient { ResolvedItemStack = Bench(wood) } };
            var shown = h.OnClient(() =>
            {
                // The slideshow reads the static page to filter by material, so it is set only
                // around the construction and cleared in finally.
                CreatedByPagePatch.Page = Bench("oak");   // the page being written, as the created-by patch sets it
                try { return new SlideshowGridRecipeTextComponent(h.Capi, new[] { Makes("pine"), Makes("oak") }, 40, EnumFloat.Inline).GridRecipesAndUnnamedIngredients; }
                finally { CreatedByPagePatch.Page = null; }
            });
            // Of the two recipes, only the one making oak is shown.
            Assert.Equal(new[] { "universaldisplaylib:bench-oak" }, System.Linq.Enumerable.Select(shown, r => r.Recipe.Name.ToString()));
        }

        [Fact]
        public void HandbookSlideshowLeavesTheGameRecipeItShowsUnchanged()
        {
            var h = Hosts.Start();
            var recipe = new GridRecipe { Name = new AssetLocation("universaldisplaylib:bench"), IngredientPattern = "BP", Width = 2, Height = 1, CopyAttributesFrom = "B",
                Output = new CraftingRecipeIngredient { Type = EnumItemClass.Block, Code = new AssetLocation("universaldisplaylib:bench") } };
            recipe.Ingredients["B"] = new CraftingRecipeIngredient { Type = EnumItemClass.Block, Code = new AssetLocation("universaldisplaylib:bench"),
                Attributes = new JsonObject(Newtonsoft.Json.Linq.JToken.Parse("{ \"types\": { \"wood\": \"oak\" } }")) };
            recipe.Ingredients["P"] = new CraftingRecipeIngredient { Type = EnumItemClass.Item, Code = new AssetLocation("game:plank-*") };
            var shown = h.OnClient(() => { recipe.ResolveIngredients(h.Client); return new SlideshowGridRecipeTextComponent(h.Capi, new[] { recipe }, 40, EnumFloat.Inline).GridRecipesAndUnnamedIngredients; });
            // The shown copy narrows the plank wildcard to oak, following the oak bench copied
            // through B.
            Assert.Equal("game:plank-oak", shown[0].Recipe.ResolvedIngredients[1].Code.ToString());
            // The original recipe keeps its wildcard.
            Assert.Equal("game:plank-*", recipe.ResolvedIngredients[1].Code.ToString());   // crafting still takes any plank
        }

        [Fact]
        public void HandbookGroupsMergeARegisteredBlocksPagesAndOpenTheGroupFromAnOldLink()
        {
            var h = Hosts.Start();
            var bench = h.Client.GetBlock(new AssetLocation("universaldisplaylib:bench"));
            // Registering the bench puts its pages into a group with the id benches and the title
            // Benches.
            UniversalDisplayLib.Handbook.HandbookGroups.Register(bench, s => "benches", s => "Benches");
            var page = h.OnClient(() =>
            {
                var handbook = new Vintagestory.GameContent.ModSystemSurvivalHandbook();
                handbook.StartClientSide(h.Capi);
                var dialog = handbook.CreateDialog();   // the pages come from onCreatePagesAsync
                // Opening a detail page by the block's old page code must succeed.
                Assert.True(dialog.OpenDetailPageFor("block-universaldisplaylib:bench"));
                return dialog.CurrentPage;
            });
            var group = Assert.IsType<UniversalDisplayLib.Handbook.HandbookGroupPage>(page);
            // The group page that opens instead lists the bench as its only variant.
            Assert.Equal("bench", Assert.Single(group.Variants).Collectible.Code.Path);
        }
    }
}
