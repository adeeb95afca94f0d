/*
 * Holds quest land settings: a tick interval and cooldown in milliseconds, allowed quest prefixes,
 * enter and exit messages with defaults, and action strings. The collection fields start empty
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace VsQuest {
    public class QuestLandConfig {
    public int tickIntervalMs;
    public int cooldownMs;
    public string[] allowedQuestPrefixes = Array.Empty<string>();
    public Dictionary<string, string> enterMessages = new Dictionary<string, string>();
    public Dictionary<string, string> exitMessages = new Dictionary<string, string>();
    public string defaultEnterMessage = null;
    public string defaultExitMessage = null;
    public string enterAction = null;
    public string exitAction = null;
}
}
