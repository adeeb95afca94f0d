/*
 * Checks client screens by driving a hosted server and client through held-item use, server
 * packets, and clicks at screen positions or element codes. Dialog state is read two ways: from
 * the '[dialog opened]' and '[dialog closed]' lines the host prints, and by fetching the opened
 * dialog on the client thread and inspecting its elements. Private members (_currentCards,
 * BuildOverviewCards) are reached by reflection, so renaming them breaks these tests.
 */
using System.Linq;
using ArcanumLib.Gui.Controls;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest;
using VsQuest.Gui.PlayerProfile;
using VsQuest.Gui.Theme;
using Xunit;

namespace Games.Tests
{
    /// <summary>004_VsQuest screens joined last: the pocket rift's charge HUD, commands the server asks the client to run,
    /// the altar's mode and difficulty selectors, the quest card list, overview widgets of other parts.</summary>
    public class Part004_ScreenJobsTests
    {
        /// <summary>
        /// Runs on the client thread because the opened dialog list belongs to the client; gives
        /// null when no dialog of that type is open.
        /// </summary>
        static T Open<T>(Host h) where T : GuiDialog => h.OnClient(() => h.Capi.Gui.OpenedGuis.OfType<T>().FirstOrDefault());

        /// <summary>What the game calls while the player holds right click on the item in the first bag slot, for the given seconds.</summary>
        static void ChargeFromBagSlot(Host h, float seconds)
        {
            // The client's and the server's copies of the same first backpack slot, driven in step
            // below.
            var cslot = h.ClientPlayer.InventoryManagerNative.Backpack[0];
            var sslot = h.Player.InventoryManagerNative.Backpack[0];
            // One handling value is passed by ref to both starts, so the server's start receives
            // whatever the client's start left in it.
            var handling = EnumHandHandling.NotHandled;
            h.OnClient(() => cslot.Itemstack.Collectible.OnHeldInteractStart(cslot, h.ClientPlayer.Entity, null, null, true, ref handling));
            h.OnServer(() => sslot.Itemstack.Collectible.OnHeldInteractStart(sslot, h.Player.Entity, null, null, true, ref handling));
            float used = 0;
            // Each pass advances one host tick and adds its length in seconds, so the loop runs
            // about seconds * 1000 / TickMs times.
            while (used < seconds)
            {
                h.Tick(); used += Host.TickMs / 1000f;
                bool c = h.OnClient(() => cslot.Itemstack.Collectible.OnHeldInteractStep(used, cslot, h.ClientPlayer.Entity, null, null));
                bool s = h.OnServer(() => sslot.Itemstack.Collectible.OnHeldInteractStep(used, sslot, h.Player.Entity, null, null));
                // Stops early once neither side wants to keep going; the stop calls below still
                // run with the time reached.
                if (!c && !s) break;
            }
            h.OnClient(() => cslot.Itemstack.Collectible.OnHeldInteractStop(used, cslot, h.ClientPlayer.Entity, null, null));
            h.OnServer(() => sslot.Itemstack.Collectible.OnHeldInteractStop(used, sslot, h.Player.Entity, null, null));
            // Pump delivers what the stops sent before the caller reads output.
            h.Pump();
        }

        [Fact]
        public void PocketRiftChargedInABagSlotShowsItsChargeHudAndOpensTheRiftWhenFull()
        {
            var h = Hosts.Start();
            // From the hotbar the rift refuses to charge.
            h.Execute("hold brinevan:pocketrift");
            // Used from the hotbar the item reports an error and no HUD opens.
            string refused = h.Execute("use 20 100 20 1");
            Assert.Contains("[error pocketrift] Charge the pocket rift in a bag slot.", refused);
            Assert.DoesNotContain("PocketRiftHud", refused);

            // Into the first bag slot (the backpack's slot 0).
            h.Execute("inv backpack");
            Assert.Contains("backpack-player1uid 0: brinevan:pocketrift x1", h.Execute("put 0"));
            int start = h.Output.Count;
            h.Execute("tick 1");   // the client's copy of the bag follows
            // Three seconds shows the charge HUD and closes it on release, but falls short of
            // opening the rift.
            ChargeFromBagSlot(h, 3);
            string released = h.OutputSince(start);
            Assert.Contains("[dialog opened] PocketRiftHud", released);
            Assert.Contains("[dialog closed] PocketRiftHud", released);
            Assert.DoesNotContain("PocketRiftDialog", released);

            start = h.Output.Count;
            // Ten seconds reaches full charge; the extra tick lets the dialog opened on release
            // show in the output.
            ChargeFromBagSlot(h, 10);
            h.Execute("tick 1");
            Assert.Contains("[dialog opened] PocketRiftDialog", h.OutputSince(start));
        }

