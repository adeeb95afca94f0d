using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Entity behavior "questgiver": the entity offers the quests listed in its "quests" attribute
    /// (or, by list id, in "questLists"). Interacting with it sends the player a QuestInfoMessage.
    /// </summary>
    public class EntityBehaviorQuestGiver : EntityBehavior
    {
        public List<string> QuestIds { get; private set; } = new List<string>();
        public List<List<string>> QuestLists { get; private set; } = new List<List<string>>();
        public string ShopId { get; private set; }
        /// <summary>Quests the giver always offers, besides its lists.</summary>
        public List<string> AlwaysQuestIds { get; private set; } = new List<string>();
        /// <summary>Encounter whose info tab the giver shows.</summary>
        public string InfoEncounterId { get; private set; }
        /// <summary>Reputation NPC key of the giver.</summary>
        public string ReputationNpcId { get; private set; }

        public EntityBehaviorQuestGiver(Entity entity) : base(entity) { }

        public override string PropertyName() => "questgiver";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            QuestIds = (attributes?["quests"].AsArray(new string[0]) ?? new string[0]).ToList();
            var lists = attributes?["questLists"].AsArray();
            if (lists != null) QuestLists = lists.Select(l => (l.AsArray(new string[0]) ?? new string[0]).ToList()).ToList();
            ShopId = attributes?["shopId"].AsString(null);
            AlwaysQuestIds = (attributes?["alwaysQuests"].AsArray(new string[0]) ?? new string[0]).ToList();
            InfoEncounterId = attributes?["infoEncounterId"].AsString(null);
            ReputationNpcId = attributes?["reputationNpcId"].AsString(null);
        }

        public IEnumerable<string> QuestsOfList(int questListId)
        {
            if (questListId > 0 && questListId <= QuestLists.Count) return QuestLists[questListId - 1];
            return QuestIds;
        }

        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
        {
            if (entity.Api.Side != EnumAppSide.Server || mode != EnumInteractMode.Interact) return;
            if (byEntity is EntityPlayer player)
            {
                SendQuestInfoMessageToClient(entity.Api as ICoreServerAPI, player, false, 0);
                handled = EnumHandling.PreventDefault;
            }
        }

        /// <summary>
        /// The icon over this giver for a player: a quest of this giver ready to turn in, else quests the
        /// player may accept here, else quests of this giver still running, else the giver's shop; with the count.
        /// </summary>
        public (QuestGiverIconType iconType, int count) GetIconStateForPlayer(ICoreServerAPI sapi, IServerPlayer player)
        {
            var qs = QuestSystemCache.Get(sapi);
            if (qs == null || player == null) return (QuestGiverIconType.None, 0);
            var mine = qs.GetPlayerQuests(player.PlayerUID).Where(a => a.questGiverId == entity.EntityId).ToList();
            int ready = mine.Count(a => a.IsCompletable(player));
            if (ready > 0) return (QuestGiverIconType.QuestReady, ready);
            int available = QuestGiverMessageBuilder.Build(sapi, qs, player, entity.EntityId, QuestIds, 0).availableQuestIds.Count;
            if (available > 0) return (QuestGiverIconType.QuestAvailable, available);
            if (mine.Count > 0) return (QuestGiverIconType.QuestActive, mine.Count);
            return ShopId != null ? (QuestGiverIconType.ShopAvailable, 0) : (QuestGiverIconType.None, 0);
        }

        public void SendQuestInfoMessageToClient(ICoreServerAPI sapi, EntityPlayer player, bool silentUpdate, int questListId)
        {
            var serverPlayer = player?.Player as IServerPlayer;
            var qs = QuestSystemCache.Get(sapi);
            if (sapi == null || serverPlayer == null || qs == null) return;
            var message = QuestGiverMessageBuilder.Build(sapi, qs, serverPlayer, entity.EntityId, QuestsOfList(questListId), questListId);
            message.silentUpdate = silentUpdate;
            sapi.Network.GetChannel("brinevan").SendPacket(message, serverPlayer);
        }
    }
}
