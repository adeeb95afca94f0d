using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using VsQuest;
using Xunit;

namespace Games.Tests
{
    /// <summary>The quest core's jobs that the other 004 tests leave out: random kills, kill-action targets, craft and smelt
    /// objectives, stages and reward actions, interact-at, forgive, saving across a restart with the client's sync on join;
    /// then the rules of counting, stages, cooldowns and requirements.</summary>
    public class Part004_QuestCoreJobsTests
    {
        const string Trophy = "brinevan:trophyhunt", Forge = "brinevan:forge";

        static QuestSystem ServerQuests(Host h) => h.Sapi.ModLoader.GetModSystem<QuestSystem>();

        static ActiveQuest Active(Host h, string questId) => ServerQuests(h).GetPlayerQuests(h.Player.PlayerUID).SingleOrDefault(a => a.questId == questId);

        static List<int> Progress(Host h, string questId) => h.OnServer(() => Active(h, questId).GetProgress(h.Player));

        static void Kill(Host h, string code)
        {
            Hosts.Kill(h, h.Spawn(code, new Vec3d(6, 100, 5)).EntityId);
        }

        /// <summary>The client's turn-in packet, as the quest dialog's complete button sends it.</summary>
        static void TurnIn(Host h, string questId)
        {
            h.OnClient(() => ((IClientNetworkChannel)h.Capi.Network.GetChannel("brinevan")).SendPacket(new QuestCompletedMessage { questId = questId }));
            h.Pump();
        }

        static int Tokens(Host h) => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i).Distinct()
            .Where(s => s?.Itemstack?.Collectible?.Code?.ToString() == "brinevan:questtoken").Sum(s => s.StackSize);

        static void SmithReputation(Host h, int value) =>
            Assert.Contains($"Reputation 'smith' for Player1:", h.Execute($"/avq rep set Player1 smith {value}"));

        /// <summary>The forge's requirements met (the wolf hunt done, 5 reputation with the smith), then the forge started.</summary>
        static void StartForge(Host h)
        {
            h.Execute("/avq quest start brinevan:wolfhunt");
            h.Execute("/avq quest complete brinevan:wolfhunt");
            SmithReputation(h, 5);
            Assert.Contains("Started brinevan:forge", h.Execute("/avq quest start " + Forge));
        }

        // ---- jobs

