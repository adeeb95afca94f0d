using System;
using System.Collections.Generic;
using System.Linq;
using VsQuest.Services;
using ArcanumLib.Assets;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using VsQuest.Systems.Reputation;

namespace VsQuest
{
    /// <summary>
    /// One reputation track (an NPC or a faction) with its ranks. Loaded from config/reputation.
    /// </summary>
    public class ReputationDefinition
    {
        public string id;
        public string nameKey;
        /// <summary>Ranks in any order; each applies from its <see cref="ReputationRank.min"/> upwards.</summary>
        public List<ReputationRank> ranks = new List<ReputationRank>();
    }

    public class ReputationRank
    {
        public int min;
        public string rankLangKey;
        /// <summary>Action string run as the rank's reward, e.g. "giveitem game:gear-rusty 2".</summary>
        public string rewardAction;
    }

    /// <summary>The file form of config/reputation/*.json.</summary>
    public class ReputationConfigFile
    {
        public List<ReputationDefinition> npcs = new List<ReputationDefinition>();
        public List<ReputationDefinition> factions = new List<ReputationDefinition>();
    }

    /// <summary>
    /// Per-player NPC and faction reputation, read and written through the player's reputations
    /// in <see cref="PlayerProgressionSystem"/> under the id (the values /avq rep shows).
    /// </summary>
    public class ReputationSystem : ModSystem
    {
        private ICoreAPI api;

        private readonly Dictionary<string, ReputationDefinition> npcDefs = new Dictionary<string, ReputationDefinition>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ReputationDefinition> factionDefs = new Dictionary<string, ReputationDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised after an NPC-scope value changed: player, npc id, new value.</summary>
        public event Action<IPlayer, string, int> NpcReputationChanged;

        public override void AssetsLoaded(ICoreAPI api)
        {
            this.api = api;
            npcDefs.Clear();
            factionDefs.Clear();
            foreach (var file in ModAssetLoader.LoadAll<ReputationConfigFile>(api, "config/reputation"))
            {
                foreach (var def in file.Value?.npcs ?? new List<ReputationDefinition>())
                    if (!string.IsNullOrWhiteSpace(def?.id)) npcDefs[def.id] = def;
                foreach (var def in file.Value?.factions ?? new List<ReputationDefinition>())
                    if (!string.IsNullOrWhiteSpace(def?.id)) factionDefs[def.id] = def;
            }
        }

        public bool TryParseScope(string text, out ReputationScope scope)
        {
            return Enum.TryParse(text?.Trim(), true, out scope) && Enum.IsDefined(typeof(ReputationScope), scope);
        }

        public IEnumerable<string> GetAllNpcIds() => npcDefs.Keys.ToList();
        public IEnumerable<string> GetAllFactionIds() => factionDefs.Keys.ToList();

        public ReputationDefinition GetNpcDefinition(string id)
            => id != null && npcDefs.TryGetValue(id, out var def) ? def : null;

        public ReputationDefinition GetFactionDefinition(string id)
            => id != null && factionDefs.TryGetValue(id, out var def) ? def : null;

        /// <summary>True when the key names a configured NPC or faction reputation.</summary>
        public bool IsConfiguredReputationKey(string key)
            => !string.IsNullOrWhiteSpace(key) && (npcDefs.ContainsKey(key) || factionDefs.ContainsKey(key));

        /// <summary>The lang key of the highest rank whose minimum the value reaches, or null.</summary>
        public string GetRankLangKey(ReputationDefinition def, int value)
        {
            return def?.ranks?.Where(r => r != null && value >= r.min).OrderByDescending(r => r.min).FirstOrDefault()?.rankLangKey;
        }

        private PlayerProgressionSystem Progression => api?.ModLoader.GetModSystem<PlayerProgressionSystem>();

        public int GetReputationValue(IPlayer player, ReputationScope scope, string id)
        {
            if (player == null || string.IsNullOrWhiteSpace(id)) return 0;
            return Progression?.GetReputation(player.PlayerUID, id) ?? 0;
        }

        /// <summary>Stores the value without notifying anyone.</summary>
        public void SetReputationValue(IPlayer player, ReputationScope scope, string id, int value)
        {
            if (player == null || string.IsNullOrWhiteSpace(id)) return;
            Progression?.ForceSetReputation(player.PlayerUID, id, value);
        }

        /// <summary>
        /// Stores the new absolute value, raises <see cref="NpcReputationChanged"/> for NPC scope and,
        /// when asked, tells the player the change.
        /// </summary>
        public void ApplyReputationChange(ICoreServerAPI sapi, IServerPlayer player, ReputationScope scope, string id, int newValue, bool notifyPlayer)
        {
            if (player?.Entity == null || string.IsNullOrWhiteSpace(id)) return;
            int old = GetReputationValue(player, scope, id);
            SetReputationValue(player, scope, id, newValue);
            if (scope == ReputationScope.Npc) NpcReputationChanged?.Invoke(player, id, newValue);

            if (notifyPlayer && newValue != old)
            {
                var def = scope == ReputationScope.Npc ? GetNpcDefinition(id) : GetFactionDefinition(id);
                string name = def?.nameKey != null ? Lang.Get(def.nameKey) : id;
                int delta = newValue - old;
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.Get("brinevan:reputation-changed", name, (delta > 0 ? "+" : "") + delta, newValue), EnumChatType.Notification);
            }
        }

        /// <summary>
        /// The item code a reward action hands out, for its icon: the first argument of a give*
        /// action that looks like a code ("giveitem game:gear-rusty 2" gives "game:gear-rusty").
        /// Several actions may be joined with ';'.
        /// </summary>
        public static string TryGetIconItemCodeFromRewardAction(string rewardAction)
        {
            if (string.IsNullOrWhiteSpace(rewardAction)) return null;
            foreach (string part in rewardAction.Split(';'))
            {
                var tokens = part.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length < 2 || !tokens[0].StartsWith("give", StringComparison.OrdinalIgnoreCase)) continue;
                string code = tokens.Skip(1).FirstOrDefault(t => t.Contains(':'));
                if (code != null) return code.Trim('"', '\'');
            }
            return null;
        }
    }
}
