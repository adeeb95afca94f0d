/*
 * Holds one named condition with a case-insensitive argument bag, read from JSON and queried with
 * typed lookups.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    public class AbilityCondition
    {
        public string Type { get; set; }

        public Dictionary<string, object> Args { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing or null argument gives the default. Otherwise Convert.ChangeType is tried, so
        /// "3" read as int gives 3, while "abc" falls back to the default.
        /// </summary>
        public T GetArg<T>(string key, T defaultValue = default)
        {
            if (Args == null)
            {
                return defaultValue;
            }

            if (!Args.TryGetValue(key, out var value) || value == null)
            {
                return defaultValue;
            }

            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        public virtual void FromJson(JsonObject json)
        {
            if (json == null)
            {
                return;
            }

            // If the JSON has no "type", the current Type is kept.
            Type = json["type"].AsString(Type);
            Args = json["args"].AsObject<Dictionary<string, object>>(null) ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
