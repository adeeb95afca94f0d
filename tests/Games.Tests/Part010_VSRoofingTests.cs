/*
 * These xUnit tests drive a scripted host, with a server and a client world, through text commands
 * to exercise the roofing mod end to end: placing frames, adding material layers and block fills,
 * tool actions, neighbour slopes, saving and reloading, and the firewood item patches. The
 * WithFrame, WithThatch and WithFill helpers build the common starting states on top of each
 * other. Tests then assert on the server entity through S and on the client entity through C, so
 * each feature is checked on both sides of the sync. Held items, the offhand and pressed keys stay
 * set on a host until a later command changes them, so the order of Execute calls matters.
 */
using System.Linq;
using System.Reflection;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VSRoofing;
using Xunit;

namespace Games.Tests
{
    public class Part010_VSRoofingTests
    {
        /// <summary>
        /// The cell above the granite block the helpers place at 0 100 0; using that block's top
        /// face puts the frame here.
        /// </summary>
        static readonly BlockPos At = new BlockPos(0, 101, 0);

        /// <summary>
        /// Reads the server's block entity at pos, or at At when pos is null; the as cast yields
        /// null when the block there has no roof entity.
        /// </summary>
        static IAutoRoofEntity S(Host h, BlockPos pos = null) => h.Server.GetBlockEntity(pos ?? At) as IAutoRoofEntity;
        /// <summary>
        /// The same lookup in the client world, used to check that server state reached the client.
        /// </summary>
        static IAutoRoofEntity C(Host h, BlockPos pos = null) => h.Client.GetBlockEntity(pos ?? At) as IAutoRoofEntity;

        /// <summary>A host with a frame placed on a rock at 0 100 0 (so at 0 101 0), frame item in hand, hammer in the off hand.</summary>
        static Host WithFrame(params string[] before)
        {
            var h = Hosts.Start();
            // Moves the player to a fixed spot ten blocks along x from the target before anything
            // is placed.
            h.Execute("/tp -10 100 0.5");
            h.Execute("place game:rock-granite 0 100 0");
            h.Execute("hold vsroofing:roofframe-oak 8");
            h.Execute("offhand game:hammer-iron");
            // Extra commands run after the hands are set up but before the frame is used, so a
            // tool mode chosen here applies to the placed frame.
            foreach (var line in before) h.Execute(line);
            // Placement needs the hammer in the offhand (see
            // FrameNeedsTheOffhandToolAndIsNotPlacedWhileSneaking).
            h.Execute("use 0 100 0");
            return h;
        }

        static Host WithThatch()
        {
            var h = WithFrame();
            h.Execute("hold game:drygrass 10");
            // Shift while using a roof material adds a layer; the thatch layer takes two of the
            // ten drygrass.
            h.Execute("keys shift");
            h.Execute("use 0 101 0");
            // With no argument, keys releases the modifiers so later uses in a test are not
            // sneaking.
            h.Execute("keys");
            return h;
        }

        static Host WithFill(string fill = "game:rock-granite")
        {
            var h = WithFrame();
            h.Execute("hold " + fill + " 4");
            // Ctrl while using a block fills the roof, which swaps the entity for an
            // AutoRoofEntityChiseled.
            h.Execute("keys ctrl");
            h.Execute("use 0 101 0");
            h.Execute("keys");
            return h;
        }

        // ---- one test a feature ----

        [Fact]
        public void FrameToolPlacesAFrameAboveTheClickedBlock()
        {
            var h = WithFrame();
            Assert.IsType<RoofBlock>(h.Server.GetBlock(At));
            Assert.Equal("wood", S(h).FrameVariant);
            Assert.Equal("wood", C(h).FrameVariant);
            // Eight frames were held and one was placed, which leaves seven.
            Assert.Contains("0: vsroofing:roofframe-oak x7", h.Execute("inv hotbar"));
            Assert.Contains("[block] vsroofing:roof-bare-east \"Wooden Frame\" Standard roof", h.Execute("look 0 101 0"));
        }

