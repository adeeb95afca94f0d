// Stand-in of the maker's type ArcanumLib.Randomization.WeightedRandom: picks by weight; entries with weight 0 or less are never picked.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcanumLib.Randomization
{
    public static class WeightedRandom
    {
        public static T PickOrDefault<T>(IEnumerable<T> items, Func<T, double> weight, Random rand)
        {
            if (items == null) return default;
            var list = items.Select(i => (item: i, w: Math.Max(0, weight(i)))).Where(x => x.w > 0).ToList();
            double total = list.Sum(x => x.w);
            if (total <= 0) return default;
            double roll = (rand ?? new Random()).NextDouble() * total;
            foreach (var x in list)
            {
                if (roll < x.w) return x.item;
                roll -= x.w;
            }
            return list[list.Count - 1].item;
        }

        public static T PickOrDefault<T>(IEnumerable<T> items, Func<T, int> weight, Random rand)
            => PickOrDefault(items, i => (double)weight(i), rand);

        public static T PickOrDefault<T>(IEnumerable<T> items, Func<T, float> weight, Random rand)
            => PickOrDefault(items, i => (double)weight(i), rand);

        /// <summary>Like PickOrDefault, but throws when nothing can be picked.</summary>
        public static T Pick<T>(IEnumerable<T> items, Func<T, double> weight, Random rand)
        {
            var list = items?.ToList() ?? new List<T>();
            if (list.Count == 0 || !list.Any(i => weight(i) > 0)) throw new InvalidOperationException("Nothing to pick: no entry has a positive weight.");
            return PickOrDefault(list, weight, rand);
        }

        /// <summary>Up to count different items, each drawn by weight from those not drawn yet; items of weight 0 are never drawn.</summary>
        public static List<T> PickDistinct<T>(IEnumerable<T> items, Func<T, float> weight, Random rand, int count)
        {
            var left = (items ?? Enumerable.Empty<T>()).Where(i => weight(i) > 0).ToList();
            var picked = new List<T>();
            while (picked.Count < count && left.Count > 0)
            {
                var item = Pick(left, i => (double)weight(i), rand);
                picked.Add(item);
                left.Remove(item);
            }
            return picked;
        }
        public static T Pick<T>(IEnumerable<T> items, Func<T, int> weight, Random rand) => Pick(items, i => (double)weight(i), rand);
        public static T Pick<T>(IEnumerable<T> items, Func<T, float> weight, Random rand) => Pick(items, i => (double)weight(i), rand);

        /// <summary>Each entry's share of the total weight, in percent, in input order.</summary>
        public static List<(T item, float percent)> GetPercentages<T>(IEnumerable<T> items, Func<T, double> weight)
        {
            var list = items?.Select(i => (item: i, w: Math.Max(0, weight(i)))).ToList() ?? new List<(T, double)>();
            double total = list.Sum(x => x.w);
            return list.Select(x => (x.item, total > 0 ? (float)(x.w * 100.0 / total) : 0f)).ToList();
        }

        public static List<(T item, float percent)> GetPercentages<T>(IEnumerable<T> items, Func<T, int> weight)
            => GetPercentages(items, i => (double)weight(i));

        public static List<(T item, float percent)> GetPercentages<T>(IEnumerable<T> items, Func<T, float> weight)
            => GetPercentages(items, i => (double)weight(i));
    }
}
