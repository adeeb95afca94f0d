/*
 * Boss music settings: a global volume multiplier plus string-keyed URL and volume maps that start
 * empty rather than null.
 */
using System.Collections.Generic;
using VsQuest;

namespace VsQuest
{
    public class BossMusicCoreConfig
    {
        /// <summary>
        /// The maps use the default string comparer, so keys match case-sensitively.
        /// </summary>
        public float VolumeMul { get; set; } = 0.5f;
        // boss_id → URL
        public Dictionary<string, string> UrlMap { get; set; } = new Dictionary<string, string>();

        // boss_id → громкость
        public Dictionary<string, float> VolumeMap { get; set; } = new Dictionary<string, float>();
    }
}