        [Fact]
        public void ToolModesListAndChooseTheRoofPiece()
        {
            var h = Hosts.Start();
            h.Execute("hold vsroofing:roofframe-oak 8");
            Assert.Contains("[toolmodes] none", h.Execute("toolmode"));
            // Without a hammer in the offhand no modes are listed, so choosing mode 5 is refused.
            Assert.Contains("[host] no tool mode 5: 0 listed", h.Execute("toolmode 5"));
            h.Execute("offhand game:hammer-iron");
            Assert.Contains("5:Eave, left", h.Execute("toolmode"));

            // The mode is chosen before placement, so the new frame is an eave with the left side
            // variant.
            var w = WithFrame("toolmode 5");
            Assert.Equal(AutoRoofType.Eave, S(w).RoofType);
            Assert.Equal(EaveVariant.Left, S(w).SideEaveVariant);
            Assert.Contains("Eave, left", w.Execute("look 0 101 0"));
        }

        [Fact]
        public void ShiftWithARoofMaterialAddsALayerAndBreakingTakesItOff()
        {
            var h = WithThatch();
            Assert.Equal("thatch", S(h).RoofVariant);
            Assert.Equal("thatch", C(h).RoofVariant);
            // Ten drygrass minus the two the layer took leaves eight.
            Assert.Contains("0: game:drygrass x8", h.Execute("inv hotbar"));
            Assert.Contains("\"Wooden Frame - Thatch Roof\"", h.Execute("look 0 101 0"));

            // Breaking removes the layer and gives back both drygrass it used.
            Assert.Contains("[drop] game:drygrass x2", h.Execute("break 0 101 0"));
            Assert.Equal("None", S(h).RoofVariant);
            Assert.Contains("[block] vsroofing:roof-bare-east \"Wooden Frame\"", h.Execute("look 0 101 0"));
        }

        [Fact]
        public void HammerLocksAndUnlocksTheRoof()
        {
            var h = WithFrame();
            h.Execute("hold game:hammer-iron");
            h.Execute("use 0 101 0");
            Assert.Contains("Standard roof (locked)", h.Execute("look 0 101 0"));
            h.Execute("use 0 101 0");
            Assert.DoesNotContain("(locked)", h.Execute("look 0 101 0"));
        }

        [Fact]
        public void SawHidesTheTargetedBeamAndSneakingBringsThemBack()
        {
            var h = WithFrame();
            h.Execute("hold game:saw-iron");
            h.Execute("use 0 101 0 at north 0.5 0.5 0");
            // Only the beam under the hit point on the north face is hidden.
            Assert.Single(S(h).HiddenBeams);

            h.Execute("keys shift");
            // Sneak-using with the saw brings back every hidden beam at once.
            h.Execute("use 0 101 0");
            Assert.Empty(S(h).HiddenBeams);
        }

        [Fact]
        public void ShovelClearsSnowFromTheRoof()
        {
            var h = WithFrame();
            h.Execute("hold game:shovel-iron");
            string bare = h.Execute("look 0 101 0");
            h.Execute("use 0 101 0");                       // no snow: nothing to clear, the roof stays as it is
            Assert.Equal(bare, h.Execute("look 0 101 0"));
            var roof = (RoofBlock)h.Server.GetBlock(At);
            // The update is called directly because no snowfall happens in the test; the level of
            // 2.5 is expected to be stored as 2.
            roof.PerformSnowLevelUpdate(h.Server, At, null, 2.5f);
            Assert.Equal(2, S(h).SnowCovered);
            Assert.Equal(2f, roof.GetSnowLevel(At));
            h.Execute("use 0 101 0");
            Assert.Equal(0, S(h).SnowCovered);
        }

        [Fact]
        public void CtrlWithABlockFillsTheRoofAndCtrlBreakTakesTheFillOut()
        {
            var h = WithFill();
            var chiseled = Assert.IsType<AutoRoofEntityChiseled>(h.Server.GetBlockEntity(At));
            Assert.NotEmpty(chiseled.VoxelCuboids);
            // The fill keeps the id of the block that was used, here granite.
            Assert.Equal(new[] { h.Server.GetBlock(new AssetLocation("game:rock-granite")).BlockId }, chiseled.BlockIds);
            Assert.Equal("wood", chiseled.RoofData.FrameVariant);
            Assert.IsType<AutoRoofEntityChiseled>(h.Client.GetBlockEntity(At));

            h.Execute("keys ctrl");
            // Ctrl breaking takes out only the fill; the entity goes back to a plain
            // AutoRoofEntity and the wooden frame stays.
            h.Execute("break 0 101 0");
            Assert.IsType<AutoRoofEntity>(h.Server.GetBlockEntity(At));
            Assert.Equal("wood", S(h).FrameVariant);
        }

