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
        // The same in a world whose data folder holds a content mod with this one quest (and, given, the part's config).
        static Host LoomWithQuest(string mod, string quest, string config = null)
        {
            string data = Path.Combine(Path.GetTempPath(), "talvovex-" + System.Guid.NewGuid().ToString("N"));
            string quests = Path.Combine(data, "Mods", mod, "assets", mod, "config", "quests");
            Directory.CreateDirectory(quests);
            File.WriteAllText(Path.Combine(quests, "quest.json"), quest);
            if (config != null) { Directory.CreateDirectory(Path.Combine(data, "ModConfig")); File.WriteAllText(Path.Combine(data, "ModConfig", "talvovex.json"), config); }
            var h = Host.Start(data);
            TailoringRecipes.Reload(h.Sapi); TailoringRecipes.Reload(h.Capi);
            h.Execute("place talvovex:tailoringloom-north 10 100 10");
            return h;
        }
        static ItemStack Stack(Host h, string code, int n = 1) => new ItemStack(h.Server.GetItem(new AssetLocation(code)), n);
        // The engine's slot packet: moves n items from hotbar slot 0 into a loom slot.
        static void Put(Host h, BETailoringLoom be, int loomSlot, int n)
        {
            ((ICoreClientAPI)h.Capi).Network.SendBlockEntityPacket(At, InventoryNetworkUtil.MoveItemstack,
                InventoryNetworkUtil.MoveData(h.Player.InventoryManagerNative.Hotbar.InventoryID, 0, be.Inventory.InventoryID, loomSlot, n));
            h.Pump();
        }

        // ---------- /alcloth ----------

        [Fact]
        public void AlclothListNumbersRecipeCollectionsThenLoosePieces()
        {
            var h = Hosts.Start();
            TailoringRecipes.Reload(h.Sapi);
            string o = h.Execute("/alcloth list");
            Assert.Contains("1. Ashen Scribe Pattern (1)\n2. Buccaneer Pattern (3)\n3. Loose pieces: Head (1)", o);
            // A content mod's garment with no slot variant is listed last, as Other.
            var m = Part004_EconomyTests.StartWithModAsset("talvovex/itemtypes/sash.json", "{ \"code\": \"clothes-sash\" }");
            Assert.Contains("3. Loose pieces: Head (1)\n4. Loose pieces: Other (1)", m.Execute("/alcloth list"));
        }

        [Fact]
        public void AlclothGetGivesTheGroupInFullCondition()
        {
            var h = Hosts.Start();
            TailoringRecipes.Reload(h.Sapi);
            Assert.Contains("Gave 3 piece(s) of Buccaneer Pattern to Player1", h.Execute("/alcloth get 2 player1"));
            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(h.Execute("inv hotbar"), @"\d: talvovex:clothes-\S+ x1 \{condition=1\}").Count);
            Assert.Contains("Pick a group from 1 to 3", h.Execute("/alcloth get 4"));
            Assert.Contains("No such player online", h.Execute("/alcloth get 1 nobody"));
        }

        [Fact]
        public void AlclothEquipWearsAndHandsBackWhatItDisplaces()
        {
            var h = Hosts.Start();
            TailoringRecipes.Reload(h.Sapi);
            Assert.Contains("Player1 wears 1 of 1 piece(s) of Loose pieces: Head", h.Execute("/alcloth equip 3"));
            Assert.Contains("Player1 wears 3 of 3 piece(s) of Buccaneer Pattern", h.Execute("/alcloth equip 2"));
            Assert.Contains("0: talvovex:clothes-head-buccaneer-hat x1", h.Execute("inv character"));
            Assert.Contains("0: talvovex:clothes-head-smith-bandana x1", h.Execute("inv hotbar"));
        }

        [Fact]
        public void AlclothRowSetsOutNamedDressedMannequinsAndRowclearRemovesThem()
        {
            var h = Hosts.Start();
            TailoringRecipes.Reload(h.Sapi);
            Assert.Contains("Set out 2 mannequin(s)", h.Execute("/alcloth row 2 3"));
            // The mannequins' ids (the host prints none on a spawn), then what the host shows of them: two blocks apart.
            var ids = h.Server.LoadedEntities.Values.Where(e => e.Code?.Path == "clothmannequin").Select(e => e.EntityId).OrderBy(i => i).ToList();
            string first = h.Execute("entity " + ids[0]), second = h.Execute("entity " + ids[1]);
            Assert.Contains($"[entity] {ids[0]} talvovex:clothmannequin at 511999 110 511997", first);
            Assert.Contains($"[entity] {ids[1]} talvovex:clothmannequin at 512001 110 511997", second);
            Assert.Contains("nametag: {\"name\":\"2. Buccaneer Pattern\"}", first);
            Assert.Contains("nametag: {\"name\":\"3. Loose pieces: Head\"}", second);
            Assert.Contains("alClothMannequin: true", first);
            Assert.Contains("wearablesInv: {", first);
            string worn = h.Execute("inv " + ids[0]);
            Assert.Contains("0: talvovex:clothes-head-buccaneer-hat x1", worn);
            Assert.Contains("7: talvovex:clothes-waist-buccaneer-sash x1", worn);
            Assert.Contains("Pick a group from 1 to 3", h.Execute("/alcloth row 3 2"));

            Assert.Contains("Removed 2 mannequin(s)", h.Execute("/alcloth rowclear"));
            Assert.Contains("no entity " + ids[0], h.Execute("entity " + ids[0]));
        }

        // ---------- the loom block ----------

        [Fact]
        public void LoomIsPlacedFacingThePlayerDropsAsNorthAndOpensItsDialog()
        {
            var h = Hosts.Start();
            // The variant is the opposite of the suggested facing (the player's look): south for a player south, east for one east.
            h.Execute("/tp 10.5 100 20");
            h.Execute("place talvovex:tailoringloom-north 10 100 10");
            Assert.Contains("[block] talvovex:tailoringloom-south", h.Execute("look 10 100 10"));
            h.Execute("/tp 20 100 10.5");
            h.Execute("place talvovex:tailoringloom-north 11 100 10");
            Assert.Contains("[block] talvovex:tailoringloom-east", h.Execute("look 11 100 10"));
            Assert.Contains("[drop] talvovex:tailoringloom-north x1 at 11 100 10", h.Execute("break 11 100 10"));

            string o = h.Execute("use 10 100 10");
            Assert.Contains("[dialog opened] GuiDialogTailoringLoom", o);
            Assert.True(h.Player.InventoryManager.Inventories.ContainsKey(((BETailoringLoom)h.Server.GetBlockEntity(At)).Inventory.InventoryID));
            Assert.Contains("GuiElementStaticText \"Put a pattern in\"", h.Execute("dialog"));
            // Pick block (creative's middle click) gives the north variant too, into the active hotbar slot.
            h.Execute("/gamemode creative");
            Assert.Contains("[host] pick block: talvovex:tailoringloom-north", h.Execute("pick 10 100 10"));
            Assert.Contains("0: talvovex:tailoringloom-north x1", h.Execute("inv hotbar"));
        }

        [Fact]
        public void BreakingAMultiblockPartBreaksTheLoom()
        {
            var h = Loom(out _);
            // The loom's asset declares no multiblock: the game's filler part (1 above its core) is placed by hand, as world edit places it.
            h.Execute("place game:multiblock-monolithic-0-p1-0 10 101 10");
            Assert.Contains("[drop] talvovex:tailoringloom-north x1 at 10 100 10", h.Execute("break 10 101 10"));
            Assert.Contains("[block] game:air", h.Execute("look 10 100 10"));
        }

        // ---------- sewing ----------

        [Fact]
        public void SewingConsumesPartsAndSignsTheGarment()
        {
            var h = Loom(out var be);
            h.Execute("use 10 100 10");
            // The pattern and the parts go in through the window's slots: the game's slot click with the held stack.
            h.Execute("hold talvovex:pattern-buccaneer");
            h.Execute("click slotpat");
            h.Execute("tick 4");                                // the window's refresh tick adds the recipe's material slots
            h.Execute("hold talvovex:cloth-velvet 4");
            h.Execute("click slot0");
            h.Execute("hold game:flaxtwine 2");
            h.Execute("click slot1");
            h.Execute("click sew");
            Assert.True(be.Sewing, be.LastDeny + h.OutputSince(0));
            Assert.Contains("[chat] Sewn: Buccaneer Hat", h.Execute("tick 50"));
            string inv = h.Execute("inv 10 100 10");
            Assert.Contains("0: talvovex:pattern-buccaneer x1 {durability=7}", inv);   // simple pattern: 8 uses
            Assert.Contains("7: talvovex:clothes-head-buccaneer-hat x1 {", inv);
            Assert.Contains("cyterex:craftedBy=Player1", inv);
            Assert.Contains("cyterex:craftedByUid=player1uid", inv);
            Assert.DoesNotContain("1: ", inv);                                        // the velvet was used
            Assert.Equal(1, TailoringData.Count(h.Player, "col:buccaneer"));
            Assert.Contains("hand: talvovex:clothes-head-buccaneer-hat x1", h.Execute("take 7"));
        }

        // A host whose talvovex.json makes every sew a masterwork.
        static Host MasterworkLoom(out BETailoringLoom be)
        {
            string data = Path.Combine(Path.GetTempPath(), "talvovex-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "talvovex.json"), "{ \"Version\": 2, \"Tailoring\": { \"MasterworkBaseChance\": 1, \"MasterworkMaxChance\": 1 } }");
            var h = Host.Start(data);
            TailoringRecipes.Reload(h.Sapi); TailoringRecipes.Reload(h.Capi);
            h.Execute("place talvovex:tailoringloom-north 10 100 10");
            be = (BETailoringLoom)h.Server.GetBlockEntity(At);
            return h;
        }

        [Fact]
        public void RepairModeMendsAWornGarmentWithItsOwnFabric()
        {
            // The stand-in game wears no clothes over time: a content mod's quest gives a half worn hat.
            var h = LoomWithQuest("worn", "{ \"id\": \"worn:hat\", \"onAcceptedActions\": [ { \"id\": \"giveitemattr\", \"args\": [ \"talvovex:clothes-head-buccaneer-hat\", \"1\", \"condition=0.5\" ] } ] }");
            h.Execute("use 10 100 10");
            h.Execute("click mode");
            h.Execute("tick 4");                                // the dialog's refresh tick redraws it
            Assert.Contains("mode ArcanumButton \"Mode: repair\"", h.Execute("dialog"));
            h.Execute("/avq quest start worn:hat");
            h.Execute("inv 10 100 10");
            h.Execute("put 0");
            h.Execute("hold talvovex:cloth-velvet 4");
            h.Execute("craft game:flaxtwine 2");
            h.Execute("click autofill");                      // a half worn hat takes one of each of its own fabrics
            string parts = h.Execute("inv 10 100 10");
            Assert.Contains("1: talvovex:cloth-velvet x1", parts);
            Assert.Contains("2: game:flaxtwine x1", parts);
            h.Execute("click sew");
            Assert.Contains("[chat] Mended: Buccaneer Hat", h.Execute("tick 120"));
            Assert.Contains("7: talvovex:clothes-head-buccaneer-hat x1 {condition=1", h.Execute("inv 10 100 10"));
        }

        [Fact]
        public void AutoFillTakesOnlyWhatTheRecipeLacks()
        {
            var h = Loom(out _);
            h.Execute("use 10 100 10");
            h.Execute("hold talvovex:pattern-ashen-scribe");
            h.Execute("inv 10 100 10");
            h.Execute("put 0");
            h.Execute("tick 4");
            h.Execute("hold game:cloth-plain 4");
            h.Execute("put 1");                                  // 4 of the 6 by hand
            h.Execute("tick 4");
            Assert.Contains("\"Missing: Plain cloth ×2, Flax twine ×3\"", h.Execute("dialog"));
            h.Execute("hold game:cloth-plain 9");
            h.Execute("craft game:flaxtwine 2");
            h.Execute("click autofill");
            string inv = h.Execute("inv 10 100 10");
            Assert.Contains("1: game:cloth-plain x6", inv);
            Assert.Contains("2: game:flaxtwine x2", inv);
            Assert.Contains("0: game:cloth-plain x7", h.Execute("inv hotbar"));
            h.Execute("tick 4");
            Assert.Contains("\"Missing: Flax twine ×1\"", h.Execute("dialog"));
        }

        [Fact]
        public void PickingAGarmentTileSelectsThatCut()
        {
            var h = Loom(out _);
            h.Execute("use 10 100 10");
            h.Execute("hold talvovex:pattern-buccaneer");
            h.Execute("inv 10 100 10");
            h.Execute("put 0");
            h.Execute("tick 4");                                // the dialog's refresh tick rebuilds it with the pattern's choices
            // The picker's place on the screen, as the dialog listing shows it; three tiles in one row, centred in 512:
            // the third starts at 256 - 99 + 136.
            var picker = System.Text.RegularExpressions.Regex.Match(h.Execute("dialog"), @"garments GuiElementGarmentPicker (\d+),(\d+) ").Groups;
            h.Execute($"click {int.Parse(picker[1].Value) + 300} {int.Parse(picker[2].Value) + 10}");
            h.Execute("tick 4");
            Assert.Contains("GuiElementStaticText \"Buccaneer Sash\"", h.Execute("dialog"));
        }

        [Fact]
        public void StationPacketsNeedAccessAndSlotPacketsAnOpenedInventory()
        {
            var h = Loom(out var be, "suplayer");
            h.Execute("hold talvovex:pattern-buccaneer");
            // A cheating client's slot packets (the loom's window sends moves only while it is open, and whole ones).
            Put(h, be, 0, 1);                                   // not opened yet: refused
            Assert.True(be.Inventory[0].Empty);
            h.Execute("use 10 100 10");
            ((ICoreClientAPI)h.Capi).Network.SendBlockEntityPacket(At, InventoryNetworkUtil.MoveItemstack, new byte[] { 1, 2 });
            h.Pump();                                           // malformed: refused by the guard
            Put(h, be, 0, 1);
            Assert.False(be.Inventory[0].Empty);
            h.Execute("key escape");

            // The station packets need the block's use: the loom's buttons are refused once its claim is someone else's.
            h.Execute("join Bob");
            h.Execute("place talvovex:tailoringloom-north 512005 110 512005");
            h.Execute("use 512005 110 512005");
            // With the loom's window open, the player claims his chunk in the claims window and hands the claim to Bob.
            foreach (var line in new[] { "key lorrotra", "click 308 322", "type newname Home", "click create", "click claimpick ★ Home (1)",
                "click tabs Settings", "click transfer Bob", "click transferbtn", "click transferbtn" }) { h.Execute(line); h.Tick(3); }
            Assert.Contains("status GuiElementDynamicText \"Handed to Bob\"", h.Execute("dialog"));
            h.Execute("key escape");
            h.Execute("click mode");
            h.Tick(3);
            Assert.Equal(BETailoringLoom.ModeSew, ((BETailoringLoom)h.Server.GetBlockEntity(new BlockPos(512005, 110, 512005))).Mode);
        }

        // ---------- patches ----------

        [Fact]
        public void MasterworkGarmentNamesItsTailorAndWearsSlower()
        {
            var h = MasterworkLoom(out var be);
            h.Execute("use 10 100 10");
            h.Execute("hold talvovex:pattern-buccaneer");
            h.Execute("inv 10 100 10");
            h.Execute("put 0");
            h.Execute("hold talvovex:cloth-velvet 4");
            h.Execute("craft game:flaxtwine 2");
            h.Execute("click autofill");
            h.Execute("click sew");
            Assert.Contains("[chat] A masterwork: Buccaneer Hat!", h.Execute("tick 50"));
            string inv = h.Execute("inv 10 100 10");
            Assert.Contains("cyterex:masterwork=True", inv);
            Assert.Contains("cyterex:wearMult=0.5", inv);
            Assert.Matches(@"\[tooltip\] Buccaneer Hat\nMasterwork\nSewn by Player1 · Day \d+\nWears out slower", h.Execute("hover 7"));
            Assert.Contains("[tooltip] Buccaneer Pattern", h.Execute("hover 0"));
            Assert.DoesNotContain("Sewn by", h.Execute("hover 0"));

            // The stand-in game wears no clothes over time: the test wears them down.
            var slot = be.Inventory[BETailoringLoom.OutputSlotId];
            var wear = slot.Itemstack.Collectible.GetBehavior<CollectibleBehaviorWearable>();
            wear.ChangeCondition(slot, -0.2f);
            Assert.Equal(0.9f, slot.Itemstack.Attributes.GetFloat("condition"), 4);
            wear.ChangeCondition(slot, 0.05f);                  // repairs are not scaled
            Assert.Equal(0.95f, slot.Itemstack.Attributes.GetFloat("condition"), 4);
            var plain = new DummySlot(Stack(h, "talvovex:clothes-waist-buccaneer-sash"));
            wear.ChangeCondition(plain, -0.2f);
            Assert.Equal(0.8f, plain.Itemstack.Attributes.GetFloat("condition"), 4);
        }

        [Fact]
        public void ATailorSeesAndGetsHisBonusChance()
        {
            // A content mod's quest makes the player a tailor; the chances are 0 but for the tailor's bonus.
            var h = LoomWithQuest("tailorclass", "{ \"id\": \"tailorclass:tailor\", \"onAcceptedActions\": [ { \"id\": \"addplayerattribute\", \"args\": [ \"characterClass\", \"tailor\" ] } ] }",
                "{ \"Version\": 2, \"Tailoring\": { \"MasterworkBaseChance\": 0, \"MasterworkMaxChance\": 0, \"TailorBonus\": 1 } }");
            h.Execute("/avq quest start tailorclass:tailor");
            h.Execute("use 10 100 10");
            h.Execute("hold talvovex:pattern-buccaneer");
            h.Execute("click slotpat");
            h.Execute("tick 4");
            Assert.Contains("\"Masterwork chance: 100%", h.Execute("dialog"));
            h.Execute("hold talvovex:cloth-velvet 4");
            h.Execute("craft game:flaxtwine 2");
            h.Execute("click autofill");
            h.Execute("click sew");
            Assert.Contains("[chat] A masterwork: Buccaneer Hat!", h.Execute("tick 50"));
        }

        [Fact]
        public void StacksOfMovedCodesResolveToTheNewItems()
        {
            // The old mod, a content mod in the data folder's Mods, had the pattern in its own domain; the world is saved with one in a loom.
            string data = Path.Combine(Path.GetTempPath(), "talvovex-" + System.Guid.NewGuid().ToString("N"));
            string oldMod = Path.Combine(data, "Mods", "cyterexcontraptions");
            Directory.CreateDirectory(Path.Combine(oldMod, "assets", "cyterexcontraptions", "itemtypes"));
            File.WriteAllText(Path.Combine(oldMod, "assets", "cyterexcontraptions", "itemtypes", "pattern.json"), "{ \"code\": \"pattern-buccaneer\", \"maxstacksize\": 1 }");
            var h = Host.Start(data);
            TailoringRecipes.Reload(h.Sapi); TailoringRecipes.Reload(h.Capi);
            h.Execute("place talvovex:tailoringloom-north 10 100 10");
            h.Execute("use 10 100 10");
            h.Execute("hold cyterexcontraptions:pattern-buccaneer");
            h.Execute("click slotpat");
            Assert.Contains("0: cyterexcontraptions:pattern-buccaneer x1", h.Execute("inv 10 100 10"));
            h.Stop();

            // Without the old mod, the saved code has no item: the world keeps the stack, and the loom loads holding the new pattern.
            Directory.Delete(oldMod, true);
            var again = Host.Start(data);
            TailoringRecipes.Reload(again.Sapi); TailoringRecipes.Reload(again.Capi);
            Assert.Contains("0: talvovex:pattern-buccaneer x1", again.Execute("inv 10 100 10"));
            again.Execute("use 10 100 10");                     // the client's loom has it too
            again.Execute("tick 4");
            Assert.Contains("GuiElementStaticText \"Buccaneer Hat\"", again.Execute("dialog"));
        }

        // ---------- config, loot and trade ----------

        [Fact]
        public void OldConfigIsCompletedUpgradedAndSentToTheClient()
        {
            string data = Path.Combine(Path.GetTempPath(), "talvovex-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "talvovex.json"),
                "{ \"Version\": 1, \"Tailoring\": { \"RepairCostShare\": 0.5, \"SewSpeed\": 500, \"PatternUses\": { \"simple\": 2 } }, \"Loot\": { \"TradersEnabled\": false, \"PriceClothes\": { \"fine\": [ 9 ] } } }");
            var h = Host.Start(data);
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(data, "ModConfig", "talvovex.json")));
            Assert.Equal(2, (int)saved["Version"]);
            Assert.Equal(0.12f, (float)saved["Tailoring"]["RepairCostShare"], 4);
            Assert.Equal(100f, (float)saved["Tailoring"]["SewSpeed"]);
            Assert.Equal(2, (int)saved["Tailoring"]["PatternUses"]["simple"]);
            Assert.Equal(3, (int)saved["Tailoring"]["PatternUses"]["grand"]);
            Assert.Equal(new[] { 12, 4 }, saved["Loot"]["PriceClothes"]["fine"].ToObject<int[]>());
            Assert.DoesNotContain(h.Output, l => l.Contains("added wares to trader"));
            // The client took the server's tailoring values; its loot settings are the defaults.
            Assert.Equal(100f, AttireConfigService.Tailoring.SewSpeed);
            Assert.True(AttireConfigService.Current.Loot.TradersEnabled);
        }

        [Fact]
        public void LootPatchGetsChancesAndTradersGetWares()
        {
            var h = Hosts.Start();
            var patch = JArray.Parse(h.Sapi.Assets.TryGet(new AssetLocation("talvovex:patches/loot-and-trade.json")).ToText());
            Assert.Equal(2, patch.Count);
            Assert.Equal(0.42857, (double)patch[0]["value"]["chance"], 5);       // 0.3 wanted of 1 try
            Assert.Null(patch[0]["value"]["_kind"]);
            Assert.Equal(0.00908, (double)patch[1]["value"]["chance"], 5);       // grand pattern 0.009

            var clothing = JObject.Parse(h.Sapi.Assets.TryGet(new AssetLocation("game:config/tradelists/trader-clothing.json")).ToText());
            var wares = ((JArray)clothing["selling"]["list"]).Skip(1).ToList();
            // Simple and fine clothes (the catalog holds two), then the one simple pattern.
            Assert.Equal(new[] { "talvovex:clothes-head-buccaneer-hat", "talvovex:clothes-waist-buccaneer-sash", "talvovex:pattern-buccaneer" },
                wares.Select(w => (string)w["code"]).OrderBy(c => c));
            var lux = JObject.Parse(h.Sapi.Assets.TryGet(new AssetLocation("game:config/tradelists/trader-luxuries.json")).ToText());
            Assert.Equal(new[] { "talvovex:clothes-upperbody-ashen-scribe-robe", "talvovex:pattern-ashen-scribe" }, ((JArray)lux["selling"]["list"]).Select(w => (string)w["code"]).OrderBy(c => c));
            Assert.Contains("[Server Notification] [TalvoVex] loot vessels carrying our clothes/patterns: 2 of 2", h.Output);

            // The game's vessels drop the hat about 0.3 of the time (200 breaks: 60 expected, 30..90 is over 4 sigma).
            int hats = 0;
            for (int i = 0; i < 200; i++) { h.Execute("place game:lootvessel-food 5 100 5"); if (h.Execute("break 5 100 5").Contains("[drop] talvovex:clothes-head-buccaneer-hat x1")) hats++; }
            Assert.InRange(hats, 30, 90);
        }

        [Fact]
        public void RewriteDropsZeroChanceBlocksAndEverythingWhenLootIsOff()
        {
            string patch = "[{\"value\":{\"_tier\":\"legendary\"}},{\"op\":\"remove\"},{\"value\":{\"_kind\":\"clothes\",\"_tier\":\"simple\",\"_tries\":0.2}}]";
            var rewritten = JArray.Parse(AttireWorldConfig.RewriteJson(patch, null, new LootSettings(), new System.Random(1)));
            Assert.Equal(2, rewritten.Count);                     // no legendary chance: dropped
            Assert.Equal(9.0, (double)rewritten[1]["value"]["chance"], 3);   // capped at 0.9 of 0.2 tries
            Assert.Equal("[]", AttireWorldConfig.RewriteJson(patch, null, new LootSettings { Enabled = false }, new System.Random(1)));
        }

        // ---------- rules ----------

        [Fact]
        public void RecipesLoadPerSideAndDropUnresolvedOnes()
        {
            var h = Hosts.Start();
            TailoringRecipes.Reload(h.Sapi);
            Assert.Equal(new[] { "ashen-scribe-robe", "buccaneer-eyepatch", "buccaneer-hat", "buccaneer-sash" }, TailoringRecipes.All(h.Sapi).Select(r => r.Code).OrderBy(c => c));
            Assert.Equal("buccaneer-hat", TailoringRecipes.ForPattern(h.Sapi, Stack(h, "talvovex:pattern-buccaneer"), "nonesuch").Code);
            Assert.Null(TailoringRecipes.ForPattern(h.Sapi, Stack(h, "talvovex:cloth-velvet")));
            var bad = new TailoringRecipe { Output = new JsonItemStack { Type = EnumItemClass.Item, Code = new AssetLocation("talvovex:nothing") } };
            Assert.False(bad.Resolve(h.Server));
        }

        [Fact]
        public void RepairRecipeSkipsMetalAndFallsBackToPlainCloth()
        {
            var h = Hosts.Start();
            TailoringRecipes.Reload(h.Sapi);
            var patch = Stack(h, "talvovex:clothes-face-buccaneer-eyepatch");
            Assert.Null(TailoringRepair.Build(h.Sapi, patch));                 // unworn
            patch.Attributes.SetFloat("condition", 0f);
            Assert.Equal(new[] { "talvovex:cloth-velvet" }, TailoringRepair.Build(h.Sapi, patch).Components.Select(c => c.Ingredient.Code.ToString()));
            var bandana = Stack(h, "talvovex:clothes-head-smith-bandana");   // no pattern makes it
            bandana.Attributes.SetFloat("condition", 0f);
            var r = TailoringRepair.Build(h.Sapi, bandana);
            Assert.Equal(new[] { "game:cloth-plain ×1", "game:flaxtwine ×1" }, r.Components.Select(c => c.Ingredient.Code + " ×" + c.Quantity));
            Assert.Equal(9f, r.Seconds);                                        // 30 s sewing, fully worn
            Assert.Equal(3, TailoringRepair.Cost(100, 1f));                     // capped per material
        }

        [Fact]
        public void MasterworkChanceGrowsWithCraftsAndFavoursTailors()
        {
            var h = Hosts.Start();
            Assert.Equal(0.05, TailoringData.Chance(2), 6);
            Assert.Equal(0.10, TailoringData.Chance(3), 6);
            Assert.Equal(0.3, TailoringData.Chance(1000), 6);
            for (int i = 0; i < 6; i++) TailoringData.Increment(h.Player, "col:buccaneer");
            h.Player.Entity.WatchedAttributes.SetString("characterClass", "tailor");
            Assert.Equal(0.2, TailoringData.Chance(TailoringData.Count(h.Player, "col:buccaneer"), h.Player), 6);
            Assert.Equal(0.35, TailoringData.Chance(1000, h.Player), 6);
        }

        [Fact]
        public void InterruptedSewKeepsPartsAndTheLoomStateSurvivesASave()
        {
            string data = Path.Combine(Path.GetTempPath(), "talvovex-" + System.Guid.NewGuid().ToString("N"));
            var h = Host.Start(data);
            TailoringRecipes.Reload(h.Sapi); TailoringRecipes.Reload(h.Capi);
            h.Execute("place talvovex:tailoringloom-north 10 100 10");
            h.Execute("use 10 100 10");
            h.Execute("hold talvovex:pattern-buccaneer");
            h.Execute("inv 10 100 10");
            h.Execute("put 0");
            h.Execute("tick 4");
            var picker = System.Text.RegularExpressions.Regex.Match(h.Execute("dialog"), @"garments GuiElementGarmentPicker (\d+),(\d+) ").Groups;
            h.Execute($"click {int.Parse(picker[1].Value) + 300} {int.Parse(picker[2].Value) + 10}");   // the sash
            h.Execute("hold talvovex:cloth-velvet 3");
            h.Execute("put 1");
            h.Execute("click sew");
            h.Execute("click sew");
            h.Execute("tick 4");
            Assert.Contains("The loom is busy", h.Execute("dialog"));
            h.Execute("take 1 1");
            h.Execute("tick 10");
            Assert.Contains("Sewing was interrupted", h.Execute("dialog"));
            Assert.Contains("1: talvovex:cloth-velvet x2", h.Execute("inv 10 100 10"));

            h.Stop();
            var again = Host.Start(data);
            TailoringRecipes.Reload(again.Sapi); TailoringRecipes.Reload(again.Capi);
            string inv = again.Execute("inv 10 100 10");
            Assert.Contains("0: talvovex:pattern-buccaneer x1", inv);
            Assert.Contains("1: talvovex:cloth-velvet x2", inv);
            again.Execute("use 10 100 10");                     // the client's loom has its pattern and cut back too
            again.Execute("tick 4");
            Assert.Contains("GuiElementStaticText \"Buccaneer Sash\"", again.Execute("dialog"));
        }
    }
}
