using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using VsQuest;
using Xunit;

namespace Games.Tests
{
    public class Part004_VsQuestTests
    {
        const string Quest = "brinevan:wolfhunt";

        static QuestSystem ServerQuests(Host h) => h.Sapi.ModLoader.GetModSystem<QuestSystem>();
        static QuestSystem ClientQuests(Host h) => h.Capi.ModLoader.GetModSystem<QuestSystem>();

        static long SpawnGiver(Host h) => h.Spawn("brinevan:questgiver", new Vintagestory.API.MathTools.Vec3d(5, 100, 5)).EntityId;

        static void ClientSends<T>(Host h, T message)
        {
            h.OnClient(() => ((Vintagestory.API.Client.IClientNetworkChannel)h.Capi.Network.GetChannel("brinevan")).SendPacket(message));
            h.Pump();
        }

        static void KillWolf(Host h)
        {
            Hosts.Kill(h, h.Spawn("brinevan:wolf", new Vintagestory.API.MathTools.Vec3d(6, 100, 5)).EntityId);
        }

        static int Tokens(Host h) => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i).Distinct()
            .Where(s => s?.Itemstack?.Collectible?.Code?.ToString() == "brinevan:questtoken").Sum(s => s.StackSize);

        [Fact]
        public void TalkingToTheGiverOffersItsQuest()
        {
            var h = Hosts.Start();
            long giver = SpawnGiver(h);
            string said = h.Execute("interact " + giver);
            Assert.Contains("Offered: Wolf hunt (brinevan:wolfhunt)", said);
            Assert.Equal(new[] { Quest }, ClientQuests(h).ClientState.LastOffer.availableQuestIds);
        }

        [Fact]
        public void AcceptingInTheGiversDialogStartsTheQuestAndTurningInThereCompletesIt()
        {
            var h = Hosts.Start();
            long giver = SpawnGiver(h);
            Assert.Contains("[dialog opened] QuestSelectGui", h.Execute("interact " + giver));
            string accepted = h.Execute("click accept-" + Quest);
            Assert.Contains("Quest accepted: Wolf hunt", accepted);
            Assert.Contains("[dialog closed] QuestSelectGui", accepted);

            KillWolf(h);
            KillWolf(h);
            Assert.Contains("complete-" + Quest, h.Execute("interact " + giver) + h.Execute("dialog"));
            Assert.Contains("Quest completed: Wolf hunt", h.Execute("click complete-" + Quest));
            Assert.Contains("0: brinevan:questtoken x3", h.Execute("inv"));
            Assert.Empty(ServerQuests(h).GetPlayerQuests(h.Player.PlayerUID));
        }

        [Fact]
        public void AvqQuestCommandsAnswer()
        {
            var h = Hosts.Start();
            Assert.Matches(@"\d+ quest\(s\): brinevan:errand, .*brinevan:wolfhunt", h.Execute("/avq quest list"));
            Assert.Contains("/avq quest start <questId> <playerName>", h.Execute("/avq help"));
            Assert.Contains("Started brinevan:wolfhunt for Player1.", h.Execute("/avq quest start " + Quest));
            Assert.Contains("Active: brinevan:wolfhunt [0/2]", h.Execute("/avq quest check"));
            Assert.Contains("Completed brinevan:wolfhunt for Player1.", h.Execute("/avq quest complete " + Quest));
            Assert.Contains("Completed: brinevan:wolfhunt", h.Execute("/avq quest check"));
        }

        [Fact]
        public void ActiveQuestsAreSavedAndLoadedWithTheirProgress()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start " + Quest);
            KillWolf(h);
            var qs = ServerQuests(h);
            var cache = (Dictionary<string, List<ActiveQuest>>)typeof(QuestSystem).GetField("playerQuests", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(qs);
            cache.Clear();
            var loaded = qs.GetPlayerQuests(h.Player.PlayerUID).Single();
            Assert.Equal(Quest, loaded.questId);
            Assert.Equal(new List<int> { 1 }, loaded.killTrackers);
        }

        [Fact]
        public void TurningInBeforeTheObjectivesAreMetIsRefused()
        {
            var h = Hosts.Start();
            long giver = SpawnGiver(h);
            ClientSends(h, new QuestAcceptedMessage { questId = Quest, questGiverId = giver });
            KillWolf(h);
            ClientSends(h, new QuestCompletedMessage { questId = Quest, questGiverId = giver });
            Assert.Single(ServerQuests(h).GetPlayerQuests(h.Player.PlayerUID));
            Assert.Equal(0, Tokens(h));
        }

