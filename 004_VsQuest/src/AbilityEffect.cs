/*
 * Describes one effect entry: a type name, a case-insensitive argument bag, and a nested Then
 * list. GetArg resolves a value by trying a direct type match first, then JToken conversion, then
 * Convert.ChangeType. Any failure returns the caller's default. The JToken step covers nested
 * objects or arrays that Newtonsoft leaves as JTokens when it deserializes into object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    public class AbilityEffect
    {
        public string Type { get; set; }

        public Dictionary<string, object> Args { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public List<AbilityEffect> Then { get; set; } = new List<AbilityEffect>();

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

            // A stored value that already has the requested type is returned without conversion.
            if (value is T typed)
            {
                return typed;
            }

            if (value is JToken token)
            {
                try
                {
                    return token.ToObject<T>();
                }
                catch
                {
                    return defaultValue;
                }
            }

            try
            {
                // Covers numeric mismatches, such as a stored double 2.0 read as float, which
                // gives 2f.
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// The primary key wins whenever it exists, even if its value is null; in that case the
        /// default is returned rather than the fallback value.
        /// </summary>
        public T GetArg<T>(string key, string fallbackKey, T defaultValue = default)
        {
            if (Args != null && Args.ContainsKey(key))
            {
                return GetArg<T>(key, defaultValue);
            }

            if (Args != null && Args.ContainsKey(fallbackKey))
            {
                return GetArg<T>(fallbackKey, defaultValue);
            }

            return defaultValue;
        }

        public virtual void FromJson(JsonObject json)
        {
            if (json == null)
            {
                return;
            }

            Type = json["type"].AsString(Type);
            // Then is not read here, so nested effects have to be filled by other code.
            Args = json["args"].AsObject<Dictionary<string, object>>(null) ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
