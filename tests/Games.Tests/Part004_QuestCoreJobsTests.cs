/*
 * Drives a hosted server and client through quest jobs with admin commands, spawned kills,
 * crafting, smelting and clicks, then checks the result on both sides. Every helper acts through
 * the Host, and results are read from three places: the text /avq quest check prints, the server
 * QuestSystem's active quests, and the client QuestSystem's synced state. Progress is shown as
 * have/need pairs, one per objective, so [0/2] means none of two counted. Tests that turn in at a
 * giver spawn it first and open its window with interact before clicking, because the accept and
 * complete buttons exist only while that window is shown.
 */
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
        /// <summary>
        /// Both ids are matched verbatim in command output and in button codes such as
        /// accept-brinevan:forge.
        /// </summary>
        const string Trophy = "brinevan:trophyhunt", Forge = "brinevan:forge";

        /// <summary>
        /// The server's quest system; Active and the admin commands act on this copy, not on the
        /// client's synced one.
        /// </summary>
        static QuestSystem ServerQuests(Host h) => h.Sapi.ModLoader.GetModSystem<QuestSystem>();

        /// <summary>
        /// SingleOrDefault gives null when the player lacks the quest and throws if the same id
        /// appears twice among the player's active quests.
        /// </summary>
        static ActiveQuest Active(Host h, string questId) => ServerQuests(h).GetPlayerQuests(h.Player.PlayerUID).SingleOrDefault(a => a.questId == questId);

        /// <summary>
        /// Returns the printed status; tests assert on substrings like 'Active: &lt;id&gt;
        /// [have/need ...]' with one pair per objective in the order check prints them.
        /// </summary>
        static string Check(Host h) => h.Execute("/avq quest check");

        static void Kill(Host h, string code)
        {
            // Spawns the creature at a fixed spot one block from where givers stand and kills it
            // by entity id, so kill objectives see a death of that entity code.
            Hosts.Kill(h, h.Spawn(code, new Vec3d(6, 100, 5)).EntityId);
        }

        /// <summary>
        /// The returned entity id is what interact and TurnIn take.
        /// </summary>
        static long SpawnGiver(Host h) => h.Spawn("brinevan:questgiver", new Vec3d(5, 100, 5)).EntityId;

        /// <summary>The turn-in at the giver: its window's complete button.</summary>
        static string TurnIn(Host h, long giver, string questId)
        {
            // The window must be opened first: the complete button only exists while the giver's
            // dialog is shown, and the click's output carries the stage or completion message.
            h.Execute("interact " + giver);
            return h.Execute("click complete-" + questId);
        }

        /// <summary>A forged turn-in (a cheating client's packet): the giver's window offers no complete button for an unmet stage.</summary>
        static void ForgedTurnIn(Host h, string questId)
        {
            // Sends the completion message straight on the client's channel, skipping the window,
            // so only the server's own stage check can refuse it; Pump lets the packet be handled
            // before the caller looks.
            h.OnClient(() => ((IClientNetworkChannel)h.Capi.Network.GetChannel("brinevan")).SendPacket(new QuestCompletedMessage { questId = questId }));
            h.Pump();
        }

        /// <summary>
        /// Sums token stack sizes over every inventory; the two Distinct calls keep an inventory or
        /// slot reachable twice from being counted twice, and the null-conditional chain skips
        /// empty slots.
        /// </summary>
        static int Tokens(Host h) => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i).Distinct()
            .Where(s => s?.Itemstack?.Collectible?.Code?.ToString() == "brinevan:questtoken").Sum(s => s.StackSize);

        /// <summary>
        /// Asserting on the reply makes a failed set stop the test at this call instead of later as
        /// a refused quest.
        /// </summary>
        static void SmithReputation(Host h, int value) =>
            Assert.Contains($"Reputation 'smith' for Player1:", h.Execute($"/avq rep set Player1 smith {value}"));

        /// <summary>The forge's requirements met (the wolf hunt done, 5 reputation with the smith), then the forge accepted at the giver.</summary>
        static void StartForge(Host h, long giver)
        {
            // Starting and at once completing the wolf hunt by command meets the forge's
            // predecessor without any kills; 5 smith reputation meets the other requirement.
            h.Execute("/avq quest start brinevan:wolfhunt");
            h.Execute("/avq quest complete brinevan:wolfhunt");
            SmithReputation(h, 5);
            h.Execute("interact " + giver);
            Assert.Contains("Quest accepted: Forge", h.Execute("click accept-" + Forge));
        }

        // ---- jobs

        [Fact]
        public void ARandomKillQuestRollsItsTargetOnAcceptAndFiresItsCompletionOnceTheTargetIsKilled()
        {
            var h = Hosts.Start();
            // Accepting rolls the target and stores its code on the player's watched attributes
            // under the key for this quest and slot 0; the test content leaves the wolf as the
            // rolled code.
            h.Execute("/avq quest start " + Trophy);
            Assert.Equal("brinevan:wolf", h.Player.Entity.WatchedAttributes.GetString(RandomKillQuestUtils.SlotCodeKey(Trophy, 0)));
            Assert.Contains("Active: brinevan:trophyhunt [0/2]", Check(h));
            Kill(h, "brinevan:wolf");
            Kill(h, "brinevan:wolf");
            // Read from the client's synced state: the entries are kills had and needed, so {2, 2}
            // shows both kills reached the client too.
            Assert.Equal(new List<int> { 2, 2 }, h.Capi.ModLoader.GetModSystem<QuestSystem>().ClientState.ActiveQuests.Single().progress);
            // Meeting the target swaps the server-side quest's description key to its done
            // variant.
            Assert.Equal("brinevan:trophyhunt-desc-done", Active(h, Trophy).customDescriptionLangKey);
            // No giver offers the trophy hunt: the admin's line turns it in.
            Assert.Contains("Completed brinevan:trophyhunt", h.Execute("/avq quest complete " + Trophy));
            // The completion reward is one token.
            Assert.Equal(1, Tokens(h));
        }

        [Fact]
        public void KillingTheMarkedScarwolfMeetsTheKillActionTargetAndAPlainWolfDoesNotAndARepeatStartsAt0()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:packleader");
            // A plain wolf is not the kill-action target, so the count stays at 0/1.
            Kill(h, "brinevan:wolf");
            Assert.Contains("Active: brinevan:packleader [0/1]", Check(h));
            Kill(h, "brinevan:scarwolf");
            Assert.Contains("Active: brinevan:packleader [1/1]", Check(h));
            // Taken again, the kill counts from 0 (QuestObjectiveCleanupUtil on accept).
            h.Execute("/avq quest complete brinevan:packleader");
            h.Execute("/avq quest start brinevan:packleader");
            Assert.Contains("Active: brinevan:packleader [0/1]", Check(h));
        }

        [Fact]
        public void CraftingThenSmeltingCarriesTheForgeThroughItsStages()
        {
            var h = Hosts.Start();
            long giver = SpawnGiver(h);
            h.Execute("/avq quest start brinevan:wolfhunt");
            h.Execute("/avq quest complete brinevan:wolfhunt");
            SmithReputation(h, 5);
            Assert.Contains("Offered: Forge (brinevan:forge)", h.Execute("interact " + giver));
            Assert.Contains("Quest accepted: Forge", h.Execute("click accept-" + Forge));
            // Crafting the sling meets stage 1's single craft objective, shown as 1/1 in the
            // giver's window.
            h.Execute("craft brinevan:ashsling");
            Assert.Contains("Active: Forge craftitem: 1/1", h.Execute("interact " + giver));
            // A stage that is not the last reports 'stage done' and keeps the quest active, now
            // with the smelting stage's description key.
            Assert.Contains("Forge: stage 1 done", h.Execute("click complete-" + Forge));
            Assert.Equal("brinevan:forge-desc-smelting", Active(h, Forge).customDescriptionLangKey);
            // Two smelts of 2 make 4 against a need of 3, yet the window shows 3/3: counting stops
            // at the need.
            h.Execute("smelt brinevan:ashstone 2");
            h.Execute("smelt brinevan:ashstone 2");
            Assert.Contains("Active: Forge smeltitem: 3/3", h.Execute("interact " + giver));
            Assert.Contains("Quest completed: Forge", h.Execute("click complete-" + Forge));
            Assert.Contains("brinevan:questtoken x5", h.Execute("inv"));
            // After completion the player carries this attribute as the string 'true'.
            Assert.Equal("true", h.Player.Entity.WatchedAttributes.GetString("brinevan:smith"));
        }

        [Fact]
        public void AtSmith4TheGiversWindowListsTheForgeLockedWithTheReputationItNeeds()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:wolfhunt");
            h.Execute("/avq quest complete brinevan:wolfhunt");
            // One below the 5 needed, so the predecessor is met but reputation is not.
            SmithReputation(h, 4);
            h.Execute("interact " + SpawnGiver(h));
            string window = h.Execute("dialog");
            // The locked row names the reputation it needs, no accept button is offered, and no
            // element coded 'none' is shown because the locked forge is listed.
            Assert.Contains("locked-brinevan:forge GuiElementStaticText \"Forge — Needs 5 reputation\"", window);
            Assert.DoesNotContain("accept-" + Forge, window);
            Assert.DoesNotContain("none GuiElementStaticText", window);
        }

        [Fact]
        public void UsingTheBlockAtTheObjectivesCoordinateMeetsTheInteractAtObjective()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:errand");
            h.Execute("place brinevan:brazier-unlit 3 100 3");
            // Three objectives in check's order; placing the block alone counts nothing, only
            // using it at the objective's coordinate turns the last pair to 1/1.
            Assert.Contains("Active: brinevan:errand [0/10 0/1 0/1]", Check(h));
            h.Execute("use 3 100 3");
            Assert.Contains("Active: brinevan:errand [0/10 0/1 1/1]", Check(h));
        }

        [Fact]
        public void ActiveQuestsOutlastARestartAndTheClientGetsThemAsItJoins()
        {
            // A fresh data folder for this run, shared by both hosts so the second start loads
            // what the first saved.
            string data = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            var h = Host.Start(dataPath: data);
            h.Execute("/avq quest start brinevan:wolfhunt");
            Kill(h, "brinevan:wolf");

            // Starting a second host on the same path stands for the restart; the first host is
            // not used again.
            h = Host.Start(dataPath: data);
            // One kill of two survives on the server, and the client, which joined only after the
            // load, holds the same progress.
            Assert.Contains("Active: brinevan:wolfhunt [1/2]", Check(h));
            var synced = h.Capi.ModLoader.GetModSystem<QuestSystem>().ClientState.ActiveQuests.Single();
            Assert.Equal("brinevan:wolfhunt", synced.questId);
            Assert.Equal(new List<int> { 1, 2 }, synced.progress);
        }

        [Fact]
        public void ForgivingAnActiveQuestDropsItAndTheAttributesItsActionsSet()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start " + Trophy);
            // Accepting the trophy hunt runs an action that sets this attribute.
            Assert.Equal("true", h.Player.Entity.WatchedAttributes.GetString("brinevan:trophyhunting"));
            // Forgive reports how many active and completed entries it removed and also clears
            // attributes the quest's actions set.
            Assert.Contains("1 active, 0 completed quest(s) removed", h.Execute("/avq quest forgive " + Trophy));
            Assert.Contains("Active: none", Check(h));
            Assert.False(h.Player.Entity.WatchedAttributes.HasAttribute("brinevan:trophyhunting"));
        }

        [Fact]
        public void GiveItemAttrDropsTheRewardThatDoesNotFitAtThePlayer()
        {
            // A one-off quest loaded as a mod asset whose accept action gives 2 ashstone.
            var h = Part004_EconomyTests.StartWithModAsset("extrashop/config/quests/gift.json",
                "{ \"id\": \"extrashop:gift\", \"onAcceptedActions\": [ { \"id\": \"giveitemattr\", \"args\": [ \"brinevan:ashstone\", \"2\" ] } ] }");
            // Filling every empty slot with a token on the server leaves the reward nowhere to go
            // in the inventory.
            h.OnServer(() =>
            {
                var token = h.Server.GetItem(new AssetLocation("brinevan:questtoken"));
                foreach (var slot in h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i))
                    if (slot.Empty) slot.Itemstack = new ItemStack(token, 1);   // every slot full
            });
            h.Execute("/avq quest start extrashop:gift");
            // One tick lets the dropped item entity appear before the loaded entities are read.
            h.Tick(1);
            Assert.Contains(h.OnServer(() => h.Server.LoadedEntities.Values.OfType<EntityItem>().Select(e => e.Itemstack.Collectible.Code.ToString()).ToList()),
                c => c == "brinevan:ashstone");
        }

        // ---- rules: objective counting, stage gating, cooldowns, requirements

        [Fact]
        public void OnlyTheRolledTargetCountsAndNotBeyondItsNeed()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start " + Trophy);
            // A kill of any code other than the rolled one leaves the count at 0.
            Kill(h, "brinevan:duatguardian");
            Assert.Contains("Active: brinevan:trophyhunt [0/2]", Check(h));
            // Three wolf kills against a need of 2 show 2/2: progress is capped at the need.
            for (int i = 0; i < 3; i++) Kill(h, "brinevan:wolf");
            Assert.Contains("Active: brinevan:trophyhunt [2/2]", Check(h));
        }

        [Fact]
        public void ACompletedTrophyHuntWaitsOutItsCooldownThenStartsWithFreshCounts()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start " + Trophy);
            Kill(h, "brinevan:wolf");
            Kill(h, "brinevan:wolf");
            h.Execute("/avq quest complete " + Trophy);
            // A restart right after completion is refused with the cooldown reason.
            Assert.Contains("Could not start brinevan:trophyhunt for Player1: cooldown:1.", h.Execute("/avq quest start " + Trophy));
            h.Execute("/time add 24");   // one game day on, with the game's time command
            // A game day later the same start succeeds.
            Assert.Contains("Started brinevan:trophyhunt", h.Execute("/avq quest start " + Trophy));
            // Counts begin again at 0 instead of carrying the earlier 2.
            Assert.Contains("Active: brinevan:trophyhunt [0/2]", Check(h));
        }

        [Fact]
        public void TheForgeIsRefusedUntilItsPredecessorIsDoneAndTheSmithsReputationReached()
        {
            var h = Hosts.Start();
            // With neither requirement met the refusal names the predecessor.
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
            long giver = SpawnGiver(h);
            StartForge(h, giver);
            // Smelting belongs to stage 2 and crafted ashstone is not stage 1's target, so neither
            // advances stage 1.
            h.Execute("smelt brinevan:ashstone 3");
            h.Execute("craft brinevan:ashstone");
            // Both the interact output and the element dump are searched, and neither offers a
            // complete button for the unmet stage.
            Assert.DoesNotContain("complete-" + Forge, h.Execute("interact " + giver) + h.Execute("dialog"));
            // Closes the window so the forged packet is tried without it.
            h.Execute("key escape");
            ForgedTurnIn(h, Forge);
            // The server ignored the forged completion: stage 1 stays at 0/1.
            Assert.Contains("Active: brinevan:forge [0/1]", Check(h));

            h.Execute("craft brinevan:ashsling");
            // A real turn-in after crafting the sling advances the stage.
            Assert.Contains("Forge: stage 1 done", TurnIn(h, giver, Forge));
            // Stage 2's objective shows 0/3: the earlier smelt of 3 was not carried into it.
            Assert.Contains("Active: brinevan:forge [0/3]", Check(h));
        }
    }
}
