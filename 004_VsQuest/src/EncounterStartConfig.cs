/*
 * Reads an encounter's start rules from a block's JSON attributes into a plain config object,
 * which EncounterStartValidator then checks. Scalar options fall back to zero, false or null when
 * their key is absent. Each nested section (entry cost, time window, summon ritual, escalation) is
 * created only when its key value is present and valid, so a null section means that rule is
 * switched off.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    public class EncounterStartConfig
    {
        public int minPlayers;
        public int maxPlayers;
        public bool soloEnforce;
        public int lockoutHours;
        public EntryCost entryCost;
        public string prerequisiteQuest;
        public string weatherLock;
        public TimeWindow timeWindow;
        public SummonRitual summonRitual;
        public Escalation escalation;
        public bool leaderboard;

        /// <summary>
        /// Returns an empty config with every rule off when the block or its attributes are null,
        /// so callers never receive null.
        /// </summary>
        public static EncounterStartConfig FromBlock(Block block)
        {
            if (block?.Attributes == null) return new EncounterStartConfig();
            JsonObject json = block.Attributes;
            var cfg = new EncounterStartConfig
            {
                minPlayers = json["minPlayers"].AsInt(0),
                maxPlayers = json["maxPlayers"].AsInt(0),
                soloEnforce = json["soloEnforce"].AsBool(false),
                lockoutHours = json["lockoutHours"].AsInt(0),
                prerequisiteQuest = json["prerequisiteQuest"].AsString(null),
                weatherLock = json["weatherLock"].AsString(null),
                leaderboard = json["leaderboard"].AsBool(false)
            };
            // The cost is kept only when an item code is given, and count defaults to 1, so
            // {"entryCost":{"item":"x"}} costs one item.
            var entryCost = json["entryCost"]?["item"]?.AsString(null);
            if (!string.IsNullOrWhiteSpace(entryCost))
            {
                cfg.entryCost = new EntryCost
                {
                    item = entryCost,
                    count = json["entryCost"]["count"].AsInt(1)
                };
            }
            int uncoValStartHour, uncoValEndHour;
            // Both hours must be present and non-negative, otherwise the window stays null.
            // Because && short-circuits, endHour is read only after startHour passes.
            if (((uncoValStartHour = json["timeWindow"]?["startHour"]?.AsInt(-1) ?? -1) >= 0) &&
                ((uncoValEndHour = json["timeWindow"]?["endHour"]?.AsInt(-1) ?? -1) >= 0))
            {
                cfg.timeWindow = new TimeWindow
                {
                    startHour = uncoValStartHour,
                    endHour = uncoValEndHour
                };
            }
            float uncoValDuration;
            // A ritual is set up only for a positive duration, and cancelOnMove defaults to true
            // when omitted.
            if ((uncoValDuration = json["summonRitual"]?["duration"]?.AsFloat(0f) ?? 0f) > 0)
            {
                cfg.summonRitual = new SummonRitual
                {
                    duration = uncoValDuration,
                    cancelOnMove = json["summonRitual"]["cancelOnMove"].AsBool(true)
                };
            }
            float uncoStepScale;
            // Escalation needs a positive scalePerWave, and maxScale defaults to 10 when omitted.
            if ((uncoStepScale = json["escalation"]?["scalePerWave"]?.AsFloat(0f) ?? 0f) > 0)
            {
                cfg.escalation = new Escalation
                {
                    scalePerWave = uncoStepScale,
                    maxScale = json["escalation"]["maxScale"].AsFloat(10f)
                };
            }
            return cfg;
        }
    }

    public class EntryCost
    {
        public string item;
        public int count;
    }

    public class TimeWindow
    {
        public int startHour;
        public int endHour;
    }

    public class SummonRitual
    {
        public float duration;
        public bool cancelOnMove;
    }

    public class Escalation
    {
        public float scalePerWave;
        public float maxScale;
    }
}
