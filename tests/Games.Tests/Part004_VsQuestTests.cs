/*
 * Runs quests end to end on a started host: a spawned giver offers a quest, its dialog buttons
 * accept and complete it, and wolves killed with Hosts.Kill count toward its objective. Helpers
 * spawn entities, send client packets on the mod's channel and count reward tokens in the player's
 * inventories. Other tests check the /avq quest commands, a forged early turn-in, the
 * once-per-player rule, and objectives for walking, NPC interaction and a timer, whose progress is
 * read from "/avq quest check".
 */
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

        /// <summary>
        /// The same mod system type runs on both sides; these pick the server or client instance.
        /// </summary>
        static QuestSystem ServerQuests(Host h) => h.Sapi.ModLoader.GetModSystem<QuestSystem>();
        static QuestSystem ClientQuests(Host h) => h.Capi.ModLoader.GetModSystem<QuestSystem>();

        /// <summary>
        /// Returns the new entity's id, which the "interact" host line takes.
        /// </summary>
        static long SpawnGiver(Host h) => h.Spawn("brinevan:questgiver", new Vintagestory.API.MathTools.Vec3d(5, 100, 5)).EntityId;

        static void ClientSends<T>(Host h, T message)
        {
            // Sends on the mod's "brinevan" channel as the client would, and Pump delivers it to
            // the server before the helper returns.
            h.OnClient(() => ((Vintagestory.API.Client.IClientNetworkChannel)h.Capi.Network.GetChannel("brinevan")).SendPacket(message));
            h.Pump();
        }

        static void KillWolf(Host h)
        {
            // The wolf is spawned beside the giver and killed at once, so each call adds one kill.
            Hosts.Kill(h, h.Spawn("brinevan:wolf", new Vintagestory.API.MathTools.Vec3d(6, 100, 5)).EntityId);
        }

        /// <summary>
        /// Distinct drops inventories and slots reached more than once, so no stack is counted
        /// twice; the null-safe chain skips empty slots.
        /// </summary>
        static int Tokens(Host h) => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i).Distinct()
            .Where(s => s?.Itemstack?.Collectible?.Code?.ToString() == "brinevan:questtoken").Sum(s => s.StackSize);

        [Fact]
        public void TalkingToTheGiverOffersItsQuestAcceptingInItsDialogStartsItAndTurningInThereCompletesIt()
        {
            var h = Hosts.Start();
            long giver = SpawnGiver(h);
            string offered = h.Execute("interact " + giver);
            Assert.Contains("Offered: Wolf hunt (brinevan:wolfhunt)", offered);
            Assert.Contains("[dialog opened] QuestSelectGui", offered);
            string accepted = h.Execute("click accept-" + Quest);
            Assert.Contains("Quest accepted: Wolf hunt", accepted);
            Assert.Contains("[dialog closed] QuestSelectGui", accepted);
            // The quest's onAccepted actions ran: its description is the hunting one.
            Assert.Equal("brinevan:wolfhunt-desc-hunting", ServerQuests(h).GetPlayerQuests(h.Player.PlayerUID).Single().customDescriptionLangKey);

            KillWolf(h);
            KillWolf(h);
            // Two kills meet the objective, so the giver's dialog now offers the complete button.
            Assert.Contains("complete-" + Quest, h.Execute("interact " + giver) + h.Execute("dialog"));
            Assert.Contains("Quest completed: Wolf hunt", h.Execute("click complete-" + Quest));
            // The three reward tokens land in slot 0.
            Assert.Contains("0: brinevan:questtoken x3", h.Execute("inv"));
            Assert.Contains("Active: none", h.Execute("/avq quest check"));
        }

        [Fact]
        public void AvqQuestCommandsAnswer()
        {
            var h = Hosts.Start();
            Assert.Matches(@"\d+ quest\(s\): brinevan:errand, .*brinevan:wolfhunt", h.Execute("/avq quest list"));
            Assert.Contains("/avq quest start <questId> <playerName>", h.Execute("/avq help"));
            // An unknown quest id is refused with the reason "unknown".
            Assert.Contains("Could not start brinevan:nosuchquest for Player1: unknown.", h.Execute("/avq quest start brinevan:nosuchquest"));
            Assert.Contains("Started brinevan:wolfhunt for Player1.", h.Execute("/avq quest start " + Quest));
            // The bracket shows each objective's progress, here 0 of 2 kills.
            Assert.Contains("Active: brinevan:wolfhunt [0/2]", h.Execute("/avq quest check"));
            Assert.Contains("Completed brinevan:wolfhunt for Player1.", h.Execute("/avq quest complete " + Quest));
            Assert.Contains("Completed: brinevan:wolfhunt", h.Execute("/avq quest check"));
        }

        /// <summary>The giver's window shows no complete button before the wolves are dead: only a forged turn-in (a cheating
        /// client's packet) asks early, and the server refuses it.</summary>
        [Fact]
        public void AForgedTurnInBeforeTheObjectivesAreMetIsRefused()
        {
            var h = Hosts.Start();
            long giver = SpawnGiver(h);
            h.Execute("interact " + giver);
            h.Execute("click accept-" + Quest);
            KillWolf(h);
            // After one of two kills the dialog offers no complete button.
            Assert.DoesNotContain("complete-" + Quest, h.Execute("interact " + giver) + h.Execute("dialog"));
            ClientSends(h, new QuestCompletedMessage { questId = Quest, questGiverId = giver });
            // The forged packet changes nothing: the quest stays active at 1/2.
            Assert.Contains("Active: brinevan:wolfhunt [1/2]", h.Execute("/avq quest check"));
            // No reward tokens were handed out.
            Assert.Equal(0, Tokens(h));
        }

        [Fact]
        public void APerPlayerQuestIsOfferedOnceUntilForgiven()
        {
            var h = Hosts.Start();
            long giver = SpawnGiver(h);
            h.Execute("/avq quest start " + Quest);
            // A second start while the quest is active is refused.
            Assert.Contains("active", h.Execute("/avq quest start " + Quest));
            h.Execute("/avq quest complete " + Quest);
            Assert.Contains("Could not start brinevan:wolfhunt for Player1: done.", h.Execute("/avq quest start " + Quest));
            // A done per-player quest is no longer offered by the giver.
            Assert.Contains("No quests for you here.", h.Execute("interact " + giver));
            h.Execute("/avq quest forgive notes");
            // After the forgive command the giver offers the quest again.
            Assert.Contains("Offered: Wolf hunt", h.Execute("interact " + giver));
        }

        [Fact]
        public void ALoadedMultiblockPartTakesPlacedPriorityThroughThePatch()
        {
            var h = Hosts.Start();
            // The flag is read from the loaded block on the server thread.
            Assert.True(h.OnServer(() => h.Server.GetBlock(new AssetLocation("game:multiblock-monolithic-p1-0-0")).PlacedPriorityInteract));
        }

        [Fact]
        public void AvqActionItemsListsTheConfiguredActionItems()
        {
            var h = Hosts.Start();
            Assert.Contains("brinevan:wardentoken - Warden's token", h.Execute("/avq actionitems"));
        }

        // ---- action objectives: walk distance, interact with an NPC, timer

        static string Check(Host h) => h.Execute("/avq quest check");

        static void MarkInteraction(Host h, string questId, string objectiveId)
        {
            // Runs the markentityinteraction action directly with a message carrying the quest id;
            // the args are the quest, the NPC's entity code and the objective id.
            h.OnServer(() => ServerQuests(h).RunActions(h.Sapi, h.Player, new QuestAcceptedMessage { questId = questId },
                new[] { new ActionWithArgs { id = "markentityinteraction", args = new[] { questId, "brinevan:questgiver", objectiveId } } }));
            h.Pump();
        }

        [Fact]
        public void WalkingCountsTowardsTheWalkDistanceObjective()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:errand");
            // The quest is ticked before moving so the walk is measured from a settled position.
            h.Tick(21);
            // A 6-block move counts 6 toward the walk objective.
            h.Execute("/tp 512006 110 512000");
            h.Tick(20);
            Assert.Contains("Active: brinevan:errand [6/10 0/1 0/1]", Check(h));
            // A move longer than 30 blocks between two checks is a teleport and does not count.
            h.Execute("/tp 512206 110 512000");
            h.Tick(20);
            Assert.Contains("Active: brinevan:errand [6/10 0/1 0/1]", Check(h));
            // Five more blocks would make 11, but progress stops at the objective's 10.
            h.Execute("/tp 512211 110 512000");
            h.Tick(20);
            Assert.Contains("Active: brinevan:errand [10/10 0/1 0/1]", Check(h));
        }

        /// <summary>No host line runs an NPC dialogue's triggers (README: "Not reached"), so the test runs the
        /// markentityinteraction action as a dialogue trigger would.</summary>
        [Fact]
        public void MarkingTheNpcInteractionCompletesTheObjectiveAndRunsItsCompletionOnce()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:errand");
            MarkInteraction(h, "brinevan:errand", "report");
            // Only the interaction objective moves, to 1/1.
            Assert.Contains("Active: brinevan:errand [0/10 1/1 0/1]", Check(h));
            var aq = ServerQuests(h).GetPlayerQuests(h.Player.PlayerUID).Single();
            // The objective's completion actions set this description key.
            Assert.Equal("brinevan:errand-desc-reported", aq.customDescriptionLangKey);
            // Clearing the key shows whether a second mark runs the completion actions again.
            aq.customDescriptionLangKey = null;
            MarkInteraction(h, "brinevan:errand", "report");
            // The key stays null, so the completion ran only once.
            Assert.Null(aq.customDescriptionLangKey);
        }

        [Fact]
        public void TheTimerRunsOutAndGatesTheStagesOtherObjectivesUntilThen()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:vigil");
            // The interaction is marked while the timer is still running, and the check shows it
            // is not counted.
            MarkInteraction(h, "brinevan:vigil", "relieved");
            Assert.Contains("Active: brinevan:vigil [0/5 0/1]", Check(h));
            h.Execute("tick 60");
            // The timer's start is on the world's calendar, which goes on over a restart on the same data folder (and the server's first second).
            h = Host.Start(dataPath: h.Sapi.DataBasePath);
            Assert.Contains("Active: brinevan:vigil [4/5 0/1]", Check(h));
            // These ticks run the timer to its end.
            h.Execute("tick 41");
            Assert.Contains("Active: brinevan:vigil [5/5 0/1]", Check(h));
            // With the timer done, the same interaction now counts.
            MarkInteraction(h, "brinevan:vigil", "relieved");
            Assert.Contains("Active: brinevan:vigil [5/5 1/1]", Check(h));
        }
    }
}
