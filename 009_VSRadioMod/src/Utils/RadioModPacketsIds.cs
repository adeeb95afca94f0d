/*
 * Packet ids for the radio block entity's messages. Each setting has a client-to-server id and a
 * server-to-client id exactly 100 higher, for example 84631401 and 84631501 for volume.
 */
namespace VSRadioMod.Utils;

public class RadioModPacketsIds
{
    // сетка 84631401 - 84631600

    // Client --> Server
    public const int ClientSetValume = 84631401;
    /// <summary>
    /// GuiDialogRadio sends these Client ids as block entity packets. Every value in this class is
    /// distinct, which keeps the eight settings apart.
    /// </summary>
    public const int ClientSetPlaying = 84631402;
    public const int ClientSetForceStereo = 84631403;
    public const int ClientSetStationUrl = 84631404;
    public const int ClientSetRolloffFactor = 84631405;
    public const int ClientSetReferenceDistance = 84631406;
    public const int ClientSetMaxDistance = 84631407;
    public const int ClientSetAutoReconnect = 84631408;

    //Server --> Client
    public const int ServerSetVolume = 84631501;
    public const int ServerSetPlaying = 84631502;
    public const int ServerSetForceStereo = 84631503;
    public const int ServerSetStationUrl = 84631504;
    public const int ServerSetRolloffFactor = 84631505;
    public const int ServerSetReferenceDistance = 84631506;
    public const int ServerSetMaxDistance = 84631507;
    public const int ServerSetAutoReconnect = 84631508;
}