        [Fact]
        public void WrenchTurnsTheFillMaterial()
        {
            // Logs are filled with the upright variant, so the wrench has an orientation to turn.
            var h = WithFill("game:log-oak-ud");
            h.Execute("hold game:wrench-iron");
            h.Execute("use 0 101 0");
            var chiseled = (AutoRoofEntityChiseled)h.Server.GetBlockEntity(At);
            // One wrench use turns the log from ud to ns.
            Assert.Equal("log-oak-ns", h.Server.GetBlock(chiseled.BlockIds[0]).Code.Path);
        }

        [Fact]
        public void CtrlWithAWattleFenceFillsWithWattleAndDaubUpgradesIt()
        {
            var h = WithFrame();
            // Daub is taken from the offhand when wattle is filled in: eight minus six leaves two.
            h.Execute("offhand game:daubraw-red 8");
            h.Execute("hold game:wattle-empty 2");
            h.Execute("keys ctrl");
            h.Execute("use 0 101 0");
            h.Execute("keys");
            var chiseled = Assert.IsType<AutoRoofEntityChiseled>(h.Server.GetBlockEntity(At));
            Assert.Equal("daub-red-wattle", h.Server.GetBlock(chiseled.BlockIds[0]).Code.Path);
            Assert.Equal(2, h.Player.InventoryManager.OffhandHotbarSlot.StackSize);

            h.Execute("hold game:daubraw-red 1");
            h.Execute("use 0 101 0");
            // Raw daub used on the daubed wattle fill turns it into the cracked variant.
            Assert.Equal("daub-red-cracked", h.Server.GetBlock(chiseled.BlockIds[0]).Code.Path);
        }

        [Fact]
        public void PlantGoesOnASodRoofOnly()
        {
            var h = WithFrame();
            h.Execute("hold game:flower-catmint 2");
            h.Execute("use 0 101 0");
            // A bare frame takes no plant, so the flower stays in hand.
            Assert.Null(S(h).Plant);

            h.Execute("hold game:soil-medium 2");
            h.Execute("keys shift");
            // Soil gives a sod layer, and a plant can only go on sod.
            h.Execute("use 0 101 0");
            h.Execute("keys");
            Assert.Equal("sod", S(h).RoofVariant);
            h.Execute("hold game:flower-catmint 2");
            h.Execute("use 0 101 0");
            Assert.Equal("flower-catmint", S(h).Plant.Collectible.Code.Path);
        }

        [Fact]
        public void ChiselEditSentByTheClientChangesTheServerVoxels()
        {
            var h = WithFill();
            h.Execute("hold game:chisel-iron");
            var server = (AutoRoofEntityChiseled)h.Server.GetBlockEntity(At);
            var before = server.VoxelCuboids.ToArray();

            var client = (AutoRoofEntityChiseled)h.Client.GetBlockEntity(At);
            // The selection boxes are read on the client because that is where the chisel picks
            // its target.
            var boxes = client.GetSelectionBoxes(h.Client, At, h.ClientPlayer);   // with a chisel in hand: one box a voxel
            // Finds a voxel box whose top is below the block's top and that has no box starting
            // right on top of it at the same x and z, so a voxel can be added above it.
            int top = System.Array.FindIndex(boxes, b => b.Y2 < 1 && !boxes.Any(o => o.X1 == b.X1 && o.Z1 == b.Z1 && o.Y1 == b.Y2));
            // The found box index is passed with the use so the chisel acts on that voxel.
            h.Execute($"use 0 101 0 0 {top}");                                  // the chisel adds a voxel on its top face

            Assert.NotEqual(before, server.VoxelCuboids);
            // After the edit the client's voxels equal the server's.
            Assert.Equal(client.VoxelCuboids, server.VoxelCuboids);
        }

        [Fact]
        public void ChiselStillSelectsVoxelsAfterANeighbourReshapesTheFilledRoof()
        {
            var h = WithFill();
            h.Execute("place game:rock-granite 1 100 0");
            h.Execute("hold vsroofing:roofframe-oak 8");
            // A second frame next to the first makes the two share a slope.
            h.Execute("use 1 100 0");
            // Two ticks let the neighbour update reach both entities and the client.
            h.Execute("tick 2");
            h.Execute("hold game:chisel-iron");
            var client = (AutoRoofEntityChiseled)h.Client.GetBlockEntity(At);
            // The filled roof is reshaped to the lower half of a two-block slope, and it still has
            // to give voxel boxes.
            Assert.Equal("2-Lower", client.RoofData.Info.ToString());
            Assert.NotEmpty(client.GetSelectionBoxes(h.Client, At, h.ClientPlayer));
        }

