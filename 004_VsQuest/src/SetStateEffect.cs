namespace VsQuest
{
    /// <summary>
    /// Writes to AbilityState. Named state keys:
    ///   "stacks"      — arg operation: add | reset | set, intValue = stack count, ms = lifetime (for add/set).
    ///   "charges"     — arg operation: add | set, intValue = charge count.
    ///   "cooldown"    — arg: ms = cooldown.
    ///   "accumulator" — arg operation: add | reset | set, floatValue = float to add or set.
    ///   "active"      — arg: ms = active-until, operation: clear | set.
    /// </summary>
    public class SetStateEffect : IAbilityEffect
    {
        public string Type => "SetState";

        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            string key = effect.GetArg<string>("key", "");
            // The default operation is set, and any unrecognised operation also behaves as set.
            string op = effect.GetArg<string>("operation", "set").ToLowerInvariant();
            int intValue = effect.GetArg<int>("intValue", 0);
            float floatValue = effect.GetArg<float>("floatValue", 0f);
            long ms = effect.GetArg<long>("ms", 0L);
            // Key matching is case-insensitive; unknown keys, including the empty default, do
            // nothing.
            switch (key.ToLowerInvariant())
            {
                case "stacks":
                    if (op == "add")
                    {
                        state.AddStacks(intValue, ms);
                        break;
                    }
                    if (op == "reset") state.ResetStacks();
                    else
                    {
                        state.ResetStacks();
                        if (intValue > 0) state.AddStacks(intValue, ms);
                    }
                    break;
                case "charges":
                    if (op == "add") state.AddCharges(intValue);
                    else state.SetCharges(intValue);
                    break;
                case "cooldown":
                    // The ms value is passed straight to SetCooldown, and the operation arg is
                    // ignored.
                    state.SetCooldown(ms);
                    break;
                case "accumulator":
                    if (op == "reset") state.ResetAccumulator();
                    else if (op == "add") state.AddAccumulator(floatValue);
                    else
                    {
                        state.ResetAccumulator();
                        state.AddAccumulator(floatValue);
                    }
                    break;
                case "active":
                    if (op == "clear") state.ClearActive();
                    else state.SetActiveUntil(ms);
                    break;
            }
        }

    }
}
