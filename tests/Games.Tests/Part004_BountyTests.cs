using System.Collections.Generic;
using System.Linq;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using VsQuest.Systems.ProceduralBounty;
using VsQuest.Systems.Reputation;
using Xunit;

namespace Games.Tests
{
    /// <summary>
    /// 004_VsQuest procedural bounties, server side: /bountydiag and the "brinevan:bounty" channel, driven through
    /// 001's bounty board and its post and fund windows from the host (assets: one rarity "common", a pool of brinevan:wolf kills and
    /// brinevan:questtoken gathers, a shop item, a spring season).
    /// </summary>
    public class Part004_BountyTests
    {
        /// <summary>A host whose board has loaded (the bounty module loads it on the quest system's first tick), with 001's bounty board at 5 100 5.</summary>
        static (Host, BountySystem) Board(string data = null)
        {
            var h = Host.Start(data);
            h.Tick(25);
            h.Execute("place zenvonix:bountyboard 5 100 5");
            return (h, h.Sapi.ModLoader.GetModSystem<BountySystem>());
        }

        /// <summary>Runs the host lines and returns what they printed.</summary>
        static string Run(Host h, params string[] lines) => string.Join("\n", lines.Select(h.Execute));

        /// <summary>The board opened from its block, unless it is open (a use closes it again).</summary>
        static string Open(Host h) => h.OnClient(() => h.Capi.Gui.OpenedGuis.Any(g => g is zenvonix.Modules.Bounty.BountyBoardGui)) ? "" : Run(h, "use 5 100 5", "tick 2");

        /// <summary>The board on its server tab, its first card of the kind selected.</summary>
        static string Pick(Host h, string kind) => Open(h) + Run(h, "click tab-server", "tick 2", "click kindFilter " + kind, "tick 2", "click 100 190", "tick 2");

        /// <summary>The post window opened from the board: the kind and target chosen, the reward stack held put into its first escrow slot.</summary>
        static string Post(Host h, string kind, string target, int demand, string title) => Run(h, "use 5 100 5", "tick 2", "click postBtn", "tick 2",
            "click kindDropdown " + kind, "click targetDropdown " + target, "type demandInput " + demand, "type titleInput " + title, "click escrowSlot0 0", "click publishBtn", "tick 2");

        static int Count(Host h, IServerPlayer p, string code) => h.OnServer(() => p.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i).Distinct()
            .Where(s => s?.Itemstack?.Collectible?.Code?.ToString() == code).Sum(s => s.StackSize));

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void DiagGenerateReportsOneContractPerDistinctTarget()
        {
            var h = Hosts.Start();
            string output = h.Execute("/bountydiag generate 5");
            // Two pool targets and the spring template: duplicates of a signature are not made twice.
            Assert.Contains("Generated 3/5 contracts.", output);
            Assert.Contains("kill_entity=1", output);
            Assert.Contains("gather_item=2", output);
            Assert.Contains("Count must be > 0.", h.Execute("/bountydiag generate 0"));
        }

