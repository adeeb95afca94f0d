/*
 * Two pack issue severities; Warning is the default zero value.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using ArcanumLib.Gui.Utilities;

namespace VsQuest
{
    public enum QuestPackSeverity { Warning, Error }
}