        [Fact]
        public void OffhandBehaviourAddsTheOffhandStorageFlag()
        {
            var h = Hosts.Start();
            var firewood = h.Server.GetItem(new AssetLocation("game:firewood"));
            var flags = firewood.GetStorageFlags(new ItemStack(firewood));
            // The patch adds Offhand to the General flag that firewood keeps.
            Assert.Equal(EnumItemStorageFlags.General | EnumItemStorageFlags.Offhand, flags);
        }

        [Fact]
        public void SneakingFirewoodOnAFirepitDoesNothingButStacksAPileElsewhere()
        {
            var h = Hosts.Start();
            // The game's firewood item is replaced by the patched type at load.
            Assert.IsType<PatchedItemFirewood>(h.Server.GetItem(new AssetLocation("game:firewood")));
            h.Execute("place game:firepit 5 100 5");
            h.Execute("place game:rock-granite 8 100 5");
            h.Execute("hold game:firewood 4");
            h.Execute("keys shift");
            h.Execute("use 5 100 5");
            // Sneak-using firewood on a firepit places no pile above it.
            Assert.Contains("[block] game:air", h.Execute("look 5 101 5"));
            h.Execute("use 8 100 5");
            // Sneak-using it on plain rock still stacks a firewood pile.
            Assert.Contains("[block] game:firewoodpile", h.Execute("look 8 101 5"));
        }

        /// <summary>
        /// Counts how often the held-interact start hook runs; it sets no handling, so other
        /// behaviours still run.
        /// </summary>
        class CountingBehavior(CollectibleObject collObj) : CollectibleBehavior(collObj)
        {
            public int Starts;
            public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) => Starts++;
        }

        [Fact]
        public void FirewoodRunsEachOfItsBehavioursOnceAUse()
        {
            var h = Hosts.Start();
            var firewood = h.Server.GetItem(new AssetLocation("game:firewood"));
            var counter = new CountingBehavior(firewood);
            // The behaviours array is rebuilt with the counter at the end, so the game sees the
            // counter on its next use.
            firewood.CollectibleBehaviors = firewood.CollectibleBehaviors.Append(counter).ToArray();
            h.Execute("place game:rock-granite 8 100 5");
            h.Execute("hold game:firewood 4");
            h.Execute("use 8 100 5");
            // Exactly one start shows the patched item does not run its behaviours twice for a
            // single use.
            Assert.Equal(1, counter.Starts);
        }

        [Fact]
        public void BeamHighlightFollowsTheBeamUnderTheCursorWhileASawIsHeld()
        {
            var h = WithFrame();
            h.Execute("hold game:saw-iron");
            var renderer = VSRoofingModSystem.BeamHighlightRenderer;
            // The renderer's key of the beam under the cursor is private, so the test reads it by
            // reflection.
            var key = typeof(AutoRoofBeamHighlightRenderer).GetField("activeBeamKey", BindingFlags.NonPublic | BindingFlags.Instance);
            // The client's chunk tesselator drew the roof as it arrived, which built its beam meshes; the player aims at a beam on the
            // frame's north face, and each tick renders a frame. The highlight is only drawn: the test reads the renderer's beam.
            h.Execute("look 0 101 0 at north 0.5 0.5 0");
            h.Execute("tick 1");
            // The expected key is that of the diagonal beam from corner 0 0 0 to 1 1 0, the one
            // the north face point hits.
            Assert.Equal(new Beam { Start = new Vec3f(0, 0, 0), End = new Vec3f(1, 1, 0) }.Key(), key.GetValue(renderer));

            h.Execute("hold game:hammer-iron");
            h.Execute("tick 1");
            // Once the saw is put away the renderer clears the key on the next tick.
            Assert.Null(key.GetValue(renderer));
        }

        [Fact]
        public void NeighbouringFramesShapeTheSlope()
        {
            var h = WithFrame();
            // A frame with no neighbours is the middle of a three-block slope.
            Assert.Equal("3-Middle", S(h).Info.ToString());
            h.Execute("place game:rock-granite 1 100 0");
            h.Execute("use 1 100 0");
            h.Execute("tick 2");
            // With a neighbour on the x side the pair becomes a two-block slope, lower at 0 and
            // upper at 1.
            Assert.Equal("2-Lower / 2-Upper", S(h).Info + " / " + S(h, new BlockPos(1, 101, 0)).Info);
            Assert.Equal("2-Lower", C(h).Info.ToString());
        }

