// Stand-in of the maker's type ArcanumLib.PlayerTransfer.PlayerDataMerge: helpers that re-key or merge one player's entries in a store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace ArcanumLib.PlayerTransfer
{
    public static class PlayerDataMerge
    {
        /// <summary>Moves store[from] to store[to]; when both exist, merge decides the result (default: the target's value stays).</summary>
        public static bool MoveEntry<TKey, TValue>(IDictionary<TKey, TValue> store, TKey from, TKey to, Func<TValue, TValue, TValue> merge = null)
        {
            if (store == null || from == null || to == null || Equals(from, to)) return false;
            if (!store.TryGetValue(from, out TValue src)) return false;
            store.Remove(from);
            if (store.TryGetValue(to, out TValue target))
                store[to] = merge != null ? merge(target, src) : target;
            else
                store[to] = src;
            return true;
        }

        /// <summary>Replaces the member from by to in a set of uids.</summary>
        public static bool MoveMember<T>(ICollection<T> set, T from, T to)
        {
            if (set == null || from == null || to == null || Equals(from, to)) return false;
            if (!set.Remove(from)) return false;
            if (!set.Contains(to)) set.Add(to);
            return true;
        }

        /// <summary>
        /// A new object with the values of both: numbers add up, dictionaries merge per key (recursively),
        /// collections are joined without repeats, booleans are or-ed, other values keep the target's unless it is null.
        /// </summary>
        public static T MergeValues<T>(T target, T source)
        {
            if (target == null) return source;
            if (source == null) return target;
            var copy = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(target));
            return (T)Merge(copy, source, typeof(T));
        }

        private static object Merge(object a, object b, Type type)
        {
            if (a == null) return b;
            if (b == null) return a;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int32: return (int)a + (int)b;
                case TypeCode.Int64: return (long)a + (long)b;
                case TypeCode.Single: return (float)a + (float)b;
                case TypeCode.Double: return (double)a + (double)b;
                case TypeCode.Decimal: return (decimal)a + (decimal)b;
                case TypeCode.Boolean: return (bool)a || (bool)b;
                case TypeCode.String: return string.IsNullOrEmpty((string)a) ? b : a;
            }
            if (a is IDictionary da && b is IDictionary db)
            {
                Type valueType = type.IsGenericType && type.GetGenericArguments().Length == 2 ? type.GetGenericArguments()[1] : typeof(object);
                foreach (DictionaryEntry e in db)
                    da[e.Key] = da.Contains(e.Key) ? Merge(da[e.Key], e.Value, valueType) : e.Value;
                return da;
            }
            if (a is IList la && b is IEnumerable lb)
            {
                foreach (var x in lb) if (!la.Contains(x)) la.Add(x);
                return la;
            }
            if (type.IsGenericType && b is IEnumerable eb && !(b is string))
            {
                var add = type.GetMethod("Add");
                var contains = type.GetMethod("Contains");
                if (add != null)
                {
                    foreach (var x in eb)
                        if (contains == null || !(bool)contains.Invoke(a, new[] { x })) add.Invoke(a, new[] { x });
                    return a;
                }
            }
            if (type.IsClass)
            {
                foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    f.SetValue(a, Merge(f.GetValue(a), f.GetValue(b), f.FieldType));
                foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                        p.SetValue(a, Merge(p.GetValue(a), p.GetValue(b), p.PropertyType));
            }
            return a;
        }
    }
}
