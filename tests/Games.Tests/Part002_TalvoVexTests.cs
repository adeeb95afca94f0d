using System.IO;
using System.Linq;
using System.Text;
using ArcanumLib.Gui.Controls;
using GameHost;
using Newtonsoft.Json.Linq;
using TalvoVex;
using TalvoVex.BlockEntities;
using TalvoVex.Client;
using TalvoVex.Tailoring;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Xunit;

namespace Games.Tests
{
    public class Part002_TalvoVexTests
    {
        static readonly BlockPos At = new BlockPos(10, 100, 10);

        // A host with fresh recipe caches (they are kept per side across worlds) and a loom at 10 100 10.
        static Host Loom(out BETailoringLoom be, string role = "admin")
        {
            var h = Hosts.Start(role);
            TailoringRecipes.Reload(h.Sapi); TailoringRecipes.Reload(h.Capi);
            h.Execute("place talvovex:tailoringloom-north 10 100 10");
            be = (BETailoringLoom)h.Server.GetBlockEntity(At);
            return h;
        }
        static ItemStack Stack(Host h, string code, int n = 1) => new ItemStack(h.Server.GetItem(new AssetLocation(code)), n);
        static void Give(Host h, string code, int n) => h.Player.InventoryManager.TryGiveItemstack(Stack(h, code, n));
        static GuiDialogTailoringLoom Dialog(Host h) => h.Capi.Gui.OpenedGuis.OfType<GuiDialogTailoringLoom>().Single();
        static void Click(Host h, string key)
        {
            Dialog(h).SingleComposer.GetElement(key).OnMouseDownOnElement(h.Capi, new MouseEvent(0, 0));
            h.Pump();
        }
        // The engine's slot packet: moves n items from hotbar slot 0 into a loom slot.
        static void Put(Host h, BETailoringLoom be, int loomSlot, int n)
        {
            ((ICoreClientAPI)h.Capi).Network.SendBlockEntityPacket(At, InventoryNetworkUtil.MoveItemstack,
                InventoryNetworkUtil.MoveData(h.Player.InventoryManagerNative.Hotbar.InventoryID, 0, be.Inventory.InventoryID, loomSlot, n));
            h.Pump();
        }
        static string Texts(Host h) => string.Join("|", Dialog(h).SingleComposer.AllElements.OfType<GuiElementStaticText>().Select(t => t.Text));

        // ---------- /alcloth ----------

        [Fact]
        public void AlclothListNumbersRecipeCollectionsThenLoosePieces()
        {
            var h = Hosts.Start();
            TailoringRecipes.Reload(h.Sapi);
            string o = h.Execute("/alcloth list");
            Assert.Contains("1. Ashen Scribe Pattern (1)\n2. Buccaneer Pattern (3)\n3. Loose pieces: Head (1)", o);
        }

        [Fact]
        public void AlclothGetGivesTheGroupInFullCondition()
        {
            var h = Hosts.Start();
            TailoringRecipes.Reload(h.Sapi);
            Assert.Contains("Gave 3 piece(s) of Buccaneer Pattern to Player1", h.Execute("/alcloth get 2 player1"));
            var given = h.Player.InventoryManagerNative.Hotbar.Where(s => s.Itemstack?.Collectible.Code.Domain == "talvovex").Select(s => s.Itemstack).ToList();
            Assert.Equal(3, given.Count);
            Assert.All(given, s => Assert.Equal(1f, s.Attributes.GetFloat("condition")));
            Assert.Contains("Pick a group from 1 to 3", h.Execute("/alcloth get 4"));
            Assert.Contains("No such player online", h.Execute("/alcloth get 1 nobody"));
        }

        [Fact]
        public void AlclothEquipWearsAndHandsBackWhatItDisplaces()
        {
            var h = Hosts.Start();
            TailoringRecipes.Reload(h.Sapi);
            var gear = h.Player.InventoryManager.GetOwnInventory("character");
            var head = gear.First(s => ((ItemSlotCharacter)s).Category == "head");
            head.Itemstack = Stack(h, "talvovex:clothes-head-smith-bandana");
            Assert.Contains("Player1 wears 3 of 3 piece(s) of Buccaneer Pattern", h.Execute("/alcloth equip 2"));
            Assert.Equal("clothes-head-buccaneer-hat", head.Itemstack.Collectible.Code.Path);
            Assert.Equal("clothes-head-smith-bandana", h.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Collectible.Code.Path);
        }

