/*
 * Runs one encounter at a fixed anchor block and dimension, from start through cooldown. Start or
 * StartEndless resets the shared EncounterState, hooks server events and registers a half-second
 * OnTick. That tick moves the run from Preparing to Active, spawns each wave, then checks wave
 * clear, failure conditions, the no-kill recall and the guidance particles. Waves come from the
 * chosen difficulty's authored list or, in endless mode, from GenerateEndlessWave; bosses spawn at
 * once, while minions arrive in deferred batches that hold off wave clear until all have spawned.
 * Complete and Fail announce the result, record leaderboard entries, pay rewards, despawn mobs and
 * finish in StartCooldown, whose one-second tick returns the runner to Idle; RestoreState rebuilds
 * cached values from a saved state.
 */
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Geometry;
using ArcanumLib.Particles;
using ArcanumLib.Randomization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VsQuest.Services;
using VsQuest.Systems.BossLifecycle;
using VsQuest.Systems.Reputation;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest.Systems.EncounterEngine
{

/// <summary>
/// One runner per placed encounter. Persisted progress lives in the EncounterState object, while
/// listener ids, timers, missing-entity stamps and credit sets are plain fields that RestoreState
/// has to re-derive after a restart.
/// </summary>
public class EncounterRunner : IDisposable
{
    // ------------------------------
    // Announcement Helpers
    // ------------------------------

    private void AnnouncePreparation()
    {
        // Sends the preparation notice only when the definition has messages and a preparation
        // chat key. The Discord text is built in the server's own locale: a dedicated Discord key
        // is used when it resolves, otherwise the chat text with its font tags removed. Each
        // online player gets the chat text localised to their own language code.
        var msg = definition?.messages;
        if (msg == null) return;

        // Names are built once and shared across languages, since player names need no
        // translation; only the encounter and difficulty names are re-resolved per recipient.
        var playerNames = GetParticipantNames();
        var encounterName = GetEncounterName();
        var difficultyName = GetDifficultyName();

        if (!string.IsNullOrWhiteSpace(msg.preparationChatKey))
        {
            string serverLang = Vintagestory.API.Config.Lang.CurrentLocale;
            string encounterNameForServer = GetEncounterName(serverLang);
            string difficultyNameForServer = GetDifficultyName(serverLang);
            string rawMessageForServer = LocalizationUtils.GetL(serverLang, msg.preparationChatKey, playerNames, encounterNameForServer, difficultyNameForServer);
            string discordText = string.IsNullOrWhiteSpace(msg.preparationDiscordKey)
                ? StripFontTags(rawMessageForServer)
                : ResolveDiscordText(msg.preparationDiscordKey, playerNames, encounterNameForServer, difficultyNameForServer)
                    ?? StripFontTags(rawMessageForServer);

            // For each recipient the lambda re-resolves the names in that player's language. It
            // gives null instead of the raw key when that language has no translation, and
            // otherwise adds the alert prefix.
            GlobalChatBroadcastUtil.BroadcastGeneralChatWithDiscord(
                sapi,
                sp =>
                {
                    string encounterName = GetEncounterName(sp.LanguageCode);
                    string difficultyName = GetDifficultyName(sp.LanguageCode);
                    string rawMessage = LocalizationUtils.GetL(sp.LanguageCode, msg.preparationChatKey, playerNames, encounterName, difficultyName);
                    if (string.IsNullOrWhiteSpace(rawMessage) || rawMessage == msg.preparationChatKey)
                        return null;
                    return ArcanumLib.Common.ChatFormatUtil.PrefixAlert(rawMessage);
                },
                discordText,
                EnumChatType.Notification,
                DiscordBroadcastKind.EncounterPreparation,
                AnnouncementScope("encounter-preparation"));
        }
    }

    /// <summary>
    /// Same flow as AnnouncePreparation but with the completion keys. The message arguments are
    /// only the participant names, the encounter name and the difficulty name, so durationSeconds
    /// does not appear in the text.
    /// </summary>
    private void AnnounceCompletion(double durationSeconds)
    {
        var msg = definition?.messages;
        if (msg == null) return;

        var playerNames = GetParticipantNames();
        var encounterName = GetEncounterName();
        var difficultyName = GetDifficultyName();

        if (!string.IsNullOrWhiteSpace(msg.completionChatKey))
        {
            string serverLang = Vintagestory.API.Config.Lang.CurrentLocale;
            string encounterNameForServer = GetEncounterName(serverLang);
            string difficultyNameForServer = GetDifficultyName(serverLang);
            string rawMessageForServer = LocalizationUtils.GetL(serverLang, msg.completionChatKey, playerNames, encounterNameForServer, difficultyNameForServer);
            string discordText = string.IsNullOrWhiteSpace(msg.completionDiscordKey)
                ? StripFontTags(rawMessageForServer)
                : ResolveDiscordText(msg.completionDiscordKey, playerNames, encounterNameForServer, difficultyNameForServer)
                    ?? StripFontTags(rawMessageForServer);

            GlobalChatBroadcastUtil.BroadcastGeneralChatWithDiscord(
                sapi,
                sp =>
                {
                    string encounterName = GetEncounterName(sp.LanguageCode);
                    string difficultyName = GetDifficultyName(sp.LanguageCode);
                    string rawMessage = LocalizationUtils.GetL(sp.LanguageCode, msg.completionChatKey, playerNames, encounterName, difficultyName);
                    if (string.IsNullOrWhiteSpace(rawMessage) || rawMessage == msg.completionChatKey)
                        return null;
                    return ArcanumLib.Common.ChatFormatUtil.PrefixAlert(rawMessage);
                },
                discordText,
                EnumChatType.Notification,
                DiscordBroadcastKind.EncounterCompleted,
                AnnouncementScope("encounter-completion"));
        }
    }

    /// <summary>
    /// Same flow as AnnouncePreparation but with the fail keys. The reason string does not reach
    /// the message; only the same three name arguments are passed.
    /// </summary>
    private void AnnounceFailure(string reason)
    {
        var msg = definition?.messages;
        if (msg == null) return;

        var playerNames = GetParticipantNames();
        var encounterName = GetEncounterName();
        var difficultyName = GetDifficultyName();

        if (!string.IsNullOrWhiteSpace(msg.failChatKey))
        {
            string serverLang = Vintagestory.API.Config.Lang.CurrentLocale;
            string encounterNameForServer = GetEncounterName(serverLang);
            string difficultyNameForServer = GetDifficultyName(serverLang);
            string rawMessageForServer = LocalizationUtils.GetL(serverLang, msg.failChatKey, playerNames, encounterNameForServer, difficultyNameForServer);
            string discordText = string.IsNullOrWhiteSpace(msg.failDiscordKey)
                ? StripFontTags(rawMessageForServer)
                : ResolveDiscordText(msg.failDiscordKey, playerNames, encounterNameForServer, difficultyNameForServer)
                    ?? StripFontTags(rawMessageForServer);

            GlobalChatBroadcastUtil.BroadcastGeneralChatWithDiscord(
                sapi,
                sp =>
                {
                    string encounterName = GetEncounterName(sp.LanguageCode);
                    string difficultyName = GetDifficultyName(sp.LanguageCode);
                    string rawMessage = LocalizationUtils.GetL(sp.LanguageCode, msg.failChatKey, playerNames, encounterName, difficultyName);
                    if (string.IsNullOrWhiteSpace(rawMessage) || rawMessage == msg.failChatKey)
                        return null;
                    return ArcanumLib.Common.ChatFormatUtil.PrefixAlert(rawMessage);
                },
                discordText,
                EnumChatType.Notification,
                DiscordBroadcastKind.EncounterFailed,
                AnnouncementScope("encounter-fail"));
        }
    }

    /// <summary>
    /// The participant set is a new HashSet built from the list, so later changes to
    /// state.participantUids do not alter a scope already handed out. When an anchor exists, the
    /// position is the horizontal centre of the anchor block at its base height, e.g. anchor
    /// 100,64,-20 gives 100.5,64,-19.5.
    /// </summary>
    private ChatNotifyScope AnnouncementScope(string eventCode)
    {
        var scope = new ChatNotifyScope(eventCode)
            .ForEncounter(EncounterId)
            .With(state?.participantUids != null ? new HashSet<string>(state.participantUids) : null);
        if (anchorPos != null) scope.At(new Vec3d(anchorPos.X + 0.5, anchorPos.Y, anchorPos.Z + 0.5), dim);
        return scope;
    }

    /// <summary>
    /// Joins the names of online participants with ", ", each wrapped in a font colour tag that
    /// StripFontTags later removes for Discord. Duplicate uids are skipped case-insensitively and
    /// offline participants are left out, so three uids with one player offline yield two names. A
    /// null or empty list gives empty text.
    /// </summary>
    private string GetParticipantNames()
    {
        if (state.participantUids == null || state.participantUids.Count == 0)
            return "";

        var names = new StringBuilder();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < state.participantUids.Count; i++)
        {
            string uid = state.participantUids[i];
            if (!seen.Add(uid)) continue;

            var player = QuestOnlinePlayers.GetByUid(uid);
            if (player == null) continue;

            if (names.Length > 0)
                names.Append(", ");
            names.Append(ArcanumLib.Common.ChatFormatUtil.Font(player.PlayerName, "#ffd75e"));
        }
        return names.ToString();
    }

    private string GetEncounterName() => GetEncounterName(Vintagestory.API.Config.Lang.CurrentLocale);

    /// <summary>
    /// Uses the localised name only when the lookup returns something other than blank text or the
    /// key itself; a result equal to the key is treated as untranslated. Otherwise it falls back to
    /// the encounter id, or to empty text when the definition is null.
    /// </summary>
    private string GetEncounterName(string langCode)
    {
        if (string.IsNullOrWhiteSpace(definition?.nameKey))
            return definition?.encounterId ?? "";

        string localized = LocalizationUtils.GetL(langCode, definition.nameKey);
        return !string.IsNullOrWhiteSpace(localized) && localized != definition.nameKey
            ? localized
            : (definition?.encounterId ?? "");
    }

    private string GetDifficultyName() => GetDifficultyName(Vintagestory.API.Config.Lang.CurrentLocale);

    /// <summary>
    /// Tries each source in turn and accepts one only when it translates to something other than
    /// blank text or its own key. The order is the chosen difficulty's key, then in endless mode
    /// the modifier's key and the pool's base difficulty key. The last fallback is the stored
    /// difficulty id, which is "endless" for an endless run started without a matching modifier.
    /// </summary>
    private string GetDifficultyName(string langCode)
    {
        if (currentDifficulty != null && !string.IsNullOrWhiteSpace(currentDifficulty.nameKey))
        {
            string localized = LocalizationUtils.GetL(langCode, currentDifficulty.nameKey);
            if (!string.IsNullOrWhiteSpace(localized) && localized != currentDifficulty.nameKey)
                return localized;
        }
        if (definition?.endlessMode ?? false)
        {
            if (endlessModifier != null && !string.IsNullOrWhiteSpace(endlessModifier.nameKey))
            {
                string localized = LocalizationUtils.GetL(langCode, endlessModifier.nameKey);
                if (!string.IsNullOrWhiteSpace(localized) && localized != endlessModifier.nameKey)
                    return localized;
            }
            if (!string.IsNullOrWhiteSpace(definition.endlessPool?.baseDifficultyNameKey))
            {
                string localized = LocalizationUtils.GetL(langCode, definition.endlessPool.baseDifficultyNameKey);
                if (!string.IsNullOrWhiteSpace(localized) && localized != definition.endlessPool.baseDifficultyNameKey)
                    return localized;
            }
        }
        return state.difficultyId ?? "";
    }

    /// <summary>
    /// Strips font tags from every argument before formatting, so chat colour markup never reaches
    /// the Discord text. Returns null when the key has no translation, which makes the callers fall
    /// back to the stripped chat message.
    /// </summary>
    private static string ResolveDiscordText(string key, string players, string encounterName, string difficultyName)
    {
        string localized = LocalizationUtils.GetSafe(key, StripFontTags(players), StripFontTags(encounterName), StripFontTags(difficultyName));
        return string.IsNullOrWhiteSpace(localized) || localized == key ? null : localized;
    }

    /// <summary>
    /// Removes opening and closing font tags with any attributes, e.g. &lt;font
    /// color="x"&gt;Ann&lt;/font&gt; becomes Ann. Null or empty input is returned unchanged.
    /// </summary>
    private static string StripFontTags(string input)
        => string.IsNullOrEmpty(input) ? input : Regex.Replace(input, "</?font[^>]*>", "");

    // ------------------------------
    // Fields
    // ------------------------------

    private readonly ICoreServerAPI sapi;
    /// <summary>
    /// May be null; the boss spawn methods then use their direct spawn paths instead of the
    /// lifecycle.
    /// </summary>
    private readonly BossSpawnLifecycle spawnLifecycle;
    private readonly EncounterDefinition definition;
    private EncounterState state;
    /// <summary>
    /// Dereferenced without a check by the constructor, the spawn position helpers and the zone
    /// checks, so it has to be set.
    /// </summary>
    private readonly BlockPos anchorPos;
    private readonly int dim;

    /// <summary>
    /// Exists only when the definition asks for respawn at the block, and is rebuilt by
    /// RestoreState; every use is null-guarded.
    /// </summary>
    private EncounterRespawnHandler respawnHandler;
    private AbilitySystem abilitySystem;
    private bool disposed;
    private bool lethalInterceptSubscribed;
    /// <summary>
    /// Zero means no listener. The half-second OnTick listener runs from Start until StartCooldown
    /// or Dispose removes it.
    /// </summary>
    private long tickListenerId;
    /// <summary>
    /// Id of the one-second OnCooldownTick listener; zero when no cooldown tick is running.
    /// </summary>
    private long cooldownTickListenerId;
    private double lastTickTotalHours;

    /// <summary>Throttled; near-finished wave only (≤ 2 alive mobs) — not every tick to avoid lag.</summary>
    private long lastMobFinderParticleMs;
    /// <summary>
    /// Guidance beams are attempted at most every six seconds. The timestamp also advances when
    /// nothing is drawn, so a wave with no loaded minions is not rescanned on every tick.
    /// </summary>
    private const long MobFinderParticleIntervalMs = 6000;
    private const int MobFinderParticleThreshold = 2;

    // Encounter timer (real elapsed milliseconds).
    private double encounterStartMs;
    /// <summary>
    /// Zero disables the time-limit failure. It is set from the difficulty's minutes, e.g. 12.5
    /// minutes gives 750 seconds.
    /// </summary>
    private double timeLimitSeconds;

    // Entity death tracking
    private EntityDeathDelegate onEntityDeathHandler;

    // No-kill recall tracking
    private int lastKillTotal;
    /// <summary>
    /// Time of the last change in the summed kill total; UpdateNoKillRecall measures the no-kill
    /// window from here.
    /// </summary>
    private long lastKillMs;
    private bool noKillRecallActive;
    private bool dietRespawnSubscribed;

    // Current difficulty reference
    private EncounterDifficulty currentDifficulty;
    /// <summary>
    /// The wave being fought. CheckWaveClear rebuilds kill targets from it when they read zero, and
    /// the wave-cleared event takes its id; it is null between runs.
    /// </summary>
    private WaveDefinition currentWave;

    // Endless mode cached state
    private EndlessDifficultyModifier endlessModifier;

    /// <summary>
    /// Above zero while deferred minion batches remain, and CheckWaveClear waits as long as it is.
    /// CancelPendingSpawns and the final batch reset it to zero.
    /// </summary>
    private int pendingSpawnCount;
    /// <summary>
    /// Number of spawn-list entries spawned so far in this wave, which is also the index of the
    /// next entry to spawn.
    /// </summary>
    private int spawnedInCurrentBatch;
    /// <summary>
    /// Throttles SyncLinkedHealth to one pass per 500 ms.
    /// </summary>
    private long lastLinkedHealthSyncMs;
    /// <summary>
    /// Zero while at least one participant is online; otherwise the elapsed-ms time when everyone
    /// was first seen offline.
    /// </summary>
    private long allOfflineSinceMs;
    /// <summary>
    /// Zero unless every online participant is dead while some are offline; then it holds the start
    /// of the offline grace window.
    /// </summary>
    private long allDeadSinceMs;

    /// <summary>
    /// Longest a tracked wave mob may be absent from the loaded entity table before it is
    /// counted as cleared (no silent stalls when a mob vanishes without dying).
    /// </summary>
    private const long MissingEntityGraceMs = 30000;
    /// <summary>Longer grace for the wave boss: vanilla may transiently drop a dormant boss from the loaded table while its sleep-wake re-check churns. Only a boss gone longer than this fails the encounter.</summary>
    private const long BossMissingFailMs = 120000;
    /// <summary>
    /// Mobs flagged both as ignored for wave clear and as despawned on clear. They are despawned
    /// when their wave clears, and the list is emptied at every new wave.
    /// </summary>
    private readonly List<long> ignoredWaveClearEntityIds = new List<long>();
    /// <summary>
    /// First time each tracked mob was found missing from the loaded table, keyed by entity id.
    /// Cleared whenever a wave clears.
    /// </summary>
    private readonly Dictionary<long, long> missingMobSinceMs = new Dictionary<long, long>();
    /// <summary>
    /// Same bookkeeping for bosses, with the longer BossMissingFailMs window.
    /// </summary>
    private readonly Dictionary<long, long> missingBossSinceMs = new Dictionary<long, long>();

    // Linked boss health tracking (paired bosses share damage)
    private float linkedBossLastHealth;
    /// <summary>
    /// Health each paired boss had after the last sync. Zero on either side means the next sync is
    /// a first sync, which equalises the pair instead of mirroring damage.
    /// </summary>
    private float linkedSecondaryLastHealth;
    /// <summary>
    /// Raised by IsBossConfirmedDead when a boss has been missing too long. That method only
    /// reports; CheckWaveClear consumes the flag and calls Fail.
    /// </summary>
    private bool pendingBossLostFail;

    // Participant damage contribution (reset per encounter attempt)
    private readonly HashSet<string> starterUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// starterUids holds the participants present at start or restore. contributorUids gains anyone
    /// who damaged a tracked mob or boss or landed a kill. HasEarnedCredit accepts a uid found in
    /// either set, compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> contributorUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Random source for spawns and rewards
    private readonly System.Random spawnRng = new System.Random();

    /// <summary>
    /// Watched-attribute keys that ClearExistingEncounterMobs treats as marking a leftover spawned
    /// entity, in addition to any key ending in ":summonedbyentityid".
    /// </summary>
    private static readonly HashSet<string> SummonMarkerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "brinevan:bossclone",
        "brinevan:bossplayerclone",
        "brinevan:falsevisage",
        "brinevan:mirrorillusion",
        "brinevan:bossfaketeleport:fake",
        "brinevan:bosstrapclone:trap"
    };

    private const int MaxSpawnRetries = 3;
    /// <summary>
    /// Set on mobs that do not count toward wave clear. CheckWaveClear skips live mobs carrying it,
    /// and ClearExistingEncounterMobs treats it as an encounter marker.
    /// </summary>
    private const string IgnoreWaveClearKey = "brinevan:encounter:ignoreWaveClear";
    /// <summary>
    /// Written only when the multiplier differs from 1, so leftover detection by this key finds
    /// only mobs that were actually scaled.
    /// </summary>
    private const string EncounterDamageMultKey = "brinevan:encounter:damageMult";
    private const string EncounterDamageTierBonusKey = "brinevan:encounter:damageTierBonus";
    private const string EncounterSpawnTierKey = "brinevan:encounter:spawnTier";
    private const string EncounterIsMinibossKey = "brinevan:encounter:isMiniboss";
    private const string EncounterParticipantUidsKey = "brinevan:encounter:participantUids";

    // Start effects fire once per runner instance.
    private bool startEffectsFired;

    // Active spawn points for this encounter (collected at start)
    private readonly List<BlockEntityEncounterSpawnPoint> activeSpawnPoints = new List<BlockEntityEncounterSpawnPoint>();

    // ------------------------------
    // Public state
    // ------------------------------

    public string EncounterId => definition?.encounterId;
    public EncounterState State => state;
    public EncounterDefinition Definition => definition;
    public EncounterStatus Status => state.status;
    /// <summary>
    /// Preparing counts as active, so the death handler, player-death handling and zone checks also
    /// run during the countdown and between waves.
    /// </summary>
    public bool IsActive => state.status == EncounterStatus.Active || state.status == EncounterStatus.Preparing;
    public bool IsOnCooldown => state.status == EncounterStatus.Cooldown;
    public double EncounterStartMs => encounterStartMs;
    public BlockPos AnchorPos => anchorPos;
    public int Dimension => dim;
    /// <summary>
    /// Falls back to 40 only when the definition is null; a zero radius from the definition is
    /// returned as it is.
    /// </summary>
    public float ZoneRadius => definition?.zoneRadius ?? 40f;
    public EncounterDifficulty CurrentDifficulty => currentDifficulty;

    /// <summary>
    /// Effective cooldown reduction for completion items.
    /// Difficulty-level value overrides encounter-level; if both missing, defaults to 0.
    /// </summary>
    public float RuneCooldownReduction
    {
        // A negative difficulty value means unset. For example, a difficulty value of -1 with an
        // encounter value of 0.25 gives 0.25, while a difficulty value of 0 overrides it with 0.
        // Synthetic endless difficulties start at -1, so they defer to the encounter value unless
        // the modifier sets one.
        get
        {
            float fromDifficulty = currentDifficulty?.runeCooldownReduction ?? -1f;
            if (fromDifficulty >= 0f) return fromDifficulty;
            return definition?.runeCooldownReduction ?? 0f;
        }
    }

    /// <summary>
    /// Tests a vertical cylinder: only X and Z distance from the anchor corner are compared and
    /// height is ignored. With radius 40, a point 30 blocks off on both axes gives 1800 &gt; 1600
    /// and is outside. It is false in any status other than Active or Preparing, and in any other
    /// dimension.
    /// </summary>
    public bool IsInside(Vec3d pos, int pDim)
    {
        if (anchorPos == null || pos == null) return false;
        if (!pDim.Equals(dim)) return false;
        if (state?.status != EncounterStatus.Active && state?.status != EncounterStatus.Preparing) return false;

        float r = ZoneRadius;
        double dx = pos.X - anchorPos.X;
        double dz = pos.Z - anchorPos.Z;
        return dx * dx + dz * dz <= r * r;
    }

    /// <summary>
    /// True as soon as one online player's uid appears in the participant list. List.Contains
    /// compares with the default case-sensitive comparer, unlike the case-insensitive sets used
    /// elsewhere.
    /// </summary>
    private bool AnyParticipantOnline()
    {
        if (QuestOnlinePlayers.All == null) return false;
        if (state.participantUids == null || state.participantUids.Count == 0) return false;

        foreach (var player in QuestOnlinePlayers.All)
        {
            if (player == null) continue;
            if (state.participantUids.Contains(player.PlayerUID)) return true;
        }
        return false;
    }

    /// <summary>
    /// A wave's required boss only counts as dead once vanilla actually killed it. A mob that is merely
    /// missing from the loaded-entity table — still dormant/unloaded (adaptive sleep) or merely pending removal —
    /// would otherwise read as "dead" and complete the encounter prematurely.
    /// </summary>
    private bool IsBossConfirmedDead(bool spawned, long entityId)
    {
        // The boss check runs in this order: no boss spawned, or id 0, counts as dead so the wave
        // can clear; a corpse id recorded by OnEntityDeath, or a loaded entity that is not Alive,
        // also counts as dead. A missing boss is stamped on its first miss and reported alive.
        // Once it has been missing for 120 000 ms, e.g. first missed at 10 000 and still gone at
        // 130 000, the stamp is dropped and pendingBossLostFail is raised, while the method still
        // returns false.
        if (!spawned || entityId == 0) return true;                       // no boss this wave: nothing to gate on
        if (state.corpseEntityIds != null && state.corpseEntityIds.Contains(entityId)) return true; // OnEntityDeath observed the full kill

        if (sapi.World.LoadedEntities.TryGetValue(entityId, out var survivor) && survivor != null) return !survivor.Alive;
        long now = sapi.World.ElapsedMilliseconds;
        if (!missingBossSinceMs.TryGetValue(entityId, out var since)) missingBossSinceMs[entityId] = now;
        else if (now - since >= BossMissingFailMs)
        {
            missingBossSinceMs.Remove(entityId);
            QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Boss {0} of '{1}' disappeared without dying — failing the encounter.", entityId, definition.encounterId);
            pendingBossLostFail = true;
        }
        return false;
    }

    // ------------------------------
    // Constructor
    // ------------------------------

    public EncounterRunner(ICoreServerAPI sapi, BossSpawnLifecycle spawnLifecycle, EncounterDefinition definition, BlockPos anchorPos, int dim)
    {
        // sapi and definition are required; anchorPos is dereferenced just below, so a null anchor
        // throws as well.
        this.sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
        this.spawnLifecycle = spawnLifecycle;
        this.definition = definition ?? throw new ArgumentNullException(nameof(definition));
        this.anchorPos = anchorPos;
        this.dim = dim;

        // The fresh state carries the anchor coordinates and dimension, so they travel with the
        // saved state.
        this.state = new EncounterState
        {
            encounterId = definition.encounterId,
            anchorX = anchorPos.X,
            anchorY = anchorPos.Y,
            anchorZ = anchorPos.Z,
            anchorDim = dim
        };

        if (definition.respawn != null && definition.respawn.respawnAtBlock)
        {
            respawnHandler = new EncounterRespawnHandler(sapi, anchorPos, definition.respawn.respawnRadius,
                definition.respawn.preserveDietOnDeath);
        }
    }

    // ------------------------------
    // Start / Lifecycle
    // ------------------------------

    public bool Start(string difficultyId, List<string> participantUids)
    {
        // Refuses to start while Active, Preparing or Cooldown; Completed, Failed and the initial
        // status can start. A caller wanting an early restart has to ResetCooldown first.
        if (state.status == EncounterStatus.Active) return false;
        if (state.status == EncounterStatus.Preparing) return false;
        if (state.status == EncounterStatus.Cooldown) return false;

        currentWave = null;

        if (definition.endlessMode)
        {
            return StartEndless(difficultyId, participantUids);
        }

        // An omitted difficulty ("") is the definition's first, the one the altar preselects.
        if (string.IsNullOrEmpty(difficultyId)) difficultyId = definition.difficulties?.Keys.FirstOrDefault() ?? "";

        // An unknown or invalid difficulty returns false before any state, listener or mob is
        // touched.
        if (definition.difficulties == null || !definition.difficulties.TryGetValue(difficultyId, out var diff))
        {
            QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Difficulty '{0}' not found for encounter '{1}'.", difficultyId, definition.encounterId);
            return false;
        }

        if (!diff.IsValid())
        {
            QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Difficulty '{0}' is invalid for encounter '{1}'.", difficultyId, definition.encounterId);
            return false;
        }

        currentDifficulty = diff;

        // Initialize state
        state.difficultyId = difficultyId;
        state.currentWaveIndex = 0;
        state.totalWaves = diff.waves.Count;
        state.aliveMobEntityIds.Clear();
        state.corpseEntityIds?.Clear();
        state.bossEntityId = 0;
        state.bossSpawned = false;
        state.secondaryBossEntityId = 0;
        state.secondaryBossSpawned = false;
        state.linkedHealthActive = false;
        // Duplicate uids are dropped case-insensitively. Each participant is seeded with zero
        // kills, so the kill dictionary lists everyone even when nobody kills anything.
        state.participantUids = participantUids != null ? participantUids.Distinct(StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
        state.participantKills = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        state.participantDeaths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        state.secondChanceUids = new List<string>();

        if (state.participantUids != null)
        {
            foreach (var uid in state.participantUids)
                state.participantKills[uid] = 0;
        }

        // startTotalHours lets RestoreState rebuild the timer after a restart. MarkStarters reads
        // the participant list, so it has to follow the assignment above.
        state.startTotalHours = sapi.World.Calendar.TotalHours;
        MarkStarters();
        state.dirty = true;

        // Start the encounter timer using real (non-virtual) elapsed milliseconds so
        // the timer is unaffected by the virtual-dimension speed shift.
        encounterStartMs = sapi.World.ElapsedMilliseconds;
        state.encounterStartMs = (long)encounterStartMs;
        state.lastMobDeathMs = (long)encounterStartMs; // conservative seed for despawn guard

        // Zero or negative minutes disable the limit, e.g. 20 minutes gives 1200 seconds.
        timeLimitSeconds = diff.timeLimitMinutes > 0 ? diff.timeLimitMinutes * 60.0 : 0;

        // Reset no-kill recall tracking
        lastKillTotal = 0;
        // Seeds the no-kill window at the start, so recall can trigger if nobody kills anything in
        // the opening wave.
        lastKillMs = sapi.World.ElapsedMilliseconds;
        noKillRecallActive = false;

        // Clear any residual encounter mobs from a previous attempt before starting
        ClearExistingEncounterMobs();

        // Bind participants
        BindParticipants();
        // Each registration checks its own flag or field, so a runner started again does not
        // subscribe twice.
        RegisterEntityDeathHandler();
        RegisterDietRespawnHandlers();
        SubscribeToAbilitySystem();

        // Register tick listener
        tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 500);
        // Publishes the list exactly as the caller passed it, not the deduplicated copy stored in
        // state.
        PublishStarted(participantUids, state.totalWaves);
        FireStartEffects();
        FireQuestHooks(definition.questHooks?.onStart, "onStart");

        // Called last, so every handler and listener is in place before the first mobs can appear.
        BeginPreparationOrFirstWave();
        return true;
    }

    /// <summary>
    /// Starts an endless-mode encounter — no authored wave track; the wave queue is
    /// generated procedurally from the encounter's endless pool definition.
    /// </summary>
    private bool StartEndless(string difficultyId, List<string> participantUids)
    {
        // A difficulty id that matches the pool's modifiers selects that modifier; otherwise the
        // stored id stays "endless". The synthetic difficulty takes the modifier's values and
        // falls back to the pool's. Its wave list is empty, and without a pool currentDifficulty
        // is left null.
        endlessModifier = null;
        state.difficultyId = "endless";

        if (definition.endlessPool?.difficulties != null && !string.IsNullOrWhiteSpace(difficultyId)
            && definition.endlessPool.difficulties.TryGetValue(difficultyId, out var mod))
        {
            endlessModifier = mod;
            state.difficultyId = difficultyId;
        }

        var pool = definition.endlessPool;
        currentDifficulty = pool == null ? null : new EncounterDifficulty
        {
            difficultyId = state.difficultyId,
            healthMult = endlessModifier?.healthMultScale ?? pool.healthMult,
            damageMult = endlessModifier?.damageMultScale ?? pool.damageMult,
            damageTierBonus = endlessModifier?.damageTierBonus ?? 0,
            waves = new List<WaveDefinition>(),
            rewards = endlessModifier?.rewards ?? pool.rewards,
            runeCooldownReduction = endlessModifier?.runeCooldownReduction ?? -1f,
            mobKillRewardMult = endlessModifier?.mobKillRewardMult ?? 1f
        };
        currentWave = null;

        // This Preparing status is provisional; BeginPreparationOrFirstWave sets the real status
        // at the end of the method.
        state.status = EncounterStatus.Preparing;
        state.currentWaveIndex = 0;
        state.totalWaves = 0; // endless — no fixed wave count
        state.aliveMobEntityIds.Clear();
        state.corpseEntityIds?.Clear();
        state.bossEntityId = 0;
        state.bossSpawned = false;
        state.secondaryBossEntityId = 0;
        state.secondaryBossSpawned = false;
        state.linkedHealthActive = false;
        state.participantUids = participantUids != null
            ? participantUids.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        state.participantKills = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        state.participantDeaths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        state.secondChanceUids = new List<string>();

        if (state.participantUids != null)
            foreach (var uid in state.participantUids)
                state.participantKills[uid] = 0;

        state.startTotalHours = sapi.World.Calendar.TotalHours;
        MarkStarters();
        // The best wave and survival time start at zero, so a failure before clearing any wave
        // pays no endless reward and records no leaderboard entry.
        state.bestWaveReached = 0;
        state.survivalSeconds = 0;
        state.dirty = true;

        encounterStartMs = sapi.World.ElapsedMilliseconds;
        state.encounterStartMs = (long)encounterStartMs;
        state.lastMobDeathMs = (long)encounterStartMs;

        // Endless runs have no overall time limit, so even a configured time-limit failure
        // condition never fires here.
        timeLimitSeconds = 0; // endless mode has no overall time limit

        lastKillTotal = 0;
        lastKillMs = sapi.World.ElapsedMilliseconds;
        noKillRecallActive = false;

        ClearExistingEncounterMobs();

        BindParticipants();
        RegisterEntityDeathHandler();
        RegisterDietRespawnHandlers();
        SubscribeToAbilitySystem();

        tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 500);
        PublishStarted(participantUids, 0);
        FireStartEffects();
        FireQuestHooks(definition.questHooks?.onStart, "onStart");

        BeginPreparationOrFirstWave();
        return true;
    }

    /// <summary>
    /// During cooldown it ends the cooldown and returns to Idle without failing. During a run it
    /// fails with reason "aborted", which pays whatever Fail pays for the progress made. In any
    /// other status it does nothing.
    /// </summary>
    public void Abort()
    {
        if (state.status == EncounterStatus.Cooldown)
        {
            ResetCooldown();
            return;
        }
        if (state.status != EncounterStatus.Active && state.status != EncounterStatus.Preparing) return;
        Fail("aborted");
    }

    private void OnTick(float dt)
    {
        // Runs every 500 ms from Start until StartCooldown or Dispose. The disposed check covers a
        // tick already queued when Dispose ran.
        if (disposed) return;

        // Check participant presence
        if (!AnyParticipantOnline())
        {
            if (allOfflineSinceMs == 0)
            {
                allOfflineSinceMs = sapi.World.ElapsedMilliseconds;
            }
            else if (definition.abandonTimeoutMinutes > 0 &&
                     (sapi.World.ElapsedMilliseconds - allOfflineSinceMs) > definition.abandonTimeoutMinutes * 60000.0)
            {
                QuestLog.Important(QuestLog.Category.EncounterCombat, "[EncounterRunner] Encounter '{0}' abandoned — all participants offline for {1} min. Failing.",
                    definition.encounterId, definition.abandonTimeoutMinutes);
                Fail("abandoned");
            }
            return;
        }
        allOfflineSinceMs = 0;

        if (state.status == EncounterStatus.Preparing)
        {
            // When the deadline passes the run turns Active and starts the wave that
            // currentWaveIndex already names: zero at start, or the index CheckWaveClear advanced
            // to.
            if (sapi.World.ElapsedMilliseconds >= state.preparationEndMs)
            {
                state.status = EncounterStatus.Active;
                state.dirty = true;
                if (definition.endlessMode)
                    StartNextEndlessWave();
                else
                    StartNextWave();
            }
            return;
        }

        if (state.status != EncounterStatus.Active) return;

        double elapsedHours = sapi.World.Calendar.TotalHours;
        lastTickTotalHours = elapsedHours;

        if (definition.endlessMode)
        {
            // Endless survival time is real elapsed time since the start, including preparation
            // and any offline stretch.
            state.survivalSeconds = (sapi.World.ElapsedMilliseconds - encounterStartMs) / 1000.0;
            state.dirty = true;
        }

        // The checks run in a fixed order. If CheckWaveClear completes the run, the later checks
        // can no longer fail it, because Fail only acts while Active or Preparing.
        SyncLinkedHealth();
        CheckWaveClear();
        CheckFailureConditions();
        UpdateNoKillRecall();
        TrySpawnMobFinderParticles();
    }

    /// <summary>
    /// Ends a cooldown early: stops the one-second tick, zeroes all three cooldown end stamps and
    /// publishes cooldown-ended. Any other status is left untouched.
    /// </summary>
    public void ResetCooldown()
    {
        bool wasOnCooldown = state.status == EncounterStatus.Cooldown;
        if (wasOnCooldown)
        {
            // Stop the per-second cooldown tick listener.
            if (cooldownTickListenerId != 0)
            {
                sapi?.Event?.UnregisterGameTickListener(cooldownTickListenerId);
                cooldownTickListenerId = 0;
            }
            state.status = EncounterStatus.Idle;
            state.cooldownEndRealMs = 0;
            state.cooldownEndUtcMs = 0;
            state.cooldownUntilTotalHours = 0;
            state.dirty = true;
            PublishCooldownEnded();
        }
    }

    private void OnCooldownTick(float dt)
    {
        if (disposed) return;
        if (state.status != EncounterStatus.Cooldown) return;

        // Uses the elapsed-ms stamp. A zero stamp is never treated as reached here; RestoreState
        // handles that case by going straight to Idle.
        if (state.cooldownEndRealMs > 0 && sapi.World.ElapsedMilliseconds >= state.cooldownEndRealMs)
        {
            state.status = EncounterStatus.Idle;
            state.dirty = true;
            PublishCooldownEnded();
            if (cooldownTickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(cooldownTickListenerId);
                cooldownTickListenerId = 0;
            }
        }
    }

    // ------------------------------
    // Linked health sync
    // ------------------------------

    private void SyncLinkedHealth()
    {
        // Acts only on a wave whose two bosses are both spawned and linked, at most once every 500
        // ms, and skips the round if either boss is unloaded. If exactly one boss is still alive,
        // the other is killed with reason Removed, so the pair always dies together.
        if (!state.linkedHealthActive) return;
        if (!state.bossSpawned || !state.secondaryBossSpawned) return;
        if (state.bossEntityId == 0 || state.secondaryBossEntityId == 0) return;

        long now = sapi.World.ElapsedMilliseconds;
        if (now - lastLinkedHealthSyncMs < 500) return;
        lastLinkedHealthSyncMs = now;

        var boss1 = sapi.World.LoadedEntities.TryGetValue(state.bossEntityId, out var b1) ? b1 : null;
        var boss2 = sapi.World.LoadedEntities.TryGetValue(state.secondaryBossEntityId, out var b2) ? b2 : null;

        if (boss1 == null || boss2 == null) return;

        if (!boss1.Alive && boss2.Alive)
        {
            boss2.Die(EnumDespawnReason.Removed, null);
        }
        else if (!boss2.Alive && boss1.Alive)
        {
            boss1.Die(EnumDespawnReason.Removed, null);
        }
        else if (boss1.Alive && boss2.Alive)
        {
            if (!boss1.TryGetHealth(out var tree1, out var h1, out var max1) || !boss2.TryGetHealth(out var tree2, out var h2, out var max2))
                return;

            if (linkedBossLastHealth <= 0 || linkedSecondaryLastHealth <= 0)
            {
                // First sync — record starting values, don't drain
                float startHealth = Math.Min(h1, h2);
                // Only a boss above the lower value is written and its health path marked dirty,
                // so clients see the change. For example, 800 and 1000 both become 800.
                if (Math.Abs(startHealth - h1) > 0.001f)
                {
                    tree1.SetFloat("currenthealth", startHealth);
                    boss1.WatchedAttributes.MarkPathDirty("health");
                }
                if (Math.Abs(startHealth - h2) > 0.001f)
                {
                    tree2.SetFloat("currenthealth", startHealth);
                    boss2.WatchedAttributes.MarkPathDirty("health");
                }
                linkedBossLastHealth = startHealth;
                linkedSecondaryLastHealth = startHealth;
            }
            else
            {
                // Paired bosses: damage taken by either boss is mirrored onto its partner.
                var (newBoss1, newBoss2, shouldDie) = ApplyLinkedHealthDelta(h1, h2, linkedBossLastHealth, linkedSecondaryLastHealth, max1, max2);
                // When mirrored damage takes either boss to zero, both are killed and the stored
                // health values are zeroed. A later pair therefore starts again with a first sync.
                if (shouldDie)
                {
                    boss1.Die(EnumDespawnReason.Removed, null);
                    boss2.Die(EnumDespawnReason.Removed, null);
                    linkedBossLastHealth = 0;
                    linkedSecondaryLastHealth = 0;
                    return;
                }
                if (Math.Abs(newBoss1 - h1) > 0.001f)
                {
                    tree1.SetFloat("currenthealth", newBoss1);
                    boss1.WatchedAttributes.MarkPathDirty("health");
                }
                if (Math.Abs(newBoss2 - h2) > 0.001f)
                {
                    tree2.SetFloat("currenthealth", newBoss2);
                    boss2.WatchedAttributes.MarkPathDirty("health");
                }
                // Stores the values actually written, so the next delta measures only the damage
                // dealt since this sync.
                linkedBossLastHealth = newBoss1;
                linkedSecondaryLastHealth = newBoss2;
            }
        }
    }

    /// <summary>
    /// Copies each boss's loss since the last sync onto its partner, clamped to 0..max. With last
    /// 100/100 and now 90/100, delta1 is 10 and delta2 is 0, giving 90/90. If both were hit, 50/50
    /// dropping to 40/45 gives 40−5=35 and 45−10=35. A result at zero returns zeros with shouldDie
    /// true. A non-positive last value means there is no baseline, and the current values are only
    /// clamped.
    /// </summary>
    internal static (float hp1, float hp2, bool shouldDie) ApplyLinkedHealthDelta(
        float hp1, float hp2, float lastHp1, float lastHp2, float maxHp1, float maxHp2)
    {
        if (lastHp1 <= 0 || lastHp2 <= 0)
        {
            return (Math.Clamp(hp1, 0, maxHp1), Math.Clamp(hp2, 0, maxHp2), false);
        }

        float delta1 = lastHp1 - hp1; // positive = boss1 lost HP (was hit)
        float delta2 = lastHp2 - hp2; // positive = boss2 lost HP (was hit)

        // Each boss also loses what its partner lost.
        float new1 = Math.Clamp(hp1 - delta2, 0, maxHp1);
        float new2 = Math.Clamp(hp2 - delta1, 0, maxHp2);
        // Both die as soon as either reaches 0.
        bool shouldDie = new1 <= 0f || new2 <= 0f;

        return shouldDie ? (0f, 0f, true) : (new1, new2, false);
    }

    // ------------------------------
    // Wave / Failure Logic
    // ------------------------------

    private void CheckWaveClear()
    {
        // Called on each Active tick. It returns early while deferred minion batches remain, so a
        // wave cannot clear between batches.
        if (state.status != EncounterStatus.Active) return;
        if (pendingSpawnCount > 0) return; // still deferring mob spawns — do not clear wave yet

        // Kill targets that read zero are rebuilt from the current wave's spawn list. If that also
        // gives zero, as for a boss-only or empty wave, the kill check is skipped and only the
        // boss checks decide. A killCount wave caps the requirement, e.g. killCount 5 of 8 counted
        // mobs needs 5 kills.
        if (state.nonIgnoredMobsTotal <= 0 || state.requiredKills <= 0)
        {
            if (currentWave != null)
            {
                int participantCount = state.participantUids?.Count ?? 1;
                var spawnList = BuildSpawnList(currentWave, definition, participantCount);
                int nonIgnored = 0;
                for (int i = 0; i < spawnList.Count; i++)
                    if (!spawnList[i].ignoreForWaveClear) nonIgnored++;
                state.nonIgnoredMobsTotal = nonIgnored;
                state.requiredKills = currentWave.clearCondition == "killCount" && currentWave.killCount > 0
                    ? Math.Min(currentWave.killCount, nonIgnored)
                    : nonIgnored;
            }
            else
            {
                state.nonIgnoredMobsTotal = 0;
                state.requiredKills = 0;
            }
        }

        if (state.nonIgnoredMobsTotal > 0 && state.requiredKills > 0)
        {
            // sAPI.World.LoadedEntities naturally drops confirmed-dead entities, but keep the explicit
            // Alive check as a fast-fail. Missing entities get a grace window so vanilla heal/sleep races
            // do not clear a wave after one missed read.
            int aliveCount = 0;
            // Walks backwards because mobs whose grace has expired are removed from the list in
            // place. A live mob carrying the ignore attribute is not counted as remaining.
            for (int i = state.aliveMobEntityIds.Count - 1; i >= 0; i--)
            {
                long eid = state.aliveMobEntityIds[i];
                if (sapi.World.LoadedEntities.TryGetValue(eid, out var e) && e != null && e.Alive)
                {
                    if (e.WatchedAttributes != null &&
                        e.WatchedAttributes.GetBool(IgnoreWaveClearKey, false))
                        continue; // Ignored for wave clear — do not count toward remaining
                    aliveCount++;
                }
                else
                {
                    long now = sapi.World.ElapsedMilliseconds;
                    if (!missingMobSinceMs.TryGetValue(eid, out long firstMissingMs))
                    {
                        missingMobSinceMs[eid] = now;
                        aliveCount++; // One missing tick is likely a transient loaded-entity table race.
                    }
                    else if (now - firstMissingMs < MissingEntityGraceMs)
                    {
                        aliveCount++; // Keep the wave active until the grace window expires.
                    }
                    else
                    {
                        missingMobSinceMs.Remove(eid);
                        state.aliveMobEntityIds.RemoveAt(i);
                        QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Mob {0} of '{1}' vanished without a death event — counted as cleared.", eid, definition.encounterId);
                    }
                }
            }

            // Kills are inferred rather than counted: for example, 8 counted mobs with 3 still
            // alive or within grace gives 5, which meets a requirement of 5.
            int killed = state.nonIgnoredMobsTotal - aliveCount;
            if (killed < state.requiredKills) return;
        }

        // Regular-kill threshold met — but a wave with a boss stays active until
        // BOTH the boss and its paired partner are genuinely dead. Merely being absent from the loaded
        // entity table is NOT death (adaptive-sleep / pending-removal); advance only on a confirmed kill.
        if (!IsBossConfirmedDead(state.bossSpawned, state.bossEntityId))
        {
            // The flag is only raised after the boss has been missing for two minutes. It is
            // cleared before Fail, so it cannot carry over into a later run.
            if (pendingBossLostFail)
            {
                pendingBossLostFail = false;
                Fail("bossLost");
            }
            return; // boss still present (or pending status-check) — keep waiting
        }
        if (!IsBossConfirmedDead(state.secondaryBossSpawned, state.secondaryBossEntityId))
        {
            // Same handling for the paired or secondary boss, which must also be confirmed dead
            // before the wave advances.
            if (pendingBossLostFail)
            {
                pendingBossLostFail = false;
                Fail("bossLost");
            }
            return; // partner boss still present — keep waiting
        }

        // Wave cleared!
        PublishWaveCleared();
        DespawnIgnoredWaveClearMobs();
        DespawnWaveCorpses();
        state.currentWaveIndex++;
        state.aliveMobEntityIds.Clear();
        missingMobSinceMs.Clear();
        missingBossSinceMs.Clear();
        state.bossEntityId = 0;
        state.bossSpawned = false;
        state.secondaryBossEntityId = 0;
        state.secondaryBossSpawned = false;
        state.linkedHealthActive = false;
        state.dirty = true;

        // Endless runs record the deepest cleared wave and generate the next wave at once, with no
        // Preparing pause.
        if (definition.endlessMode)
        {
            // bestWaveReached tracks the deepest wave cleared.
            if (state.currentWaveIndex > state.bestWaveReached)
            {
                state.bestWaveReached = state.currentWaveIndex;
            }
            StartNextEndlessWave();
        }
        else if (currentDifficulty == null || state.currentWaveIndex >= currentDifficulty.waves.Count)
        {
            Complete();
        }
        else
        {
            // Otherwise the next wave waits in Preparing for its delayBeforeWaveMs (2000 when the
            // wave entry is null; a delay of 0 becomes 1 ms). OnTick starts it once that time has
            // passed.
            var nextWave = currentDifficulty.waves[state.currentWaveIndex];
            state.status = EncounterStatus.Preparing;
            state.preparationEndMs = sapi.World.ElapsedMilliseconds + Math.Max(1, nextWave?.delayBeforeWaveMs ?? 2000);
            state.dirty = true;
        }
    }

    private void BeginPreparationOrFirstWave()
    {
        // With preparationSeconds 10 the deadline is set 10 000 ms ahead and the preparation
        // notice is sent. With no preparation the first wave starts inside this call, and no
        // preparation notice is sent.
        if (definition.preparationSeconds > 0)
        {
            state.status = EncounterStatus.Preparing;
            state.preparationEndMs = (long)(sapi.World.ElapsedMilliseconds + (definition.preparationSeconds * 1000));
            state.dirty = true;
            AnnouncePreparation();
        }
        else
        {
            state.status = EncounterStatus.Active;
            state.preparationEndMs = 0;
            if (definition.endlessMode)
                StartNextEndlessWave();
            else
                StartNextWave();
        }
    }

    private void StartNextWave()
    {
        // Used only by the authored track. An index past the end completes the run, and an invalid
        // wave fails the whole run rather than being skipped. Hooks and effects fire before
        // SpawnWave, and wave-reached hooks receive the 1-based wave number.
        if (state.status != EncounterStatus.Active) return;
        if (currentDifficulty == null) return;

        if (state.currentWaveIndex >= currentDifficulty.waves.Count)
        {
            Complete();
            return;
        }

        var wave = currentDifficulty.waves[state.currentWaveIndex];
        if (!wave.IsValid())
        {
            QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Wave '{0}' is invalid in encounter '{1}'.", wave.waveId, definition.encounterId);
            Fail("invalidWave");
            return;
        }

        currentWave = wave;
        PublishWaveStarted(wave);
        FireQuestHooks(definition.questHooks?.onWaveStart, "onWaveStart");
        FireWaveReachedHooks(state.currentWaveIndex + 1);
        FireWaveEffects(wave);
        SpawnWave(wave);
    }

    private void CheckFailureConditions()
    {
        // Checks all-dead, all-died-once, zone leave, time limit and the no-death timeout in that
        // order, and stops at the first failure.
        var conditions = definition.failureConditions;
        if (conditions == null) return;

        // Participants without a loaded entity count as missing. Any living participant resets the
        // window, and so does having nobody online, which leaves that case to the abandon timeout.
        // If every online participant is dead and nobody is offline, the run fails at once. If
        // some are offline, it waits allPlayersDeadOfflineGraceSeconds from the first such tick,
        // e.g. 20 s.
        if (conditions.allPlayersDead && state.participantUids.Count > 0)
        {
            bool anyAlive = false;
            bool anyKnown = false;
            bool anyMissing = false;
            foreach (var uid in state.participantUids)
            {
                var participant = QuestOnlinePlayers.GetByUid(uid);
                if (participant?.Entity == null)
                {
                    anyMissing = true;
                    continue;
                }
                anyKnown = true;
                if (participant.Entity.Alive)
                {
                    anyAlive = true;
                    break;
                }
            }

            if (anyAlive)
            {
                allDeadSinceMs = 0;
            }
            else if (!anyKnown)
            {
                allDeadSinceMs = 0;
            }
            else
            {
                if (!anyMissing)
                {
                    Fail("allPlayersDead");
                    return;
                }
                long elapsed = sapi.World.ElapsedMilliseconds;
                if (allDeadSinceMs == 0)
                    allDeadSinceMs = elapsed;
                else if (elapsed - allDeadSinceMs >= (long)(conditions.allPlayersDeadOfflineGraceSeconds * 1000))
                {
                    Fail("allPlayersDead");
                    return;
                }
            }
        }
        else
        {
            allDeadSinceMs = 0;
        }

        // Fails once every participant has at least one recorded death. Deaths are only counted by
        // TryHandlePlayerDeath, so a death outside the zone by an unbound player does not count.
        if (conditions.allPlayersDiedOnce && state.participantUids.Count > 0)
        {
            bool anyoneNotDied = false;
            foreach (var uid in state.participantUids)
            {
                if (!state.participantDeaths.TryGetValue(uid, out int deaths) || deaths == 0)
                {
                    anyoneNotDied = true;
                    break;
                }
            }
            if (!anyoneNotDied)
            {
                Fail("allPlayersDied");
                return;
            }
        }

        // CheckZoneLeave can call Fail itself; the status check stops the remaining checks from
        // running after it does.
        CheckZoneLeave();
        if (state.status != EncounterStatus.Active) return;

        // Measured in real time from encounterStartMs, so preparation pauses and offline stretches
        // count toward the limit.
        if (conditions.timeLimit && timeLimitSeconds > 0)
        {
            double elapsed = (sapi.World.ElapsedMilliseconds - encounterStartMs) / 1000.0;
            if (elapsed >= timeLimitSeconds)
            {
                Fail("timeLimit");
                return;
            }
        }

        // Measured from the last tracked mob or boss death, which Start seeds with the start time.
        // With 120 s, two minutes without a tracked death fails the run, and time spent preparing
        // the next wave counts toward it.
        if (conditions.noDeathTimeoutSeconds > 0)
        {
            double elapsedNoDeath = (sapi.World.ElapsedMilliseconds - state.lastMobDeathMs) / 1000.0;

            if (elapsedNoDeath >= conditions.noDeathTimeoutSeconds)
            {
                Fail("noDeathTimeout");
            }
        }
    }

    /// <summary>
    /// Duration is real time since encounterStartMs, including every preparation pause. Events,
    /// announcement, leaderboard and hooks all run before the payout.
    /// </summary>
    private void Complete()
    {
        // Guard against completing twice.
        if (state.status != EncounterStatus.Active) return;

        currentWave = null;
        state.status = EncounterStatus.Completed;
        state.dirty = true;
        double durationSeconds = (sapi.World.ElapsedMilliseconds - encounterStartMs) / 1000.0;
        PublishCompleted(durationSeconds);
        AnnounceCompletion(durationSeconds);
        RecordLeaderboardResult(durationSeconds);
        FireQuestHooks(definition.questHooks?.onComplete, "onComplete");

        // Always despawn mobs and start cooldown, even if reward distribution throws
        try
        {
            // Rewards go to every online participant, not only those in the credited set.
            // DespawnAllMobs removes the tracked ids, then ClearExistingEncounterMobs sweeps the
            // zone for marked leftovers that were never tracked.
            DistributeRewards();
            DespawnAllMobs();
            ClearExistingEncounterMobs();
        }
        finally
        {
            StartCooldown();
        }
    }

    /// <summary>
    /// Public entry for external failures as well as the runner's own checks. It acts only while
    /// Active or Preparing, so a second call in the same tick, or a call after completion, does
    /// nothing.
    /// </summary>
    public void Fail(string reason)
    {
        if (state.status != EncounterStatus.Active && state.status != EncounterStatus.Preparing) return;

        currentWave = null;
        state.status = EncounterStatus.Failed;
        state.dirty = true;
        PublishFailed(reason);
        AnnounceFailure(reason);
        FireQuestHooks(definition.questHooks?.onFail, "onFail");

        // Always despawn mobs and start cooldown, even if reward distribution throws
        try
        {
            // Endless runs pay out by the best wave reached; authored runs get consolation rewards.
            if (definition.endlessMode && state.bestWaveReached > 0)
            {
                // bestWaveReached is passed as the reward multiplier. Reaching wave 3 therefore
                // triples the scalable action amounts, and because the value is at least 1 the
                // item and random rewards are granted too.
                DistributeRewards(state.bestWaveReached);
            }
            else if (!definition.endlessMode && state.currentWaveIndex > 0)
            {
                // Authored runs that cleared at least one wave get part of their currency rewards;
                // a failure in the first wave gets nothing.
                DistributeConsolationRewards();
            }

            // Failures record with duration 0. The authored path then records nothing, while the
            // endless path records the best wave reached.
            RecordLeaderboardResult(0, failed: true);
            DespawnAllMobs();
            ClearExistingEncounterMobs();
        }
        finally
        {
            StartCooldown();
        }
    }

    /// <summary>
    /// Unbinds respawn, stops OnTick and cancels deferred spawns before stamping the cooldown. A
    /// missing or zero cooldownMinutes means 20 minutes. Three end stamps are kept: elapsed ms for
    /// the live tick, UTC ms so RestoreState can carry the cooldown across a restart, and calendar
    /// hours scaled by CalendarSpeedMul, e.g. 30 minutes at a multiplier of 2 adds 1 hour.
    /// </summary>
    private void StartCooldown()
    {
        UnbindParticipants();
        if (tickListenerId != 0)
        {
            sapi.Event.UnregisterGameTickListener(tickListenerId);
            tickListenerId = 0;
        }

        // Cancel any deferred mob spawns so they don't fire after cooldown
        CancelPendingSpawns();

        long cooldownMs = definition.cooldownMinutes > 0
            ? (long)(definition.cooldownMinutes * 60000)
            : 20 * 60000L;

        state.cooldownEndRealMs = sapi.World.ElapsedMilliseconds + cooldownMs;
        state.cooldownEndUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + cooldownMs;
        state.cooldownUntilTotalHours = sapi.World.Calendar.TotalHours
            + (cooldownMs / 3600000.0 * (sapi.World.Calendar?.CalendarSpeedMul ?? 1f));
        state.status = EncounterStatus.Cooldown;
        state.dirty = true;

        PublishCooldownStarted();

        cooldownTickListenerId = sapi.Event.RegisterGameTickListener(OnCooldownTick, 1000);
    }

    /// <summary>
    /// Progression records are keyed as "encounter:difficulty" for authored runs and by the bare id
    /// for endless runs; the database queue gets the id and difficulty separately, with an empty
    /// difficulty for endless. Deaths are summed across all participants, and every credited
    /// participant gets the same record. Endless records a wave count; authored records minutes and
    /// skips when the duration is not positive.
    /// </summary>
    private void RecordLeaderboardResult(double durationSeconds, bool failed = false)
    {
        if (sapi == null || state?.participantUids == null || state.participantUids.Count == 0) return;

        var progSys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
        var questSys = sapi.ModLoader.GetModSystem<QuestSystem>(true);
        var dbSync = questSys?.GetDbSyncService();

        string encounterKey = definition.encounterId;
        string difficultyForKey = state.difficultyId != "endless" ? state.difficultyId ?? "" : "";
        if (!string.IsNullOrWhiteSpace(state.difficultyId) && state.difficultyId != "endless")
            encounterKey = definition.encounterId + ":" + state.difficultyId;

        int deaths = 0;
        if (state.participantDeaths != null)
        {
            foreach (var kvp in state.participantDeaths)
                deaths += kvp.Value;
        }

        if (definition.endlessMode)
        {
            // On failure, only credit the best wave reached.
            int waveScore = failed ? state.bestWaveReached : state.currentWaveIndex;
            if (waveScore <= 0) return;
            double minutesFromTimer = durationSeconds > 0
                ? durationSeconds / 60.0
                : (sapi.World.ElapsedMilliseconds - encounterStartMs) / 60000.0;

            foreach (var uid in CreditedParticipants())
            {
                progSys?.RecordEncounterResult(
                    playerUid: uid,
                    encounterKey: encounterKey,
                    metric: "waves",
                    value: waveScore,
                    waveCount: waveScore,
                    durationMinutes: 0,
                    deaths: deaths
                );

                var sp = QuestOnlinePlayers.GetByUid(uid);
                dbSync?.QueueEncounterRecord(
                    playerUid: uid,
                    playerName: sp?.PlayerName,
                    encounterKey: definition.encounterId,
                    difficultyId: difficultyForKey,
                    leaderboardKind: "waves",
                    durationSeconds: 0,
                    wavesCompleted: waveScore,
                    deaths: deaths,
                    timeoutSeconds: 0,
                    success: !failed
                );
            }
        }
        else
        {
            if (durationSeconds <= 0) return;

            // Authored runs rank by time, e.g. 450 seconds records 7.5 minutes, with the reached
            // wave index passed alongside.
            double minutes = durationSeconds / 60.0;
            int score = state.currentWaveIndex;

            foreach (var uid in CreditedParticipants())
            {
                progSys?.RecordEncounterResult(
                    playerUid: uid,
                    encounterKey: encounterKey,
                    metric: "time",
                    value: minutes,
                    waveCount: score,
                    durationMinutes: minutes,
                    deaths: deaths
                );

                var sp = QuestOnlinePlayers.GetByUid(uid);
                dbSync?.QueueEncounterRecord(
                    playerUid: uid,
                    playerName: sp?.PlayerName,
                    encounterKey: definition.encounterId,
                    difficultyId: difficultyForKey,
                    leaderboardKind: "time",
                    durationSeconds: durationSeconds,
                    wavesCompleted: 0,
                    deaths: deaths,
                    timeoutSeconds: 0,
                    success: !failed
                );
            }
        }
    }

    /// <summary>
    /// Removes every tracked mob, corpse and both bosses, alive or not, then resets the ids and
    /// flags. Used when the run ends.
    /// </summary>
    private void DespawnAllMobs()
    {
        for (int i = 0; i < state.aliveMobEntityIds.Count; i++)
            TryDespawnEntity(state.aliveMobEntityIds[i], onlyDead: false);
        state.aliveMobEntityIds.Clear();
        if (state.corpseEntityIds != null)
        {
            for (int i = 0; i < state.corpseEntityIds.Count; i++)
                TryDespawnEntity(state.corpseEntityIds[i], onlyDead: false);
            state.corpseEntityIds.Clear();
        }
        TryDespawnEntity(state.bossEntityId, onlyDead: false);
        state.bossEntityId = 0;
        state.bossSpawned = false;
        TryDespawnEntity(state.secondaryBossEntityId, onlyDead: false);
        state.secondaryBossEntityId = 0;
        state.secondaryBossSpawned = false;
        state.dirty = true;
    }

    /// <summary>
    /// Drops each flagged mob from both tracking lists before despawning it, so wave-clear counting
    /// never sees it again.
    /// </summary>
    private void DespawnIgnoredWaveClearMobs()
    {
        if (ignoredWaveClearEntityIds.Count == 0) return;
        for (int i = 0; i < ignoredWaveClearEntityIds.Count; i++)
        {
            long eid = ignoredWaveClearEntityIds[i];
            state.aliveMobEntityIds.Remove(eid);
            state.corpseEntityIds?.Remove(eid);
            TryDespawnEntity(eid, onlyDead: false);
        }
        ignoredWaveClearEntityIds.Clear();
        state.dirty = true;
    }

    /// <summary>
    /// Runs before the wave-clear code resets the boss ids, so dead bosses are removed here too.
    /// Live entities are left alone because onlyDead is set.
    /// </summary>
    private void DespawnWaveCorpses()
    {
        if (state.corpseEntityIds != null)
        {
            for (int i = 0; i < state.corpseEntityIds.Count; i++)
                TryDespawnEntity(state.corpseEntityIds[i], onlyDead: true);
            state.corpseEntityIds.Clear();
        }
        TryDespawnEntity(state.bossEntityId, onlyDead: true);
        TryDespawnEntity(state.secondaryBossEntityId, onlyDead: true);
        state.dirty = true;
    }

    /// <summary>
    /// Ignores id 0 and entities that are not loaded. Living entities despawn with reason Removed
    /// and dead ones with Expire. A failure is logged at debug level and swallowed, so one bad
    /// entity does not stop a caller's loop.
    /// </summary>
    private void TryDespawnEntity(long entityId, bool onlyDead)
    {
        if (entityId == 0) return;
        if (!sapi.World.LoadedEntities.TryGetValue(entityId, out var entity) || entity == null) return;
        if (onlyDead && entity.Alive) return;

        try
        {
            sapi.World.DespawnEntity(entity, new EntityDespawnData
            {
                Reason = entity.Alive ? EnumDespawnReason.Removed : EnumDespawnReason.Expire
            });
        }
        catch (Exception ex)
        {
            QuestLog.Debug(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to despawn entity {0}: {1}", entityId, ex);
        }
    }

    /// <summary>
    /// Sweeps non-player agents within zoneRadius (40 when unset), both horizontally and
    /// vertically, of a point one block above the anchor's centre. An entity is removed when it has
    /// a damage-multiplier attribute other than 1, the ignore-for-wave-clear flag, a key ending in
    /// ":summonedbyentityid", or one of SummonMarkerKeys. A mob with a multiplier of exactly 1 and
    /// none of the other markers is not matched.
    /// </summary>
    private void ClearExistingEncounterMobs()
    {
        if (sapi?.World == null || anchorPos == null) return;

        try
        {
            var center = new Vec3d(anchorPos.X + 0.5, anchorPos.Y + 1, anchorPos.Z + 0.5);
            float radius = definition?.zoneRadius > 0 ? definition.zoneRadius : 40f;

            var entities = sapi.World.GetEntitiesAround(center, radius, radius, e =>
            {
                if (e is not EntityAgent agent) return false;
                if (e is EntityPlayer) return false;
                var watched = agent.WatchedAttributes;
                if (watched == null) return false;
                if (watched.GetFloat(EncounterDamageMultKey, 1.0f) != 1.0f || watched.GetBool(IgnoreWaveClearKey, false)) return true;
                foreach (var key in watched.Keys)
                {
                    if (key.EndsWith(":summonedbyentityid", StringComparison.OrdinalIgnoreCase)
                        || SummonMarkerKeys.Contains(key))
                    {
                        return true;
                    }
                }
                return false;
            }).ToList();

            foreach (var entity in entities)
            {
                try
                {
                    sapi.World.DespawnEntity(entity, new EntityDespawnData
                    {
                        Reason = entity.Alive ? EnumDespawnReason.Removed : EnumDespawnReason.Expire
                    });
                }
                catch (Exception ex)
                {
                    QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to despawn entity {0}: {1}",
                        entity?.EntityId, ex);
                }
            }
        }
        catch (Exception ex)
        {
            QuestLog.Debug(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to clear existing encounter mobs: {0}", ex);
        }
    }

    // ------------------------------
    // Participant Binding
    // ------------------------------

    private void BindParticipants()
    {
        // Binds each current participant to the respawn handler; does nothing when the definition
        // has no respawn at the block.
        if (respawnHandler == null) return;

        foreach (var uid in state.participantUids)
        {
            respawnHandler.BindPlayer(uid);
        }
    }

    /// <summary>
    /// Binds a single uid; blank uids and a missing handler are ignored.
    /// </summary>
    internal void BindParticipant(string uid)
    {
        if (string.IsNullOrWhiteSpace(uid)) return;
        respawnHandler?.BindPlayer(uid);
    }

    internal void UnbindParticipant(string uid)
    {
        if (string.IsNullOrWhiteSpace(uid)) return;
        respawnHandler?.UnbindPlayer(uid);
    }

    /// <summary>
    /// Counts a death only for a participant of an Active or Preparing run who is bound to the
    /// respawn handler or, if unbound, inside the zone cylinder. The diet is captured before the
    /// handler respawns the player. Returns the handler's result, or false without a handler, even
    /// though the death has already been counted.
    /// </summary>
    public bool TryHandlePlayerDeath(Vintagestory.API.Common.EntityPlayer player)
    {
        if (player?.Player == null) return false;
        if (player.Pos == null) return false;
        if (state.status != EncounterStatus.Active && state.status != EncounterStatus.Preparing) return false;
        if (state.participantUids == null || !state.participantUids.Contains(player.Player.PlayerUID)) return false;
        if (respawnHandler?.IsBound(player.Player.PlayerUID) != true)
        {
            if (!IsInside(player.Pos.XYZ, player.Pos.Dimension)) return false;
        }

        string uid = player.Player.PlayerUID;
        if (state.participantDeaths == null) state.participantDeaths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        state.participantDeaths[uid] = state.participantDeaths.TryGetValue(uid, out int d) ? d + 1 : 1;
        state.dirty = true;

        // Capture diet before direct respawn may dirty the player's state.
        if (ShouldPreserveDiet)
            EncounterDietPreservation.CaptureDiet(player.Player as IServerPlayer);

        return respawnHandler?.TryHandlePlayerDeath(player) ?? false;
    }

    /// <summary>
    /// Records each participant saved by the "secondchance" ability once; other abilities and
    /// non-participants are ignored.
    /// </summary>
    private void OnLethalIntercepted(EntityPlayer player, string abilityId)
    {
        if (player == null || state.participantUids == null) return;
        if (!"secondchance".Equals(abilityId, StringComparison.OrdinalIgnoreCase)) return;

        string uid = player.PlayerUID;
        if (string.IsNullOrWhiteSpace(uid)) return;
        if (!state.participantUids.Contains(uid)) return;

        if (state.secondChanceUids == null) state.secondChanceUids = new List<string>();
        if (!state.secondChanceUids.Contains(uid))
        {
            state.secondChanceUids.Add(uid);
            state.dirty = true;
        }
    }

    /// <summary>
    /// Subscribes to the AbilitySystem's LethalIntercepted event if the ability system is loaded.
    /// Called once when the encounter starts.
    /// </summary>
    private void SubscribeToAbilitySystem()
    {
        // Subscribes once. If the ability system is not loaded the flag stays false, and a later
        // start tries again.
        if (lethalInterceptSubscribed || sapi?.ModLoader == null) return;

        abilitySystem = sapi.ModLoader.GetModSystem<AbilitySystem>(true);
        if (abilitySystem != null)
        {
            abilitySystem.LethalIntercepted += OnLethalIntercepted;
            lethalInterceptSubscribed = true;
        }
    }

    private void UnsubscribeFromAbilitySystem()
    {
        // Also clears the cached system, so a later start looks it up afresh.
        if (!lethalInterceptSubscribed || abilitySystem == null) return;
        abilitySystem.LethalIntercepted -= OnLethalIntercepted;
        lethalInterceptSubscribed = false;
        abilitySystem = null;
    }

    private void UnbindParticipants()
    {
        // Bindings are cleared at the end only when clearBindingOnEnd is set; otherwise players
        // stay bound through the cooldown.
        if (definition.respawn == null || !definition.respawn.clearBindingOnEnd) return;
        respawnHandler?.UnbindAll();
    }

    /// <summary>
    /// Deferred work is keyed by name plus encounter id, e.g. "encounter-nextspawn:" followed by
    /// the id.
    /// </summary>
    private string DeferredKey(string name) => name + ":" + definition?.encounterId;
    /// <summary>
    /// Also zeroes pendingSpawnCount, so CheckWaveClear no longer waits for batches that will not
    /// arrive.
    /// </summary>
    private void CancelPendingSpawns() { QuestDeferred.Cancel(DeferredKey("encounter-nextspawn")); pendingSpawnCount = 0; }

    // ------------------------------
    // Event Publishing
    // ------------------------------

    private void PublishStarted(List<string> participants, int totalWaves)
    {
        QuestEvents.Publish("encounter.started", new EncounterStartedEvent
        {
            EncounterId = definition.encounterId,
            DifficultyId = state.difficultyId,
            ParticipantUids = participants,
            TotalWaves = totalWaves
        });
    }

    /// <summary>
    /// WaveIndex is 0-based, and TotalWaves is 0 for endless runs.
    /// </summary>
    private void PublishWaveStarted(WaveDefinition wave)
    {
        QuestEvents.Publish("encounter.wave.started", new EncounterWaveEvent
        {
            EncounterId = definition.encounterId,
            DifficultyId = state.difficultyId,
            WaveIndex = state.currentWaveIndex,
            TotalWaves = state.totalWaves,
            WaveId = wave.waveId
        });
    }

    /// <summary>
    /// Published before the index advances, so WaveIndex names the wave just cleared.
    /// </summary>
    private void PublishWaveCleared()
    {
        QuestEvents.Publish("encounter.wave.cleared", new EncounterWaveEvent
        {
            EncounterId = definition.encounterId,
            DifficultyId = state.difficultyId,
            WaveIndex = state.currentWaveIndex,
            TotalWaves = state.totalWaves,
            WaveId = currentWave?.waveId
        });
    }

    /// <summary>
    /// The participant list here is the credited set, while PublishFailed sends a copy of every
    /// participant.
    /// </summary>
    private void PublishCompleted(double durationSeconds)
    {
        int totalDeaths = 0;
        if (state.participantDeaths != null)
        {
            foreach (var kvp in state.participantDeaths)
                totalDeaths += kvp.Value;
        }

        QuestEvents.Publish("encounter.completed", new EncounterCompletedEvent
        {
            EncounterId = definition.encounterId,
            DifficultyId = state.difficultyId,
            ParticipantUids = CreditedParticipants(),
            DurationSeconds = durationSeconds,
            TotalDeaths = totalDeaths
        });
    }

    private void PublishFailed(string reason)
    {
        QuestEvents.Publish("encounter.failed", new EncounterFailedEvent
        {
            EncounterId = definition.encounterId,
            DifficultyId = state.difficultyId,
            FailureReason = reason,
            ParticipantUids = new List<string>(state.participantUids)
        });
    }

    /// <summary>
    /// Carries the calendar-hour end stamp; after ResetCooldown the cooldown-ended event carries
    /// zero because the stamp is cleared first.
    /// </summary>
    private void PublishCooldownStarted()
    {
        QuestEvents.Publish("encounter.cooldown.started", new EncounterCooldownEvent
        {
            EncounterId = definition.encounterId,
            CooldownEndTotalHours = state.cooldownUntilTotalHours
        });
    }

    private void PublishCooldownEnded()
    {
        QuestEvents.Publish("encounter.cooldown.ended", new EncounterCooldownEvent
        {
            EncounterId = definition.encounterId,
            CooldownEndTotalHours = state.cooldownUntilTotalHours
        });
    }

    private void RegisterEntityDeathHandler()
    {
        // The stored delegate is the exact instance later removed, and it guards against double
        // registration.
        if (onEntityDeathHandler != null) return;
        onEntityDeathHandler = OnEntityDeath;
        sapi.Event.OnEntityDeath += onEntityDeathHandler;
    }

    private void UnregisterEntityDeathHandler()
    {
        if (onEntityDeathHandler == null) return;
        sapi.Event.OnEntityDeath -= onEntityDeathHandler;
        onEntityDeathHandler = null;
    }

    private void RegisterDietRespawnHandlers()
    {
        // These are server-wide events, so the handlers run for every player, not only
        // participants. Only Dispose removes them; StartCooldown leaves them subscribed.
        if (dietRespawnSubscribed) return;
        dietRespawnSubscribed = true;

        sapi.Event.PlayerRespawn += OnPlayerRespawn;
        sapi.Event.PlayerLeave += OnPlayerLeave;
    }

    private void UnregisterDietRespawnHandlers()
    {
        if (!dietRespawnSubscribed) return;
        dietRespawnSubscribed = false;

        sapi.Event.PlayerRespawn -= OnPlayerRespawn;
        sapi.Event.PlayerLeave -= OnPlayerLeave;
    }

    /// <summary>
    /// Diet preservation defaults to on when the definition has no respawn section.
    /// </summary>
    private bool ShouldPreserveDiet => definition.respawn?.preserveDietOnDeath ?? true;

    private void OnPlayerRespawn(IServerPlayer player)
    {
        if (!ShouldPreserveDiet) return;
        EncounterDietPreservation.RestoreDiet(player);
    }

    private void OnPlayerLeave(IServerPlayer player)
    {
        if (!ShouldPreserveDiet) return;
        EncounterDietPreservation.Clear(player.PlayerUID);
    }

    /// <summary>
    /// Fires a "bosskill" event for each online credited participant who is inside the zone or
    /// bound to the respawn handler. Bosses carrying the quest-target behaviour are skipped.
    /// GroupSize is the number of qualifying players, and the duration is minutes since start, e.g.
    /// 570 s gives 9.5. Each player is handled in its own try, so one failure does not stop the
    /// rest.
    /// </summary>
    private void FireWaveBossKillAchievement(Entity boss)
    {
        if (boss?.Code == null || state?.participantUids == null) return;
        if (boss.GetBehavior<EntityBehaviorQuestTarget>() != null) return;

        var achieveSys = sapi.ModLoader.GetModSystem<VsQuest.Achievements.AchievementSystem>(true);
        if (achieveSys == null) return;

        string bossCode = boss.Code.ToString();
        double fightMin = encounterStartMs > 0
            ? Math.Max(0.0, (sapi.World.ElapsedMilliseconds - encounterStartMs) / 60000.0)
            : 0.0;
        var onlinePlayersInZone = new List<IServerPlayer>();
        foreach (var uid in state.participantUids)
        {
            var p = QuestOnlinePlayers.GetByUid(uid);
            if (p?.Entity == null) continue;

            bool inside = IsInside(p.Entity.Pos.XYZ, p.Entity.Pos.Dimension)
                || (respawnHandler?.IsBound(uid) ?? false);
            if (!inside) continue;
            if (!HasEarnedCredit(uid)) continue;

            onlinePlayersInZone.Add(p);
        }

        foreach (var player in onlinePlayersInZone)
        {
            try
            {
                achieveSys.FireEvent(player, new VsQuest.Achievements.TrackerEvent
                {
                    Type = "bosskill",
                    Code = bossCode,
                    Extra = state.difficultyId,
                    GroupSize = onlinePlayersInZone.Count,
                    FightDurationMinutes = fightMin
                });
            }
            catch (Exception ex)
            {
                QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] bosskill achievement failed for {0}: {1}", player.PlayerUID, ex);
            }
        }
    }

    /// <summary>
    /// Receives every entity death on the server. Only deaths of tracked wave mobs and the current
    /// bosses are handled, and only while the run is Active or Preparing.
    /// </summary>
    private void OnEntityDeath(Entity entity, DamageSource damageSource)
    {
        if (entity == null || state == null) return;
        if (!IsActive) return;

        if (state.aliveMobEntityIds == null) return;

        bool isBossDeath = state.bossEntityId == entity.EntityId || state.secondaryBossEntityId == entity.EntityId;
        bool wasTrackedMob = state.aliveMobEntityIds.Contains(entity.EntityId);
        if (!wasTrackedMob && !isBossDeath) return;

        // Bosses and tracked mobs both raise this per-wave counter, which SpawnWave resets.
        state.killedMobsCount++;

        if (wasTrackedMob && !isBossDeath)
        {
            state.aliveMobEntityIds.Remove(entity.EntityId);
            state.lastMobDeathMs = sapi.World.ElapsedMilliseconds;
        }
        else if (isBossDeath)
        {
            state.lastMobDeathMs = sapi.World.ElapsedMilliseconds;
        }

        // Deaths are kept as corpse ids, so IsBossConfirmedDead can see a completed boss kill and
        // the corpses can be despawned on clear.
        if (state.corpseEntityIds != null && !state.corpseEntityIds.Contains(entity.EntityId))
            state.corpseEntityIds.Add(entity.EntityId);

        // Without a kill dictionary the corpse is still recorded, but no credit, kill reward or
        // recall update follows.
        if (state.participantKills == null) return;

        // Boss kills credit every participant who has earned credit; mob kills credit the killer.
        if (isBossDeath) FireWaveBossKillAchievement(entity);
        // A boss kill marks the killer as a contributor and then adds one kill to every
        // participant who already has credit.
        if (isBossDeath)
        {
            NoteOwnKill(GetDamageSourcePlayerUid(damageSource));
            if (state.participantUids != null)
            {
                foreach (var uid in state.participantUids)
                {
                    if (string.IsNullOrWhiteSpace(uid))
                        continue;

                    if (!HasEarnedCredit(uid))
                        continue;

                    if (state.participantKills.ContainsKey(uid))
                        state.participantKills[uid]++;
                    else
                        state.participantKills[uid] = 1;
                }
            }
        }
        else
        {
            // A mob kill credits only the resolved killer. A killer who is not a participant still
            // gets an entry in the kill dictionary.
            string killerUid = GetDamageSourcePlayerUid(damageSource);
            if (!string.IsNullOrWhiteSpace(killerUid))
            {
                NoteOwnKill(killerUid);
                if (state.participantKills.ContainsKey(killerUid))
                    state.participantKills[killerUid]++;
                else
                    state.participantKills[killerUid] = 1;

                // Optional per-mob item reward for the killer.
                if (!string.IsNullOrWhiteSpace(definition?.mobKillRewardItem) && definition.mobKillRewardAmount > 0)
                {
                    var rewardPlayer = QuestOnlinePlayers.GetByUid(killerUid);
                    if (rewardPlayer?.Entity != null)
                    {
                        // The amount is truncated after scaling and raised to at least 1. For
                        // example, 3 at 0.5 gives 1, and 1 at 0.3 gives 0 and is then raised to 1.
                        // A stack that does not fit is dropped at the killer's feet.
                        float mobKillMult = currentDifficulty?.mobKillRewardMult ?? 1f;
                        int rewardAmount = (int)(definition.mobKillRewardAmount * mobKillMult);
                        if (rewardAmount < 1) rewardAmount = 1;
                        var stack = ResolveItemStack(definition.mobKillRewardItem, rewardAmount);
                        if (stack != null && !rewardPlayer.Entity.TryGiveItemStack(stack))
                        {
                            sapi.World.SpawnItemEntity(stack, rewardPlayer.Entity.Pos.XYZ);
                        }
                    }
                }
            }
        }

        state.dirty = true;
        // Feeds the no-kill recall: a changed kill total resets its window.
        RecordKill();
    }

    /// <summary>
    /// Checks sources in order: a direct player attacker, then a player cause entity, then the
    /// player id stored in a projectile's "firedBy" attribute. Anything else gives null, which
    /// means no kill credit.
    /// </summary>
    private static string GetDamageSourcePlayerUid(DamageSource damageSource)
    {
        if (damageSource == null) return null;

        if (damageSource.SourceEntity is EntityPlayer p)
            return p.PlayerUID;

        if (damageSource.GetCauseEntity() is EntityPlayer cause)
            return cause.PlayerUID;

        if (damageSource.SourceEntity != null)
        {
            long firedBy = damageSource.SourceEntity.WatchedAttributes.GetLongSafe("firedBy", 0);
            if (firedBy > 0)
            {
                var thrower = damageSource.SourceEntity.World?.GetEntityById(firedBy) as EntityPlayer;
                if (thrower != null && !string.IsNullOrWhiteSpace(thrower.PlayerUID))
                    return thrower.PlayerUID;
            }
        }

        return null;
    }

    /// <summary>
    /// Sums every participant's kills. Only a change in that sum moves lastKillMs and lifts an
    /// active recall, so repeated calls with no new kills do nothing.
    /// </summary>
    private void RecordKill()
    {
        if (state?.participantKills == null) return;

        int totalKills = 0;
        foreach (var kvp in state.participantKills)
            totalKills += kvp.Value;

        if (totalKills == lastKillTotal) return;

        lastKillTotal = totalKills;
        lastKillMs = sapi.World.ElapsedMilliseconds;

        // If recall was active, stop it — group is killing again
        if (noKillRecallActive) SetNoKillRecall(false);
    }

    /// <summary>
    /// With noKillRecallSeconds 60, once 60 000 ms pass without the kill total changing, every live
    /// tracked mob and boss is forced to recall; the next kill lifts it again. If recall is
    /// unconfigured or set to zero, any active recall is turned off.
    /// </summary>
    private void UpdateNoKillRecall()
    {
        if (state == null || state.status != EncounterStatus.Active) return;

        var leash = definition?.leash;
        if (leash == null || leash.noKillRecallSeconds <= 0)
        {
            if (noKillRecallActive) SetNoKillRecall(false);
            return;
        }

        RecordKill(); // sync kill count from state

        long noKillMs = (long)(leash.noKillRecallSeconds * 1000);
        bool shouldRecall = (sapi.World.ElapsedMilliseconds - lastKillMs) >= noKillMs;

        if (shouldRecall && !noKillRecallActive) SetNoKillRecall(true);
        else if (!shouldRecall && noKillRecallActive) SetNoKillRecall(false);
    }

    private void SetNoKillRecall(bool active)
    {
        noKillRecallActive = active;

        // Works on a copy, so the tracking lists are never touched while entities are updated.
        var toUpdate = new List<long>(state?.aliveMobEntityIds ?? new List<long>());
        if (state?.bossEntityId > 0) toUpdate.Add(state.bossEntityId);
        if (state?.secondaryBossEntityId > 0) toUpdate.Add(state.secondaryBossEntityId);

        foreach (var eid in toUpdate)
        {
            if (sapi.World.LoadedEntities.TryGetValue(eid, out var e) && e?.Alive == true)
                EncounterLeashHelper.SetForceRecall(e, active);
        }
    }

    /// <summary>
    /// Points guidance beams from above the anchor to the last few minions. minionsAlive is the
    /// wave's spawned total minus the spawned bosses, not a live count. Beams are drawn only when
    /// one or two loaded live minions remain and fewer than that total: a 10-minion wave with 2
    /// left gets beams, while a 2-minion wave with both alive does not.
    /// </summary>
    private void TrySpawnMobFinderParticles()
    {
        if (state?.status != EncounterStatus.Active) return;
        if (anchorPos == null) return;

        long now = sapi.World.ElapsedMilliseconds;
        if (now - lastMobFinderParticleMs < MobFinderParticleIntervalMs) return;

        int bossMobsAlive = (state.bossSpawned ? 1 : 0) + (state.secondaryBossSpawned ? 1 : 0);
        int minionsAlive = Math.Max(0, state.totalMobsInWave - bossMobsAlive);
        if (minionsAlive <= 0)
        {
            lastMobFinderParticleMs = now;
            return;
        }

        var minionPositions = new List<Vec3d>();
        foreach (var eid in state.aliveMobEntityIds)
        {
            if (!sapi.World.LoadedEntities.TryGetValue(eid, out var e)) continue;
            if (e == null || !e.Alive) continue;
            // Aims at half the selection box height, or 1 block up when the entity has no box.
            double chestY = e.SelectionBox?.Y2 * 0.5 ?? 1.0;
            Vec3d chest = e.Pos.XYZ.Add(0, chestY, 0);
            minionPositions.Add(chest);
        }

        if (minionPositions.Count > 0 && minionPositions.Count <= MobFinderParticleThreshold && minionPositions.Count < minionsAlive)
        {
            // Straight beam from above the anchor toward each remaining mob
            Vec3d playerTop = new Vec3d(
                anchorPos.X + 0.5,
                anchorPos.Y + 1.5,
                anchorPos.Z + 0.5);

            int beamColor = ColorUtil.ToRgba(180, 255, 220, 100);
            foreach (var chest in minionPositions)
            {
                SpawnLinearMobGuidance(playerTop, chest, beamColor);
            }
        }

        lastMobFinderParticleMs = now;
    }

    /// <summary>
    /// Places one particle per step, inclusive of both ends, at about one per 1.25 blocks. A
    /// 10-block gap gives 8 steps and 9 particles; a 2-block gap is raised to 3 steps; a 50-block
    /// gap is capped at 24 steps. Gaps under 0.05 blocks draw nothing.
    /// </summary>
    private void SpawnLinearMobGuidance(Vec3d start, Vec3d end, int color)
    {
        var delta = end - start;
        double dist = delta.Length();
        if (dist < 0.05) return;

        // ~1 particle per 1.25 blocks, between 3 and 24 steps
        int steps = (int)Math.Min(24, Math.Max(3, dist / 1.25));
        for (int i = 0; i <= steps; i++)
        {
            double t = (double)i / steps;
            Vec3d p = start + delta * t;
            var mp = new ParticleEffectBuilder()
                .Count(1, 1)
                .Color(color)
                .Position(p, 0.06f)
                .Velocity(new Vec3f(-0.02f, 0.02f, -0.02f), new Vec3f(0.02f, 0.05f, 0.02f))
                .Life(1.8f)
                .Gravity(0f)
                .Size(0.08f, 0.12f)
                .Quad()
                .Build();
            sapi.World.SpawnParticles(mp);
        }
    }

    /// <summary>
    /// Idempotent. It stops both ticks, unhooks every event, cancels deferred spawns and effects,
    /// and disposes the respawn handler. It neither despawns mobs nor changes the status.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;

        if (tickListenerId != 0)
        {
            sapi.Event.UnregisterGameTickListener(tickListenerId);
            tickListenerId = 0;
        }

        if (cooldownTickListenerId != 0)
        {
            sapi.Event.UnregisterGameTickListener(cooldownTickListenerId);
            cooldownTickListenerId = 0;
        }

        UnregisterEntityDeathHandler();
        UnregisterDietRespawnHandlers();
        UnsubscribeFromAbilitySystem();

        CancelPendingSpawns();
        CancelStartEffects();
        CancelWaveEffects();

        respawnHandler?.Dispose();
    }

    // ------------------------------
    // State Restoration (after server restart)
    // ------------------------------

    public void RestoreState(EncounterState savedState)
    {
        // Replaces the state wholesale, then rebuilds the cached values that Start would have set.
        // Everyone in the saved list becomes a starter, so credit does not depend on contributions
        // made before the restart.
        state = savedState;

        MarkStarters();

        // Sync cached references
        if (!string.IsNullOrWhiteSpace(state.difficultyId) && definition.difficulties != null && definition.difficulties.TryGetValue(state.difficultyId, out var diff))
        {
            // Authored runs recover their difficulty by id. An id the definition no longer has
            // leaves currentDifficulty as it was.
            currentDifficulty = diff;
        }

        // Synthesize endless-mode cached difficulty state (the encounter has no Start() call to do this)
        if (definition.endlessMode && definition.endlessPool != null)
        {
            EndlessDifficultyModifier mod = null;
            if (!string.IsNullOrWhiteSpace(state.difficultyId) && state.difficultyId != "endless")
            {
                definition.endlessPool.difficulties?.TryGetValue(state.difficultyId, out mod);
            }
            endlessModifier = mod;

            currentDifficulty = new EncounterDifficulty
            {
                difficultyId = state.difficultyId ?? "endless",
                healthMult = mod?.healthMultScale ?? definition.endlessPool.healthMult,
                damageMult = mod?.damageMultScale ?? definition.endlessPool.damageMult,
                damageTierBonus = mod?.damageTierBonus ?? 0,
                waves = new List<WaveDefinition>(),
                rewards = mod?.rewards ?? definition.endlessPool?.rewards,
                mobKillRewardMult = mod?.mobKillRewardMult ?? 1f
            };
        }

        // Synthesize a template wave for endless-mode restarts (the actual waves are generated dynamically)
        if (definition.endlessMode && definition.endlessPool != null)
        {
            // The template has no mobs, so if CheckWaveClear has to rebuild kill targets from it,
            // they come out as zero.
            currentWave = new WaveDefinition
            {
                waveId = $"endless-{state.currentWaveIndex + 1}",
                clearCondition = "allKilled"
            };
        }
        else if (currentDifficulty != null && state.currentWaveIndex >= 0 && state.currentWaveIndex < currentDifficulty.waves.Count)
        {
            currentWave = currentDifficulty.waves[state.currentWaveIndex];
        }
        else
        {
            currentWave = null;
        }

        // Restore the encounter start time from the saved state. Elapsed milliseconds start again
        // from zero with the server, so the start is taken from the calendar, its game hours
        // turned into real milliseconds at the calendar's speed; the saved milliseconds only
        // without a calendar start.
        if (state.startTotalHours > 1.0 && sapi.World.Calendar != null)
        {
            // Game hours are converted back to real milliseconds. For example, 2 game hours at
            // SpeedOfTime 60 and CalendarSpeedMul 0.5 give 2·3 600 000/30 = 240 000 ms, placing
            // the start four real minutes back. The 0.001 floor avoids dividing by zero.
            double restoredElapsedHours = sapi.World.Calendar.TotalHours - state.startTotalHours;
            encounterStartMs = sapi.World.ElapsedMilliseconds - (restoredElapsedHours * 3600.0 * 1000.0
                / Math.Max(0.001, sapi.World.Calendar.SpeedOfTime * sapi.World.Calendar.CalendarSpeedMul));
        }
        else if (state.encounterStartMs > 0)
        {
            encounterStartMs = state.encounterStartMs;
        }

        // Only a positive limit is restored; otherwise timeLimitSeconds keeps whatever value it
        // already had.
        if (currentDifficulty != null && currentDifficulty.timeLimitMinutes > 0)
        {
            timeLimitSeconds = currentDifficulty.timeLimitMinutes * 60.0;
        }

        // If we're on cooldown, restore the 1s cooldown tick
        if (state.status == EncounterStatus.Cooldown)
        {
            if (state.cooldownEndUtcMs > 0)
            {
                // The remaining cooldown is taken from UTC, because elapsed milliseconds restart
                // with the server. With 10 minutes left it becomes now plus 600 000 ms; a passed
                // or missing UTC stamp ends the cooldown at once.
                long remainingMs = state.cooldownEndUtcMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                state.cooldownEndRealMs = remainingMs > 0
                    ? sapi.World.ElapsedMilliseconds + remainingMs
                    : 0;
            }
            else
            {
                state.cooldownEndRealMs = 0;
            }
            if (state.cooldownEndRealMs <= 0 || sapi.World.ElapsedMilliseconds >= state.cooldownEndRealMs)
            {
                state.status = EncounterStatus.Idle;
                state.dirty = true;
                PublishCooldownEnded();
            }
            else
            {
                cooldownTickListenerId = sapi.Event.RegisterGameTickListener(OnCooldownTick, 1000);
            }
        }

        // If encounter was active or preparing, restore respawn binding but not the tick listener
        // (the controller will call Start() again, which re-registers the tick listener)
        if (definition.respawn != null && definition.respawn.respawnAtBlock
            && (state.status == EncounterStatus.Active || state.status == EncounterStatus.Preparing))
        {
            // Bindings live only in the handler, so after a restart every saved participant is
            // bound again.
            respawnHandler = new EncounterRespawnHandler(sapi, anchorPos, definition.respawn.respawnRadius,
                definition.respawn.preserveDietOnDeath);
            if (state.participantUids != null)
            {
                foreach (var uid in state.participantUids)
                {
                    respawnHandler?.BindPlayer(uid);
                }
            }
        }
    }

    // ------------------------------
    // Helpers
    // ------------------------------

    private void FireQuestHooks(string[] actions, string context)
    {
        // Runs each action for every online credited participant. A string whose first token is a
        // registered action runs through ActionStringExecutor; anything else is treated as a quest
        // id and force-completed. So "addcurrency gold 5" runs an action, while "myquest"
        // completes that quest. An exception stops only the remaining actions for that one player.
        if (actions == null || actions.Length == 0) return;
        if (state.participantUids == null || state.participantUids.Count == 0) return;

        var questSys = QuestSystemCache.Get(sapi);
        if (questSys == null)
        {
            QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] QuestSystem not found — cannot fire hooks for encounter '{0}' ({1}).",
                definition?.encounterId, context);
            return;
        }

        // One synthetic accepted message is shared by every action execution in this call.
        var hookMessage = new QuestAcceptedMessage { questId = "encounter-hook", questGiverId = 0 };
        foreach (var uid in CreditedParticipants())
        {
            try
            {
                var player = QuestOnlinePlayers.GetByUid(uid);
                if (player == null)
                {
                    continue;
                }

                foreach (var action in actions)
                {
                    if (string.IsNullOrWhiteSpace(action)) continue;

                    string firstToken = GetFirstActionToken(action);
                    if (string.IsNullOrWhiteSpace(firstToken)) continue;

                    if (questSys.ActionRegistry.TryGetValue(firstToken, out _))
                    {
                        ActionStringExecutor.Execute(sapi, hookMessage, player, action);
                    }
                    else
                    {
                        var result = new QuestCompletedMessage { questId = action.Trim(), questGiverId = 0 };
                        questSys.ForceCompleteQuestInternal(player, result, sapi);
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to fire quest hook(s) for player '{0}' in encounter '{1}' ({2}): {3}",
                    uid, definition?.encounterId, context, ex);
            }
        }
    }

    /// <summary>
    /// Wraps a single quest id as a one-action hook with the context "legacy".
    /// </summary>
    private void FireQuestHook(string questId)
    {
        if (string.IsNullOrWhiteSpace(questId)) return;
        FireQuestHooks(new[] { questId }, "legacy");
    }

    /// <summary>
    /// Matches the exact 1-based wave number. Several entries for the same wave all fire, in list
    /// order.
    /// </summary>
    private void FireWaveReachedHooks(int waveNum)
    {
        if (waveNum <= 0) return;
        if (definition?.questHooks?.onWaveReached == null) return;

        foreach (var wh in definition.questHooks.onWaveReached)
        {
            if (wh == null || wh.wave != waveNum || wh.actions == null) continue;
            FireQuestHooks(wh.actions, $"onWaveReached({waveNum})");
        }
    }

    /// <summary>
    /// A leading single-quoted group returns its contents without the quotes; otherwise the first
    /// run of non-space characters is returned. "'my act' x" gives "my act", and "addcurrency gold
    /// 5" gives "addcurrency".
    /// </summary>
    private static string GetFirstActionToken(string actionString)
    {
        if (string.IsNullOrWhiteSpace(actionString)) return null;

        var matches = Regex.Matches(actionString, @"(?:'([^']*)')|([^\s]+)");
        if (matches.Count == 0) return null;

        if (matches[0].Groups[1].Success)
        {
            return matches[0].Groups[1].Value;
        }
        return matches[0].Groups[2].Value;
    }

    /// <summary>
    /// Clears both credit sets, so damage contributions from an earlier attempt do not carry over
    /// into a new start or restore.
    /// </summary>
    private void MarkStarters()
    {
        starterUids.Clear();
        contributorUids.Clear();
        if (state?.participantUids == null) return;
        foreach (string uid in state.participantUids)
            if (!string.IsNullOrWhiteSpace(uid))
                starterUids.Add(uid);
    }

    /// <summary>
    /// Adds the uid to the contributor set. It is used for kills and also for any damage dealt, and
    /// it ignores blank or null uids.
    /// </summary>
    private void NoteOwnKill(string uid)
    {
        if (!string.IsNullOrWhiteSpace(uid))
            contributorUids.Add(uid);
    }

    /// <summary>
    /// The handler passes the damage through unchanged and only notes the attacker when the damage
    /// is positive. It stays on the entity for its whole lifetime; the disposed check stops it from
    /// recording after Dispose.
    /// </summary>
    private void TrackDamageContribution(Entity entity)
    {
        var health = entity?.GetBehavior<EntityBehaviorHealth>();
        if (health == null) return;

        health.onDamaged += (float dmg, DamageSource src) =>
        {
            if (dmg > 0f && !disposed)
                NoteOwnKill(GetDamageSourcePlayerUid(src));
            return dmg;
        };
    }

    internal bool HasEarnedCredit(string uid)
    {
        if (string.IsNullOrWhiteSpace(uid)) return false;
        return starterUids.Contains(uid) || contributorUids.Contains(uid);
    }

    /// <summary>
    /// Keeps the participants' order, drops participants without credit, and removes
    /// case-insensitive duplicates.
    /// </summary>
    internal List<string> CreditedParticipants()
    {
        if (state?.participantUids == null) return new List<string>();
        return state.participantUids
            .Where(HasEarnedCredit)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ------------------------------
    // Wave Spawning
    // ------------------------------

    private void SpawnWave(WaveDefinition wave)
    {
        // Clears per-wave tracking before anything spawns, including the kill counter and the
        // ignored list.
        state.aliveMobEntityIds.Clear();
        state.bossEntityId = 0;
        state.bossSpawned = false;
        state.secondaryBossEntityId = 0;
        state.secondaryBossSpawned = false;
        state.linkedHealthActive = false;
        state.killedMobsCount = 0;
        state.dirty = true;

        // Zeroed health baselines make the next SyncLinkedHealth pass a first sync for the new
        // pair.
        linkedBossLastHealth = 0;
        linkedSecondaryLastHealth = 0;
        ignoredWaveClearEntityIds.Clear();

        // Resolve boss: use pool random pick, or fall back to single boss
        WaveBossEntry boss = wave.boss;
        // The pool is used only when the wave names no direct boss code. The entity tag is
        // resolved after picking, so a tag-based entry becomes a concrete entity.
        if (boss == null || string.IsNullOrWhiteSpace(boss.entityCode))
        {
            if (wave.bossPool != null && wave.bossPool.Count > 0)
                boss = wave.bossPool[spawnRng.Next(wave.bossPool.Count)];
        }
        boss = boss?.ResolveEntityTag(sapi, spawnRng);

        WaveBossEntry secondaryBoss = wave.secondaryBoss;
        if (secondaryBoss == null || string.IsNullOrWhiteSpace(secondaryBoss.entityCode))
        {
            if (wave.secondaryBossPool != null && wave.secondaryBossPool.Count > 0)
                secondaryBoss = wave.secondaryBossPool[spawnRng.Next(wave.secondaryBossPool.Count)];
        }
        secondaryBoss = secondaryBoss?.ResolveEntityTag(sapi, spawnRng);
        // Paired bosses spin up together even without an authored partner — the partner is an
        // automatic mirror of the primary *after* a random boss pick.
        if (boss != null && boss.paired && secondaryBoss == null)
        {
            // The same entry is reused, so two copies of that boss spawn as the pair.
            secondaryBoss = boss;
        }

        // True when the wave or a paired boss asks for linking and both bosses have entity codes;
        // a wave with only one boss never links.
        state.linkedHealthActive = (wave.linkedHealth || (boss != null && boss.paired)) && boss != null && !string.IsNullOrWhiteSpace(boss.entityCode) && secondaryBoss != null && !string.IsNullOrWhiteSpace(secondaryBoss.entityCode);

        // Collect spawn points for this encounter near the anchor
        CollectSpawnPoints();

        int participantCount = state.participantUids?.Count ?? 1;
        var spawnList = BuildSpawnList(wave, definition, participantCount);
        int bossCount = (boss == null || string.IsNullOrWhiteSpace(boss.entityCode) ? 0 : 1) + (secondaryBoss == null || string.IsNullOrWhiteSpace(secondaryBoss.entityCode) ? 0 : 1);
        // Set before the bosses spawn, so CheckWaveClear waits even if a tick runs before the
        // first minion batch.
        pendingSpawnCount = spawnList.Count;

        // The total includes the bosses; TrySpawnMobFinderParticles subtracts them again.
        state.totalMobsInWave = spawnList.Count + bossCount;
        int nonIgnored = 0;
        for (int i = 0; i < spawnList.Count; i++)
            if (!spawnList[i].ignoreForWaveClear) nonIgnored++;
        state.nonIgnoredMobsTotal = nonIgnored;
        state.requiredKills = wave.clearCondition == "killCount" && wave.killCount > 0
            ? Math.Min(wave.killCount, nonIgnored)
            : nonIgnored;

        // A wave counts as a miniboss wave when flagged, or when its id contains "miniboss" in any
        // case.
        bool isMiniboss = wave.isMiniboss || (wave.waveId != null && wave.waveId.Contains("miniboss", StringComparison.OrdinalIgnoreCase));

        // Spawn bosses first
        if (boss != null && !string.IsNullOrWhiteSpace(boss.entityCode))
        {
            SpawnBoss(boss, isMiniboss);
        }

        if (secondaryBoss != null && !string.IsNullOrWhiteSpace(secondaryBoss.entityCode))
        {
            SpawnSecondaryBoss(secondaryBoss, isMiniboss);
        }

        // Spawn minions with staggered timing
        if (spawnList.Count == 0)
        {
            pendingSpawnCount = 0;
        }
        else
        {
            spawnedInCurrentBatch = 0;
            // Spacing defaults to 500 ms per mob when unset. The first batch spawns inside this
            // call.
            int delay = wave.delayBetweenSpawnsMs > 0 ? wave.delayBetweenSpawnsMs : 500;
            ScheduleNextMobSpawn(spawnList, delay);
        }
    }

    /// <summary>
    /// Build the spawn list scaled by participant count, then clip counts when the wave cap is exceeded.
    /// </summary>
    internal static List<(string entityCode, string spawnPattern, float minDist, float maxDist, bool ignoreForWaveClear, bool despawnOnWaveClear)> BuildSpawnList(
        WaveDefinition wave,
        EncounterDefinition definition,
        int participantCount)
    {
        // Each entry's count is scaled by the participant multiplier, floored to at least 1, and
        // the rounded scaled total is shared out by largest remainder. With counts A=3 and B=2 at
        // ×1.5, A is 4.5 (4) and B is 3.0 (3). The total round(7.5)=8 leaves 1 extra, which goes
        // to A for 5 and 3. Entries with a null or blank code are skipped.
        var spawnList = new List<(string, string, float, float, bool, bool)>();
        if (wave?.mobs == null) return spawnList;

        float participantScale = 1f;
        if (definition?.playerScaling != null && participantCount > 0)
            participantScale = definition.playerScaling.GetCountMult(participantCount);

        var rawEntries = new List<(WaveMobEntry Entry, int Count, double Scaled, int Order)>();
        int rawNonIgnored = 0;
        for (int m = 0; m < wave.mobs.Count; m++)
        {
            var mobEntry = wave.mobs[m];
            if (mobEntry == null || string.IsNullOrWhiteSpace(mobEntry.entityCode))
                continue;
            // Resolve fills defaults on the shared entry object before its values are read.
            mobEntry.Resolve(definition);

            int baseCount = Math.Max(1, mobEntry.count);
            double scaled = baseCount * participantScale;
            rawEntries.Add((mobEntry, Math.Max(1, (int)Math.Floor(scaled)), scaled - Math.Floor(scaled), m));
            rawNonIgnored += baseCount;
        }

        // The target total is never below one mob per entry, and midpoints round away from zero,
        // so 7.5 becomes 8.
        int totalNonIgnored = Math.Max(rawEntries.Count, (int)Math.Round((double)(rawNonIgnored * participantScale), MidpointRounding.AwayFromZero));
        int assigned = rawEntries.Sum(candidate => candidate.Count);
        var orderedCandidates = rawEntries
            .Select((candidate, index) => (candidate.Scaled, candidate.Order, Index: index))
            .OrderByDescending(candidate => candidate.Scaled)
            .ThenBy(candidate => candidate.Order)
            .ToArray();
        // Extra mobs go round-robin in order of largest fractional part, with ties going to the
        // earlier entry.
        for (int remainder = 0; remainder < totalNonIgnored - assigned && orderedCandidates.Length > 0; remainder++)
        {
            int entryIndex = orderedCandidates[remainder % orderedCandidates.Length].Index;
            var entry = rawEntries[entryIndex];
            entry.Count++;
            rawEntries[entryIndex] = entry;
        }
        var mobCounts = rawEntries.Select(candidate => (candidate.Entry, candidate.Count)).ToList();

        // A positive maxMobsPerWave clips the counts. With 8 counted mobs and a cap of 6, the
        // ratio 0.75 turns 5 and 3 into 4 and 2. Each entry keeps at least one mob, so with many
        // entries the total can remain above the cap.
        int wavemax = definition?.maxMobsPerWave ?? 0;
        if (wavemax > 0)
        {
            int nonIgnoreRaw = 0;
            int ignoreRaw = 0;
            for (int i = 0; i < mobCounts.Count; i++)
            {
                if (mobCounts[i].Entry.ignoreForWaveClear)
                    ignoreRaw += mobCounts[i].Count;
                else
                    nonIgnoreRaw += mobCounts[i].Count;
            }

            int desiredTotal = nonIgnoreRaw + ignoreRaw;
            if (desiredTotal > wavemax)
            {
                if (nonIgnoreRaw >= wavemax)
                {
                    float ratio = (float)wavemax / Math.Max(1, desiredTotal);
                    for (int i = 0; i < mobCounts.Count; i++)
                        mobCounts[i] = (mobCounts[i].Entry, Math.Max(1, (int)Math.Round(mobCounts[i].Count * ratio)));
                }
                else
                {
                    // When counted mobs fit, only the ignored ones shrink into the room left. Cap
                    // 10 with 8 counted and 6 ignored leaves 2, a ratio of 1/3, so ignored entries
                    // of 3 and 3 become 1 and 1.
                    int ignoreRemaining = Math.Max(0, wavemax - nonIgnoreRaw);
                    float ratio = (float)ignoreRemaining / Math.Max(1, ignoreRaw);
                    for (int i = 0; i < mobCounts.Count; i++)
                    {
                        if (mobCounts[i].Entry.ignoreForWaveClear)
                            mobCounts[i] = (mobCounts[i].Entry, Math.Max(1, (int)Math.Round(mobCounts[i].Count * ratio)));
                    }
                }
            }
        }

        for (int m = 0; m < mobCounts.Count; m++)
        {
            var (mobEntry, count) = mobCounts[m];
            for (int i = 0; i < count; i++)
            {
                spawnList.Add((mobEntry.entityCode, mobEntry.spawnPattern,
                    mobEntry.minDistance, mobEntry.maxDistance,
                    mobEntry.ignoreForWaveClear, mobEntry.despawnOnWaveClear));
            }
        }

        return spawnList;
    }

    /// <summary>
    /// Spawns up to spawnBatchSize entries, at least 1, then schedules the next batch after batch
    /// size times the delay. With 10 mobs, batch 3 and 500 ms, that is 3 now, 3 after 1500 ms, 3
    /// more, then 1, and pendingSpawnCount is zeroed with the last batch.
    /// </summary>
    private void ScheduleNextMobSpawn(List<(string entityCode, string spawnPattern, float minDist, float maxDist, bool ignoreForWaveClear, bool despawnOnWaveClear)> spawnList, int delayMs)
    {
        if (spawnedInCurrentBatch >= spawnList.Count)
        {
            pendingSpawnCount = 0;
            return;
        }

        int batch = Math.Max(1, definition.spawnBatchSize);
        int remaining = spawnList.Count - spawnedInCurrentBatch;
        int toSpawn = Math.Min(batch, remaining);

        for (int i = 0; i < toSpawn; i++)
        {
            var entry = spawnList[spawnedInCurrentBatch + i];
            SpawnMob(entry.entityCode, entry.spawnPattern, entry.minDist, entry.maxDist, entry.ignoreForWaveClear, entry.despawnOnWaveClear);
        }

        spawnedInCurrentBatch += toSpawn;

        if (spawnedInCurrentBatch >= spawnList.Count)
        {
            pendingSpawnCount = 0;
            return;
        }

        // All batches share one deferred key, so CancelPendingSpawns stops the whole chain.
        QuestDeferred.Schedule(DeferredKey("encounter-nextspawn"), () =>
        {
            ScheduleNextMobSpawn(spawnList, delayMs);
        }, toSpawn * delayMs);
    }

    private void SpawnMob(string entityCode, string spawnPattern, float minDist, float maxDist, bool ignoreForWaveClear, bool despawnOnWaveClear)
    {
        if (string.IsNullOrWhiteSpace(entityCode)) return;

        // A spawn radius wins; otherwise active spawn points; otherwise the pattern around the anchor
        Vec3d pos;
        // A positive spawnRadius overrides the spawn points even when some were collected.
        if (definition?.spawnRadius > 0f)
        {
            pos = ComputeSpawnPosition(spawnPattern, minDist, maxDist);
        }
        else if (activeSpawnPoints.Count > 0)
        {
            pos = GetSpawnPointPosition(activeSpawnPoints[spawnRng.Next(activeSpawnPoints.Count)]);
        }
        else
        {
            pos = ComputeSpawnPosition(spawnPattern, minDist, maxDist);
        }

        if (pos == null) return;

        try
        {
            var entityType = sapi.World.GetEntityType(new AssetLocation(entityCode));
            if (entityType == null)
            {
                QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Entity type not found: {0}", entityCode);
                return;
            }

            var entity = sapi.World.ClassRegistry.CreateEntity(entityType);
            if (entity == null) return;

            // The dimension is folded into Y as dim·32768 before SetPosWithDimension, e.g.
            // dimension 1 at Y 110 becomes 32878.
            entity.Pos.SetPosWithDimension(new Vec3d(
                pos.X,
                pos.Y + dim * 32768,
                pos.Z
            ));
            entity.ServerPos.SetFrom(entity.Pos);
            // The flag is set before spawning, so the entity enters the world already marked.
            if (ignoreForWaveClear && entity.WatchedAttributes != null)
                entity.SetAndMarkDirty(IgnoreWaveClearKey, true);

            sapi.World.SpawnEntity(entity);
            // Scaling runs after SpawnEntity, once the entity is in the world.
            ApplyDifficultyScaling(entity);

            // Tracking starts only after a successful spawn, so a failed spawn never counts toward
            // the wave.
            state.aliveMobEntityIds.Add(entity.EntityId);
            TrackDamageContribution(entity);
            state.dirty = true;
            if (ignoreForWaveClear & despawnOnWaveClear)
                ignoredWaveClearEntityIds.Add(entity.EntityId);
            EncounterLeashHelper.ApplyLeash(entity, anchorPos, dim, definition.leash);
            PlaySpawnEffects(pos);
        }
        catch (Exception ex)
        {
            QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to spawn mob '{0}': {1}", entityCode, ex);
        }
    }

    /// <summary>
    /// Puts a small dust burst at the spawn point and, when configured, the spawn sound audible up
    /// to 16 blocks; failures are only logged at debug level.
    /// </summary>
    private void PlaySpawnEffects(Vec3d pos)
    {
        try
        {
            ParticleUtils.SpawnExplosion(sapi, pos, 1.5f, ParticleUtils.Colors.AncientDust, 1);
            string sound = definition?.mobSpawnSound;
            if (!string.IsNullOrWhiteSpace(sound))
            {
                sapi.World.PlaySoundAt(new AssetLocation(sound), pos.X, pos.Y + 0.5, pos.Z, null, true, 16f, 1.0f);
            }
        }
        catch (Exception ex)
        {
            QuestLog.Debug(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to play spawn effects: {0}", ex);
        }
    }

    /// <summary>
    /// Spawns through the lifecycle using an adapter built from the entry. If the lifecycle returns
    /// null, no boss is recorded; IsBossConfirmedDead then treats the wave as having no boss, so it
    /// can clear on its mobs alone.
    /// </summary>
    private void SpawnBoss(WaveBossEntry bossEntry, bool isMiniboss = false)
    {
        if (bossEntry == null || string.IsNullOrWhiteSpace(bossEntry.entityCode)) return;

        try
        {
            var spawnPos = GetAnchorSpawnPosition();
            var adapter = new EncounterSpawnAdapter(bossEntry, spawnPos, dim, definition.activationRange);

            if (spawnLifecycle != null)
            {
                var entity = spawnLifecycle.SpawnBoss(
                    adapter,
                    spawnPos,
                    dim,
                    e => EncounterAttrWriter.SetKillActionTargetId(e, bossEntry.bossKey));

                if (entity != null)
                {
                    state.bossEntityId = entity.EntityId;
                    state.bossSpawned = true;
                    state.dirty = true;
                    ApplyBossScaling(entity, bossEntry, isMiniboss);
                    SetEncounterParticipantUids(entity);
                    EncounterLeashHelper.ApplyLeash(entity, anchorPos, dim, definition.leash);
                    QuestEvents.Publish("encounter.boss.spawned", new EncounterBossEvent
                    {
                        EncounterId = definition.encounterId,
                        BossKey = bossEntry.bossKey,
                        EntityCode = bossEntry.entityCode,
                        EntityId = entity.EntityId
                    });
                }
            }
            else
            {
                SpawnBossDirect(bossEntry, spawnPos, isMiniboss);
            }
        }
        catch (Exception ex)
        {
            QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to spawn boss '{0}': {1}", bossEntry.bossKey, ex);
        }
    }

    /// <summary>
    /// Used only without a lifecycle. It marks the kill target after spawning, then scales, leashes
    /// and records the primary boss the same way the lifecycle path does.
    /// </summary>
    private void SpawnBossDirect(WaveBossEntry bossEntry, Vec3d pos, bool isMiniboss = false)
    {
        try
        {
            var entityType = sapi.World.GetEntityType(new AssetLocation(bossEntry.entityCode));
            if (entityType == null) return;

            var entity = sapi.World.ClassRegistry.CreateEntity(entityType);
            if (entity == null) return;

            entity.Pos.SetPosWithDimension(new Vec3d(
                pos.X,
                pos.Y + dim * 32768,
                pos.Z
            ));
            entity.ServerPos.SetFrom(entity.Pos);

            sapi.World.SpawnEntity(entity);
            EncounterAttrWriter.SetKillActionTargetId(entity, bossEntry.bossKey);
            ApplyBossScaling(entity, bossEntry, isMiniboss);
            SetEncounterParticipantUids(entity);

            state.bossEntityId = entity.EntityId;
            state.bossSpawned = true;
            state.dirty = true;

            EncounterLeashHelper.ApplyLeash(entity, anchorPos, dim, definition.leash);
            QuestEvents.Publish("encounter.boss.spawned", new EncounterBossEvent
            {
                EncounterId = definition.encounterId,
                BossKey = bossEntry.bossKey,
                EntityCode = bossEntry.entityCode,
                EntityId = entity.EntityId
            });
        }
        catch (Exception ex)
        {
            QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Direct boss spawn failed for '{0}': {1}", bossEntry.bossKey, ex);
        }
    }

    /// <summary>
    /// Mirror of SpawnBoss that fills the secondary boss id and flag. It uses the same spawn
    /// position rules, so with no spawnRadius both bosses appear on the same spot.
    /// </summary>
    private void SpawnSecondaryBoss(WaveBossEntry bossEntry, bool isMiniboss = false)
    {
        if (bossEntry == null || string.IsNullOrWhiteSpace(bossEntry.entityCode)) return;

        try
        {
            var spawnPos = GetAnchorSpawnPosition();
            var adapter = new EncounterSpawnAdapter(bossEntry, spawnPos, dim, definition.activationRange);

            if (spawnLifecycle != null)
            {
                var entity = spawnLifecycle.SpawnBoss(
                    adapter,
                    spawnPos,
                    dim,
                    e => EncounterAttrWriter.SetKillActionTargetId(e, bossEntry.bossKey));

                if (entity != null)
                {
                    state.secondaryBossEntityId = entity.EntityId;
                    state.secondaryBossSpawned = true;
                    state.dirty = true;
                    ApplyBossScaling(entity, bossEntry, isMiniboss);
                    SetEncounterParticipantUids(entity);
                    EncounterLeashHelper.ApplyLeash(entity, anchorPos, dim, definition.leash);
                    QuestEvents.Publish("encounter.boss.spawned", new EncounterBossEvent
                    {
                        EncounterId = definition.encounterId,
                        BossKey = bossEntry.bossKey,
                        EntityCode = bossEntry.entityCode,
                        EntityId = entity.EntityId
                    });
                }
            }
            else
            {
                SpawnSecondaryBossDirect(bossEntry, spawnPos, isMiniboss);
            }
        }
        catch (Exception ex)
        {
            QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to spawn secondary boss '{0}': {1}", bossEntry.bossKey, ex);
        }
    }

    /// <summary>
    /// Direct-spawn mirror of SpawnBossDirect that writes the secondary boss fields.
    /// </summary>
    private void SpawnSecondaryBossDirect(WaveBossEntry bossEntry, Vec3d pos, bool isMiniboss = false)
    {
        try
        {
            var entityType = sapi.World.GetEntityType(new AssetLocation(bossEntry.entityCode));
            if (entityType == null) return;

            var entity = sapi.World.ClassRegistry.CreateEntity(entityType);
            if (entity == null) return;

            entity.Pos.SetPosWithDimension(new Vec3d(
                pos.X,
                pos.Y + dim * 32768,
                pos.Z
            ));
            entity.ServerPos.SetFrom(entity.Pos);

            sapi.World.SpawnEntity(entity);
            EncounterAttrWriter.SetKillActionTargetId(entity, bossEntry.bossKey);
            ApplyBossScaling(entity, bossEntry, isMiniboss);
            SetEncounterParticipantUids(entity);

            state.secondaryBossEntityId = entity.EntityId;
            state.secondaryBossSpawned = true;
            state.dirty = true;

            EncounterLeashHelper.ApplyLeash(entity, anchorPos, dim, definition.leash);
            QuestEvents.Publish("encounter.boss.spawned", new EncounterBossEvent
            {
                EncounterId = definition.encounterId,
                BossKey = bossEntry.bossKey,
                EntityCode = bossEntry.entityCode,
                EntityId = entity.EntityId
            });
        }
        catch (Exception ex)
        {
            QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Direct secondary boss spawn failed for '{0}': {1}", bossEntry.bossKey, ex);
        }
    }

    /// <summary>
    /// Health is the difficulty multiplier times the player-count multiplier. In endless mode it is
    /// also raised per wave, e.g. 1.2 with 0.05 per wave at wave 5 gives 1.2·1.25=1.5. In additive
    /// mode only the player bonus is added: with a player multiplier of 1.3 that gives 1.8 instead
    /// of 1.95. Values of exactly 1 write nothing.
    /// </summary>
    private void ApplyDifficultyScaling(Entity entity)
    {
        if (entity == null) return;
        // Guard: entities without a WatchedAttributes tree cannot be scaled
        if (entity.WatchedAttributes == null) return;

        float multiplier = 1f;
        if (definition.playerScaling != null && state.participantUids != null)
        {
            multiplier = definition.playerScaling.GetHealthMult(state.participantUids.Count, "normal");
        }

        if (currentDifficulty != null)
        {
            float currentWaveHealthBonus = currentDifficulty.healthMult;
            float currentWaveDamageBonus = currentDifficulty.damageMult;

            if (definition.endlessMode && definition.endlessPool?.scaling != null)
            {
                int waveIndex = state.currentWaveIndex + 1;
                currentWaveHealthBonus *= 1.0f + (definition.endlessPool.scaling.healthMultPerWave * waveIndex);
                currentWaveDamageBonus *= 1.0f + (definition.endlessPool.scaling.damageMultPerWave * waveIndex);
            }

            float resultHealth = definition.playerScaling != null && definition.playerScaling.additiveHealthScaling
                ? currentWaveHealthBonus + Math.Max(0f, multiplier - 1f)
                : currentWaveHealthBonus * multiplier;
            if (resultHealth != 1f)
            {
                entity.ScaleHealth(resultHealth);
            }

            if (currentWaveDamageBonus != 1f)
            {
                entity.SetAndMarkDirty(EncounterDamageMultKey, currentWaveDamageBonus);
            }

            if (currentDifficulty.damageTierBonus > 0)
            {
                entity.SetAndMarkDirty(EncounterDamageTierBonusKey, currentDifficulty.damageTierBonus);
            }
        }
        else if (endlessModifier != null)
        {
            // No difficulty resolved: apply player scaling and the modifier's tier bonus
            if (multiplier != 1f)
            {
                entity.ScaleHealth(multiplier);
            }
            if (endlessModifier.damageTierBonus > 0)
            {
                entity.SetAndMarkDirty(EncounterDamageTierBonusKey, endlessModifier.damageTierBonus);
            }
        }
    }

    /// <summary>
    /// Returns the first value above zero, or 1 when there is none, e.g. (-1, 0.85) gives 0.85 and
    /// (0, -1) gives 1. Negative values act as unset markers.
    /// </summary>
    private static float FirstPositive(params float[] values)
    {
        foreach (float value in values)
            if (value > 0f) return value;
        return 1f;
    }

    /// <summary>
    /// Health multiplies the entry value by the difficulty's boss or miniboss multiplier, then
    /// applies player scaling. For example, 2.0 × 1.5 with a player multiplier of 1.2 gives 3.6, or
    /// 3.2 in additive mode. The damage multiplier, tier bonus, tier, miniboss flag and ability
    /// tuning are written as watched attributes for other systems to read.
    /// </summary>
    private void ApplyBossScaling(Entity entity, WaveBossEntry bossEntry, bool isMiniboss = false)
    {
        if (entity == null || bossEntry == null) return;
        // Guard: entities without a WatchedAttributes tree cannot be scaled
        if (entity.WatchedAttributes == null) return;

        float healthMult = bossEntry.healthMult;
        if (currentDifficulty != null)
            healthMult *= isMiniboss ? currentDifficulty.miniBossHealthMult : currentDifficulty.bossHealthMult;
        float playerMult = 1f;
        if (definition.playerScaling != null && state.participantUids != null)
        {
            playerMult = definition.playerScaling.GetHealthMult(state.participantUids.Count, isMiniboss ? "miniboss" : "boss");
        }
        if (definition.playerScaling != null && definition.playerScaling.additiveHealthScaling)
            healthMult += Math.Max(0f, playerMult - 1f);
        else
            healthMult *= playerMult;

        if (healthMult != 1f)
        {
            entity.ScaleHealth(healthMult);
        }

        float damageMult = bossEntry.damageMult;
        if (currentDifficulty != null)
            damageMult *= isMiniboss ? currentDifficulty.miniBossDamageMult : currentDifficulty.bossDamageMult;

        // Resolve tier: check entry tier, then currentDifficulty tier
        int resolvedTier = currentDifficulty?.tier ?? 1;
        if (bossEntry.tier > 0) resolvedTier = bossEntry.tier;

        if (damageMult != 1f)
        {
            entity.SetAndMarkDirty(EncounterDamageMultKey, damageMult);
        }

        // Ability-derived tuning — effectiveness and cadence scale with difficulty so harder fights
        // are more dangerous without the base-boss config having to cover every tier.
        float abilityDamageMult = definition.endlessMode
            ? FirstPositive(endlessModifier?.abilityDamageMult ?? -1f,
                            definition.endlessPool?.abilityDamageMult ?? -1f,
                            endlessModifier != null ? 0.85f : 0.8f)
            : FirstPositive(currentDifficulty?.abilityDamageMult ?? -1f, (currentDifficulty?.tier ?? 1) switch { 1 => 0.8f, 2 => 0.85f, _ => 0.9f });
        // Without a positive override, authored tiers give 0.8, 0.85 and 0.9 for tier 1, 2 and 3
        // or higher. Endless tries the modifier, then the pool, then 0.85 with a modifier or 0.8
        // without. This value is always written, even when it is 1.
        entity.SetAndMarkDirty("brinevan:encounter:abilityDamageMult", abilityDamageMult);

        float abilityCooldownMult = definition.endlessMode
            ? FirstPositive(endlessModifier?.abilityCooldownMult ?? -1f,
                            definition.endlessPool?.abilityCooldownMult ?? -1f,
                            endlessModifier != null ? 1.0f : 1.15f)
            : FirstPositive(currentDifficulty?.abilityCooldownMult ?? -1f, (currentDifficulty?.tier ?? 1) switch { 1 => 1.3f, 2 => 1.15f, _ => 1.0f });
        // Tier fallbacks are 1.3, 1.15 and 1.0. The value is written only when it is not about 1,
        // so a tier-3 default writes nothing.
        if (Math.Abs(abilityCooldownMult - 1f) > 0.001f)
        {
            entity.SetAndMarkDirty("brinevan:encounter:abilityCooldownMult", abilityCooldownMult);
        }

        float summonLimitMult = definition.endlessMode
            ? (endlessModifier != null
                ? FirstPositive(endlessModifier.summonLimitMult, 1f)
                : FirstPositive(definition.endlessPool?.summonLimitMult ?? -1f, 1f))
            : FirstPositive(currentDifficulty?.summonLimitMult ?? -1f, 1f);
        // Only a value differing from 1 is written; unset values resolve to 1.
        if (Math.Abs(summonLimitMult - 1f) > 0.001f)
        {
            entity.SetAndMarkDirty("brinevan:encounter:summonLimitMult", summonLimitMult);
        }

        float enrageDamageMult = definition.endlessMode
            ? FirstPositive(endlessModifier?.enrageDamageMult ?? -1f,
                            definition.endlessPool?.enrageDamageMult ?? -1f,
                            endlessModifier != null ? 1.15f : 1.10f)
            : FirstPositive(currentDifficulty?.enrageDamageMult ?? -1f, (currentDifficulty?.tier ?? 1) switch { 1 => 1.1f, 2 => 1.15f, _ => 1.2f });
        float enrageSpeedMult = definition.endlessMode
            ? FirstPositive(endlessModifier?.enrageSpeedMult ?? -1f,
                            definition.endlessPool?.enrageSpeedMult ?? -1f,
                            Math.Min(enrageDamageMult, 1.15f))
            : FirstPositive(currentDifficulty?.enrageSpeedMult ?? -1f, Math.Min(enrageDamageMult, 1.15f));
        // Enrage damage falls back to 1.1, 1.15 or 1.2 by tier, and enrage speed falls back to the
        // damage value capped at 1.15. Tier 3 therefore gives 1.2 and 1.15.
        entity.SetAndMarkDirty("brinevan:encounter:enrageDamageMult", enrageDamageMult);
        entity.SetAndMarkDirty("brinevan:encounter:enrageSpeedMult", enrageSpeedMult);

        // The entry's bonus and the difficulty's bonus add up, e.g. 1 + 2 gives 3; a non-positive
        // sum writes nothing.
        int totalTierBonus = bossEntry.damageTierBonus;
        if (currentDifficulty != null) totalTierBonus += currentDifficulty.damageTierBonus;
        if (totalTierBonus > 0)
        {
            entity.SetAndMarkDirty(EncounterDamageTierBonusKey, totalTierBonus);
        }

        entity.SetAndMarkDirty(EncounterIsMinibossKey, isMiniboss);
        entity.SetAndMarkDirty(EncounterSpawnTierKey, resolvedTier);
    }

    private void SetEncounterParticipantUids(Entity entity)
    {
        // Damage tracking is hooked before the participant check, so contributions count even when
        // the uid list is empty.
        if (entity?.WatchedAttributes == null) return;
        TrackDamageContribution(entity);
        if (state?.participantUids == null || state.participantUids.Count == 0) return;
        entity.WatchedAttributes.SetStringArray(EncounterParticipantUidsKey, state.participantUids.ToArray());
        entity.WatchedAttributes.MarkPathDirty(EncounterParticipantUidsKey);
    }

    /// <summary>
    /// Scans chunks around the anchor for spawn point block entities belonging to this encounter
    /// and caches their positions for per-mob randomized spawning.
    /// </summary>
    private void CollectSpawnPoints()
    {
        // Steps through 32-block-aligned positions covering a cube of the zone radius around the
        // anchor. X 100 with radius 40 starts at 60 & ~31 = 32 and visits 32, 64, 96 and 128;
        // masking also rounds negative coordinates downward. Unloaded chunks are skipped, and each
        // point is kept only when it lies inside a sphere of that radius.
        activeSpawnPoints.Clear();
        if (sapi?.World?.BlockAccessor == null) return;

        float radius = definition?.zoneRadius ?? 40f;
        int chunkScanRadius = (int)Math.Ceiling(radius);
        const int chunkSize = 32;

        var ba = sapi.World.BlockAccessor;
        float radiusSqr = radius * radius;

        for (int cx = (anchorPos.X - chunkScanRadius) & ~(chunkSize - 1); cx <= anchorPos.X + chunkScanRadius; cx += chunkSize)
        {
            for (int cy = (anchorPos.Y - chunkScanRadius) & ~(chunkSize - 1); cy <= anchorPos.Y + chunkScanRadius; cy += chunkSize)
            {
                for (int cz = (anchorPos.Z - chunkScanRadius) & ~(chunkSize - 1); cz <= anchorPos.Z + chunkScanRadius; cz += chunkSize)
                {
                    var chunk = ba.GetChunkAtBlockPos(new BlockPos(cx, cy, cz, dim));
                    if (chunk == null) continue;

                    foreach (var kvp in chunk.BlockEntities)
                    {
                        if (kvp.Value is not BlockEntityEncounterSpawnPoint sp) continue;
                        if (!sp.Enabled) continue;
                        // Points in another dimension are skipped, even though the chunk lookup
                        // already uses the runner's dimension.
                        if (sp.Pos?.dimension != dim) continue;

                        // If the spawn point is linked to a specific encounter, only use it
                        if (!string.IsNullOrWhiteSpace(sp.LinkedEncounterId) &&
                            !string.Equals(sp.LinkedEncounterId, definition.encounterId, StringComparison.OrdinalIgnoreCase))
                            continue;

                        double dx = sp.Pos.X - anchorPos.X;
                        double dy = sp.Pos.Y - anchorPos.Y;
                        double dz = sp.Pos.Z - anchorPos.Z;
                        if (dx*dx + dy*dy + dz*dz <= radiusSqr)
                            activeSpawnPoints.Add(sp);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses the block's horizontal centre at floor height. A jitter radius above 0.01 offsets the
    /// position randomly within that horizontal distance.
    /// </summary>
    private Vec3d GetSpawnPointPosition(BlockEntityEncounterSpawnPoint sp)
    {
        double baseX = sp.Pos.X + 0.5;
        double baseY = sp.Pos.Y;
        double baseZ = sp.Pos.Z + 0.5;

        double jitter = sp.JitterRadius;
        if (jitter <= 0.01) return new Vec3d(baseX, baseY, baseZ);

        return PositionUtils.GetRandomHorizontalOffset(new Vec3d(baseX, baseY, baseZ), 0, jitter, spawnRng);
    }

    /// <summary>
    /// Distances default to 5 and 20. With a positive spawnRadius, patterns are ignored and mobs
    /// spawn in a ring: min 5, max 20 and radius 12 with the donut minimum of 3 give 5..12. A
    /// minimum above the maximum collapses onto it.
    /// </summary>
    private Vec3d ComputeSpawnPosition(string pattern, float minDist, float maxDist)
    {
        float min = minDist > 0 ? minDist : 5f;
        float max = maxDist > 0 ? maxDist : 20f;
        double x = anchorPos.X + 0.5;
        double y = anchorPos.Y;
        double z = anchorPos.Z + 0.5;

        if (definition?.spawnRadius > 0f)
        {
            max = Math.Min(max, definition.spawnRadius);
            if (max <= 0) max = definition.spawnRadius;
            float donutMin = definition.spawnMinDistance > 0 ? definition.spawnMinDistance : 3f;
            min = Math.Max(min, donutMin);
            if (min > max) min = max;
            return PositionUtils.GetRandomHorizontalOffset(new Vec3d(x, y, z), min, max, spawnRng);
        }

        switch (pattern?.ToLowerInvariant())
        {
            case "cluster": return PositionUtils.GetRandomHorizontalOffset(new Vec3d(x, y, z), min, max, spawnRng);
            // Swarm samples a square of half-width max, not a ring, so points can land at the
            // anchor itself.
            case "swarm": return new Vec3d(x + (spawnRng.NextDouble() * 2 - 1) * max, y, z + (spawnRng.NextDouble() * 2 - 1) * max);
            // Line keeps Z fixed at max blocks north of the anchor and spreads X across ±max.
            case "line": { double dirX = (spawnRng.NextDouble() * 2 - 1) * max; return new Vec3d(x + dirX, y, z - max); }
            case "random": return PositionUtils.GetRandomHorizontalOffset(new Vec3d(x, y, z), min, max, spawnRng);
            case "surround": default: return PositionUtils.GetRandomHorizontalOffset(new Vec3d(x, y, z), min, max, spawnRng);
        }
    }

    /// <summary>
    /// Boss position is one block above the anchor's centre, or a random point in the spawnRadius
    /// ring when a radius is set.
    /// </summary>
    private Vec3d GetAnchorSpawnPosition()
    {
        double x = anchorPos.X + 0.5;
        double y = anchorPos.Y + 1;
        double z = anchorPos.Z + 0.5;

        if (definition?.spawnRadius > 0f)
        {
            float donutMin = definition.spawnMinDistance > 0 ? definition.spawnMinDistance : 3f;
            float donutMax = definition.spawnRadius;
            if (donutMin > donutMax) donutMin = donutMax;
            return PositionUtils.GetRandomHorizontalOffset(new Vec3d(x, y, z), donutMin, donutMax, spawnRng);
        }

        return new Vec3d(x, y, z);
    }

    // ------------------------------
    // Reward Distribution
    // ------------------------------

    private void DistributeRewards(double rewardMultiplier = 1.0)
    {
        // Goes to every online participant. A multiplier below about 1 skips item and random
        // rewards and scales only the action rewards. One player's exception is logged and the
        // rest still receive their rewards.
        if (currentDifficulty?.rewards == null) return;

        var rewards = currentDifficulty.rewards;
        foreach (var uid in state.participantUids)
        {
            var player = QuestOnlinePlayers.GetByUid(uid);
            if (player == null) continue;

            try
            {
                // Item rewards are only given at full reward level; action rewards
                // (e.g. addcurrency) scale their numeric args by the multiplier.
                if (rewardMultiplier >= 0.9999)
                {
                    DistributeItemRewards(player, rewards.itemRewards);
                    DistributeRandomRewards(player, rewards.randomItemRewards);
                }
                DistributeActionRewards(player, rewards.actionRewards, rewardMultiplier);
            }
            catch (Exception ex)
            {
                QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to distribute rewards to player '{0}': {1}", uid, ex);
            }
        }
    }

    /// <summary>
    /// Distributes reduced currency rewards to participants after a failed encounter,
    /// scaled by how many waves were cleared (max 50% of full rewards).
    /// </summary>
    private void DistributeConsolationRewards()
    {
        // The fraction is cleared waves over the difficulty's waveCount (at least 1), capped at
        // 0.5. Clearing 3 of 10 pays 30 %, clearing 7 pays 50 %. With currency 100 that becomes 30
        // or 50.
        if (currentDifficulty?.rewards?.actionRewards == null || state.currentWaveIndex <= 0) return;

        int targetWaves = Math.Max(1, currentDifficulty.waveCount);
        double fraction = Math.Min(0.5, (double)state.currentWaveIndex / targetWaves);
        if (fraction <= 0.001) return;

        var actionRewards = currentDifficulty.rewards.actionRewards;
        // Only pass currency rewards as consolation — skip item rewards
        // to avoid giving out full boss loot from a failed run
        var currencyRewards = actionRewards.FindAll(a =>
            a != null && string.Equals(a.id, "addcurrency", StringComparison.OrdinalIgnoreCase) && a.args != null);
        if (currencyRewards.Count == 0) return;

        foreach (var uid in state.participantUids)
        {
            var player = QuestOnlinePlayers.GetByUid(uid);
            if (player == null) continue;

            try
            {
                DistributeActionRewards(player, currencyRewards, fraction);
            }
            catch (Exception ex)
            {
                QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to distribute consolation reward to player '{0}': {1}", uid, ex);
            }
        }
    }

    /// <summary>
    /// A stack that does not fit in the inventory is dropped at the player's feet.
    /// </summary>
    private void DistributeItemRewards(IServerPlayer player, List<ItemReward> itemRewards)
    {
        if (itemRewards == null) return;

        foreach (var reward in itemRewards)
        {
            if (reward == null || string.IsNullOrWhiteSpace(reward.itemCode)) continue;

            var stack = ResolveItemStack(reward.itemCode, reward.amount);
            if (stack != null && !player.Entity.TryGiveItemStack(stack))
            {
                sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
            }
        }
    }

    /// <summary>
    /// Picks selectAmount entries, at least 1, uniformly and with replacement, so one entry can be
    /// drawn twice. An amount range of 2..5 gives 2 plus a number from 0 to 3.
    /// </summary>
    private void DistributeRandomRewards(IServerPlayer player, RandomItemReward randomRewards)
    {
        if (randomRewards?.items == null || randomRewards.items.Count == 0) return;

        int selectCount = randomRewards.selectAmount > 0 ? randomRewards.selectAmount : 1;
        for (int i = 0; i < selectCount; i++)
        {
            int idx = spawnRng.Next(randomRewards.items.Count);
            var item = randomRewards.items[idx];
            if (item == null) continue;

            int amount = item.minAmount;
            if (item.maxAmount > item.minAmount)
                amount += spawnRng.Next(item.maxAmount - item.minAmount + 1);

            var stack = ResolveItemStack(item.itemCode, amount);
            if (stack != null)
            {
                player.Entity.TryGiveItemStack(stack);
            }
        }
    }

    // ------------------------------
    // Reward Helpers
    // ------------------------------

    private ItemStack ResolveItemStack(string itemCode, int amount)
    {
        // Looks the code up as an item first, then as a block. A matching action item from the
        // registry then stamps its attributes onto the stack. Blank codes, non-positive amounts,
        // unknown codes and exceptions all give null.
        if (string.IsNullOrWhiteSpace(itemCode)) return null;
        if (amount <= 0) return null;

        try
        {
            var itemType = sapi.World.GetItem(new AssetLocation(itemCode));
            ItemStack stack = null;

            if (itemType != null)
            {
                stack = new ItemStack(itemType, amount);
            }
            else
            {
                var blockType = sapi.World.GetBlock(new AssetLocation(itemCode));
                if (blockType != null)
                    stack = new ItemStack(blockType, amount);
            }

            if (stack != null && ItemSystem.StaticActionItemRegistry != null)
            {
                foreach (var kvp in ItemSystem.StaticActionItemRegistry)
                {
                    if (string.Equals(kvp.Value.itemCode, itemCode, StringComparison.OrdinalIgnoreCase))
                    {
                        ItemAttributeUtils.ApplyActionItemAttributes(stack, kvp.Value);
                        break;
                    }
                }
            }

            return stack;
        }
        catch (Exception ex)
        {
            QuestLog.Debug(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to resolve item '{0}': {1}", itemCode, ex);
            return null;
        }
    }

    /// <summary>
    /// Each action runs from the quest action registry with the args scaled when the multiplier is
    /// not 1. Actions with null args are skipped, and unknown ids are logged. Each action runs in
    /// its own try, so one failure does not block the rest.
    /// </summary>
    private void DistributeActionRewards(IServerPlayer player, List<ActionWithArgs> actionRewards, double rewardMultiplier = 1.0)
    {
        if (actionRewards == null || actionRewards.Count == 0) return;
        if (player == null) return;

        var questSys = sapi?.ModLoader.GetModSystem<QuestSystem>(true);
        if (questSys == null) return;

        foreach (var action in actionRewards)
        {
            if (action == null || string.IsNullOrWhiteSpace(action.id)) continue;
            if (action.args == null) continue;

            try
            {
                string[] effectiveArgs = action.args;
                if (Math.Abs(rewardMultiplier - 1.0) > 0.0001)
                {
                    effectiveArgs = ScaleActionArgs(action, rewardMultiplier);
                }

                if (questSys.ActionRegistry.TryGetValue(action.id, out var actionInstance))
                {
                    actionInstance.Execute(sapi, null, player, effectiveArgs);
                }
                else
                {
                    QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Unknown action reward '{0}' in encounter '{1}'",
                        action.id, definition.encounterId);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to execute action reward '{0}' for player '{1}': {2}",
                    action.id, player.PlayerUID, ex);
            }
        }
    }

    /// <summary>
    /// Returns a copy of the action's args with numeric amounts scaled by multiplier.
    /// Scales "addcurrency", "addreputation" and "giveitem"; other actions pass through verbatim.
    /// </summary>
    private string[] ScaleActionArgs(ActionWithArgs action, double multiplier)
    {
        // The amount sits in position 1 for "addcurrency" and "giveitem" and in position 2 for
        // "addreputation". It is rounded after scaling, e.g. "100" at 0.3 becomes "30".
        // Non-integer amounts and other actions come back unchanged in a copied array, so the
        // definition's own args are never modified.
        if (action?.args == null || Math.Abs(multiplier - 1.0) < 0.0001) return action?.args;

        var args = new string[action.args.Length];
        Array.Copy(action.args, args, action.args.Length);

        int amountIndex = -1;
        if (string.Equals(action.id, "addcurrency", StringComparison.OrdinalIgnoreCase)
            && action.args.Length >= 2)
        {
            amountIndex = 1;
        }
        else if (string.Equals(action.id, "addreputation", StringComparison.OrdinalIgnoreCase)
                 && action.args.Length >= 3)
        {
            amountIndex = 2;
        }
        else if (string.Equals(action.id, "giveitem", StringComparison.OrdinalIgnoreCase)
                 && action.args.Length >= 2)
        {
            amountIndex = 1;
        }

        if (amountIndex > 0 && int.TryParse(action.args[amountIndex], out int amount))
        {
            args[amountIndex] = ((int)Math.Round(amount * multiplier)).ToString();
        }

        return args;
    }

    // ------------------------------
    // Endless Mode
    // ------------------------------

    private void StartNextEndlessWave()
    {
        // The tier bonus is recomputed for every wave. With tierBonusAfterWave 10 and
        // tierBonusAmount 2, wave 12 gets the modifier's bonus plus 2, while wave 9 gets the
        // modifier's bonus alone. Generation failure fails the run.
        if (state.status != EncounterStatus.Active) return;
        if (definition.endlessPool == null) return;

        int nextWave = state.currentWaveIndex + 1;
        var pool = definition.endlessPool;

        // Increment damage tier for the current wave's spawns (preserved on currentDifficulty)
        if (currentDifficulty != null)
        {
            int baseTierBonus = endlessModifier?.damageTierBonus ?? 0;
            int scaledTierBonus = (pool.scaling.tierBonusAfterWave > 0
                && nextWave >= pool.scaling.tierBonusAfterWave)
                ? pool.scaling.tierBonusAmount
                : 0;
            currentDifficulty.damageTierBonus = baseTierBonus + scaledTierBonus;
        }

        var wave = GenerateEndlessWave(nextWave, pool);
        if (wave == null)
        {
            QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to generate endless wave {0} for encounter '{1}'.",
                nextWave, definition.encounterId);
            Fail("generationFailed");
            return;
        }

        currentWave = wave;
        PublishWaveStarted(wave);
        FireQuestHooks(definition.questHooks?.onWaveStart, "onWaveStart");
        FireWaveReachedHooks(nextWave);
        FireEndlessWaveEffects();
        SpawnWave(wave);
    }

    /// <summary>
    /// Procedurally generates a synthetic WaveDefinition for wave N using the endless pool.
    /// Bosses/mini-bosses are placed on schedule; regular mobs are picked by weight and scale
    /// with wave count up to the configured cap.
    /// </summary>
    private WaveDefinition GenerateEndlessWave(int waveNum, EncounterEndlessPool pool)
    {
        // Regular mob count is 5 plus the per-wave bonus, e.g. 0.5 per wave at wave 5 gives 5+2=7,
        // clamped to the cap. Spawn spacing shrinks 10 ms per wave down to 100 ms, so wave 40 and
        // later use 100. The cap is the pool's maximum plus the modifier's bonus, never below 1.
        if (pool?.mobs == null || pool.mobs.Count == 0) return null;

        float baseHealth = endlessModifier?.healthMultScale ?? 1f;
        float baseDamage = endlessModifier?.damageMultScale ?? 1f;
        float countScale = endlessModifier?.countBonusScale ?? 1f;
        int dynamicCap = Math.Max(1, pool.scaling.maxMobsPerWave + (endlessModifier?.maxMobsBonus ?? 0));

        var wave = new WaveDefinition
        {
            waveId = $"endless-{waveNum}",
            delayBetweenSpawnsMs = Math.Max(100, 500 - waveNum * 10),
            delayBeforeWaveMs = 3000,
            clearCondition = "allKilled"
        };

        // Regular mobs: count scales with wave, picked by weight until cap or wave quantity is reached
        var mobs = new List<WaveMobEntry>();
        int mobsThisWave = 5 + (int)(pool.scaling.countBonusPerWave * countScale * (waveNum - 1));
        int totalCap = dynamicCap;

        int generatedCount = Math.Clamp(mobsThisWave, 0, totalCap);
        for (int i = 0; i < generatedCount; i++)
        {
            // Picks are independent weighted draws, so the same mob can fill several slots. A null
            // pick simply leaves that slot empty, so the wave can end up smaller than planned.
            var picked = PickWeightedMob(pool.mobs, waveNum);
            if (picked != null)
            {
                var entry = new WaveMobEntry
                {
                    entityCode = picked.entityCode,
                    count = 1,
                    spawnPattern = picked.spawnPattern,
                    minDistance = picked.minDistance,
                    maxDistance = picked.maxDistance,
                    spawnPreset = picked.spawnPreset,
                    ignoreForWaveClear = picked.ignoreForWaveClear,
                    despawnOnWaveClear = picked.despawnOnWaveClear
                };
                entry.Resolve(definition);
                mobs.Add(entry);
            }
        }
        wave.mobs = mobs;

        // Boss / mini-boss placement (only one allowed per wave)
        bool miniBossWave = IsBossWave(pool.miniBosses, waveNum);
        // A boss wave takes precedence over a miniboss wave on the same number. Boss health grows
        // linearly: base 1.0 plus 0.1 per wave at wave 10 gives 2.0, then the modifier's boss
        // scale applies.
        if (IsBossWave(pool.bosses, waveNum) && pool.bosses != null)
        {
            var boss = PickBossEntry(pool.bosses, waveNum);
            if (boss != null)
            {
                float baseMult = ResolveEndlessBossHealthMult(pool, endlessModifier, false);
                float ampMult = ResolveEndlessBossDamageMult(pool, endlessModifier, false);
                float healthAmp = pool.scaling.GetHealthMultPerWave(true, false);
                float damageAmp = pool.scaling.GetDamageMultPerWave(true, false);
                wave.boss = new WaveBossEntry
                {
                    entityCode = boss.entityCode,
                    bossKey = $"endless:{definition.encounterId}:boss:{waveNum}",
                    healthMult = (baseMult + (healthAmp * waveNum)) * (endlessModifier?.bossHealthMultScale ?? 1f),
                    damageMult = (ampMult + (damageAmp * waveNum)) * (endlessModifier?.bossDamageMultScale ?? 1f),
                    damageTierBonus = 0
                };
            }
        }
        else if (miniBossWave && pool.miniBosses != null)
        {
            var mini = PickBossEntry(pool.miniBosses, waveNum);
            if (mini != null)
            {
                float baseMult = ResolveEndlessBossHealthMult(pool, endlessModifier, true);
                float ampMult = ResolveEndlessBossDamageMult(pool, endlessModifier, true);
                float healthAmp = pool.scaling.GetHealthMultPerWave(false, true);
                float damageAmp = pool.scaling.GetDamageMultPerWave(false, true);
                wave.boss = new WaveBossEntry
                {
                    entityCode = mini.entityCode,
                    bossKey = $"endless:{definition.encounterId}:miniboss:{waveNum}",
                    healthMult = (baseMult + (healthAmp * waveNum)) * (endlessModifier?.miniBossHealthMultScale ?? 1f),
                    damageMult = (ampMult + (damageAmp * waveNum)) * (endlessModifier?.miniBossDamageMultScale ?? 1f),
                    damageTierBonus = 0
                };
            }
        }

        return wave;
    }

    /// <summary>
    /// A value of zero or more from the modifier wins, then the pool's value, then 0.5 for
    /// minibosses or 1.0 for bosses. Negative values mean unset.
    /// </summary>
    private static float ResolveEndlessBossHealthMult(EncounterEndlessPool pool, EndlessDifficultyModifier mod, bool isMiniboss)
    {
        if (isMiniboss)
        {
            if (mod?.miniBossHealthMult >= 0f) return mod.miniBossHealthMult;
            if (pool?.miniBossHealthMult >= 0f) return pool.miniBossHealthMult;
            return 0.5f;
        }
        if (mod?.bossHealthMult >= 0f) return mod.bossHealthMult;
        if (pool?.bossHealthMult >= 0f) return pool.bossHealthMult;
        return 1.0f;
    }

    /// <summary>
    /// Same order as the health version, with defaults of 0.8 for minibosses and 1.0 for bosses.
    /// </summary>
    private static float ResolveEndlessBossDamageMult(EncounterEndlessPool pool, EndlessDifficultyModifier mod, bool isMiniboss)
    {
        if (isMiniboss)
        {
            if (mod?.miniBossDamageMult >= 0f) return mod.miniBossDamageMult;
            if (pool?.miniBossDamageMult >= 0f) return pool.miniBossDamageMult;
            return 0.8f;
        }
        if (mod?.bossDamageMult >= 0f) return mod.bossDamageMult;
        if (pool?.bossDamageMult >= 0f) return pool.bossDamageMult;
        return 1.0f;
    }

    /// <summary>
    /// Only mobs whose minWave has been reached are eligible; the pick is weighted by each entry's
    /// weight.
    /// </summary>
    private EndlessMobEntry PickWeightedMob(List<EndlessMobEntry> mobs, int waveNum)
    {
        var eligible = mobs.Where(m => m != null && m.minWave <= waveNum);
        return WeightedRandom.PickOrDefault(eligible, m => m.weight, spawnRng);
    }

    /// <summary>
    /// A wave is a boss wave when any entry's interval divides it, e.g. everyNWave 5 matches waves
    /// 5, 10 and 15. Intervals of zero or less never match.
    /// </summary>
    private bool IsBossWave(List<EndlessBossEntry> bosses, int waveNum)
    {
        if (bosses == null) return false;
        for (int i = 0; i < bosses.Count; i++)
        {
            if (bosses[i] == null || bosses[i].everyNWave <= 0) continue;
            if (waveNum % bosses[i].everyNWave == 0) return true;
        }
        return false;
    }

    /// <summary>
    /// If several entries match the same wave, one is chosen at random; the same divisibility test
    /// decides the match.
    /// </summary>
    private EndlessBossEntry PickBossEntry(List<EndlessBossEntry> entries, int waveNum)
    {
        if (entries == null || entries.Count == 0) return null;
        var matching = new List<EndlessBossEntry>();
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i] == null || entries[i].everyNWave <= 0) continue;
            if (waveNum % entries[i].everyNWave == 0) matching.Add(entries[i]);
        }
        if (matching.Count == 0) return null;
        if (matching.Count == 1) return matching[0];
        return matching[spawnRng.Next(matching.Count)];
    }

    // ------------------------------
    // Start Effects
    // ------------------------------

    private void FireStartEffects()
    {
        // Any start effects already scheduled are cancelled first. A positive delay defers them
        // under a key that Dispose cancels.
        var fx = definition?.startEffects;
        if (fx == null || startEffectsFired) return;

        CancelStartEffects();

        if (fx.delayMs > 0)
            QuestDeferred.Schedule(DeferredKey("encounter-starteffects"), () => DoStartEffects(fx), fx.delayMs);
        else
            DoStartEffects(fx);
    }

    private void DoStartEffects(EncounterStartEffects fx)
    {
        if (startEffectsFired) return;
        startEffectsFired = true;

        var center = new Vec3d(anchorPos.X + 0.5, anchorPos.Y + 1, anchorPos.Z + 0.5);

        if (!string.IsNullOrWhiteSpace(fx.sound))
        {
            try
            {
                float zoneR = definition?.zoneRadius ?? 0f;
                // The sound's range is the larger of its volume value and 1.5 times the zone
                // radius, e.g. volume 16 with radius 40 gives 60.
                float audibleRange = Math.Max(fx.soundVolume, zoneR * 1.5f);
                BossEffectPlayer.PlaySoundAt(sapi, center, fx.sound, audibleRange, fx.soundPitch);
            }
            catch (Exception ex)
            {
                QuestLog.Error(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to play start sound '{0}': {1}", fx.sound, ex);
            }
        }

        if (!string.IsNullOrWhiteSpace(fx.particleType))
        {
            SpawnStartParticles(fx, center);
        }

        // Screen shake broadcast over the HUD channel
        if (fx.screenShake > 0f)
        {
            BroadcastStartShake(fx, center);
        }

        // Chat announcement to players inside the zone
        if (!string.IsNullOrWhiteSpace(fx.chatMessageKey))
        {
            SendStartChatMessage(fx);
        }
    }

    /// <summary>
    /// Uses the configured colour, or a default when it is 0, with a minimum radius of 0.5, height
    /// of 1 and intensity of 1. Counts scale with intensity, so a shockwave at intensity 2 emits 60
    /// particles.
    /// </summary>
    private void SpawnStartParticles(EncounterStartEffects fx, Vec3d center)
    {
        int color = fx.particleColor != 0 ? fx.particleColor : ParticleUtils.Colors.HolyGold;
        float radius = Math.Max(0.5f, fx.particleRadius);
        float height = Math.Max(1f, fx.particleHeight);
        int intensity = Math.Max(1, fx.particleIntensity);

        try
        {
            switch (fx.particleType.ToLowerInvariant())
            {
                case "shockwave":
                    ParticleUtils.SpawnShockwave(sapi, center, radius, color, 30 * intensity, 0.5f);
                    break;
                case "auraring":
                    ParticleUtils.SpawnAuraRing(sapi, center, radius, color, 20 * intensity, 0.4f);
                    break;
                case "aurasphere":
                    ParticleUtils.SpawnAuraSphere(sapi, center, radius, color, 24 * intensity, 0.3f);
                    break;
                case "spiral":
                    ParticleUtils.SpawnSpiral(sapi, center, radius, height, color, 36 * intensity, 0.25f);
                    break;
                case "explosion":
                    ParticleUtils.SpawnExplosion(sapi, center, radius, color, intensity);
                    break;
                case "shadowexplosion":
                    ParticleUtils.SpawnShadowExplosion(sapi, center, radius, intensity, 0);
                    break;
                case "fireexplosion":
                    ParticleUtils.SpawnFireExplosion(sapi, center, radius, intensity);
                    break;
                case "embers":
                    ParticleUtils.SpawnEmbers(sapi, center, radius, 15 * intensity, 0.2f);
                    break;
                case "falling":
                    ParticleUtils.SpawnFalling(sapi, center, radius, height, color, 20 * intensity, 0.25f);
                    break;
                default:
                    QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Unknown particle type '{0}' in startEffects.", fx.particleType);
                    break;
            }
        }
        catch (Exception ex)
        {
            QuestLog.Error(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to spawn start particles: {0}", ex);
        }
    }

    /// <summary>
    /// Reaches only players IsInside accepts, which also requires the run to be Active or Preparing
    /// when the message is sent. Players whose language lacks the key get nothing.
    /// </summary>
    private void SendStartChatMessage(EncounterStartEffects fx)
    {
        if (QuestOnlinePlayers.All == null) return;

        string key = fx.chatMessageKey;

        foreach (var player in QuestOnlinePlayers.All)
        {
            if (player == null) continue;

            // Only send to players near the encounter
            if (player.Entity == null) continue;
            if (!IsInside(player.Entity.Pos.XYZ, player.Entity.Pos.Dimension)) continue;

            string message = LocalizationUtils.GetL(player.LanguageCode, key);
            if (string.IsNullOrWhiteSpace(message) || message == key) continue;

            player.SendMessage(GlobalConstants.GeneralChatGroup, ArcanumLib.Common.ChatFormatUtil.PrefixAlert(message), EnumChatType.Notification);
        }
    }

    /// <summary>
    /// Sends one packet on the encounter HUD channel to every client, with the centre position,
    /// shake strength and duration.
    /// </summary>
    private void BroadcastStartShake(EncounterStartEffects fx, Vec3d center)
    {
        try
        {
            var packet = new AmbientSpawnAnimationPacket
            {
                encounterId = definition?.encounterId,
                posX = center.X,
                posY = center.Y,
                posZ = center.Z,
                screenShake = fx.screenShake,
                durationSeconds = fx.screenShakeDurationSeconds
            };

            sapi.Network.GetChannel("brinevan-encounter-hud")
                .BroadcastPacket(packet);
        }
        catch (Exception ex)
        {
            QuestLog.Error(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to broadcast start shake: {0}", ex);
        }
    }

    private void CancelStartEffects()
    {
        QuestDeferred.Cancel(DeferredKey("encounter-starteffects"));
    }

    // ------------------------------
    // Wave Effects
    // ------------------------------

    private void FireWaveEffects(WaveDefinition wave)
    {
        // Per-wave effects, unlike start effects, have no once-only flag and run on every wave
        // that defines them.
        var fx = wave?.waveEffects;
        if (fx == null) return;

        if (fx.delayMs > 0)
            QuestDeferred.Schedule(DeferredKey("encounter-waveeffects"), () => DoWaveEffects(fx), fx.delayMs);
        else
            DoWaveEffects(fx);
    }

    /// <summary>
    /// Fires per-wave effects on endless encounters.
    /// Reads from the global waveEffects slot on EncounterEndlessPool (endless has no per-wave defs).
    /// </summary>
    private void FireEndlessWaveEffects()
    {
        var fx = definition?.endlessPool?.waveEffects;
        if (fx == null) return;

        if (fx.delayMs > 0)
            QuestDeferred.Schedule(DeferredKey("encounter-waveeffects"), () => DoWaveEffects(fx), fx.delayMs);
        else
            DoWaveEffects(fx);
    }

    /// <summary>
    /// Same sound, particle and chat handling as the start effects, but without screen shake.
    /// </summary>
    private void DoWaveEffects(EncounterStartEffects fx)
    {
        var center = new Vec3d(anchorPos.X + 0.5, anchorPos.Y + 1, anchorPos.Z + 0.5);

        if (!string.IsNullOrWhiteSpace(fx.sound))
        {
            try
            {
                float zoneR = definition?.zoneRadius ?? 0f;
                float audibleRange = Math.Max(fx.soundVolume, zoneR * 1.5f);
                BossEffectPlayer.PlaySoundAt(sapi, center, fx.sound, audibleRange, fx.soundPitch);
            }
            catch (Exception ex)
            {
                QuestLog.Error(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to play wave sound '{0}': {1}", fx.sound, ex);
            }
        }

        if (!string.IsNullOrWhiteSpace(fx.particleType))
        {
            SpawnWaveParticles(fx, center);
        }

        if (!string.IsNullOrWhiteSpace(fx.chatMessageKey))
        {
            SendWaveChatMessage(fx);
        }
    }

    /// <summary>
    /// Same particle mapping as the start effects, plus "pillar", which uses the height and 0.3
    /// times the radius.
    /// </summary>
    private void SpawnWaveParticles(EncounterStartEffects fx, Vec3d center)
    {
        int color = fx.particleColor != 0 ? fx.particleColor : ParticleUtils.Colors.HolyGold;
        float radius = Math.Max(0.5f, fx.particleRadius);
        float height = Math.Max(1f, fx.particleHeight);
        int intensity = Math.Max(1, fx.particleIntensity);

        try
        {
            switch (fx.particleType.ToLowerInvariant())
            {
                case "shockwave":
                    ParticleUtils.SpawnShockwave(sapi, center, radius, color, 30 * intensity, 0.5f);
                    break;
                case "auraring":
                    ParticleUtils.SpawnAuraRing(sapi, center, radius, color, 20 * intensity, 0.4f);
                    break;
                case "aurasphere":
                    ParticleUtils.SpawnAuraSphere(sapi, center, radius, color, 24 * intensity, 0.3f);
                    break;
                case "spiral":
                    ParticleUtils.SpawnSpiral(sapi, center, radius, height, color, 36 * intensity, 0.25f);
                    break;
                case "pillar":
                    ParticleUtils.SpawnPillar(sapi, center, height, radius * 0.3f, color, 20 * intensity);
                    break;
                case "explosion":
                    ParticleUtils.SpawnExplosion(sapi, center, radius, color, intensity);
                    break;
                case "shadowexplosion":
                    ParticleUtils.SpawnShadowExplosion(sapi, center, radius, intensity, 0);
                    break;
                case "fireexplosion":
                    ParticleUtils.SpawnFireExplosion(sapi, center, radius, intensity);
                    break;
                case "embers":
                    ParticleUtils.SpawnEmbers(sapi, center, radius, 15 * intensity, 0.2f);
                    break;
                case "falling":
                    ParticleUtils.SpawnFalling(sapi, center, radius, height, color, 20 * intensity, 0.25f);
                    break;
                default:
                    QuestLog.Warning(QuestLog.Category.EncounterCombat, "[EncounterRunner] Unknown particle type '{0}' in waveEffects.", fx.particleType);
                    break;
            }
        }
        catch (Exception ex)
        {
            QuestLog.Error(QuestLog.Category.EncounterCombat, "[EncounterRunner] Failed to spawn wave particles: {0}", ex);
        }
    }

    /// <summary>
    /// Unlike the start message, this one is sent without the alert prefix.
    /// </summary>
    private void SendWaveChatMessage(EncounterStartEffects fx)
    {
        if (QuestOnlinePlayers.All == null) return;

        string key = fx.chatMessageKey;

        foreach (var player in QuestOnlinePlayers.All)
        {
            if (player == null) continue;

            if (player.Entity == null) continue;
            if (!IsInside(player.Entity.Pos.XYZ, player.Entity.Pos.Dimension)) continue;

            string message = LocalizationUtils.GetL(player.LanguageCode, key);
            if (string.IsNullOrWhiteSpace(message) || message == key) continue;

            player.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
        }
    }

    private void CancelWaveEffects()
    {
        QuestDeferred.Cancel(DeferredKey("encounter-waveeffects"));
    }

    /// <summary>
    /// Uses a sphere around the anchor block's centre, unlike IsInside's cylinder, so height
    /// counts. With radius 40, a player 30 blocks out and 30 blocks up (1800 &gt; 1600) is outside.
    /// Only when no participant is inside does the grace window start, 30 s by default, and the run
    /// fails after it runs out.
    /// </summary>
    private void CheckZoneLeave()
    {
        if (state.status != EncounterStatus.Active) return;
        if (definition.zoneRadius <= 0f) return;
        if (state.participantUids == null || state.participantUids.Count == 0) return;

        double graceSeconds = definition.failureConditions?.zoneLeaveGraceSeconds ?? 30.0;
        float radiusSqr = definition.zoneRadius * definition.zoneRadius;

        bool anyoneInside = false;
        foreach (var uid in state.participantUids)
        {
            var p = QuestOnlinePlayers.GetByUid(uid);
            if (p?.Entity == null) continue;
            if (p.Entity.Pos.Dimension != dim) continue;

            double dx = p.Entity.Pos.X - (anchorPos.X + 0.5);
            double dy = p.Entity.Pos.Y - (anchorPos.Y + 0.5);
            double dz = p.Entity.Pos.Z - (anchorPos.Z + 0.5);
            if (dx*dx + dy*dy + dz*dz <= radiusSqr)
            {
                anyoneInside = true;
                break;
            }
        }

        if (anyoneInside)
        {
            state.zoneLeaveStartMs = 0;
        }
        else if (state.zoneLeaveStartMs <= 0)
        {
            state.zoneLeaveStartMs = sapi.World.ElapsedMilliseconds;
            state.dirty = true;
        }
        else
        {
            double elapsed = (sapi.World.ElapsedMilliseconds - state.zoneLeaveStartMs) / 1000.0;
            if (elapsed >= graceSeconds)
            {
                Fail("zoneLeave");
            }
        }
    }
}

}
