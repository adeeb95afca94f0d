// Stand-in of the maker's type CyterexServerMods.Modules.Chat.PoliticalChat.PoliticalApi: who takes part in political (PvP) play,
// kept as the political module's data in the save game; the political chat group has a fixed id, and its members are the participants.
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace CyterexServerMods.Modules.Chat.PoliticalChat
{
    public static class PoliticalApi
    {
        private static readonly HashSet<string> participants = new HashSet<string>();
        private static readonly HashSet<string> political = new HashSet<string>();
        private static readonly HashSet<string> permanentSet = new HashSet<string>();
        private static PoliticalChatSystem chatSystem;
        private static ICoreServerAPI api;
        private const string SaveKey = "cyterex-political";

        public static bool IsInitialized => chatSystem != null;

        /// <summary>Starts on a world: the political chat group is one of the server's groups; the sets are loaded with the save game and stored when the world is saved.</summary>
        public static void Initialize(PoliticalChatSystem system, ICoreServerAPI sapi)
        {
            lock (participants) { participants.Clear(); political.Clear(); permanentSet.Clear(); }
            chatSystem = system;
            api = sapi;
            sapi.Groups.PlayerGroupsById[GetPoliticalGroupId()] = new PlayerGroup { Uid = GetPoliticalGroupId(), Name = "Politics" };
            var sets = new[] { participants, political, permanentSet };
            sapi.Event.SaveGameLoaded += () =>
            {
                byte[] data = sapi.WorldManager.SaveGame.GetData(SaveKey);
                if (data == null) return;
                var saved = JsonConvert.DeserializeObject<string[][]>(System.Text.Encoding.UTF8.GetString(data));
                lock (participants) for (int i = 0; i < sets.Length; i++) sets[i].UnionWith(saved[i]);
            };
            sapi.Event.GameWorldSave += () =>
            {
                lock (participants) sapi.WorldManager.SaveGame.StoreData(SaveKey, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sets)));
            };
        }

        public static PoliticalChatSystem GetChatSystem() => chatSystem;
        public static int GetPoliticalGroupId() => 1001;

        public static bool IsPoliticalParticipant(string uid) { lock (participants) return participants.Contains(uid); }
        public static bool IsPoliticalParticipantPermanent(string uid) { lock (participants) return permanentSet.Contains(uid); }
        public static bool IsPlayerPolitical(string uid) { lock (participants) return political.Contains(uid); }
        public static void AddParticipant(string uid) { lock (participants) participants.Add(uid); SetChatMember(uid, true); }
        public static void RemoveParticipant(string uid) { lock (participants) { participants.Remove(uid); permanentSet.Remove(uid); } SetChatMember(uid, false); }

        /// <summary>The player joins or leaves the political chat group; an online player's client is sent his groups.</summary>
        private static void SetChatMember(string uid, bool member)
        {
            var memberships = api.PlayerData.GetPlayerDataByUid(uid).PlayerGroupMemberships;
            if (member) memberships[GetPoliticalGroupId()] = new PlayerGroupMembership { GroupUid = GetPoliticalGroupId(), GroupName = api.Groups.PlayerGroupsById[GetPoliticalGroupId()].Name, Level = EnumPlayerGroupMemberShip.Member };
            else memberships.Remove(GetPoliticalGroupId());
            (api.World.PlayerByUid(uid) as IServerPlayer)?.BroadcastPlayerData();
        }

        public static void SetPlayerPolitical(string uid, bool status, bool permanent = false)
        {
            lock (participants)
            {
                if (status) political.Add(uid); else political.Remove(uid);
                if (status && permanent) permanentSet.Add(uid); else if (!status) permanentSet.Remove(uid);
            }
        }

        public static bool AdminSetOfflinePlayerPoliticalStatus(string uid, string playerName, bool status, bool permanentFlag)
        {
            if (string.IsNullOrEmpty(uid)) return false;
            SetPlayerPolitical(uid, status, permanentFlag);
            if (status) AddParticipant(uid); else RemoveParticipant(uid);
            return true;
        }
    }
}