        [Fact]
        public void RoofMaterialSetsInsulationAndLightAbsorption()
        {
            var h = WithFrame();
            var roof = h.Server.GetBlock(At);
            // A bare frame keeps no heat through its bottom face.
            Assert.Equal(0, roof.GetRetention(At, BlockFacing.DOWN, EnumRetentionType.Heat));
            var t = WithThatch();
            var troof = t.Server.GetBlock(At);
            Assert.Equal(2, troof.GetRetention(At, BlockFacing.DOWN, EnumRetentionType.Heat));
            Assert.Equal(20, troof.GetRetention(At, BlockFacing.DOWN, EnumRetentionType.Sound));
            // A thatch layer gives heat retention 2, sound retention 20 and light absorption 24.
            Assert.Equal(24, troof.GetLightAbsorption(t.Server, At));
        }

        [Fact]
        public void ALockedThatchRoofIsReadBackOnTheNextStartOnTheSameDataFolder()
        {
            // A fresh temp folder per run, so the second Host.Start reads only what the first host
            // saved.
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            var h = Host.Start(data);
            // The same steps as WithThatch, then a hammer use that locks the roof.
            foreach (var line in new[] { "/tp -10 100 0.5", "place game:rock-granite 0 100 0", "hold vsroofing:roofframe-oak 8", "offhand game:hammer-iron", "use 0 100 0",
                "hold game:drygrass 10", "keys shift", "use 0 101 0", "keys", "hold game:hammer-iron", "use 0 101 0" }) h.Execute(line);
            // A second host on the same data folder has to load the roof from disk.
            h = Host.Start(data);
            Assert.Contains("[block] vsroofing:roof-bare-east \"Wooden Frame - Thatch Roof\" Standard roof (locked)", h.Execute("look 0 101 0"));
            IAutoRoofEntity c = S(h);
            Assert.Equal("thatch", c.RoofVariant);
            Assert.True(c.HardLocked);
            Assert.Equal("drygrass", c.MaterialsReadOnly[0].Primary.Collectible.Code.Path);
            // The saved layer keeps its primary stack of two drygrass.
            Assert.Equal(2, c.MaterialsReadOnly[0].Primary.StackSize);
        }

        // ---- rules and error paths ----

        [Fact]
        public void FrameNeedsTheOffhandToolAndIsNotPlacedWhileSneaking()
        {
            var h = Hosts.Start();
            h.Execute("place game:rock-granite 0 100 0");
            h.Execute("hold vsroofing:roofframe-oak 8");
            h.Execute("use 0 100 0");
            // Block id 0 at the target means no frame was placed: no offhand tool here.
            Assert.Equal(0, h.Server.GetBlock(At).BlockId);

            // A saw in the offhand is refused as well; only the hammer allows placement.
            h.Execute("offhand game:saw-iron");
            h.Execute("use 0 100 0");
            Assert.Equal(0, h.Server.GetBlock(At).BlockId);

            h.Execute("offhand game:hammer-iron");
            h.Execute("keys shift");
            // With the hammer, sneaking still stops placement, because shift-use is the layer
            // action.
            h.Execute("use 0 100 0");
            Assert.Equal(0, h.Server.GetBlock(At).BlockId);
        }

        [Fact]
        public void AdvancedPagesSetSlopeAndLockAndTheFacingToggles()
        {
            // Mode 3 sets the slope, then mode 7 locks the frame; the two choices add up.
            var h = WithFrame("toolmode 3", "toolmode 7");
            Assert.Equal(3, S(h).Info.Slope);
            Assert.Equal(AutoSlopePlacement.Middle, S(h).Info.Placement);
            Assert.True(S(h).RoofData.Locked);

            // The eave options are on their own page, so different numbers set slope and lock
            // there.
            var e = WithFrame("toolmode 5", "toolmode 7", "toolmode 2");   // the eave's own page: slope 3, still left
            Assert.Equal((AutoRoofType.Eave, 3, true), (S(e).RoofType, S(e).Info.Slope, S(e).RoofData.Locked));
            Assert.Contains("Eave, left", e.Execute("look 0 101 0"));

            var f = Hosts.Start();
            f.Execute("hold vsroofing:roofframe-oak 8");
            f.Execute("offhand game:hammer-iron");
            // Mode 12 stores orientation 2 in the held stack's attributes; a second use removes
            // the attribute.
            f.Execute("toolmode 12");
            Assert.Equal(2, f.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetInt("vsroofing.orientation", -1));
            f.Execute("toolmode 12");
            Assert.False(f.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.HasAttribute("vsroofing.orientation"));
            f.Execute("toolmode 3");
            // Mode 15 moves the held stack's page back to Standard after mode 3 left it elsewhere.
            f.Execute("toolmode 15");
            Assert.Equal((int)ToolModePage.Standard, f.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.GetInt("vsroofing.page"));
        }

