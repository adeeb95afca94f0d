/*
 * Splits an action string into segments on ';' and turns each segment into an ActionWithArgs with
 * the first token as its id. The quest system then runs all of them in one RunActions call. Empty
 * segments are skipped, and nothing runs without a server API, a player, a non-blank string and a
 * quest system.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Runs an action string: ';'-separated segments, each an action id followed by its
    /// arguments, split on blanks; an argument in double quotes may hold blanks
    /// ("give a 1; notify \"well done\"").
    /// </summary>
    public static class ActionStringExecutor
    {
        public static void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string actionString)
        {
            if (sapi == null || player == null || string.IsNullOrWhiteSpace(actionString)) return;
            var qs = QuestSystemCache.Get(sapi);
            if (qs == null) return;

            var actions = new List<ActionWithArgs>();
            // The split happens before tokenizing, so a ';' inside quotes still ends the segment.
            foreach (var segment in actionString.Split(';'))
            {
                var tokens = Tokenize(segment);
                // Blank segments, such as the one after a trailing ';', are skipped.
                if (tokens.Count == 0) continue;
                actions.Add(new ActionWithArgs { id = tokens[0], args = tokens.GetRange(1, tokens.Count - 1).ToArray() });
            }
            qs.RunActions(sapi, player, message, actions);
        }

        public static List<string> Tokenize(string segment)
        {
            var tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(segment)) return tokens;
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in segment)
            {
                // Quote marks are dropped but still count as content, so "" gives an empty
                // argument and a"b c"d gives the one token "ab cd". A quote that is never closed
                // keeps blanks as part of the token to the end of the segment.
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (!quoted && char.IsWhiteSpace(c))
                {
                    if (any) tokens.Add(current.ToString());
                    current.Clear();
                    any = false;
                    continue;
                }
                current.Append(c);
                any = true;
            }
            if (any) tokens.Add(current.ToString());
            return tokens;
        }
    }
}
