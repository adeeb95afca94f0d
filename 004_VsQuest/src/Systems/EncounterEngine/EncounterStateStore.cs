/*
 * Server-only mod system that keeps a case-insensitive key-to-object map for other systems to
 * share through Set, Get and GetWithFallback, and persists it in the world save under a single
 * key. At startup every entry is rebuilt with protobuf-net from its stored assembly-qualified type
 * name. On each world save every value is serialized with its runtime type's name. An entry that
 * cannot be resolved or fails to deserialize is dropped with a warning, while the other entries
 * still load.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using ProtoBuf;
using ProtoBuf.Meta;

namespace VsQuest.Systems.EncounterEngine
{
    public class EncounterStateStore : ModSystem
    {
        private const string SaveKey = "encounterengine.state";
        /// <summary>
        /// Keys match regardless of case, so "Foo" and "foo" are one entry. Values are held as
        /// object and must be serializable by protobuf-net to survive a save.
        /// </summary>
        private readonly Dictionary<string, object> state = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private ICoreServerAPI sapi;

        /// <summary>
        /// The low order lets the store load before systems with higher values start and read from
        /// it.
        /// </summary>
        public override double ExecuteOrder() => 0.1;

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            this.sapi = api;
            // Runs before the save handler is attached, so the map is filled from disk before any
            // save can overwrite it.
            LoadData();
            // Subscribed once every system has started, so the states the later systems hand over at the
            // world save (the encounter runners', 0.55) are in what it writes.
            api.Event.SaveGameLoaded += () => api.Event.GameWorldSave += OnWorldSave;
        }

        public override void Dispose()
        {
            if (sapi != null)
                sapi.Event.GameWorldSave -= OnWorldSave;
        }

        /// <summary>
        /// A blank key is silently ignored. A null value is stored, but SerializeValue skips it at
        /// save, so it does not survive a restart.
        /// </summary>
        public void Set<T>(string key, T value)
        {
            if (string.IsNullOrWhiteSpace(key))
                return;

            state[key] = value;
        }

        /// <summary>
        /// No conversion is done: a value stored as an int and read as a long, or a stored null,
        /// returns defaultValue.
        /// </summary>
        public T Get<T>(string key, T defaultValue = default)
        {
            if (string.IsNullOrWhiteSpace(key))
                return defaultValue;

            return state.TryGetValue(key, out var value) && value is T typed
                ? typed
                : defaultValue;
        }

        /// <summary>
        /// primaryKey is not checked for blank and must be non-null, since Dictionary lookups throw
        /// on a null key.
        /// </summary>
        public T GetWithFallback<T>(string primaryKey, string[] fallbackKeys, T defaultValue = default)
        {
            if (state.TryGetValue(primaryKey, out var value) && value is T typed)
                return typed;

            if (fallbackKeys != null)
            {
                foreach (var fallback in fallbackKeys)
                {
                    if (string.IsNullOrWhiteSpace(fallback))
                        continue;

                    if (state.TryGetValue(fallback, out var fallbackValue) && fallbackValue is T typedFallback)
                    {
                        // The first matching fallback is copied under the primary key, and the
                        // fallback entry is left in place, so both are written at the next save.
                        state[primaryKey] = typedFallback;
                        return typedFallback;
                    }
                }
            }

            return defaultValue;
        }

        public void Remove(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return;

            state.Remove(key);
        }

        public bool Has(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            return state.ContainsKey(key);
        }

        /// <summary>
        /// Clears first, so a failed read leaves an empty map, or only the entries read before an
        /// outer failure.
        /// </summary>
        private void LoadData()
        {
            state.Clear();

            try
            {
                var data = sapi.WorldManager.SaveGame.GetData<StateSaveData>(SaveKey);
                if (data?.entries == null)
                    return;

                foreach (var entry in data.entries)
                {
                    if (string.IsNullOrWhiteSpace(entry.key))
                        continue;

                    try
                    {
                        var value = DeserializeValue(entry);
                        if (value != null)
                            state[entry.key] = value;
                    }
                    catch (Exception ex)
                    {
                        QuestLog.Warning("encounter/combat", "[EncounterStateStore] Failed to deserialize entry '{0}': {1}", entry.key, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[EncounterStateStore] Failed to load: {0}", ex);
            }
        }

        private static byte[] SerializeValue(object value)
        {
            if (value == null)
                return null;

            using (var ms = new System.IO.MemoryStream())
            {
                RuntimeTypeModel.Default.Serialize(ms, value);
                return ms.ToArray();
            }
        }

        private static object DeserializeValue(StateEntry entry)
        {
            if (entry?.value == null || entry.value.Length == 0)
                return null;

            // Type.GetType returns null when the stored name no longer resolves, for example after
            // a rename, and such an entry is dropped.
            var type = string.IsNullOrWhiteSpace(entry.type)
                ? null
                : Type.GetType(entry.type);

            if (type == null)
                return null;

            using (var ms = new System.IO.MemoryStream(entry.value))
                return RuntimeTypeModel.Default.Deserialize(ms, null, type);
        }

        /// <summary>
        /// The whole save is wrapped in one try. If any value throws while serializing, StoreData
        /// is not reached and nothing new is written under SaveKey for that save.
        /// </summary>
        private void OnWorldSave()
        {
            try
            {
                var data = new StateSaveData
                {
                    entries = new List<StateEntry>()
                };

                foreach (var kvp in state)
                {
                    var serialized = SerializeValue(kvp.Value);
                    if (serialized == null)
                        continue;

                    data.entries.Add(new StateEntry
                    {
                        key = kvp.Key,
                        type = kvp.Value.GetType().AssemblyQualifiedName,
                        value = serialized
                    });
                }

                sapi.WorldManager.SaveGame.StoreData(SaveKey, data);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[EncounterStateStore] Failed to save: {0}", ex);
            }
        }
    }

    /// <summary>
    /// Container for saving state to world save data.
    /// </summary>
    [ProtoContract]
    public class StateSaveData
    {
        /// <summary>
        /// These ProtoMember numbers are what existing saves were written with; changing them
        /// breaks reading those saves.
        /// </summary>
        [ProtoMember(1)]
        public List<StateEntry> entries = new List<StateEntry>();
    }

    /// <summary>
    /// Single key-value entry for state persistence.
    /// </summary>
    [ProtoContract]
    public class StateEntry
    {
        [ProtoMember(1)]
        public string key;

        [ProtoMember(2)]
        public string type;

        [ProtoMember(3)]
        public byte[] value;
    }
}