        [Fact]
        public void ARandomKillQuestRollsItsTargetOnAcceptFiresItsCompletionAndIsTurnedInOnceTheTargetIsKilled()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start " + Trophy);
            Assert.Equal("brinevan:wolf", h.Player.Entity.WatchedAttributes.GetString(RandomKillQuestUtils.SlotCodeKey(Trophy, 0)));
            Assert.Equal(new List<int> { 0, 2 }, Progress(h, Trophy));
            Kill(h, "brinevan:wolf");
            Kill(h, "brinevan:wolf");
            Assert.Equal(new List<int> { 2, 2 }, h.Capi.ModLoader.GetModSystem<QuestSystem>().ClientState.ActiveQuests.Single().progress);
            Assert.Equal("brinevan:trophyhunt-desc-done", Active(h, Trophy).customDescriptionLangKey);
            TurnIn(h, Trophy);
            Assert.Null(Active(h, Trophy));
            Assert.Equal(1, Tokens(h));
        }

        [Fact]
        public void KillingTheMarkedScarwolfMeetsTheKillActionTargetAndAPlainWolfDoesNot()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:packleader");
            Kill(h, "brinevan:wolf");
            Assert.Equal(new List<int> { 0, 1 }, Progress(h, "brinevan:packleader"));
            Kill(h, "brinevan:scarwolf");
            Assert.Equal(new List<int> { 1, 1 }, Progress(h, "brinevan:packleader"));
        }

        [Fact]
        public void CraftingThenSmeltingCarriesTheForgeThroughItsStages()
        {
            var h = Hosts.Start();
            long giver = h.Spawn("brinevan:questgiver", new Vec3d(5, 100, 5)).EntityId;
            h.Execute("/avq quest start brinevan:wolfhunt");
            h.Execute("/avq quest complete brinevan:wolfhunt");
            SmithReputation(h, 5);
            Assert.Contains("Offered: Forge (brinevan:forge)", h.Execute("interact " + giver));
            Assert.Contains("Quest accepted: Forge", h.Execute("click accept-" + Forge));
            h.Execute("craft brinevan:ashsling");
            Assert.Contains("Active: Forge craftitem: 1/1", h.Execute("interact " + giver));
            Assert.Contains("Forge: stage 1 done", h.Execute("click complete-" + Forge));
            Assert.Equal("brinevan:forge-desc-smelting", Active(h, Forge).customDescriptionLangKey);
            h.Execute("smelt brinevan:ashstone 2");
            h.Execute("smelt brinevan:ashstone 2");
            Assert.Contains("Active: Forge smeltitem: 3/3", h.Execute("interact " + giver));
            Assert.Contains("Quest completed: Forge", h.Execute("click complete-" + Forge));
            Assert.Contains("brinevan:questtoken x5", h.Execute("inv"));
            Assert.Equal("true", h.Player.Entity.WatchedAttributes.GetString("brinevan:smith"));
        }

        [Fact]
        public void UsingTheBlockAtTheObjectivesCoordinateMeetsTheInteractAtObjective()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:errand");
            h.Execute("place brinevan:brazier-unlit 3 100 3");
            Assert.Equal(new List<int> { 0, 1 }, Progress(h, "brinevan:errand").Skip(4).ToList());
            h.Execute("use 3 100 3");
            Assert.Equal(new List<int> { 1, 1 }, Progress(h, "brinevan:errand").Skip(4).ToList());
        }

        [Fact]
        public void ActiveQuestsOutlastARestartAndTheClientGetsThemAsItJoins()
        {
            string data = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            var h = Host.Start(dataPath: data);
            h.Execute("/avq quest start brinevan:wolfhunt");
            Kill(h, "brinevan:wolf");

            h = Host.Start(dataPath: data);
            Assert.Equal(new List<int> { 1 }, Active(h, "brinevan:wolfhunt").killTrackers);
            var synced = h.Capi.ModLoader.GetModSystem<QuestSystem>().ClientState.ActiveQuests.Single();
            Assert.Equal("brinevan:wolfhunt", synced.questId);
            Assert.Equal(new List<int> { 1, 2 }, synced.progress);
        }

        [Fact]
        public void ForgivingAnActiveQuestDropsItAndTheAttributesItsActionsSet()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start " + Trophy);
            Assert.Equal("true", h.Player.Entity.WatchedAttributes.GetString("brinevan:trophyhunting"));
            Assert.Contains("1 active, 0 completed quest(s) removed", h.Execute("/avq quest forgive " + Trophy));
            Assert.Null(Active(h, Trophy));
            Assert.False(h.Player.Entity.WatchedAttributes.HasAttribute("brinevan:trophyhunting"));
        }

        // ---- rules: objective counting, stage gating, cooldowns, requirements

        [Fact]
        public void OnlyTheRolledTargetCountsAndNotBeyondItsNeed()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start " + Trophy);
            Kill(h, "brinevan:duatguardian");
            Assert.Equal(new List<int> { 0, 2 }, Progress(h, Trophy));
            for (int i = 0; i < 3; i++) Kill(h, "brinevan:wolf");
            Assert.Equal(new List<int> { 2, 2 }, Progress(h, Trophy));
        }

        [Fact]
        public void ACompletedTrophyHuntWaitsOutItsCooldownThenStartsWithFreshCounts()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start " + Trophy);
            Kill(h, "brinevan:wolf");
            Kill(h, "brinevan:wolf");
            TurnIn(h, Trophy);
            Assert.Contains("Could not start brinevan:trophyhunt for Player1: cooldown:1.", h.Execute("/avq quest start " + Trophy));
            GameWorld.SharedClock += 24 * 60 * 1000;   // one game day at 60x
            h.Tick();
            Assert.Contains("Started brinevan:trophyhunt", h.Execute("/avq quest start " + Trophy));
            Assert.Equal(new List<int> { 0, 2 }, Progress(h, Trophy));
        }

        [Fact]
        public void TheForgeIsRefusedUntilItsPredecessorIsDoneAndTheSmithsReputationReached()
        {
            var h = Hosts.Start();
            Assert.Contains("Could not start brinevan:forge for Player1: predecessor.", h.Execute("/avq quest start " + Forge));
            h.Execute("/avq quest start brinevan:wolfhunt");
            h.Execute("/avq quest complete brinevan:wolfhunt");
            SmithReputation(h, 4);
            Assert.Contains("Could not start brinevan:forge for Player1: reputation.", h.Execute("/avq quest start " + Forge));
            SmithReputation(h, 5);
            Assert.Contains("Started brinevan:forge", h.Execute("/avq quest start " + Forge));
        }

        [Fact]
        public void AStageIsTurnedInOnlyWhenMetAndCountsOnlyItsOwnObjectives()
        {
            var h = Hosts.Start();
            StartForge(h);
            h.Execute("smelt brinevan:ashstone 3");
            h.Execute("craft brinevan:ashstone");
            TurnIn(h, Forge);
            Assert.Equal(0, Active(h, Forge).currentStageIndex);
            Assert.Equal(new List<int> { 0, 1 }, Progress(h, Forge));

            h.Execute("craft brinevan:ashsling");
            TurnIn(h, Forge);
            Assert.Equal(new List<int> { 0, 3 }, Progress(h, Forge));
        }
    }
}
