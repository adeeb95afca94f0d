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
    /// 004_VsQuest procedural bounties, server side: /bountydiag and the "brinevan:bounty" channel as
    /// 001's bounty client speaks it (assets: one rarity "common", a pool of brinevan:wolf kills and
    /// brinevan:questtoken gathers, a shop item, a spring season).
    /// </summary>
    public class Part004_BountyTests
    {
        /// <summary>The client end of the channel, with the message types in the server's order; what the server sends is kept.</summary>
        sealed class BountyClient
        {
            readonly Host h;
            public readonly List<object> Got = new List<object>();

            public BountyClient(Host h)
            {
                this.h = h;
                h.OnClient(() =>
                {
                    var ch = (IClientNetworkChannel)h.Capi.Network.RegisterChannel(BountyNetworkHandler.ChannelId);
                    foreach (var t in new[] { typeof(BountyOpenBoardMessage), typeof(BountyAcceptMessage), typeof(BountyTurnInMessage), typeof(BountyAbandonMessage),
                        typeof(BountyCancelPostMessage), typeof(BountyCollectMessage), typeof(BountyOpenPostGuiMessage), typeof(BountySubmitPostMessage),
                        typeof(BountyCloseEscrowMessage), typeof(BountyOpenFundGuiMessage), typeof(BountyDonateMessage), typeof(BountyFundRetagMessage),
                        typeof(BountyShopBuyMessage), typeof(BountyBoardPagePacket), typeof(BountyOpenPostGuiPacket), typeof(BountyOpenFundGuiPacket),
                        typeof(BountyResultPacket), typeof(BountyBoardChangedPacket), typeof(BountyActiveQuestsPacket) })
                        ch.RegisterMessageType(t);
                    ch.SetMessageHandler<BountyBoardPagePacket>(Got.Add).SetMessageHandler<BountyResultPacket>(Got.Add)
                      .SetMessageHandler<BountyOpenPostGuiPacket>(Got.Add).SetMessageHandler<BountyOpenFundGuiPacket>(Got.Add)
                      .SetMessageHandler<BountyActiveQuestsPacket>(Got.Add);
                });
            }

            public void Send<T>(T message)
            {
                h.OnClient(() => ((IClientNetworkChannel)h.Capi.Network.GetChannel(BountyNetworkHandler.ChannelId)).SendPacket(message));
                h.Pump();
            }

            public T Last<T>() => Got.OfType<T>().LastOrDefault();

            /// <summary>The result the server answers the message with (error key, or "ok:" and the info key).</summary>
            public string Result<T>(T message)
            {
                int n = Got.Count;
                Send(message);
                var r = Got.Skip(n).OfType<BountyResultPacket>().LastOrDefault();
                return r == null ? null : r.Success ? "ok:" + r.InfoKey : r.ErrorKey;
            }
        }

        /// <summary>A host whose board has loaded (the bounty module loads it on the quest system's first tick).</summary>
        static (Host, BountySystem, BountyClient) Board()
        {
            var h = Hosts.Start();
            h.Tick(25);
            return (h, h.Sapi.ModLoader.GetModSystem<BountySystem>(), new BountyClient(h));
        }

        static BountyContract Contract(BountySystem b, string kind) => b.Lifecycle.State.Contracts.First(c => c.Kind == kind && c.Source == "server");

        static ItemStack Stack(Host h, string code, int n) => new ItemStack(h.Sapi.World.GetItem(new AssetLocation(code)), n);

        static int Count(Host h, IServerPlayer p, string code) => h.OnServer(() => p.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i).Distinct()
            .Where(s => s?.Itemstack?.Collectible?.Code?.ToString() == code).Sum(s => s.StackSize));

        static void Fill(Host h, string inventoryId, params ItemStack[] stacks) => h.OnServer(() =>
        {
            var inv = h.Player.InventoryManager.GetInventory(inventoryId);
            for (int i = 0; i < stacks.Length; i++) { inv[i].Itemstack = stacks[i]; inv[i].MarkDirty(); }
        });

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
            var (h, b, client) = Board();
            client.Send(new BountyOpenBoardMessage());
            var page = client.Last<BountyBoardPagePacket>();
            Assert.NotNull(page);
            Assert.Equal(2, page.Contracts.Count);
            Assert.All(page.Contracts, c => Assert.Equal("common", c.Rarity));
            Assert.Equal(new[] { "common" }, page.RarityIds);
            Assert.Equal(new[] { "token" }, page.ShopItemIds);
            Assert.Equal("bounty", page.ReputationKey);
        }

        [Fact]
        public void AcceptedGatherContractTurnsInForItsReputation()
        {
            var (h, b, client) = Board();
            var c = Contract(b, "gather_item");
            Assert.Equal("ok:", client.Result(new BountyAcceptMessage { ContractId = c.Id }));
            Assert.Equal("claimed", c.State);
            Assert.Equal("brinevan:bounty-error-not-open", client.Result(new BountyAcceptMessage { ContractId = c.Id }));
            Assert.Contains(client.Last<BountyActiveQuestsPacket>().Contracts, x => x.Id == c.Id);

            Assert.Equal("brinevan:bounty-error-not-completable", client.Result(new BountyTurnInMessage { ContractId = c.Id }));
            h.Hold("brinevan:questtoken", c.Demand + 1);
            int repReward = c.Rewards.Where(r => r.ReputationKey == "bounty").Sum(r => r.ReputationAmount);
            Assert.Equal("ok:", client.Result(new BountyTurnInMessage { ContractId = c.Id }));

            Assert.DoesNotContain(b.Lifecycle.State.Contracts, x => x.Id == c.Id);
            Assert.Equal(1, Count(h, h.Player, "brinevan:questtoken"));
            Assert.Equal(repReward, h.Sapi.ModLoader.GetModSystem<PlayerProgressionSystem>().GetReputation(h.Player.PlayerUID, "bounty"));
            Assert.True(repReward > 0);
        }

        [Fact]
        public void KillContractTurnsInOnceItsKillsAreCounted()
        {
            var (h, b, client) = Board();
            var c = new BountyContract { Id = "wolves", Source = "server", Kind = "kill_entity", TargetCode = "brinevan:wolf", Demand = 2, State = "open", Rarity = "common" };
            h.OnServer(() => b.Lifecycle.State.Contracts.Add(c));
            Assert.Equal("ok:", client.Result(new BountyAcceptMessage { ContractId = "wolves" }));
            void KillWolf() => Hosts.Kill(h, h.Spawn("brinevan:wolf", new Vintagestory.API.MathTools.Vec3d(6, 100, 5)).EntityId);
            KillWolf();
            Assert.Equal("brinevan:bounty-error-not-completable", client.Result(new BountyTurnInMessage { ContractId = "wolves" }));
            KillWolf();
            Assert.Equal("ok:", client.Result(new BountyTurnInMessage { ContractId = "wolves" }));
            Assert.DoesNotContain(c, b.Lifecycle.State.Contracts);
        }

        [Fact]
        public void AbandonPutsTheContractBackOnTheBoardAndDropsItsQuest()
        {
            var (h, b, client) = Board();
            var c = b.Lifecycle.State.Contracts.First();
            client.Result(new BountyAcceptMessage { ContractId = c.Id });
            var quests = h.Sapi.ModLoader.GetModSystem<VsQuest.QuestSystem>();
            Assert.Contains(quests.GetPlayerQuests(h.Player.PlayerUID), q => q.questId == c.GetRuntimeQuestId());

            Assert.Equal("ok:", client.Result(new BountyAbandonMessage { ContractId = c.Id }));
            Assert.Equal(("open", (string)null), (c.State, c.ClaimedByUid));
            Assert.DoesNotContain(quests.GetPlayerQuests(h.Player.PlayerUID), q => q.questId == c.GetRuntimeQuestId());
            Assert.Equal("brinevan:bounty-error-not-claimed", client.Result(new BountyAbandonMessage { ContractId = c.Id }));
        }

        [Fact]
        public void PostEscrowsTheRewardAndCancelGivesItBack()
        {
            var (h, b, client) = Board();
            client.Send(new BountyOpenPostGuiMessage());
            var gui = client.Last<BountyOpenPostGuiPacket>();
            Assert.Equal("bountypost-" + h.Player.PlayerUID, gui.InventoryId);
            Assert.Contains("brinevan:wolf", gui.KillTargets);

            Fill(h, gui.InventoryId, Stack(h, "brinevan:questtoken", 4));
            var post = new BountySubmitPostMessage { InventoryId = gui.InventoryId, Kind = "kill_entity", TargetCode = "brinevan:wolf", Demand = 3, Title = "Wolves", Description = "Thin the pack" };
            Assert.Equal("ok:brinevan:bounty-posted", client.Result(post));
            var c = b.Lifecycle.State.Contracts.Single(x => x.Source == "player");
            Assert.Equal((h.Player.PlayerUID, 3, 4), (c.AuthorUid, c.Demand, c.Rewards.Sum(r => r.ItemAmount)));
            Assert.Equal(0, Count(h, h.Player, "brinevan:questtoken"));
            Assert.Equal("brinevan:bounty-error-own-contract", client.Result(new BountyAcceptMessage { ContractId = c.Id }));

            Assert.Equal("ok:", client.Result(new BountyCancelPostMessage { ContractId = c.Id }));
            Assert.DoesNotContain(c, b.Lifecycle.State.Contracts);
            Assert.Equal(4, Count(h, h.Player, "brinevan:questtoken"));
        }

        [Fact]
        public void RefusedPostKeepsTheEscrowOpenUntilItIsClosed()
        {
            var (h, b, client) = Board();
            client.Send(new BountyOpenPostGuiMessage());
            string inv = client.Last<BountyOpenPostGuiPacket>().InventoryId;
            Fill(h, inv, Stack(h, "brinevan:questtoken", 2));
            Assert.Equal("brinevan:bounty-error-kind-not-allowed", client.Result(new BountySubmitPostMessage { InventoryId = inv, Kind = "complete_encounter", TargetCode = "wolftrial", Demand = 1 }));
            Assert.NotNull(h.OnServer(() => h.Player.InventoryManager.GetInventory(inv)));

            client.Send(new BountyCloseEscrowMessage { InventoryId = inv });
            Assert.Equal(2, Count(h, h.Player, "brinevan:questtoken"));
            Assert.Null(h.OnServer(() => h.Player.InventoryManager.GetInventory(inv)));
        }

        [Fact]
        public void DonatedStacksAreListedAndRetaggedByTheDiagCommand()
        {
            var (h, b, client) = Board();
            client.Send(new BountyOpenFundGuiMessage());
            var gui = client.Last<BountyOpenFundGuiPacket>();
            Assert.Equal(new[] { "common" }, gui.RarityIds);
            Assert.Equal("brinevan:bounty-error-escrow-empty", client.Result(new BountyDonateMessage { InventoryId = gui.InventoryId, Rarity = "common" }));

            Fill(h, gui.InventoryId, Stack(h, "brinevan:questtoken", 6));
            Assert.Equal("ok:brinevan:bounty-donated", client.Result(new BountyDonateMessage { InventoryId = gui.InventoryId, Rarity = "COMMON" }));
            Assert.Contains("brinevan:questtoken x6 -> common", h.Execute("/bountydiag fund list"));

            Assert.Contains("Unknown rarity 'legendary'", h.Execute("/bountydiag fund retag brinevan:* legendary"));
            Assert.Contains("Retagged 1 fund stack(s)", h.Execute("/bountydiag fund retag brinevan:quest* any"));
            Assert.Contains("brinevan:questtoken x6 -> any", h.Execute("/bountydiag fund list"));
        }

        [Fact]
        public void ShopSellsForBountyReputationUpToItsStock()
        {
            var (h, b, client) = Board();
            var progression = h.Sapi.ModLoader.GetModSystem<PlayerProgressionSystem>();
            Assert.Equal("brinevan:bounty-error-shop-insufficient", client.Result(new BountyShopBuyMessage { ItemId = "token" }));
            h.OnServer(() => progression.AddReputation(h.Player.PlayerUID, "bounty", 12));
            Assert.Equal("ok:brinevan:bounty-shop-bought", client.Result(new BountyShopBuyMessage { ItemId = "token" }));
            Assert.Equal(2, Count(h, h.Player, "brinevan:questtoken"));
            Assert.Equal(new[] { 0 }, client.Last<BountyBoardPagePacket>().ShopItemPurchasesLeft);
            Assert.Equal("brinevan:bounty-error-shop-soldout", client.Result(new BountyShopBuyMessage { ItemId = "token" }));
            Assert.Equal("brinevan:bounty-error-shop-unknown-item", client.Result(new BountyShopBuyMessage { ItemId = "nope" }));
        }

        [Fact]
        public void PvPBountyPaysTheHunterWhoKillsItsTarget()
        {
            var (h, b, client) = Board();
            h.Execute("join Rival admin"); var rival = (Vintagestory.Server.ServerPlayer)h.Server.PlayerByUid("rivaluid");
            h.Execute("join Hunter admin"); var hunter = (Vintagestory.Server.ServerPlayer)h.Server.PlayerByUid("hunteruid");
            // 001's bounty module looks PvP targets up in the CyterexDb profiles: the players have one.
            var profiles = new CyterexDbLib.Modules.ProfileModule();
            foreach (var p in new[] { "player1uid", "rivaluid", "hunteruid" }) profiles.Set(new CyterexDbLib.Modules.PlayerProfileSnapshot { PlayerUid = p });
            CyterexDbLib.CyterexDbModSystem.RegisterModule(profiles);
            client.Send(new BountyOpenPostGuiMessage());
            string inv = client.Last<BountyOpenPostGuiPacket>().InventoryId;
            Assert.Equal("brinevan:bounty-error-pvp-unknown-target", client.Result(new BountySubmitPostMessage { InventoryId = inv, Kind = "kill_player", TargetPlayerName = "Nobody" }));
            Assert.Equal("brinevan:bounty-error-pvp-self", client.Result(new BountySubmitPostMessage { InventoryId = inv, Kind = "kill_player", TargetPlayerName = "Player1" }));
            Fill(h, inv, Stack(h, "brinevan:questtoken", 5));
            Assert.Equal("ok:brinevan:bounty-posted", client.Result(new BountySubmitPostMessage { InventoryId = inv, Kind = "kill_player", TargetPlayerName = "rival" }));
            var c = b.Lifecycle.State.Contracts.Single(x => x.Kind == "kill_player");

            Assert.Equal("brinevan:bounty-error-target-self", h.OnServer(() => b.Lifecycle.Accept(rival, c.Id)));
            Assert.Null(h.OnServer(() => b.Lifecycle.Accept(hunter, c.Id)));
            h.OnServer(() => rival.Entity.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Player, SourceEntity = hunter.Entity }));
            Assert.Equal("fulfilled", c.State);

            Assert.Null(h.OnServer(() => b.Lifecycle.Collect(hunter, c.Id)));
            Assert.Equal(5, Count(h, hunter, "brinevan:questtoken"));
            Assert.DoesNotContain(c, b.Lifecycle.State.Contracts);
        }

        [Fact]
        public void SpringSeasonTagsItsContractsOnlyInItsMonths()
        {
            var h = Hosts.Start();
            var b = h.Sapi.ModLoader.GetModSystem<BountySystem>();
            var seasonal = new SeasonalBountyProvider(b.Config);
            Assert.Equal("May", h.Sapi.World.Calendar.MonthName.ToString());
            Assert.Equal("spring", seasonal.GetActiveSeason(h.Sapi)?.Id);
            Assert.Equal("Spring tokens", seasonal.PickTemplate(h.Sapi, new System.Random(1)).TargetName);
            b.Config.Seasonal[0].Months = new List<string> { "june" };
            Assert.Null(seasonal.GetActiveSeason(h.Sapi));
        }

        // ------------------------------------------------------------------ rules

        [Fact]
        public void ServerContractsAreCappedPerPlayer()
        {
            var (h, b, client) = Board();
            h.OnServer(() => b.Lifecycle.State.Contracts.Add(new BountyContract { Id = "extra", Source = "server", Kind = "kill_entity", TargetCode = "brinevan:wolf", Demand = 1, State = "open", Rarity = "common" }));
            foreach (var c in b.Lifecycle.State.Contracts.Where(c => c.Id != "extra").ToList())
                Assert.Equal("ok:", client.Result(new BountyAcceptMessage { ContractId = c.Id }));
            Assert.Equal("brinevan:bounty-error-active-limit", client.Result(new BountyAcceptMessage { ContractId = "extra" }));
        }

        [Fact]
        public void ExpiredPlayerPostRefundsItsAuthor()
        {
            var (h, b, client) = Board();
            client.Send(new BountyOpenPostGuiMessage());
            string inv = client.Last<BountyOpenPostGuiPacket>().InventoryId;
            Fill(h, inv, Stack(h, "brinevan:questtoken", 3));
            client.Result(new BountySubmitPostMessage { InventoryId = inv, Kind = "gather_item", TargetCode = "brinevan:questtoken", Demand = 2, ExpireDays = 1 });
            var c = b.Lifecycle.State.Contracts.Single(x => x.Source == "player");
            Assert.Equal(30, c.ExpireTotalDays - c.CreatedTotalDays, 3);   // clamped to the configured minimum

            h.OnServer(() => c.ExpireTotalDays = h.Sapi.World.Calendar.TotalDays - 0.01);
            h.OnServer(() => b.Lifecycle.OnTick(31));
            Assert.Equal("expired", c.State);
            Assert.Equal(3, Count(h, h.Player, "brinevan:questtoken"));
        }
    }
}
