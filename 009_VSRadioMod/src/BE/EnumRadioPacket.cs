using VSRadioMod.Utils;

namespace VSRadioMod.BE;

/// <summary>
/// The radio's block entity packets, under the ids of RadioModPacketsIds: the dialog sends the
/// Client* ids and the server answers every client with the matching Server* id.
/// </summary>
public enum EnumRadioPacket
{
    // Client --> Server
    VolumePacket = RadioModPacketsIds.ClientSetValume,
    StatusPacket = RadioModPacketsIds.ClientSetPlaying,
    ForceStereoPacket = RadioModPacketsIds.ClientSetForceStereo,
    StationUrlPacket = RadioModPacketsIds.ClientSetStationUrl,
    RolloffFactorPacket = RadioModPacketsIds.ClientSetRolloffFactor,
    ReferenceDistancePacket = RadioModPacketsIds.ClientSetReferenceDistance,
    MaxDistancePacket = RadioModPacketsIds.ClientSetMaxDistance,
    AutoReconnectPacket = RadioModPacketsIds.ClientSetAutoReconnect,

    // Server --> Client
    UpdateVolumePacket = RadioModPacketsIds.ServerSetVolume,
    UpdateStatusPacket = RadioModPacketsIds.ServerSetPlaying,
    UpdateForceStereoPacket = RadioModPacketsIds.ServerSetForceStereo,
    UpdateStationUrlPacket = RadioModPacketsIds.ServerSetStationUrl,
    UpdateRolloffFactorPacket = RadioModPacketsIds.ServerSetRolloffFactor,
    UpdateReferenceDistancePacket = RadioModPacketsIds.ServerSetReferenceDistance,
    UpdateMaxDistancePacket = RadioModPacketsIds.ServerSetMaxDistance,
    UpdateAutoReconnectPacket = RadioModPacketsIds.ServerSetAutoReconnect,
}
