/*
 * Tracks an escort objective per player in the entity's watched attributes, using one of two
 * argument forms told apart by the fourth entry. In waypoint form a single have flag, set by
 * MarkArrived, completes the objective. In count form TryIncrement raises the have counter toward
 * a needed amount. Failure flag, fail reason and leash-break count live under further keys built
 * from the same quest and objective ids. ParseOptions reads optional key=value settings into an
 * EscortOptions object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Follows and protects an NPC. Either counts escorts toward a needed amount,
    /// or, in waypoint mode, completes once the NPC has arrived at a target position.
    /// Tracks failure state and leash breaks per quest and objective.
    /// </summary>
    public class EscortObjective : ActionObjectiveBase
    {
        private const string EventName = "escort";

        /// <summary>
        /// All keys share the "vsquest:escort:{quest}:{objective}:" prefix, e.g. HaveKey("q1","o2")
        /// is "vsquest:escort:q1:o2:have", so escorts in different quests or objectives keep
        /// separate state.
        /// </summary>
        public static string HaveKey(string questId, string objectiveId) => $"vsquest:{EventName}:{questId}:{objectiveId}:have";
        public static string ModeKey(string questId, string objectiveId) => $"vsquest:{EventName}:{questId}:{objectiveId}:mode";
        public static string FailedKey(string questId, string objectiveId) => $"vsquest:{EventName}:{questId}:{objectiveId}:failed";
        public static string StartTimeKey(string questId, string objectiveId) => $"vsquest:{EventName}:{questId}:{objectiveId}:starttime";
        public static string LeashBreaksKey(string questId, string objectiveId) => $"vsquest:{EventName}:{questId}:{objectiveId}:leashbreaks";

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            // The waypoint form is tried first. TryParseArgs rejects any array whose fourth entry
            // is "waypoint", so at most one of the two branches can match a given array.
            if (TryParseWaypointArgs(args, out var questId, out var objectiveId, out _, out _, out _, out _, out _))
            {
                var watched = byPlayer?.Entity?.WatchedAttributes;
                if (watched == null) return false;
                // MarkArrived stores arrival as 1, so any value of at least 1 means the NPC
                // reached the target.
                return watched.GetInt(HaveKey(questId, objectiveId), 0) >= 1;
            }
            if (!TryParseArgs(args, out var questId2, out var objectiveId2, out _, out int need)) return false;
            // A need of zero, which is also what a non-numeric count becomes, is complete
            // immediately.
            if (need <= 0) return true;
            var watchedAttr = byPlayer?.Entity?.WatchedAttributes;
            if (watchedAttr == null) return false;
            int have = watchedAttr.GetInt(HaveKey(questId2, objectiveId2), 0);
            return have >= need;
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            if (TryParseWaypointArgs(args, out var questId, out var objectiveId, out _, out _, out _, out _, out _))
            {
                var watched = byPlayer?.Entity?.WatchedAttributes;
                // Waypoint progress is measured out of 1: it reads 0 before arrival and 1 once
                // MarkArrived has run.
                if (watched == null) return new List<int> { 0, 1 };
                int have = watched.GetInt(HaveKey(questId, objectiveId), 0);
                return new List<int> { have, 1 };
            }
            if (!TryParseArgs(args, out var questId2, out var objectiveId2, out _, out int need))
                return new List<int> { 0, 0 };
            var watchedAttr = byPlayer?.Entity?.WatchedAttributes;
            if (watchedAttr == null) return new List<int> { 0, need };
            int have2 = watchedAttr.GetInt(HaveKey(questId2, objectiveId2), 0);
            if (need < 0) need = 0;
            // Clamps the reported count to the goal, e.g. stored 4 with need 3 gives {3, 3}.
            if (have2 > need) have2 = need;
            return new List<int> { have2, need };
        }

        public void TryIncrement(IPlayer byPlayer, string questId, string objectiveId, int need)
        {
            var watched = byPlayer?.Entity?.WatchedAttributes;
            if (watched == null) return;
            var attr = byPlayer.Entity.WatchedAttributes;
            var key = HaveKey(questId, objectiveId);
            int cur = attr.GetInt(key, 0);
            // Does nothing once the counter has reached need, so this method never pushes the
            // stored count past the goal.
            if (cur >= need) return;
            cur++;
            attr.SetInt(key, cur);
            attr.MarkPathDirty(key);
        }

        public void MarkArrived(IPlayer byPlayer, string questId, string objectiveId)
        {
            var watched = byPlayer?.Entity?.WatchedAttributes;
            if (watched == null) return;
            var attr = byPlayer.Entity.WatchedAttributes;
            // Writes 1 rather than incrementing, so calling it again leaves the waypoint state
            // unchanged.
            attr.SetInt(HaveKey(questId, objectiveId), 1);
            attr.MarkPathDirty(HaveKey(questId, objectiveId));
        }

        public void MarkFailed(IPlayer byPlayer, string questId, string objectiveId, string reason)
        {
            var watched = byPlayer?.Entity?.WatchedAttributes;
            if (watched == null) return;
            var attr = byPlayer.Entity.WatchedAttributes;
            attr.SetInt(FailedKey(questId, objectiveId), 1);
            // Sets the failed flag that IsFailed reads. The reason is stored beside it under a
            // "failreason" key built from the same ids.
            attr.SetString($"vsquest:{EventName}:{questId}:{objectiveId}:failreason", reason);
            attr.MarkPathDirty(FailedKey(questId, objectiveId));
        }

        public bool IsFailed(IPlayer byPlayer, string questId, string objectiveId)
        {
            var attr = byPlayer?.Entity?.WatchedAttributes;
            if (attr == null) return false;
            // Any positive flag counts as failed. A player without attributes is reported as not
            // failed.
            return attr.GetInt(FailedKey(questId, objectiveId), 0) > 0;
        }

        public int IncrementLeashBreaks(IPlayer byPlayer, string questId, string objectiveId)
        {
            var watched = byPlayer?.Entity?.WatchedAttributes;
            if (watched == null) return 0;
            var attr = byPlayer.Entity.WatchedAttributes;
            var key = LeashBreaksKey(questId, objectiveId);
            // Returns the new total, e.g. a stored 2 becomes 3 and 3 is returned. With no
            // attributes it returns 0 and stores nothing.
            int cur = attr.GetInt(key, 0) + 1;
            attr.SetInt(key, cur);
            attr.MarkPathDirty(key);
            return cur;
        }

        /// <summary>
        /// Count form needs at least four entries: quest id, objective id, entity code, needed
        /// count. On a short array the outputs keep their defaults, with the entity code left as
        /// "*".
        /// </summary>
        public static bool TryParseArgs(string[] args, out string questId, out string objectiveId, out string entityCode, out int need)
        {
            questId = null;
            objectiveId = null;
            entityCode = "*";
            need = 0;
            if (args == null || args.Length < 4) return false;
            questId = args[0];
            objectiveId = args[1];
            entityCode = args[2];
            if (string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(objectiveId)) return false;
            // args[3] may be "waypoint", which is handled by TryParseWaypointArgs.
            if (args[3] == "waypoint") return false;
            // Non-numeric or negative counts become 0, which IsCompletable treats as already done.
            if (!int.TryParse(args[3], out need)) need = 0;
            if (need < 0) need = 0;
            return true;
        }

        /// <summary>
        /// Waypoint form: quest id, objective id, entity code, the literal "waypoint", then X, Y, Z
        /// and an optional arrival radius. The radius stays 5.0 when no eighth entry is given.
        /// Example: {"q1","o1","*","waypoint","100","64","-20.5"} yields target (100, 64, -20.5)
        /// with radius 5.
        /// </summary>
        public static bool TryParseWaypointArgs(string[] args, out string questId, out string objectiveId, out string entityCode, out double targetX, out double targetY, out double targetZ, out double arrivalRadius)
        {
            questId = null;
            objectiveId = null;
            entityCode = "*";
            targetX = targetY = targetZ = 0;
            arrivalRadius = 5.0;
            if (args == null || args.Length < 7) return false;
            questId = args[0];
            objectiveId = args[1];
            entityCode = args[2];
            if (string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(objectiveId)) return false;
            if (args[3] != "waypoint") return false;
            // Coordinates parse with the invariant culture, so "-20.5" reads the same under any
            // locale. An unreadable coordinate fails this parse. Because TryParseArgs also rejects
            // "waypoint", IsCompletable then returns false and GetProgress returns {0, 0}.
            if (!double.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out targetX)) return false;
            if (!double.TryParse(args[5], NumberStyles.Float, CultureInfo.InvariantCulture, out targetY)) return false;
            if (!double.TryParse(args[6], NumberStyles.Float, CultureInfo.InvariantCulture, out targetZ)) return false;
            if (args.Length >= 8)
                double.TryParse(args[7], NumberStyles.Float, CultureInfo.InvariantCulture, out arrivalRadius);
            return true;
        }

        /// <summary>
        /// Reads "key=value" entries from startIndex onward into a fresh EscortOptions. Keys match
        /// regardless of case, so "LeashRange=25.5" sets LeashRange to 25.5. Blank entries, entries
        /// without exactly one '=' and unknown keys are skipped. Fields not named keep their
        /// defaults, and a null array returns all defaults.
        /// </summary>
        public static EscortOptions ParseOptions(string[] args, int startIndex)
        {
            var opts = new EscortOptions();
            if (args == null) return opts;
            for (int i = startIndex; i < args.Length; i++)
            {
                var arg = args[i];
                if (string.IsNullOrWhiteSpace(arg)) continue;
                var parts = arg.Split('=');
                if (parts.Length != 2) continue;
                switch (parts[0].ToLowerInvariant())
                {
                    case "failondeath":
                        bool.TryParse(parts[1], out opts.FailOnDeath);
                        break;
                    case "maxleashbreaks":
                        int.TryParse(parts[1], out opts.MaxLeashBreaks);
                        break;
                    case "timelimit":
                        int.TryParse(parts[1], out opts.TimeLimitSeconds);
                        break;
                    case "leashrange":
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out opts.LeashRange);
                        break;
                    case "warndistance":
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out opts.WarnDistance);
                        break;
                    case "speedmult":
                        float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out opts.SpeedMultiplier);
                        break;
                    case "ambushchance":
                        float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out opts.AmbushChance);
                        break;
                    case "ambushentity":
                        opts.AmbushEntityCode = parts[1];
                        break;
                    case "ambushcount":
                        int.TryParse(parts[1], out opts.AmbushCount);
                        break;
                }
            }
            return opts;
        }
    }

    /// <summary>
    /// Settings for one escort, filled by ParseOptions. The initializers are the values kept when
    /// an option is absent.
    /// </summary>
    public class EscortOptions
    {
        public bool FailOnDeath = true;
        public int MaxLeashBreaks = 3;
        public int TimeLimitSeconds = 0;
        public double LeashRange = 20.0;
        public double WarnDistance = 15.0;
        public float SpeedMultiplier = 1.0f;
        public float AmbushChance = 0.0f;
        public string AmbushEntityCode = null;
        public int AmbushCount = 2;
    }
}