        [Fact]
        public void APerPlayerQuestIsOfferedOnceUntilForgiven()
        {
            var h = Hosts.Start();
            long giver = SpawnGiver(h);
            h.Execute("/avq quest start " + Quest);
            Assert.Contains("active", h.Execute("/avq quest start " + Quest));
            h.Execute("/avq quest complete " + Quest);
            Assert.Contains("Could not start brinevan:wolfhunt for Player1: done.", h.Execute("/avq quest start " + Quest));
            Assert.Contains("No quests for you here.", h.Execute("interact " + giver));
            h.Execute("/avq quest forgive notes");
            Assert.Contains("Offered: Wolf hunt", h.Execute("interact " + giver));
        }

        [Fact]
        public void AcceptingRunsTheQuestsOnAcceptedActions()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start " + Quest);
            Assert.Equal("brinevan:wolfhunt-desc-hunting", ServerQuests(h).GetPlayerQuests(h.Player.PlayerUID).Single().customDescriptionLangKey);
        }

        [Fact]
        public void ALoadedMultiblockPartTakesPlacedPriorityThroughThePatch()
        {
            var h = Hosts.Start();
            var part = new Vintagestory.GameContent.BlockMultiblock { Code = new AssetLocation("game:multiblock-monolithic-p1-0-0") };
            part.OnLoaded(h.Sapi);
            Assert.True(part.PlacedPriorityInteract);
        }

        [Fact]
        public void AvqActionItemsListsTheConfiguredActionItems()
        {
            var h = Hosts.Start();
            Assert.Contains("brinevan:wardentoken - Warden's token", h.Execute("/avq actionitems"));
        }

        [Fact]
        public void AnUnknownQuestCannotBeStarted()
        {
            var h = Hosts.Start();
            Assert.Contains("Could not start brinevan:nosuchquest for Player1: unknown.", h.Execute("/avq quest start brinevan:nosuchquest"));
        }

        // ---- action objectives: walk distance, interact with an NPC, timer

        static List<int> ServerProgress(Host h, string questId) => h.OnServer(() =>
            ServerQuests(h).GetPlayerQuests(h.Player.PlayerUID).Single(a => a.questId == questId).GetProgress(h.Player));

        static void MarkInteraction(Host h, string questId, string objectiveId)
        {
            h.OnServer(() => ServerQuests(h).RunActions(h.Sapi, h.Player, new QuestAcceptedMessage { questId = questId },
                new[] { new ActionWithArgs { id = "markentityinteraction", args = new[] { questId, "brinevan:questgiver", objectiveId } } }));
            h.Pump();
        }

        [Fact]
        public void WalkingCountsTowardsTheWalkDistanceObjective()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:errand");
            h.Tick(21);
            h.OnServer(() => h.Player.Entity.Pos.X += 6);
            h.Tick(20);
            h.OnServer(() => h.Player.Entity.Pos.X += 200);
            h.Tick(20);
            Assert.Equal(new List<int> { 6, 10 }, ServerProgress(h, "brinevan:errand").Take(2).ToList());
        }

        [Fact]
        public void MarkingTheNpcInteractionCompletesTheObjectiveAndRunsItsCompletionOnce()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:errand");
            MarkInteraction(h, "brinevan:errand", "report");
            var aq = ServerQuests(h).GetPlayerQuests(h.Player.PlayerUID).Single();
            Assert.Equal(new List<int> { 1, 1 }, ServerProgress(h, "brinevan:errand").Skip(2).Take(2).ToList());
            Assert.Equal("brinevan:errand-desc-reported", aq.customDescriptionLangKey);
            aq.customDescriptionLangKey = null;
            MarkInteraction(h, "brinevan:errand", "report");
            Assert.Null(aq.customDescriptionLangKey);
        }

        [Fact]
        public void TheTimerRunsOutAndGatesTheStagesOtherObjectivesUntilThen()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:vigil");
            Assert.Equal(new List<int> { 0, 5 }, ServerProgress(h, "brinevan:vigil").Take(2).ToList());
            MarkInteraction(h, "brinevan:vigil", "relieved");
            Assert.Equal(new List<int> { 0, 1 }, ServerProgress(h, "brinevan:vigil").Skip(2).ToList());
            h.Tick(5 * 20 + 1);
            Assert.Equal(new List<int> { 5, 5 }, ServerProgress(h, "brinevan:vigil").Take(2).ToList());
            MarkInteraction(h, "brinevan:vigil", "relieved");
            Assert.True(h.OnServer(() => ServerQuests(h).GetPlayerQuests(h.Player.PlayerUID).Single().IsCompletable(h.Player)));
        }
    }
}
