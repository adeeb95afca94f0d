/*
 * Keeps one process-wide map from anchor block code to block position and persists it in the save
 * game as a list of flat records. Block entities call Register or Unregister and then Save, and
 * Load merges the stored list back into the map. Lookups go through TryGetPosition or the
 * read-only Positions view. Codes match case-insensitively, so each code holds at most one
 * position and the last registration wins.
 */
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Guide
{
    /// <summary>
    /// Flat protobuf record for one map entry; X, Y, Z and Dim copy a BlockPos so it can be stored
    /// through the save game's data store.
    /// </summary>
    [ProtoContract]
    public class SavedAnchor
    {
        [ProtoMember(1)] public string Code { get; set; } = "";
        [ProtoMember(2)] public int X { get; set; }
        [ProtoMember(3)] public int Y { get; set; }
        [ProtoMember(4)] public int Z { get; set; }
        [ProtoMember(5)] public int Dim { get; set; }
    }

    public static class GuideAnchorManager
    {
        private static readonly Dictionary<string, BlockPos> positions = new Dictionary<string, BlockPos>(System.StringComparer.OrdinalIgnoreCase);
        private const string SaveKey = "brinevan:guide-anchor-positions";

        public static IReadOnlyDictionary<string, BlockPos> Positions => positions;

        public static bool Register(string anchorBlockCode, BlockPos pos)
        {
            if (string.IsNullOrWhiteSpace(anchorBlockCode) || pos == null)
            {
                return false;
            }

            // Returns true only when the code was new; re-registering overwrites the position but
            // returns false, so a caller can skip saving when nothing was added.
            bool added = !positions.ContainsKey(anchorBlockCode);
            positions[anchorBlockCode] = pos;
            return added;
        }

        public static void Unregister(string anchorBlockCode)
        {
            if (string.IsNullOrWhiteSpace(anchorBlockCode))
            {
                return;
            }

            positions.Remove(anchorBlockCode);
        }

        public static bool TryGetPosition(string anchorBlockCode, out BlockPos pos)
        {
            return positions.TryGetValue(anchorBlockCode, out pos);
        }

        public static void Load(ICoreServerAPI sapi)
        {
            if (sapi?.WorldManager?.SaveGame == null) return;
            try
            {
                // Entries are merged into the current map rather than replacing it, so codes
                // absent from the save keep their in-memory positions and saved codes overwrite
                // them.
                List<SavedAnchor> saved = sapi.WorldManager.SaveGame.GetData<List<SavedAnchor>>(SaveKey);
                if (saved == null) return;
                foreach (SavedAnchor s in saved)
                {
                    if (string.IsNullOrWhiteSpace(s?.Code)) continue;
                    positions[s.Code] = new BlockPos(s.X, s.Y, s.Z, s.Dim);
                }
            }
            catch (System.Exception ex)
            {
                sapi.Logger.Warning("[GuideAnchorManager] Failed to load saved positions: {0}", ex);
            }
        }

        public static void Save(ICoreServerAPI sapi)
        {
            if (sapi?.WorldManager?.SaveGame == null) return;
            try
            {
                List<SavedAnchor> toSave = positions
                    .Select(kvp => new SavedAnchor { Code = kvp.Key, X = kvp.Value.X, Y = kvp.Value.Y, Z = kvp.Value.Z, Dim = kvp.Value.dimension })
                    .ToList();
                sapi.WorldManager.SaveGame.StoreData(SaveKey, toSave);
            }
            catch (System.Exception ex)
            {
                sapi.Logger.Warning("[GuideAnchorManager] Failed to save positions: {0}", ex);
            }
        }
    }
}
