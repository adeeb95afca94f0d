/*
 * Drives the pet and mount chat commands and the icon pack's emoji codepoints through a host
 * started with an admin player, checking what the player is told and which entities exist. Start
 * pumps the new host once before any command runs. Run executes one console line and keeps only
 * its chat lines, each without its prefix and joined by newlines, so every assertion compares
 * exactly the player's messages. The tests then read the spawned entities straight from the server
 * world by their owner attribute.
 */
using System.Linq;
using GameHost;
using Vintagestory.GameContent;
using Xunit;

namespace Games.Tests
{
    public class Part001_PetsTests
    {
        static Host Start()
        {
            var h = Hosts.Start("admin");
            h.Pump();
            return h;
        }

        /// <summary>
        /// Substring(7) drops the seven characters of the "[chat] " prefix, and a command that
        /// tells the player nothing gives the empty string.
        /// </summary>
        static string Run(Host h, string line) => string.Join("\n", h.Execute(line).Split('\n').Where(l => l.StartsWith("[chat] ")).Select(l => l.Substring(7)));

        [Fact]
        public void IconsPackAddsItsCodepointsToEmojiMe()
        {
            var h = Start();
            // Before the delayed registration the star is plain text; the pack adds it after 2 s.
            Assert.DoesNotContain("emojis/2605.svg", h.Execute("say a \u2605"));
            h.Tick(45);
            Assert.Contains("[Client Notification] [CyterexIcons] Added 3 custom Unicode codepoints to emojime", h.Output);
            Assert.Contains("Player1: a <icon path=\"emojime:emojis/2605.svg\"></icon>", h.Execute("say a \u2605"));
        }
    

        [Fact]
        public void PetUnlockedIsListedEquippedNamedAndUnequipped()
        {
            var h = Start();
            Assert.Equal("You have no pets yet.", Run(h, "/pet list"));
            Assert.Equal("You have not unlocked that pet.", Run(h, "/pet equip cat"));
            Assert.Equal("You unlocked a new pet: Cat\nPlayer1: unlocked cat", Run(h, "/pet unlock Player1 cat"));
            Assert.Equal("Pet equipped.", Run(h, "/pet equip cat"));
            // Equipping spawns the pet on the server with an owner attribute holding the player's
            // uid, and Single fails if none or more than one carries it.
            var pet = h.Sapi.World.LoadedEntities.Values.Single(e => e.WatchedAttributes.GetString("cyterexpet:owner") == "player1uid");
            Assert.Equal("Pet renamed.", Run(h, "/pet name cat Tom"));
            Assert.Equal("Tom", pet.GetBehavior<EntityBehaviorNameTag>().DisplayName);
            // In a list line the star marks the equipped pet, the quoted text is its given name,
            // the parenthesis its skin and the last number a score that a new pet starts at 50.
            Assert.Equal("*cat \"Tom\" (default) 50", Run(h, "/pet list"));
            Assert.Equal("Pet sent home.", Run(h, "/pet unequip"));
            Assert.Equal("cat \"Tom\" (default) 50", Run(h, "/pet list"));
            // Sending the pet home ends the very entity found at equip time, so the reference kept
            // from then now reads not alive.
            Assert.False(pet.Alive);
        }
    

        [Fact]
        public void MountUnlockedIsSummonedAndSentBackThenComesAgainOnlyAfterItsCooldown()
        {
            var h = Start();
            Assert.Equal("You have no mount in your slot.", Run(h, "/mount summon"));
            Assert.Equal("You unlocked a new mount: Scorpion\nPlayer1: scorpion unlocked", Run(h, "/mount unlock Player1 scorpion"));
            h.Tick(40);
            Assert.Equal("Your mount has arrived.", Run(h, "/mount summon"));
            // The mount has an owner attribute of its own, separate from the pet's, and its entity
            // code carries the species and the sand skin.
            var mount = h.Sapi.World.LoadedEntities.Values.Single(e => e.WatchedAttributes.GetString("cyterexmount:owner") == "player1uid");
            Assert.Equal("zenvonix:mount-scorpion-sand", mount.Code.ToString());
            // Toggles are spaced out: a second summon at once does nothing.
            Assert.Equal("", Run(h, "/mount summon"));
            // It stays by its owner past its keeper's checks (every 5 s), which find the ownership the summon claimed.
            h.Tick(200);
            Assert.Equal("Your mount was sent back.", Run(h, "/mount summon"));
            Assert.False(mount.Alive);
            h.Tick(40);
            // Once sent back, a summon is refused and the time still to wait is shown as minutes
            // and seconds.
            Assert.Equal("Your mount is ready again in 2:58.", Run(h, "/mount summon"));
        }
    }
}
