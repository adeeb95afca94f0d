using System;
using System.Linq;

namespace zenvonix.Modules.Pets.Data;

/// <summary>
/// Friendship levels from XP. Levels are threshold-based; past the last threshold each level costs
/// 40% more than the one before, so endgame is a long slow climb.
/// </summary>
public static class PetFriendship
{
    private const double PostCapGrowth = 1.4;

    /// <summary>1-based level for a total XP. thresholds = XP needed to reach levels 2..n (thresholds[i] is level i+2).</summary>
    public static int Level(int xp, int[] thresholds)
    {
        // Without a table, every XP value, including negative, is level 1.
        if (thresholds == null || thresholds.Length == 0) return 1;
        // The loop stops at the first threshold not reached, so the table must ascend; a lower
        // value after a higher one is never counted.
        int level = 0;
        foreach (int t in thresholds)
        {
            if (xp >= t) level++;
            else break;
        }
        // Beyond the table: keep counting at growing cost instead of stopping at the last level.
        if (level >= thresholds.Length)
        {
            // Example with [10, 30]: the base step is 20, then the next steps are 28, 40 and 56,
            // giving edges at 58, 98 and 154.
            long edge = thresholds[thresholds.Length - 1];
            long step = thresholds.Length > 1
                ? thresholds[thresholds.Length - 1] - thresholds[thresholds.Length - 2]
                : thresholds[0];
            // A step of at least 1 makes each edge strictly higher, so the loop always ends once
            // the edge passes int XP.
            step = Math.Max(1, step);
            while (true)
            {
                // Ceiling keeps the step growing even when 1.4 times the step is small: 1, then 2,
                // 3, 5.
                step = (long)Math.Ceiling(step * PostCapGrowth);
                edge += step;
                if (xp < edge) break;
                level++;
            }
        }
        // XP below the first threshold counts 0 levels, which is reported as level 1.
        return Math.Max(1, level);
    }

    /// <summary>
    /// This is only the end of the table; Level can go higher through the growing post-table steps.
    /// </summary>
    public static int MaxLevel(int[] thresholds) => Math.Max(1, thresholds?.Length ?? 0);

    /// <summary>XP at which the next level unlocks (long.MaxValue when there are no thresholds).</summary>
    public static long NextThreshold(int level, int[] thresholds)
    {
        if (thresholds == null || thresholds.Length == 0) return long.MaxValue;
        // The level is 1-based, so thresholds[level] is the XP needed for level+1.
        if (level < thresholds.Length) return thresholds[level];
        long edge = thresholds[thresholds.Length - 1];
        long step = thresholds.Length > 1
            ? thresholds[thresholds.Length - 1] - thresholds[thresholds.Length - 2]
            : thresholds[0];
        step = Math.Max(1, step);
        // This must repeat the same step sequence as Level, or the level bar and the level would
        // disagree past the table.
        for (int l = thresholds.Length; l <= level; l++)
        {
            step = (long)Math.Ceiling(step * PostCapGrowth);
            edge += step;
        }
        return edge;
    }

    /// <summary>0..1 progress through the current level (for the level bar).</summary>
    public static double Progress(int xp, int[] thresholds)
    {
        if (thresholds == null || thresholds.Length == 0) return 1.0;
        int level = 0;
        foreach (int t in thresholds)
        {
            if (xp >= t) level++;
            else break;
        }
        // Past the table the "current" level shifts up to match Level() so the bar stays meaningful.
        if (level >= thresholds.Length)
        {
            long edge = thresholds[thresholds.Length - 1];
            long step = thresholds.Length > 1
                ? thresholds[thresholds.Length - 1] - thresholds[thresholds.Length - 2]
                : thresholds[0];
            step = Math.Max(1, step);
            // The loop looks ahead one step before taking it, which keeps it in step with Level's
            // count.
            while (xp >= edge + (long)Math.Ceiling(step * PostCapGrowth))
            {
                step = (long)Math.Ceiling(step * PostCapGrowth);
                edge += step;
                level++;
            }
        }
        long prev = PrevThreshold(level, thresholds);
        long next = NextThreshold(level, thresholds);
        // This guards the division when both bounds are equal, for example with duplicate
        // thresholds.
        if (next <= prev) return 1.0;
        return Math.Clamp((double)(xp - prev) / (next - prev), 0.0, 1.0);
    }

    private static long PrevThreshold(int level, int[] thresholds)
    {
        // Level 0 here means below the first threshold, so progress counts from zero XP.
        if (level <= 0) return 0;
        if (level <= thresholds.Length) return thresholds[level - 1];
        long edge = thresholds[thresholds.Length - 1];
        long step = thresholds.Length > 1
            ? thresholds[thresholds.Length - 1] - thresholds[thresholds.Length - 2]
            : thresholds[0];
        step = Math.Max(1, step);
        for (int l = thresholds.Length; l < level; l++)
        {
            step = (long)Math.Ceiling(step * PostCapGrowth);
            edge += step;
        }
        return edge;
    }
}
