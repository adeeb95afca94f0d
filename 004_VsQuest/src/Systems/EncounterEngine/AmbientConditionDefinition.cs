/*
 * Holds one condition as a type name plus string arguments.
 */
using System.Collections.Generic;

namespace VsQuest.Systems.EncounterEngine
{
    public class AmbientConditionDefinition
    {
        public string type;
        public List<string> args = new List<string>();
    }
}
