/*
 * Tracks one boss encounter's combat statistics, keyed by player uid with case-insensitive lookups
 * everywhere. MarkStarted latches the start once, SetStartRealTime or ResumeFromElapsedMs anchors
 * a monotonic millisecond clock, the Record methods accumulate per-player figures, and
 * MarkFinished freezes the duration. GetElapsedMs reads either the live clock or the frozen value.
 * CopyFrom overwrites one session with another's state. Participants are derived from the first
 * attacker plus anyone who dealt or took damage.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace VsQuest.Systems.Combat
{


    /// <summary>
    /// Only public fields are serialized, so the private tick anchor is absent from the wire form.
    /// A deserialized session keeps the anchor at zero until SetStartRealTime or
    /// ResumeFromElapsedMs is called.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class FightSession
    {
        public string EncounterKey;
        public bool Started;
        public bool Finished;
        public int SpawnTier;
        public string FirstAttackerUid;
        public int DurationMs;
        public double StartGameHours;
        public double EndGameHours;
        public bool BossEnraged;
        
/// <summary>
/// Holds the Environment.TickCount64 value at which timing began. Zero means no anchor, and
/// GetElapsedMs and MarkFinished then fall back to DurationMs.
/// </summary>
private long _startRealTimeMs = 0;public Dictionary<string, float> DamageByPlayer = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, float> DamageTakenByPlayer = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> DeathsByPlayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> HitsTakenByPlayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, bool> ShieldBlockedByPlayer = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each list holds distinct ability codes. Player keys ignore case, but List.Contains in
        /// RecordAbilityDamage compares codes case-sensitively.
        /// </summary>
        public Dictionary<string, List<string>> AbilityDamageByPlayer = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, float> MaxHpByPlayer = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, float> InitialMaxHpByPlayer = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, float> LastKnownHealthByPlayer = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> MaxArmorTierByPlayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, bool> SaturationGainedByPlayer = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, bool> PotionUsedByPlayer = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> PotionBaselineTaken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> PreexistingPotionEffect = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, float> InitialSaturationByPlayer = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, float> LastKnownSaturationByPlayer = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double> LastDeathTimeByPlayer = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> LastPotionCountByPlayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are "uid:challengeKey" strings built by SetFinalResult. The comparer makes both
        /// halves case-insensitive.
        /// </summary>
        public Dictionary<string, bool> FinalResults = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public FightSession()
        {
        }

        /// <summary>
        /// EncounterKey and the private tick anchor survive a Reset. A reused session needs
        /// SetStartRealTime or ResumeFromElapsedMs again, or MarkFinished will measure from the
        /// previous anchor.
        /// </summary>
        public void Reset()
        {
            Started = false;
            Finished = false;
            DurationMs = 0;
            StartGameHours = 0;
            EndGameHours = 0;
            SpawnTier = 0;
            FirstAttackerUid = null;
            BossEnraged = false;
            DamageByPlayer.Clear();
            DamageTakenByPlayer.Clear();
            DeathsByPlayer.Clear();
            HitsTakenByPlayer.Clear();
            ShieldBlockedByPlayer.Clear();
            AbilityDamageByPlayer.Clear();
            MaxHpByPlayer.Clear();
            InitialMaxHpByPlayer.Clear();
            LastKnownHealthByPlayer.Clear();
            MaxArmorTierByPlayer.Clear();
            SaturationGainedByPlayer.Clear();
            PotionUsedByPlayer.Clear();
            PotionBaselineTaken.Clear();
            PreexistingPotionEffect.Clear();
            InitialSaturationByPlayer.Clear();
            LastKnownSaturationByPlayer.Clear();
            LastDeathTimeByPlayer.Clear();
            LastPotionCountByPlayer.Clear();
            FinalResults.Clear();
        }

        /// <summary>
        /// The first call wins, and later calls are ignored even with a different tier or attacker.
        /// The real-time clock is not set here.
        /// </summary>
        public void MarkStarted(double nowHours, int tier, string firstAttackerUid)
        {
            if (Started) return;
            Started = true;
            StartGameHours = nowHours;
            SpawnTier = tier;
            FirstAttackerUid = firstAttackerUid;
        }

        public void MarkFinished(double nowHours)
        {
            if (Finished) return;
            Finished = true;
            EndGameHours = nowHours;
            // Duration is the tick difference, floored at 1 so a finished fight never reports
            // zero. For example, anchor 10,000 and now 70,500 gives 60,500. With no anchor, a
            // positive DurationMs already present (restored or copied) is kept, else 1 is used.
            if (_startRealTimeMs > 0) DurationMs = Math.Max(1, (int)(Environment.TickCount64 - _startRealTimeMs));
            else if (DurationMs <= 0) DurationMs = 1;
        }

        public void SetStartRealTime()
        {
            _startRealTimeMs = Environment.TickCount64;
        }

        /// <summary>
        /// Backdates the anchor so timing continues from a saved value, and negative input counts
        /// as zero. For example, 90,000 at tick 500,000 sets the anchor to 410,000. GetElapsedMs
        /// then returns 90,000 plus the time passed since.
        /// </summary>
        public void ResumeFromElapsedMs(int elapsedMs)
        {
            _startRealTimeMs = Environment.TickCount64 - Math.Max(0, elapsedMs);
        }

        /// <summary>
        /// A null source leaves this session unchanged. Dictionaries are cleared and refilled in
        /// place, so outside references to them see the new contents. The two HashSets are replaced
        /// with new instances instead.
        /// </summary>
        public void CopyFrom(FightSession other)
        {
            if (other == null) return;

            EncounterKey = other.EncounterKey;
            Started = other.Started;
            Finished = other.Finished;
            SpawnTier = other.SpawnTier;
            FirstAttackerUid = other.FirstAttackerUid;
            DurationMs = other.DurationMs;
            StartGameHours = other.StartGameHours;
            EndGameHours = other.EndGameHours;
            BossEnraged = other.BossEnraged;

            CopyDictionary(other.DamageByPlayer, DamageByPlayer);
            CopyDictionary(other.DamageTakenByPlayer, DamageTakenByPlayer);
            CopyDictionary(other.DeathsByPlayer, DeathsByPlayer);
            CopyDictionary(other.HitsTakenByPlayer, HitsTakenByPlayer);
            CopyDictionary(other.ShieldBlockedByPlayer, ShieldBlockedByPlayer);
            
            CopyDictionary(other.MaxHpByPlayer, MaxHpByPlayer);
            CopyDictionary(other.InitialMaxHpByPlayer, InitialMaxHpByPlayer);
            CopyDictionary(other.LastKnownHealthByPlayer, LastKnownHealthByPlayer);
            CopyDictionary(other.MaxArmorTierByPlayer, MaxArmorTierByPlayer);
            CopyDictionary(other.SaturationGainedByPlayer, SaturationGainedByPlayer);
            CopyDictionary(other.PotionUsedByPlayer, PotionUsedByPlayer);
            PotionBaselineTaken = new HashSet<string>(other.PotionBaselineTaken, StringComparer.OrdinalIgnoreCase);
            PreexistingPotionEffect = new HashSet<string>(other.PreexistingPotionEffect, StringComparer.OrdinalIgnoreCase);
            CopyDictionary(other.InitialSaturationByPlayer, InitialSaturationByPlayer);
            CopyDictionary(other.LastKnownSaturationByPlayer, LastKnownSaturationByPlayer);
            CopyDictionary(other.LastDeathTimeByPlayer, LastDeathTimeByPlayer);
            // LastPotionCountByPlayer is copied here as well, so the target does not keep its old
            // values for it.
            CopyDictionary(other.LastPotionCountByPlayer, LastPotionCountByPlayer);
            CopyDictionary(other.FinalResults, FinalResults);

            AbilityDamageByPlayer.Clear();
            foreach (var kvp in other.AbilityDamageByPlayer)
            {
                // Each list is copied, so later RecordAbilityDamage calls on either session do not
                // affect the other. A null list becomes empty.
                AbilityDamageByPlayer[kvp.Key] = new List<string>(kvp.Value ?? new List<string>());
            }
            
            // Copying the anchor lets an unfinished copy keep reporting live elapsed time from the
            // same start.
            _startRealTimeMs = other._startRealTimeMs;
        }

        private static void CopyDictionary<T>(Dictionary<string, T> source, Dictionary<string, T> target)
        {
            // The target is emptied first, so a null source leaves it empty rather than stale. All
            // value types here are float, int, bool or double, so assignment copies them fully.
            target.Clear();
            if (source == null) return;
            foreach (var kvp in source)
                target[kvp.Key] = kvp.Value;
        }
/// <summary>
/// The checks run in order. A session not yet started reports 0. A finished one reports its frozen
/// duration. An unanchored one reports DurationMs, possibly a restored value. Otherwise it reports
/// live ticks since the anchor.
/// </summary>
public int GetElapsedMs()
        {
            if (!Started) return 0;
            if (Finished) return DurationMs;
            if (_startRealTimeMs <= 0) return DurationMs;
            var elapsed = Environment.TickCount64 - _startRealTimeMs;
            return (int)elapsed;
        }

        /// <summary>
        /// For example, 90,000 ms returns 1.5 minutes.
        /// </summary>
        public double GetElapsedMinutes()
        {
            var elapsed = GetElapsedMs();
            return elapsed / 60000.0;
        }

        public void RecordDamageDealt(string playerUid, float damage)
        {
            // Blank uids are dropped. For a new key, TryGetValue yields 0, so the first record
            // stores the damage as given. Negative amounts are not filtered and would reduce the
            // total.
            if (string.IsNullOrWhiteSpace(playerUid)) return;
            float current;
            DamageByPlayer.TryGetValue(playerUid, out current);
            DamageByPlayer[playerUid] = current + damage;
        }

        public void RecordDamageTaken(string playerUid, float damage)
        {
            // Accumulates the same way as damage dealt, starting from 0 for an unseen player.
            if (string.IsNullOrWhiteSpace(playerUid)) return;
            float current;
            DamageTakenByPlayer.TryGetValue(playerUid, out current);
            DamageTakenByPlayer[playerUid] = current + damage;
        }

        public void RecordDeath(string playerUid)
        {
            // The count starts at 0 for an unseen player and rises by one per call, so repeated
            // deaths are all counted.
            if (string.IsNullOrWhiteSpace(playerUid)) return;
            int count;
            DeathsByPlayer.TryGetValue(playerUid, out count);
            DeathsByPlayer[playerUid] = count + 1;
        }

        public void RecordHitTaken(string playerUid)
        {
            // Counts hits, not damage, so a zero-damage hit still raises the count.
            if (string.IsNullOrWhiteSpace(playerUid)) return;
            int count;
            HitsTakenByPlayer.TryGetValue(playerUid, out count);
            HitsTakenByPlayer[playerUid] = count + 1;
        }

        public void RecordShieldBlock(string playerUid)
        {
            // This is a sticky flag. Nothing but Reset or CopyFrom clears it, and it never records
            // false.
            if (string.IsNullOrWhiteSpace(playerUid)) return;
            ShieldBlockedByPlayer[playerUid] = true;
        }

        public void RecordAbilityDamage(string playerUid, string abilityCode)
        {
            // Either blank argument drops the call. The list is created on the player's first
            // ability and grows only with unseen codes.
            if (string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(abilityCode)) return;
            if (!AbilityDamageByPlayer.ContainsKey(playerUid))
                AbilityDamageByPlayer[playerUid] = new List<string>();
            if (!AbilityDamageByPlayer[playerUid].Contains(abilityCode))
                AbilityDamageByPlayer[playerUid].Add(abilityCode);
        }

        public void SetBossEnraged(bool enraged)
        {
            // This is a one-way latch, so passing false never clears an enrage already recorded.
            if (enraged) BossEnraged = true;
        }

        public void SetFinalResult(string playerUid, string challengeKey, bool passed)
        {
            // The uid and key are not validated. Player "abc" and challenge "nohit" store under
            // "abc:nohit".
            var key = playerUid + ":" + challengeKey;
            FinalResults[key] = passed;
        }

        public bool GetFinalResult(string playerUid, string challengeKey)
        {
            var key = playerUid + ":" + challengeKey;
            bool result;
            // A missing entry reads as false, so an unrecorded challenge is indistinguishable from
            // a failed one.
            return FinalResults.TryGetValue(key, out result) && result;
        }

        /// <summary>
        /// This is a lazy iterator. It yields the first attacker, then players who dealt damage,
        /// then players who only took damage, each once. Players appearing only in death, hit or
        /// other dictionaries are not included. Changing the damage dictionaries while enumerating
        /// throws.
        /// </summary>
        public IEnumerable<string> GetParticipantUids()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(FirstAttackerUid))
            {
                seen.Add(FirstAttackerUid);
                yield return FirstAttackerUid;
            }
            foreach (var uid in DamageByPlayer.Keys)
            {
                if (seen.Add(uid))
                    yield return uid;
            }
            foreach (var uid in DamageTakenByPlayer.Keys)
                if (seen.Add(uid))
                    yield return uid;
        }

        /// <summary>
        /// Uses the same membership rule as GetParticipantUids without building the sequence. A
        /// blank uid is never a participant.
        /// </summary>
        public bool IsParticipant(string playerUid)
        {
            if (string.IsNullOrWhiteSpace(playerUid)) return false;
            if (string.Equals(FirstAttackerUid, playerUid, StringComparison.OrdinalIgnoreCase)) return true;
            if (DamageByPlayer.ContainsKey(playerUid)) return true;
            if (DamageTakenByPlayer.ContainsKey(playerUid)) return true;
            return false;
        }
    }
}