        [Fact]
        public void BoardPageCarriesTheRotatedContractsRaritiesAndShop()
        {
            var (h, b) = Board();
            Assert.Contains("[dialog opened] BountyBoardGui", Run(h, "use 5 100 5", "tick 2"));
            var board = h.OnClient(() => h.Capi.Gui.OpenedGuis.OfType<zenvonix.Modules.Bounty.BountyBoardGui>().Single());
            var cards = (List<VsQuest.Gui.Theme.QuestCardData>)typeof(zenvonix.Modules.Bounty.BountyBoardGui)
                .GetField("_currentCards", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(board);
            Assert.Equal(b.Lifecycle.State.Contracts.Where(c => c.Rarity == "common").Select(c => c.Id).OrderBy(x => x), cards.Select(c => c.Id).OrderBy(x => x));
            Assert.Equal(2, cards.Count);
            // The shop tab lists the shop's item; its price is bounty reputation.
            Assert.Contains("shopBuyBtn ArcanumButton \"" + VsQuest.LocalizationUtils.GetSafe("brinevan:bounty-shop-insufficient") + "\"", Run(h, "click tab-shop", "tick 2", "click 100 190", "tick 2", "dialog"));
        }

        [Fact]
        public void AcceptedGatherContractTurnsInForItsReputation()
        {
            var (h, b) = Board();
            Pick(h, "gather_item");
            // The generated quest's title resolves through the bounty's own text, not its key.
            Assert.Contains("[chat] Quest accepted: Gather ", h.Execute("click acceptBtn"));
            var c = b.Lifecycle.State.Contracts.Single(x => x.State == "claimed");
            Run(h, "tick 2", "click 100 190", "tick 2");
            Assert.Contains("The bounty's goal is not met yet.", Run(h, "click turnInBtn", "tick 2"));
            h.Execute("hold brinevan:questtoken " + (c.Demand + 1));
            int repReward = c.Rewards.Where(r => r.ReputationKey == "bounty").Sum(r => r.ReputationAmount);
            Assert.Contains("[chat] Bounty completed.", Run(h, "click turnInBtn", "tick 2"));

            Assert.DoesNotContain(b.Lifecycle.State.Contracts, x => x.Id == c.Id);
            Assert.Equal(1, Count(h, h.Player, "brinevan:questtoken"));
            Assert.Equal(repReward, h.Sapi.ModLoader.GetModSystem<PlayerProgressionSystem>().GetReputation(h.Player.PlayerUID, "bounty"));
            Assert.True(repReward > 0);
        }

        [Fact]
        public void KillContractTurnsInOnceItsKillsAreCounted()
        {
            var (h, b) = Board();
            // The rotated board holds the pool's gather contracts; the pool's wolf kill is put on it.
            var c = new BountyContract { Id = "wolves", Source = "server", Kind = "kill_entity", TargetCode = "brinevan:wolf", Demand = 2, State = "open", Rarity = "common" };
            h.OnServer(() => b.Lifecycle.State.Contracts.Add(c));
            Pick(h, "kill_entity");
            h.Execute("click acceptBtn");
            void KillWolf() => Hosts.Kill(h, h.Spawn("brinevan:wolf", new Vintagestory.API.MathTools.Vec3d(6, 100, 5)).EntityId);
            for (int i = 1; i < c.Demand; i++) KillWolf();
            Assert.Contains("The bounty's goal is not met yet.", Run(h, "tick 2", "click 100 190", "tick 2", "click turnInBtn", "tick 2"));
            KillWolf();
            Assert.Contains("[chat] Bounty completed.", Run(h, "tick 2", "click 100 190", "tick 2", "click turnInBtn", "tick 2"));
            Assert.DoesNotContain(c, b.Lifecycle.State.Contracts);
        }

        [Fact]
        public void AbandonPutsTheContractBackOnTheBoardAndDropsItsQuest()
        {
            var (h, b) = Board();
            Pick(h, "gather_item");
            h.Execute("click acceptBtn");
            var c = b.Lifecycle.State.Contracts.Single(x => x.State == "claimed");
            var quests = h.Sapi.ModLoader.GetModSystem<VsQuest.QuestSystem>();
            Assert.Contains(quests.GetPlayerQuests(h.Player.PlayerUID), q => q.questId == c.GetRuntimeQuestId());

            Run(h, "tick 2", "click 100 190", "tick 2", "click abandonBtn", "tick 2");
            Assert.Equal(("open", (string)null), (c.State, c.ClaimedByUid));
            Assert.DoesNotContain(quests.GetPlayerQuests(h.Player.PlayerUID), q => q.questId == c.GetRuntimeQuestId());
            Assert.Contains("acceptBtn", Run(h, "click 100 190", "tick 2", "dialog"));
        }

        [Fact]
        public void PostEscrowsTheRewardAndCancelGivesItBack()
        {
            var (h, b) = Board();
            h.Execute("hold brinevan:questtoken 4");
            Assert.Contains("[chat] Bounty posted.", Post(h, "kill_entity", "brinevan:wolf", 3, "Wolves"));
            var c = b.Lifecycle.State.Contracts.Single(x => x.Source == "player");
            Assert.Equal((h.Player.PlayerUID, 3, 4), (c.AuthorUid, c.Demand, c.Rewards.Sum(r => r.ItemAmount)));
            Assert.Equal(0, Count(h, h.Player, "brinevan:questtoken"));

            // On the players' tab the author's own bounty has Cancel, not Accept.
            string shown = Run(h, "use 5 100 5", "tick 2", "click tab-player", "tick 2", "click 100 190", "tick 2", "dialog");
            Assert.Contains("cancelBtn", shown);
            Assert.DoesNotContain("acceptBtn", shown);
            Run(h, "click cancelBtn", "tick 2");
            Assert.DoesNotContain(c, b.Lifecycle.State.Contracts);
            Assert.Equal(4, Count(h, h.Player, "brinevan:questtoken"));
        }

        [Fact]
        public void RefusedPostKeepsTheEscrowOpenUntilItIsClosed()
        {
            var (h, b) = Board();
            h.Execute("hold brinevan:questtoken 2");
            // A demand above the configured most is refused; the tokens stay in escrow while the window is open.
            Assert.Contains("[error bounty-error] Invalid amount.", Post(h, "gather_item", "brinevan:questtoken", 100000, "Tokens"));
            string inv = "bountypost-" + h.Player.PlayerUID;
            Assert.Contains("escrowSlot0 GuiElementItemSlotGrid \"slots 0: brinevan:questtoken x2\"", h.Execute("dialog"));

            // Closed, the escrow gives the tokens back.
            Assert.Contains("[dialog closed] BountyPostGui", Run(h, "key escape", "tick 2"));
            Assert.Equal(2, Count(h, h.Player, "brinevan:questtoken"));
            Assert.Null(h.OnServer(() => h.Player.InventoryManager.GetInventory(inv)));
        }

        [Fact]
        public void DonatedStacksAreListedAndRetaggedByTheDiagCommand()
        {
            var (h, b) = Board();
            Assert.Contains("[dialog opened] BountyFundGui", Run(h, "use 5 100 5", "tick 2", "click tab-fund", "click donateBtn", "tick 2"));
            Assert.Contains("Nothing in escrow.", Run(h, "click donateBtn", "tick 2"));

            h.Execute("hold brinevan:questtoken 6");
            Assert.Contains("[chat] Donated to the bounty fund.", Run(h, "inv", "put 0", "click rarityDropdown common", "click donateBtn", "tick 2"));
            Assert.Contains("brinevan:questtoken x6 -> common", h.Execute("/bountydiag fund list"));

            Assert.Contains("Unknown rarity 'legendary'", h.Execute("/bountydiag fund retag brinevan:* legendary"));
            Assert.Contains("Retagged 1 fund stack(s)", h.Execute("/bountydiag fund retag brinevan:quest* any"));
            Assert.Contains("brinevan:questtoken x6 -> any", h.Execute("/bountydiag fund list"));
        }

        [Fact]
        public void ShopSellsForBountyReputationUpToItsStockAndACurrencyCallKeepsIt()
        {
            var (h, b) = Board();
            string Buy() => Open(h) + Run(h, "click tab-shop", "tick 2", "click 100 190", "tick 2", "dialog", "click shopBuyBtn", "tick 2", "key escape");
            Assert.Contains("shopBuyBtn ArcanumButton \"" + VsQuest.LocalizationUtils.GetSafe("brinevan:bounty-shop-insufficient") + "\"", Buy());
            h.Execute("/avq rep add Player1 bounty 12");
            Assert.Contains("[chat] Bought.", Buy());
            // One balance is checked and paid: 12 buys twice at 5, and 2 are left.
            Assert.Contains("[chat] Bought.", Buy());
            Assert.Equal(4, Count(h, h.Player, "brinevan:questtoken"));
            Assert.Contains("Reputation 'bounty' for Player1: 2", h.Execute("/avq rep get Player1 bounty"));
            string sold = Buy();
            Assert.Contains("shopBuyBtn ArcanumButton \"" + VsQuest.LocalizationUtils.GetSafe("brinevan:bounty-shop-soldout") + "\"", sold);
            Assert.DoesNotContain("[chat] Bought.", sold);
            Assert.Equal(4, Count(h, h.Player, "brinevan:questtoken"));
            // The key is a configured reputation, so a currency call on it leaves the reputation where it is.
            Assert.Contains("Currency 'bounty' for Player1: 0", h.Execute("/avq cur get Player1 bounty"));
            Assert.Contains("Reputation 'bounty' for Player1: 2 -> 7", h.Execute("/avq rep add Player1 bounty 5"));
        }

        [Fact]
        public void PvPBountyPaysTheHunterWhoKillsItsTarget()
        {
            // 001's bounty module looks PvP targets up in the CyterexDb profiles, which the database library reads from its config: the
            // target has one. A content mod's player tasks add kill_player to the post window's kinds.
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            string tasks = System.IO.Path.Combine(data, "Mods", "pvpbounty", "assets", "vsquest", "config", "bounty");
            System.IO.Directory.CreateDirectory(tasks);
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(data, "ModConfig"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(tasks, "player-tasks.json"), "{\"AllowedKinds\": [\"kill_player\"]}");
            System.IO.File.WriteAllText(System.IO.Path.Combine(data, "ModConfig", "cyterexdb.json"), "{\"Profiles\": [{\"PlayerUid\": \"player1uid\"}, {\"PlayerUid\": \"rivaluid\"}]}");
            var (h, b) = Board(data);
            h.Execute("join Rival");
            h.Execute("hold brinevan:questtoken 5");
            Assert.Contains("[chat] Bounty posted.", Run(h, "use 5 100 5", "tick 2", "click postBtn", "tick 2", "click kindDropdown kill_player", "click targetDropdown Rival",
                "click escrowSlot0 0", "click publishBtn", "tick 2"));

            // Started again on the same data as the hunter, at once: he takes the post at the board, Rival joins, the hunter kills him.
            h = Host.Start(data, playerName: "Hunter");
            b = h.Sapi.ModLoader.GetModSystem<BountySystem>();
            var c = b.Lifecycle.State.Contracts.Single(x => x.Kind == "kill_player");
            Assert.Contains("[chat] Quest accepted: Player bounty Rival", Run(h, "use 5 100 5", "tick 2", "click tab-player", "tick 2", "click 100 190", "tick 2", "click acceptBtn", "tick 2"));
            h.Execute("join Rival"); var rival = h.Server.PlayerByUid("rivaluid");
            Run(h, "/combat yes", "as Rival /combat yes");
            for (int i = 0; i < 200 && rival.Entity.Alive; i++) h.Execute("hit " + rival.Entity.EntityId);
            Assert.Equal("fulfilled", c.State);

            Assert.Contains("[chat] Bounty collected.", Run(h, "use 5 100 5", "tick 2", "click tab-player", "tick 2", "click 100 190", "tick 2", "click collectBtn", "tick 2"));
            Assert.Equal(5, Count(h, h.Player, "brinevan:questtoken"));
            Assert.DoesNotContain(c, b.Lifecycle.State.Contracts);
        }

        // ------------------------------------------------------------------ rules

        [Fact]
        public void ServerContractsAreCappedPerPlayer()
        {
            var (h, b) = Board();
            h.OnServer(() => b.Lifecycle.State.Contracts.Add(new BountyContract { Id = "extra", Source = "server", Kind = "kill_entity", TargetCode = "brinevan:wolf", Demand = 1, State = "open", Rarity = "common" }));
            // The rule of the accept that the board's button sends (AcceptedGatherContractTurnsInForItsReputation).
            foreach (var c in b.Lifecycle.State.Contracts.Where(c => c.Id != "extra").ToList())
                Assert.Null(h.OnServer(() => b.Lifecycle.Accept(h.Player, c.Id)));
            Assert.Equal("brinevan:bounty-error-active-limit", h.OnServer(() => b.Lifecycle.Accept(h.Player, "extra")));
        }

        [Fact]
        public void ExpiredPlayerPostRefundsItsAuthor()
        {
            var (h, b) = Board();
            h.Execute("hold brinevan:questtoken 3");
            Run(h, "use 5 100 5", "tick 2", "click postBtn", "tick 2", "click kindDropdown gather_item", "type demandInput 2", "type expireInput 1", "click escrowSlot0 0", "click publishBtn", "tick 2");
            var c = b.Lifecycle.State.Contracts.Single(x => x.Source == "player");
            Assert.Equal(30, c.ExpireTotalDays - c.CreatedTotalDays, 3);   // clamped to the configured minimum

            Run(h, "/time add 720", "tick 600");   // the game's time command passes the 30 days; the board looks every 30 s
            Assert.Equal("expired", c.State);
            Assert.Equal(3, Count(h, h.Player, "brinevan:questtoken"));
        }
    }
}
