/*
 * String attribute keys for boss damage timing, spawn time and hit tags, all under the "brinevan:"
 * prefix.
 */
using ArcanumLib.Events.Payloads;
using VsQuest.Events;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using VsQuest.Systems.EncounterEngine.Combat;

namespace VsQuest.Systems.Combat
{
    public static class CombatConstants
    {
        /// <summary>
        /// Last and first damage times are stored under two separate keys.
        /// </summary>
        public const string LastDamageTotalHoursKey = "brinevan:bosshunt:lastBossDamageTotalHours";
        public const string FirstDamageTotalHoursKey = "brinevan:bosshunt:firstBossDamageTotalHours";

        /// <summary>
        /// This key is a different string from EncounterAttrKeys.BossSpawnedAtTotalHours, so the
        /// two name different attributes.
        /// </summary>
        public const string SpawnedAtTotalHoursKey = "brinevan:boss:spawnedAtTotalHours";

        public const string TagExplosionHit = "brinevan:ossuary:explosion-hit";
        public const string TagBiteHit = "brinevan:ossuary:bite-hit";
        public const string TagIllusionHit = "brinevan:ossuary:illusion-hit";

        /// <summary>
        /// Each hit tag above has a matching "-at" key here: one each for explosion, bite and
        /// illusion.
        /// </summary>
        public const string TagExplosionHitAtHours = "brinevan:ossuary:explosion-hit-at";
        public const string TagBiteHitAtHours = "brinevan:ossuary:bite-hit-at";
        public const string TagIllusionHitAtHours = "brinevan:ossuary:illusion-hit-at";
    }
}
