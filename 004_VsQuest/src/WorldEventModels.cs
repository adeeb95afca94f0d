using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest
{
    // ============================================================================
    // DEFINITIONS
    // ============================================================================

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class WorldEventDefinition
    {
        public string eventId;
        public string nameKey;
        public string descKey;
        /// <summary>
        /// Relative weight among random candidates; an event with 2 is picked twice as often as one
        /// with 1.
        /// </summary>
        public float weight = 1f;
        public float durationMinutes;
        public float cooldownMinutes;
        /// <summary>
        /// Free-form string; only the three listed values are expected, and nothing here checks the
        /// value.
        /// </summary>
        public string severity = "minor";  // minor, major, catastrophic

        public string[] effects;

        public EventCascadeLink[] cascades;        // events this one can trigger
        public string[] preventableByQuests;      // quests that prevent consequences
        public WorldConsequence[] consequences;
        public string[] tags;                     // e.g. "disaster", "season", "timber"
        public EventCondition[] conditions;       // optional gates before firing
        public bool cascadeOnly;                  // only fires via cascade, never random
        public string packId;                   // datapack that owns this event (hot-reload scope)
        public EventSchedule schedule;              // deterministic timing (interval, lunar, season)
        public EventQuestHooks questHooks;          // optional quests bound to the active event
        public EventPhase[] phases;                 // multi-phase timeline within one event window
        public EventModifier[] modifiers;         // global time modifiers (daynight, weather, temp)
        public EventZone zone;                     // optional geographic scope
        public PlayerTrigger trigger;               // optional player-activated ritual trigger
    }

    /// <summary>Declarative scheduling.</summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EventSchedule
    {
        /// <summary>random | interval | lunarPhase | season</summary>
        public string type;
        /// <summary>
        /// With startOffsetDays 2 and intervalDays 5, firings land on days 2, 7, 12 and so on.
        /// </summary>
        public float intervalDays;        // game days between interval firings
        public float startOffsetDays;     // first interval fires at startOffsetDays, then every intervalDays
        public int dayOfYear;             // legacy global day-of-year (prefer lunarPhase or seasonName)
        /// <summary>New, full, waxing, waning</summary>
        public string lunarPhase;
        /// <summary>Legacy single-season gate (Spring/Summer/Autumn/Winter). Use <see cref="seasonName"/> to fire in several seasons.</summary>
        public string season;
        /// <summary>Season ids: Spring, Summer, Autumn, Winter (1–4 or names, case-insensitive).</summary>
        public string seasonName;
        /// <summary>
        /// Nullable so that "no hour window" stays distinct from midnight (0).
        /// </summary>
        public float? atHour;             // optional wall-clock hour window
        public float cooldownHours;       // min hours between firings
    }

    /// <summary>Quest hooks tied to WorldEventState lifecycle (not ICoreServerAPI.Event).</summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EventQuestHooks
    {
        public string onStartQuest;
        public string onEndQuest;
        public string onPreventQuest;
        public string onFailQuest;
        /// <summary>
        /// Defaults to true, so start broadcasts are on unless a definition turns them off; end
        /// broadcasts default to off.
        /// </summary>
        public bool broadcastOnStart = true;
        public bool broadcastOnEnd;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EventPhase
    {
        public string id;
        public float durationMinutes;
        public string[] effects;
        public EventModifier[] modifiers;
        public string onStartQuest;     // optional quest to activate this phase
        public string announceKey;        // optional lang key override for phase broadcast
        /// <summary>
        /// Phases announce with the warning style unless overridden.
        /// </summary>
        public string announceStyle = "warning";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EventPhaseTransition
    {
        public string from;
        public string to;
        public string triggerQuest;
        public bool skipOnQuestComplete;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EventModifier
    {
        public string type;          // DayNightCycle, Weather, WorldTemperature
        /// <summary>
        /// Defaults to multiply with value 1, which leaves the target unchanged until one of them
        /// is set.
        /// </summary>
        public string op = "multiply"; // multiply, offset, set
        public float value = 1f;
        public string stringValue;    // for Weather weather names
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EventZone
    {
        public string anchorType;   // playerGraveyard, waypoint, fixedRegion
        public string target;         // graveyard, sacredSite, or x,z coords
        /// <summary>
        /// Radius defaults to 128 blocks when a zone is given without one.
        /// </summary>
        public float radius = 128f;
        public bool strictBounds;     // only affect players inside zone when true
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PlayerTrigger
    {
        public string type;           // ritualItem, blockInteract, adminCommand
        public string ritualItem;     // resource code for ritual item
        public string blockPattern;   // block code when type == blockInteract
        /// <summary>
        /// At least one player is needed to fire the trigger by default.
        /// </summary>
        public int minPlayers = 1;
        public float cooldownHours;
        public bool announceTrigger = true;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EventCascadeLink
    {
        public string targetEventId;
        /// <summary>
        /// Cascades fire one in-game hour after the source unless configured otherwise.
        /// </summary>
        public double delayHours = 1.0;      // delay before cascade fires
        /// <summary>
        /// A chance of 1 means the cascade always fires; 0.25 means one roll in four succeeds.
        /// </summary>
        public float chance = 1f;            // 0-1 probability
        /// <summary>
        /// Defaults to true, so preventing the source also stops its cascades.
        /// </summary>
        public bool requiresUnprevented = true; // only cascade if source wasn't stopped
        public int minPlayersOnline = 0;
        public EmergencyQuestConfig emergencyQuest;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EmergencyQuestConfig
    {
        public string questId;
        public string failureEventId;
        public string successEventId;
        /// <summary>
        /// -1 is a sentinel meaning the quest's own deadline applies, not an immediate deadline.
        /// </summary>
        public double deadlineHours = -1;     // -1 = use quest default
        /// <summary>
        /// -1 is a sentinel meaning the quest's own completion count applies.
        /// </summary>
        public int requiredCompletions = -1;  // -1 = quest default
        public bool exclusive;                // only one player can hold it
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class WorldConsequence
    {
        public string type;           // BlockChange, SpawnEntities, Economy, Weather, SpawnItems
        public string target;
        public Dictionary<string, string> parameters;
        public string descriptionKey;
        /// <summary>
        /// Only consequences marked reversible may be reverted when the event ends.
        /// </summary>
        public bool reversible;             // can be auto-reverted when event ends
    }

    /// <summary>Conditions gating an event (season, flags, quests, etc.)</summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EventCondition
    {
        public string type; // season, day, flag, quest, hour
        public string key;  // flag name or quest id
        public string value;
        /// <summary>
        /// Comparison defaults to equality when op is omitted.
        /// </summary>
        public string op = "eq";
    }

    // ============================================================================
    // BACKEND STATE
    // ============================================================================

    /// <summary>
    /// Pending cascade scheduled while another event is active.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class PendingCascade
    {
        /// <summary>
        /// ImplicitFields.AllPublic serialises public fields by declaration order, so reordering or
        /// inserting fields here breaks saved data.
        /// </summary>
        public string sourceEventId;
        public string targetEventId;
        public double fireAtHours;
        public float chance;
        public int minPlayersOnline;
        public bool prevented;
    }

    /// <summary>
    /// Completed event record for timeline / analytics.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class WorldEventRecord
    {
        /// <summary>
        /// The list starts allocated, so it is never null unless deserialisation replaces it.
        /// </summary>
        public string eventId;
        public double startHours;
        public double endHours;
        public bool wasPrevented;
        public string preventedByQuestId;
        public string cascadeSourceEventId;
        public List<string> consequencesApplied = new List<string>();
    }

    /// <summary>
    /// Persisted through protobuf-net's implicit field numbering: only append new fields, never
    /// reorder.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)] public class WorldEventState
    {
        /// <summary>
        /// The whole definition is stored, not just its id, so an active event survives a
        /// definition reload.
        /// </summary>
        public WorldEventDefinition ActiveEvent;
        public double ActiveEventStartHours;
        public double LastEventEndHours;
        public Dictionary<string, double> EventCooldowns = new Dictionary<string, double>();
        public List<PendingCascade> PendingCascades = new List<PendingCascade>();
        public List<WorldEventRecord> Timeline = new List<WorldEventRecord>();
        public Dictionary<string, WorldConsequence> ActiveConsequences = new Dictionary<string, WorldConsequence>();
        /// <summary>
        /// Counts quests completed against each event; it is compared against PreventionThreshold.
        /// </summary>
        public Dictionary<string, int> PreventionProgress = new Dictionary<string, int>(); // eventId -> count
        public Dictionary<string, string> WorldFlags = new Dictionary<string, string>();
    }

    /// <summary>
    /// Global world event settings.
    /// </summary>
    public class WorldEventCoreConfig
    {
        public bool Enabled { get; set; } = false;
        public float MinCooldownBetweenEventsMinutes { get; set; } = 60f;
        /// <summary>
        /// 0.02 means roughly one event per 50 checks once cooldowns allow.
        /// </summary>
        public float EventChancePerCheck { get; set; } = 0.02f; // 2% per check
        public bool CascadesEnabled { get; set; } = true;
        public bool ConsequencesEnabled { get; set; } = true;
        /// <summary>
        /// Caps the length of cascade chains so that mutually cascading events cannot loop forever.
        /// </summary>
        public int MaxCascadeDepth { get; set; } = 5; // prevent infinite chains
        /// <summary>
        /// Upper bound on stored WorldEventRecord entries in the timeline.
        /// </summary>
        public int MaxTimelineRecords { get; set; } = 200;
        public int PreventionThreshold { get; set; } = 3; // quests needed to fully prevent
    }
}
