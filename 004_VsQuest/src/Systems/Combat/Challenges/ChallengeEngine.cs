/*
 * Tracks per-player pass/fail status for the challenges configured on one fight and keeps the
 * status board in line with it. ConfigureChallenges runs first: it resolves each challenge type to
 * a registered handler, stores that handler's parameters by key and seeds an initial status for
 * every current participant. During the fight, DispatchEvent and EvaluateTick pass each event or
 * tick to the handlers and write any new status to the board. The StatusChanged flag marks that
 * the board changed, and ClearDirty resets it. EvaluateFinal settles one result per player and
 * challenge at fight end, and it writes that result to both the session and the board.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest.Systems.Combat.Challenges
{
    /// <summary>
    /// Data-driven challenge engine that dispatches combat events to challenge handlers.
    /// </summary>
    public class ChallengeEngine
    {
        private readonly FightSession _session;
        private readonly ChallengeStatusBoard _statusBoard;
        /// <summary>
        /// Holds the resolved parameters for each active key. Every dispatch looks up the key here
        /// again, so a key with no entry is skipped.
        /// </summary>
        private readonly Dictionary<string, IChallengeParams> _paramsByChallenge = new Dictionary<string, IChallengeParams>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the lowercased keys that passed the registry lookup in ConfigureChallenges. A
        /// duplicate challenge type appears only once.
        /// </summary>
        private readonly HashSet<string> _activeChallengeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly ICoreServerAPI? _sapi;
        /// <summary>
        /// Sound played to a player whose challenge turns Failed. While it is blank,
        /// PlayChallengeFailedSound plays nothing.
        /// </summary>
        public static string ChallengeFailedSound = "";

        /// <summary>
        /// Set when a dispatch or tick writes a status for which SetStatus returned true. It stays
        /// set until ClearDirty is called.
        /// </summary>
        public bool StatusChanged { get; private set; }
        public IEnumerable<string> ActiveChallengeKeys => _activeChallengeKeys;

        public ChallengeEngine(FightSession session, ChallengeStatusBoard statusBoard, ICoreServerAPI? sapi)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _statusBoard = statusBoard ?? throw new ArgumentNullException(nameof(statusBoard));
            _sapi = sapi;
        }

        public void ConfigureChallenges(
            List<EncounterChallengeCondition>? challenges,
            ChallengeDefinition?[]? defs,
            IChallengeConfigProvider coreConfig)
        {
            // Both collections are emptied first, so calling this again replaces the earlier
            // configuration instead of adding to it. A null challenge list leaves no active
            // challenges.
            _activeChallengeKeys.Clear();
            _paramsByChallenge.Clear();

            if (challenges == null) return;

            for (int i = 0; i < challenges.Count; i++)
            {
                var spec = challenges[i];
                // Skipped entries still use up their index i, so defs[i] keeps lining up with the
                // challenge at the same position.
                if (spec == null || string.IsNullOrWhiteSpace(spec.type)) continue;

                string key = spec.type.ToLowerInvariant();
                var handler = ChallengeRegistry.TryGet(key);
                if (handler == null)
                {
                    QuestLog.Warning("system/errors", $"[ChallengeEngine] Unknown challenge key: {key}");
                    continue;
                }

                // If a type is listed twice, the later entry overwrites the parameters and seeds
                // the initial status again.
                _activeChallengeKeys.Add(key);

                // Resolve params
                var def = (defs != null && i < defs.Length) ? defs[i] : null;
                // Copies the condition's fields into a ChallengeSpec so that handlers resolve
                // parameters from that type and not from the raw condition.
                var resolvedSpec = new ChallengeSpec(spec.type, spec.thresholdMinutes, spec.maxArmorTier, spec.abilityCode, spec.parameters);
                var p = handler.ResolveParams(resolvedSpec, def, coreConfig);
                _paramsByChallenge[key] = p;

                // Initialize status for all participants
                foreach (var playerUid in _session.GetParticipantUids())
                {
                    // Status is seeded only for participants present at configuration time, using
                    // the handler's own starting status (OnTrack or PendingEnd).
                    _statusBoard.SetStatus(playerUid, key, handler.InitialStatus);
                }
            }
        }

        public void DispatchEvent(in CombatEvent ev)
        {
            // Events that arrive after the session has finished are ignored. Events with no player
            // uid are ignored too, because status is stored per player.
            if (_session.Finished) return;
            if (string.IsNullOrWhiteSpace(ev.PlayerUid)) return;

            foreach (var key in _activeChallengeKeys)
            {
                var handler = ChallengeRegistry.TryGet(key);
                if (handler == null) continue;
                if (!_paramsByChallenge.TryGetValue(key, out var p)) continue;

                // Only the player named on the event is evaluated. A null result means the handler
                // leaves the status as it is.
                var newStatus = handler.OnEvent(ev, _session, p, ev.PlayerUid);
                if (newStatus.HasValue)
                {
                    // The dirty flag and the failure sound both depend on SetStatus returning
                    // true.
                    if (_statusBoard.SetStatus(ev.PlayerUid, key, newStatus.Value))
                    {
                        StatusChanged = true;
                        if (newStatus.Value == ChallengeStatus.Failed) PlayChallengeFailedSound(ev.PlayerUid);
                    }
                }
            }
        }

        /// <summary>
        /// Asks every active handler about every participant, without any event. This catches
        /// conditions that handlers read from session state, such as elapsed time or recorded armor
        /// tier.
        /// </summary>
        public void EvaluateTick()
        {
            var participantUids = _session.GetParticipantUids();
            foreach (var playerUid in participantUids)
            {
                foreach (var key in _activeChallengeKeys)
                {
                    var handler = ChallengeRegistry.TryGet(key);
                    if (handler == null) continue;
                    if (!_paramsByChallenge.TryGetValue(key, out var p)) continue;

                    var newStatus = handler.OnTick(_session, p, playerUid);
                    if (newStatus.HasValue)
                    {
                        if (_statusBoard.SetStatus(playerUid, key, newStatus.Value))
                        {
                            StatusChanged = true;
                            if (newStatus.Value == ChallengeStatus.Failed) PlayChallengeFailedSound(playerUid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the final pass for every participant and every active challenge. The return value
        /// of SetStatus is not checked here, so this pass never sets StatusChanged and never plays
        /// the failure sound.
        /// </summary>
        public void EvaluateFinal()
        {
            var participantUids = _session.GetParticipantUids();
            foreach (var playerUid in participantUids)
            {
                foreach (var key in _activeChallengeKeys)
                {
                    var handler = ChallengeRegistry.TryGet(key);
                    if (handler == null) continue;
                    if (!_paramsByChallenge.TryGetValue(key, out var p)) continue;

                    var currentStatus = _statusBoard.GetStatus(playerUid, key);
                    bool passed;
                    // A status that is already Failed stays failed, whatever the handler would
                    // report now. Every other status is decided by the handler's EvaluateFinal.
                    if (currentStatus == ChallengeStatus.Failed)
                    {
                        // Already failed
                        passed = false;
                    }
                    else if (handler.InitialStatus == ChallengeStatus.PendingEnd)
                    {
                        // For PendingEnd challenges, evaluate at fight end
                        passed = handler.EvaluateFinal(_session, p, playerUid);
                    }
                    else
                    {
                        // OnTrack challenges that reached end without failure are passed
                        passed = handler.EvaluateFinal(_session, p, playerUid);
                    }

                    // Persist result
                    _session.SetFinalResult(playerUid, key, passed);
                    // The board ends with only Passed or Failed for each pair, matching what was
                    // recorded in the session.
                    _statusBoard.SetStatus(playerUid, key, passed ? ChallengeStatus.Passed : ChallengeStatus.Failed);
                }
            }
        }

        public ChallengeStatus GetStatus(string playerUid, string challengeKey)
        {
            return _statusBoard.GetStatus(playerUid, challengeKey);
        }

        /// <summary>
        /// Returns an empty string when the key has no handler or was never configured. Otherwise
        /// the handler formats the reason from session data.
        /// </summary>
        public string GetFailureReason(string playerUid, string challengeKey)
        {
            var handler = ChallengeRegistry.TryGet(challengeKey);
            if (handler == null) return "";
            if (!_paramsByChallenge.TryGetValue(challengeKey, out var p)) return "";
            return handler.GetFailureReason(_session, p, playerUid);
        }

        public void ClearDirty() => StatusChanged = false;

        /// <summary>
        /// Plays only when a server API was provided, a sound is set, and the player is online with
        /// a loaded entity. The sound plays at that player's entity.
        /// </summary>
        private void PlayChallengeFailedSound(string playerUid)
        {
            if (_sapi == null || string.IsNullOrWhiteSpace(ChallengeFailedSound)) return;

            var player = Services.QuestOnlinePlayers.GetByUid(playerUid);
            if (player?.Entity == null) return;

            BossEffectPlayer.PlaySound(_sapi, player.Entity, ChallengeFailedSound, 48f, 0.5f);
        }
    }
}