        [Fact]
        public void AlclothRowSetsOutNamedDressedMannequinsAndRowclearRemovesThem()
        {
            var h = Hosts.Start();
            TailoringRecipes.Reload(h.Sapi);
            Assert.Contains("Set out 2 mannequin(s)", h.Execute("/alcloth row 2 3"));
            var figures = h.Server.LoadedEntities.Values.Where(e => e.Code?.Path == "clothmannequin").OrderBy(e => e.EntityId).ToList();
            Assert.Equal(new[] { "2. Buccaneer Pattern", "3. Loose pieces: Head" }, figures.Select(e => e.GetBehavior<EntityBehaviorNameTag>().DisplayName));
            Assert.Equal(2, figures[0].Pos.DistanceTo(figures[1].Pos), 3);
            Assert.True(figures[0].WatchedAttributes.GetBool("alClothMannequin"));
            Assert.Equal(3, figures[0].GetBehavior<EntityBehaviorSeraphInventory>().Inventory.Count(s => !s.Empty));
            Assert.NotNull(figures[0].WatchedAttributes.GetTreeAttribute("wearablesInv"));
            Assert.Contains("Pick a group from 1 to 3", h.Execute("/alcloth row 3 2"));

            Assert.Contains("Removed 2 mannequin(s)", h.Execute("/alcloth rowclear"));
            Assert.DoesNotContain(h.Server.LoadedEntities.Values, e => e.Code?.Path == "clothmannequin");
        }

        // ---------- the loom block ----------

        [Fact]
        public void LoomIsPlacedFacingThePlayerDropsAsNorthAndOpensItsDialog()
        {
            var h = Hosts.Start();
            h.Player.Entity.Pos.SetPos(10.5, 100, 20);   // south of the block
            h.Execute("place talvovex:tailoringloom-north 10 100 10");
            var block = h.Server.GetBlock(At);
            Assert.Equal("tailoringloom-south", block.Code.Path);
            h.Player.Entity.Pos.SetPos(20, 100, 10.5);   // east
            h.Execute("place talvovex:tailoringloom-north 11 100 10");
            Assert.Equal("tailoringloom-east", h.Server.GetBlock(new BlockPos(11, 100, 10)).Code.Path);
            Assert.Equal("tailoringloom-north", h.Server.GetBlock(new BlockPos(11, 100, 10)).GetDrops(h.Server, At, h.Player).Single().Collectible.Code.Path);

            string o = h.Execute("use 10 100 10");
            Assert.Contains("[dialog opened] GuiDialogTailoringLoom", o);
            Assert.True(h.Player.InventoryManager.Inventories.ContainsKey(((BETailoringLoom)h.Server.GetBlockEntity(At)).Inventory.InventoryID));
            Assert.Contains("Put a pattern in", Texts(h));
        }

        [Fact]
        public void BreakingAMultiblockPartBreaksTheLoom()
        {
            var h = Loom(out _);
            var part = new BlockMultiblock { Code = new AssetLocation("game:multiblock-monolithic-0-n1-0"), BlockId = h.Server.Blocks.Count };
            part.Variant["dx"] = "0"; part.Variant["dy"] = "1"; part.Variant["dz"] = "0";
            h.Server.Blocks.Add(part); part.OnLoaded(h.Sapi);
            h.Server.SetBlock(part.BlockId, At.UpCopy());
            h.Execute("break 10 101 10");
            Assert.Equal(0, h.Server.GetBlock(At).BlockId);
            Assert.Contains(h.Server.LoadedEntities.Values, e => e is EntityItem i && i.Itemstack.Collectible.Code.Path == "tailoringloom-north");
        }

        // ---------- sewing ----------

        [Fact]
        public void SewingConsumesPartsAndSignsTheGarment()
        {
            var h = Loom(out var be);
            h.Execute("use 10 100 10");
            h.Execute("hold talvovex:pattern-buccaneer");
            Put(h, be, 0, 1);
            Give(h, "talvovex:cloth-velvet", 5); Give(h, "game:flaxtwine", 2);
            Click(h, "autofill");
            Click(h, "sew");
            Assert.True(be.Sewing, be.LastDeny + " " + string.Join(",", be.Inventory.Select(s => s.ToString())) + h.OutputSince(0));
            h.Execute("tick 50");
            var made = be.Inventory[BETailoringLoom.OutputSlotId].Itemstack;
            Assert.Equal("clothes-head-buccaneer-hat", made.Collectible.Code.Path);
            Assert.Equal("Player1", made.Attributes.GetString("cyterex:craftedBy"));
            Assert.Equal("player1uid", made.Attributes.GetString("cyterex:craftedByUid"));
            Assert.True(be.Inventory[1].Empty && be.Inventory[2].Empty);          // auto-fill took 4 of 5 velvet, sewing used them
            Assert.Equal(7, be.Inventory[0].Itemstack.Attributes.GetInt("durability"));   // simple pattern: 8 uses
            Assert.Equal(1, TailoringData.Count(h.Player, "col:buccaneer"));
            Assert.Contains(h.Output, l => l.Contains("[chat] Sewn: Buccaneer Hat"));
        }
    }
}
