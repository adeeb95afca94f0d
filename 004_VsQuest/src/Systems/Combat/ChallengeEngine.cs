/*
 * Holds a challenge's parameters as an immutable value and tracks each player's challenge progress
 * in one case-insensitive dictionary. ChallengeStatusBoard keys every entry as the player uid, a
 * colon and the challenge key, so player "abc" with challenge "timed" is stored under "abc:timed".
 * The per-player queries and ClearPlayer match on that "uid:" prefix, and GetParticipantUids
 * splits each key at its first colon. SetStatus will not change an entry that is already Passed or
 * Failed, but ImportFrom writes raw keyed entries with no such check.
 */
using ArcanumLib.Assets;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Combat
{
    public readonly struct ChallengeSpec
    {
        public string Type { get; init; }
        public double ThresholdMinutes { get; init; }
        public int MaxArmorTier { get; init; }
        public string AbilityCode { get; init; }
        public Dictionary<string, string> Parameters { get; init; }

        public ChallengeSpec(string type, double thresholdMinutes = 0, int maxArmorTier = 0,
            string abilityCode = null, Dictionary<string, string> parameters = null)
        {
            Type = type;
            ThresholdMinutes = thresholdMinutes;
            MaxArmorTier = maxArmorTier;
            AbilityCode = abilityCode;
            Parameters = parameters;
        }
    }

    public class ChallengeStatusBoard
    {
        /// <summary>
        /// Returns true only when it stores a value. Repeating the current status, or setting an
        /// entry that is already Failed or Passed, leaves the board untouched, so those two
        /// statuses act as final outcomes.
        /// </summary>
        public bool SetStatus(string playerUid, string challengeKey, ChallengeStatus status)
        {
            var key = playerUid + ":" + challengeKey;
            if (_statuses.TryGetValue(key, out var existing) && existing == status) return false;
            if (existing == ChallengeStatus.Failed || existing == ChallengeStatus.Passed) return false;
            _statuses[key] = status;
            return true;
        }

        public ChallengeStatus GetStatus(string playerUid, string challengeKey)
        {
            var key = playerUid + ":" + challengeKey;
            // A player and challenge pair that was never set reads as OnTrack.
            return _statuses.TryGetValue(key, out var s) ? s : ChallengeStatus.OnTrack;
        }

        public bool IsFailed(string playerUid, string challengeKey)
            => GetStatus(playerUid, challengeKey) == ChallengeStatus.Failed;

        /// <summary>
        /// Keys must already be in "uid:challengeKey" form. Entries overwrite existing ones,
        /// including Failed or Passed, and a null map is ignored.
        /// </summary>
        public void ImportFrom(Dictionary<string, ChallengeStatus> statuses)
        {
            if (statuses == null) return;
            foreach (var kv in statuses)
                _statuses[kv.Key] = kv.Value;
        }

        public void Clear() => _statuses.Clear();

        public void ClearPlayer(string playerUid)
        {
            if (string.IsNullOrWhiteSpace(playerUid)) return;
            var prefix = playerUid + ":";
            // Matching keys are collected first because removing from the dictionary while
            // enumerating its keys would throw.
            var keysToRemove = new List<string>();
            foreach (var key in _statuses.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    keysToRemove.Add(key);
            }
            foreach (var key in keysToRemove)
                _statuses.Remove(key);
        }

        public Dictionary<string, ChallengeStatus> GetPlayerStatuses(string playerUid)
        {
            var result = new Dictionary<string, ChallengeStatus>(StringComparer.OrdinalIgnoreCase);
            var prefix = playerUid + ":";
            foreach (var kv in _statuses)
            {
                if (kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Strips "uid:" so the result is keyed by challenge key alone, e.g.
                    // "abc:timed" becomes "timed".
                    var challengeKey = kv.Key.Substring(prefix.Length);
                    result[challengeKey] = kv.Value;
                }
            }
            return result;
        }

        public IEnumerable<string> GetParticipantUids()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in _statuses.Keys)
            {
                int colonIdx = key.IndexOf(':');
                // A key that starts with a colon (empty uid) or has no colon is skipped, and the
                // seen set yields each uid once regardless of case. This is a lazy iterator, so
                // changing the board while enumerating it throws.
                if (colonIdx > 0)
                {
                    var uid = key.Substring(0, colonIdx);
                    if (seen.Add(uid))
                        yield return uid;
                }
            }
        }

        private readonly Dictionary<string, ChallengeStatus> _statuses = new(StringComparer.OrdinalIgnoreCase);
    }
}