        [Fact]
        public void MaterialLayerNeedsEnoughItemsAndAKnownRecipe()
        {
            var h = WithFrame();
            h.Execute("hold game:drygrass 1");
            h.Execute("keys shift");
            h.Execute("use 0 101 0");
            Assert.Equal("None", S(h).RoofVariant);
            // One drygrass is less than a layer needs, so nothing is taken.
            Assert.Equal(1, h.Player.InventoryManager.ActiveHotbarSlot.StackSize);

            h.Execute("hold game:plank-oak 5");
            // Shift is still held; planks match no roof recipe, so no layer and no material are
            // stored.
            h.Execute("use 0 101 0");
            Assert.Equal("None", S(h).RoofVariant);
            Assert.Empty(S(h).MaterialsReadOnly);
        }

        [Fact]
        public void WattleWithoutDaubIsRefused()
        {
            var h = WithFrame();
            h.Execute("hold game:wattle-empty 2");
            h.Execute("keys ctrl");
            // With no daub in the offhand the wattle fill is refused and the frame stays unfilled.
            h.Execute("use 0 101 0");
            Assert.IsType<AutoRoofEntity>(h.Server.GetBlockEntity(At));
            // Both wattle stay in hand.
            Assert.Equal(2, h.Player.InventoryManager.ActiveHotbarSlot.StackSize);
        }

        [Fact]
        public void ChiselWithoutAHammerInTheOffhandChangesNothing()
        {
            var h = WithFill();
            h.Execute("hold game:chisel-iron");
            // The chisel needs the hammer in the offhand; the saw there makes the use do nothing.
            h.Execute("offhand game:saw-iron");
            var server = (AutoRoofEntityChiseled)h.Server.GetBlockEntity(At);
            var cuboids = server.VoxelCuboids.ToArray();
            h.Execute("use 0 101 0");
            Assert.Equal(cuboids, server.VoxelCuboids);
        }

        [Fact]
        public void ChiselPacketWithABadFaceIsIgnored()
        {
            var h = WithFill();
            var server = (AutoRoofEntityChiseled)h.Server.GetBlockEntity(At);
            var cuboids = server.VoxelCuboids.ToArray();
            var ms = new System.IO.MemoryStream();
            // The fields are written in the order the server reads them; the short carries face 9.
            using (var w = new System.IO.BinaryWriter(ms)) { w.Write(0); w.Write(0); w.Write(0); w.Write(true); w.Write((short)9); w.Write((byte)0); }
            // A cheating client's packet: the chisel's own click always sends a face of 0..5.
            ((ICoreClientAPI)h.Capi).Network.SendBlockEntityPacket(At, 1010, ms.ToArray());
            // Pump delivers the client's packet to the server before the check.
            h.Pump();
            Assert.Equal(cuboids, server.VoxelCuboids);
        }

        [Fact]
        public void RoofVariantMatchesOnlyAFullLayerHistory()
        {
            Hosts.Start();
            // The thatch recipe's first layer uses drygrass as its primary material.
            var thatch = RoofBlock.AutoRoofVariants["thatch"];
            var drygrass = new Item { Code = new AssetLocation("game:drygrass") };
            var plank = new Item { Code = new AssetLocation("game:plank-oak") };
            Assert.True(RoofBlock.MatchesPrimaryAt(thatch, drygrass, 0));
            Assert.False(RoofBlock.MatchesPrimaryAt(thatch, plank, 0));
            // Drygrass at layer index 1 does not match, since thatch takes only one layer.
            Assert.False(RoofBlock.MatchesPrimaryAt(thatch, drygrass, 1));
            var layer = new AutoRoofMaterialCollection { Primary = new ItemStack(drygrass, 2) };
            // A single drygrass layer is named thatch by its variant.
            Assert.Equal("thatch", RoofBlock.RoofVariant(new[] { layer }));
            // A second drygrass layer goes past the recipe, so no variant matches and the name is
            // None.
            Assert.Equal("None", RoofBlock.RoofVariant(new[] { layer, layer }));
        }
    }
}
