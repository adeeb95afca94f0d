using System;
using System.Collections.Generic;

namespace VsQuest
{
    /// <summary>
    /// A counting objective tracker: progress counts up to the demand, for the codes (and tags) it accepts.
    /// </summary>
    public abstract class BaseObjectiveTracker : IObjectiveTracker
    {
        protected readonly int demand;
        protected readonly List<string> validCodes;
        protected readonly List<string> validTags;
        protected int progress;

        protected BaseObjectiveTracker(int demand, List<string> validCodes, List<string> validTags)
        {
            this.demand = demand;
            this.validCodes = validCodes;
            this.validTags = validTags;
        }

        public abstract string ObjectiveType { get; }
        public bool IsComplete => progress >= demand;
        public int CurrentProgress => Math.Min(progress, demand);
        public int RequiredProgress => demand;

        /// <summary>True when no codes are given or the code is one of them (a trailing '*' matches a prefix).</summary>
        public bool Accepts(string code)
        {
            if (validCodes == null || validCodes.Count == 0) return true;
            if (code == null) return false;
            foreach (var valid in validCodes)
            {
                if (valid == null) continue;
                if (valid.EndsWith("*") ? code.StartsWith(valid.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                                        : string.Equals(valid, code, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public void Increment(int amount = 1) => progress = Math.Max(0, progress + amount);
        public void Reset() => progress = 0;
        public List<int> GetProgress() => new List<int> { CurrentProgress, demand };
        public void SetProgress(int value) => progress = Math.Max(0, value);
    }
}
