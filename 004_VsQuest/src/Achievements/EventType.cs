/*
 * Defines the string keys for achievement event types as compile-time constants, all lowercase.
 * Several values differ from their field names, so anything that stores or compares these keys
 * sees the string on the right, not the C# name.
 */
using ArcanumLib.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using ArcanumLib.Events;
using ArcanumLib.Events.Payloads;
using VsQuest.Events;
using System.Text;

namespace VsQuest.Achievements
{
    public static class EventType
    {
        public const string Kill = "kill";
        /// <summary>
        /// QuestComplete holds just "quest", not "questcomplete".
        /// </summary>
        public const string QuestComplete = "quest";
        public const string Collect = "collect";
        public const string Craft = "craft";
        public const string Explore = "explore";
        public const string BlockBreak = "blockbreak";
        public const string BlockPlace = "blockplace";
        public const string Death = "death";
        public const string Travel = "travel";
        public const string Login = "login";
        public const string Trade = "trade";
        public const string Harvest = "harvest";
        public const string Tame = "tame";
        /// <summary>
        /// EncounterKill's value is "trialkill", so the word "encounter" does not appear in this
        /// key.
        /// </summary>
        public const string EncounterKill = "trialkill";
        public const string BossKill = "bosskill";
        /// <summary>
        /// BossKill, BossKillGroup and BossAura are three separate strings, and none of them equals
        /// another.
        /// </summary>
        public const string BossKillGroup = "bosskillgroup";
        public const string BossAura = "bossaura";
        public const string Reroll = "reroll";
        public const string Repair = "repair";
        public const string Playtime = "playtime";
        /// <summary>
        /// PvPKill and PvPDeath are separate strings from Kill and Death.
        /// </summary>
        public const string PvPKill = "pvpkill";
        public const string PvPDeath = "pvpdeath";
        public const string Eat = "eat";
        public const string Drink = "drink";
        public const string Sleep = "sleep";
        public const string Mount = "mount";
        public const string Interact = "interact";
        public const string Transmog = "transmog";
        public const string LeaderRank = "leaderrank";
        public const string Duel = "duel";
        public const string Reputation = "reputation";
        public const string Rune = "rune";
        public const string RuneLevel = "runelevel";
        /// <summary>
        /// EncounterComplete is "encounter", a different key from EncounterKill's "trialkill".
        /// </summary>
        public const string EncounterComplete = "encounter";
        public const string Bounty = "bounty";
        /// <summary>
        /// BountyPost and BountyFulfilled start with "bounty" but are whole keys of their own, not
        /// suffixes added to Bounty.
        /// </summary>
        public const string BountyPost = "bountypost";
        public const string BountyFulfilled = "bountyfulfilled";
        public const string PetUnlock = "petunlock";
        public const string PetFeed = "petfeed";
        public const string PetPet = "petpet";
        public const string PetFriendship = "petfriendship";
    }
}
