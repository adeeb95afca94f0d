/*
 * Holds a quest spawner's settings as public fields that protobuf serializes. There are no
 * defaults or logic, so numeric fields start at zero and entries starts as null.
 */
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Theme;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace VsQuest
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class QuestSpawnerConfigData
    {
        public int maxAlive;
        public float spawnIntervalSeconds;
        public float spawnRadius;
        public float leashRange;
        public float yOffset;
        public string entries;
    }
}
