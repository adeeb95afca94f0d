/*
 * Protobuf-serializable container for the list of encounter states, stored as field number 1.
 */
using System.Collections.Generic;
using ProtoBuf;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    [ProtoContract]
    public class EncounterEngineSaveState
    {
        [ProtoMember(1)]
        public List<EncounterState> states = new List<EncounterState>();
    }
}
