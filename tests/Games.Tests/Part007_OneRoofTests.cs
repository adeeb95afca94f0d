/*
 * Checks roof pieces inside a started game host: placing builds a shape the client also sees,
 * neighbours choose slope and position, facing pieces form corners, tools add or remove trim and
 * fill, override packets are range-checked, snow spreads down a stack, and schematic rotation
 * turns stored orientations. Each test starts its own host, acts through Execute commands, then
 * reads server or client block entities. Most assertions read the saved tree attributes, and
 * private state is read by reflection. Each test keeps its pieces far enough apart that only the
 * pieces it means to join become neighbours.
 */
using System.Collections.Generic;
using System.Reflection;
using GameHost;
using oneroof.src;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

namespace Games.Tests
{
    public class Part007_OneRoofTests
    {
        /// <summary>
        /// Every placement in these tests uses one of these two block codes: the sloped piece or
        /// its fill variant.
        /// </summary>
        const string Roof = "oneroof:roof-thatch-none-free";
        const string Fill = "oneroof:rooffill-thatch-none-free";

        /// <summary>
        /// An empty position yields null, while a block entity of another type throws
        /// InvalidCastException.
        /// </summary>
        static OneRoofEntity Server(Host h, int x, int y, int z) => (OneRoofEntity)h.Server.GetBlockEntity(new BlockPos(x, y, z));
        /// <summary>
        /// The client-side counterpart, used to prove that state built on the server reached the
        /// client.
        /// </summary>
        static OneRoofEntity Client(Host h, int x, int y, int z) => (OneRoofEntity)h.Client.GetBlockEntity(new BlockPos(x, y, z));
        /// <summary>
        /// Serialises into a fresh tree, so tests read the same keys the entity saves: Type,
        /// Orientations, Trim, FillOverrideID, Override and OverrideCorner.
        /// </summary>
        static ITreeAttribute Tree(BlockEntity be) { var t = new TreeAttribute(); be.ToTreeAttributes(t); return t; }
        /// <summary>
        /// The field name must match the entity's private field exactly, or GetField returns null
        /// and GetValue throws.
        /// </summary>
        static List<OneRoofElement> Elements(OneRoofEntity be) => (List<OneRoofElement>)typeof(OneRoofEntity).GetField("elements", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(be);

        [Fact]
        public void PlacedRoofPieceBuildsItsShapeAndReachesTheClient()
        {
            var h = Hosts.Start();
            // Where the player stands sets the facing of the placed piece, so the orientation
            // values asserted later depend on this position.
            h.Execute("/tp 0 100 10.5");
            h.Execute($"place {Roof} 10 100 10");
            Assert.Contains("[block] oneroof:roof-thatch-none-free \"Thatch roof\" Auto (1:1 middle)", h.Execute("look 10 100 10"));
            Assert.Equal("Auto (1:1 middle)", Server(h, 10, 100, 10).EntityInfo());
            Assert.NotEmpty(Client(h, 10, 100, 10).GetCollisionBoxes());

            // With ctrl held, the next placement takes the alternate type, whose Orientations
            // string holds four comma-separated values instead of one.
            h.Execute("keys ctrl");
            h.Execute($"place {Roof} 20 100 10");
            Assert.Equal((int)OneRoofBlock.Type.Alternate, Tree(Server(h, 20, 100, 10)).GetInt("Type"));
            Assert.Equal("1,0,2,3", Tree(Server(h, 20, 100, 10)).GetString("Orientations"));
        }

        [Fact]
        public void NeighboursChooseSlopeAndPlacement()
        {
            var h = Hosts.Start();
            h.Execute("/tp 0 100 10.5");
            // Three pieces in a row along x read as one 3:1 slope, with the first at its lower end
            // and the last at its upper end.
            for (int x = 0; x < 3; x++) h.Execute($"place {Roof} {10 + x} 100 10");
            Assert.Contains("Auto (3:1 lower)", h.Execute("look 10 100 10"));
            Assert.Contains("Auto (3:1 middle)", h.Execute("look 11 100 10"));
            Assert.Contains("Auto (3:1 upper)", h.Execute("look 12 100 10"));
            // Stacking the same piece vertically swaps the ratio to 1:3, and the middle of three
            // is the middle part.
            for (int y = 0; y < 3; y++) h.Execute($"place {Roof} 30 {100 + y} 10");
            Assert.Contains("Auto (1:3 middle)", h.Execute("look 30 101 10"));
            h.Execute($"break 31 100 10");
            // Once the top of the column is gone, the two remaining pieces re-evaluate and the
            // bottom one becomes the lower end.
            h.Execute($"break 30 102 10");
            Assert.Contains("Auto (1:3 lower)", h.Execute("look 30 100 10"));
        }

        [Fact]
        public void FacingNeighbourMakesACorner()
        {
            var h = Hosts.Start();
            h.Execute("/tp 0 100 10.5");
            h.Execute($"place {Roof} 50 100 10");
            // The second piece is placed from a position along the other axis, so it faces across
            // the first one rather than continuing its row.
            h.Execute("/tp 51.5 100 0");
            h.Execute($"place {Roof} 51 100 10");
            // Element strings join facing, slope, part, corner type, corner direction and position
            // with slashes.
            Assert.Contains(Elements(Server(h, 50, 100, 10)), e => e.ToString() == "east/slope-3/roof/corner/cw/middle/*");
        }

        [Fact]
        public void HammerCyclesTheManualShapeAndCorner()
        {
            var h = Hosts.Start();
            h.Execute($"place {Roof} 10 100 10");
            h.Execute("hold game:hammer-iron");
            h.Execute("use 10 100 10 1.2");
            // The first hammer use switches the piece from Auto to Fixed and keeps the 3:1 middle
            // shape.
            Assert.Contains("Fixed (3:1 middle)", h.Execute("look 10 100 10"));
            h.Execute("use 10 100 10");
            // Each further use cycles the manual shape onward, here adding a right corner.
            Assert.Contains("Fixed (3:1 middle right)", h.Execute("look 10 100 10"));
        }

        [Fact]
        public void PlankTrimIsAddedWithHammerAndSawnOff()
        {
            var h = Hosts.Start();
            h.Execute($"place {Roof} 10 100 10");
            h.Execute("offhand game:hammer-iron");
            h.Execute("hold game:plank-oak 4");
            // The plank goes in the main hand and the hammer in the offhand, and together they add
            // trim.
            h.Execute("use 10 100 10");
            int planks = h.Server.GetBlock(new AssetLocation("game:planks-oak-we")).BlockId;
            // Trim stores the numeric block id of the planks block as a string, not the plank
            // item's code.
            Assert.Equal(planks.ToString(), Tree(Server(h, 10, 100, 10)).GetString("Trim"));
            // One plank was used, so the stack of 4 drops to 3.
            Assert.Contains("0: game:plank-oak x3", h.Execute("inv hotbar"));

            h.Execute("hold game:saw-iron");
            // Using the saw with 1 drops nothing and keeps the trim.
            Assert.DoesNotContain("[drop]", h.Execute("use 10 100 10 1"));
            Assert.Equal(planks.ToString(), Tree(Server(h, 10, 100, 10)).GetString("Trim"));
            // Using it with 3 drops the plank back at the roof position and resets Trim to none.
            Assert.Contains("[drop] game:plank-oak x1 at 10 100 10", h.Execute("use 10 100 10 3"));
            Assert.Equal("none", Tree(Server(h, 10, 100, 10)).GetString("Trim"));
        }

        [Fact]
        public void FillBlockIsSetWithHammerAndToggledWithShift()
        {
            var h = Hosts.Start();
            h.Execute($"place {Fill} 10 100 10");
            h.Execute("offhand game:hammer-iron");
            h.Execute("hold game:rock-granite 2");
            h.Execute("use 10 100 10");
            int rock = h.Server.GetBlock(new AssetLocation("game:rock-granite")).BlockId;
            // The override is kept as the rock block's numeric id, and one granite of the two is
            // used.
            Assert.Equal(rock, Tree(Server(h, 10, 100, 10)).GetInt("FillOverrideID"));
            Assert.Contains("0: game:rock-granite x1", h.Execute("inv hotbar"));

            h.Execute("hold game:hammer-iron");
            h.Execute("keys shift");
            // A shift-use with the hammer drops the stored rock and sets the override to -1.
            Assert.Contains("[drop] game:rock-granite x1 at 10 100 10", h.Execute("use 10 100 10"));
            Assert.Equal(-1, Tree(Server(h, 10, 100, 10)).GetInt("FillOverrideID"));
            // A second shift-use moves the override on to 0, so the value runs from the block id
            // to -1 and then to 0.
            h.Execute("use 10 100 10");
            Assert.Equal(0, Tree(Server(h, 10, 100, 10)).GetInt("FillOverrideID"));
        }

        [Fact]
        public void FillEntityTakesTheBlockBelowTheRoofStack()
        {
            var h = Hosts.Start();
            h.Execute("place game:rock-granite 10 98 10");
            h.Execute($"place {Roof} 10 99 10");
            // The fill sits on a roof piece, which in turn sits on granite, so the fill's texture
            // source has to look past the roof below it.
            h.Execute($"place {Fill} 10 100 10");
            var fill = Server(h, 10, 100, 10);
            // The private lookup is invoked by reflection with no arguments, and its result must
            // be the granite two blocks down.
            var below = (Block)typeof(OneRoofEntityFill).GetMethod("GetAdjacentBlockForTexture", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(fill, null);
            Assert.Equal("rock-granite", below.Code.Path);
        }

        [Fact]
        public void HatchetSendsTheOverridePacketToTheServer()
        {
            var h = Hosts.Start();
            h.Execute($"place {Roof} 10 100 10");
            h.Execute("hold oneroof:hatchet");
            Assert.DoesNotContain("host error", h.Execute("use 10 100 10"));
            // A hatchet use sends a packet that the server stores as the cw corner override.
            Assert.Equal((int)OneRoofElement.CornerOrientation.cw, Tree(Server(h, 10, 100, 10)).GetInt("OverrideCorner"));
            // Using it with 3 moves the shape to Fixed 3:1 lower.
            h.Execute("use 10 100 10 3");
            Assert.Contains("Fixed (3:1 lower)", h.Execute("look 10 100 10"));
        }

        [Fact]
        public void OverridePacketOutOfRangeIsDropped()
        {
            var h = Hosts.Start();
            h.Execute($"place {Roof} 10 100 10");
            var be = Server(h, 10, 100, 10);
            // A cheating client's packets (the hatchet sends a shape within range and a corner of 0..2); a last valid one gets through.
            foreach (var data in new[] { new byte[] { 12, 0 }, new byte[] { 1, 3 }, new byte[] { 1 } })
                ((Vintagestory.API.Client.ICoreClientAPI)h.Capi).Network.SendBlockEntityPacket(new BlockPos(10, 100, 10), 1000, data);
            // Pump delivers the queued client packets to the server before the entity is read.
            h.Pump();
            // Override stays 0, so none of the three packets above changed the entity.
            Assert.Equal(0, Tree(be).GetInt("Override"));
            ((Vintagestory.API.Client.ICoreClientAPI)h.Capi).Network.SendBlockEntityPacket(new BlockPos(10, 100, 10), 1000, new byte[] { 1, 0 });
            h.Pump();
            Assert.Equal(1, Tree(be).GetInt("Override"));
        }

        [Fact]
        public void SnowIsForwardedDownARoofStack()
        {
            var h = Hosts.Start();
            h.Execute($"place {Roof} 10 100 10");
            h.Execute($"place {Roof} 10 101 10");
            var top = h.Server.GetBlock(new BlockPos(10, 101, 10));
            // Snow is applied to the top piece only.
            top.PerformSnowLevelUpdate(h.Server, new BlockPos(10, 101, 10), top.GetSnowCoveredVariant(new BlockPos(10, 101, 10), 1), 1);
            // The lower piece also turns into the snow variant, which shows the update travelled
            // down the stack.
            Assert.Equal("roof-thatch-none-snow", h.Server.GetBlock(new BlockPos(10, 100, 10)).Code.Path);
            Assert.Equal("roof-thatch-none-snow", h.Server.GetBlock(new BlockPos(10, 101, 10)).Code.Path);
        }

        [Fact]
        public void SchematicRotationTurnsTheOrientations()
        {
            var h = Hosts.Start();
            h.Execute("/tp 0 100 10.5");
            h.Execute($"place {Roof} 10 100 10");
            var tree = Tree(Server(h, 10, 100, 10));
            // A single placed piece saves one orientation value.
            Assert.Equal("1", tree.GetString("Orientations"));
            var copy = new OneRoofEntity();
            // The fresh entity is used only to call OnTransformed, which rewrites the given tree
            // in place.
            copy.OnTransformed(h.Server, tree, 90, null, null, null);
            Assert.NotEqual("1", tree.GetString("Orientations"));
            // Turning by 90 and then 270 completes a full turn and restores the original value.
            copy.OnTransformed(h.Server, tree, 270, null, null, null);
            Assert.Equal("1", tree.GetString("Orientations"));
            // A zero-degree turn leaves the value unchanged, including when a Z axis is passed.
            copy.OnTransformed(h.Server, tree, 0, null, null, null);
            Assert.Equal("1", tree.GetString("Orientations"));
            copy.OnTransformed(h.Server, tree, 0, null, null, EnumAxis.Z);
            Assert.Equal("1", tree.GetString("Orientations"));
        }
    }
}
