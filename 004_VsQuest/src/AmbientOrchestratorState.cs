/*
 * Protobuf-serializable snapshot of one encounter's ambient state: the active boss key, the
 * current point index, three timestamps in total game hours, and a spawned flag.
 */
using ProtoBuf;

namespace VsQuest
{
    [ProtoContract]
    public class AmbientOrchestratorState
    {
        [ProtoMember(1)] public string encounterId;
        [ProtoMember(2)] public string activeBossKey;
        [ProtoMember(3)] public int currentPointIndex;
        [ProtoMember(4)] public double deadUntilTotalHours;
        [ProtoMember(5)] public double nextRotationTotalHours;
        [ProtoMember(6)] public double nextRelocateAtTotalHours;
        [ProtoMember(7)] public bool isSpawned;
    }
}