        [Fact]
        public void TheServerAsksTheClientToRunAClientCommandOrToSayAServerCommand()
        {
            var h = Hosts.Start();
            // Sends the request on the quest channel to this player only.
            void Ask(string command) => h.OnServer(() => ((IServerNetworkChannel)h.Sapi.Network.GetChannel(VsQuestNetworkRegistry.QuestChannel))
                .SendPacket(new ExecutePlayerCommandMessage { Command = command }, h.Player));
            // A command starting with '.' is run by the client, and its output appears on the next
            // tick.
            Ask(".encdiag");
            Assert.Contains("Entities within 60m", h.Execute("tick 1"));
            // A '/' command is sent back to the server, so the reputation change shows on the next
            // tick.
            Ask("/avq rep add Player1 trader 5");
            Assert.Contains("Reputation 'trader' for Player1: 0 -> 5 (+5)", h.Execute("tick 1"));
        }

        [Fact]
        public void TheAltarsModeAndDifficultySelectorsChooseWhatItsStartButtonStarts()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:encountercontrol-twin 512004 110 512004");
            h.Execute("use 512004 110 512004");
            h.Execute("tick 2");
            // The click at a screen position picks a mode, which the title bar then shows as
            // wolfgauntlet.
            h.Execute("click 290 229");
            Assert.Contains("GuiElementDialogTitleBar \"wolfgauntlet\"", h.Execute("dialog"));
            var difficulties = h.OnClient(() => (GuiElementDifficultySelector)Open<EncounterAltarGui>(h).SingleComposer.GetElement("difficultySelector"));
            // Normal is preselected; the next click on the selector switches it to hard.
            Assert.Equal("normal", difficulties.SelectedId);
            h.Execute("click 275 382");
            Assert.Equal("hard", difficulties.SelectedId);

            h.Execute("click startBtn");
            h.Execute("tick 10");
            Assert.Contains("Status: Active", h.Execute("/avq encounter status wolfgauntlet"));
            // The runner for the chosen mode takes the selected difficulty while the altar's other
            // mode stays idle.
            Assert.Equal("hard", h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>().GetRunner("wolfgauntlet").State.difficultyId);
            Assert.Contains("'wolftrial': Idle", h.Execute("/avq encounter status wolftrial"));
        }

        [Fact]
        public void ClickingACardOfTheQuestCardListSelectsItsContractOnTheBountyBoard()
        {
            var h = Hosts.Start();
            h.Execute("tick 25");
            h.Execute("place zenvonix:bountyboard 5 100 5");
            h.Execute("use 5 100 5");
            h.Execute("tick 2");
            var board = Open<zenvonix.Modules.Bounty.BountyBoardGui>(h);
            // Fetches the element afresh on the client thread each call, so the second read sees
            // the selection after the click.
            GuiElementQuestCardList List() => h.OnClient(() => (GuiElementQuestCardList)board.SingleComposer.GetElement("cardList"));
            var list = List();
            // Before any click the first card is selected.
            string first = list.SelectedCardId;
            // The board lists its contracts four a row: a click in the second column picks the second card.
            h.Execute("click 260 190");
            // Reads the board's private card list by reflection to compare ids in display order.
            var cards = (System.Collections.Generic.List<QuestCardData>)typeof(zenvonix.Modules.Bounty.BountyBoardGui)
                .GetField("_currentCards", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(board);
            Assert.Equal(cards[0].Id, first);
            Assert.Equal(cards[1].Id, List().SelectedCardId);
        }

        [Fact]
        public void WidgetsOtherPartsRegisterShowOnTheProfileOverviewInPlaceOfTheCardTheyReplace()
        {
            var h = Hosts.Start();
            // 001's karma widget replaces the pvp card and leads to its karma tab.
            h.Execute("/profile");
            h.Execute("tick 2");
            var gui = Open<PlayerProfileGui>(h);
            // Calls the private builder by reflection on the client thread and turns each card's
            // Label, Value and TargetTab fields into a tuple.
            var cards = h.OnClient(() => ((System.Collections.IEnumerable)typeof(PlayerProfileGui)
                .GetMethod("BuildOverviewCards", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(gui, null))
                .Cast<object>().Select(c => ((string)Field(c, "Label"), (string)Field(c, "Value"), (int)Field(c, "TargetTab"))).ToList());
            // The karma card with value 0 leads to tab 9; the pvp card is gone while the bosses
            // card stays.
            Assert.Contains(("Karma", "0", 9), cards);
            Assert.DoesNotContain(cards, c => c.Item1 == LocalizationUtils.GetSafe("brinevan:profile-overview-pvp"));
            Assert.Contains(cards, c => c.Item1 == LocalizationUtils.GetSafe("brinevan:profile-overview-bosses"));
        }

        /// <summary>
        /// Public instance fields only: GetField without binding flags returns null for a private
        /// field, and GetValue on that null then throws.
        /// </summary>
        static object Field(object o, string name) => o.GetType().GetField(name).GetValue(o);
    }
}
