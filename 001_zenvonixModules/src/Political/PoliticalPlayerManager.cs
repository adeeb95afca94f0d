/*
 * A thin wrapper over the static PoliticalApi that returns false or 0, or does nothing, whenever
 * PoliticalApi is not initialized, so callers need no separate check. PoliticalApi tracks two
 * things per UID: a political flag, which is set with a permanent option, and participant
 * membership. GetPlayerPoliticalStatus treats either one as membership. EnsurePolitical and
 * RemovePolitical set or clear both together.
 */
using CyterexServerMods.Modules.Chat.PoliticalChat;
using Vintagestory.API.Server;

namespace zenvonix.Modules.Political;

public class PoliticalPlayerManager
{
    private readonly ICoreServerAPI _sapi;

    public PoliticalPlayerManager(ICoreServerAPI sapi)
    {
        _sapi = sapi;
    }

    public bool IsPoliticalParticipant(string playerUid)
    {
        if (!PoliticalApi.IsInitialized) return false;
        return PoliticalApi.IsPoliticalParticipant(playerUid);
    }

    public void AddParticipant(string playerUid)
    {
        if (!PoliticalApi.IsInitialized) return;
        PoliticalApi.AddParticipant(playerUid);
    }

    public void RemoveParticipant(string playerUid)
    {
        if (!PoliticalApi.IsInitialized) return;
        PoliticalApi.RemoveParticipant(playerUid);
    }

    public bool IsPlayerPolitical(string playerUid)
    {
        if (!PoliticalApi.IsInitialized) return false;
        return PoliticalApi.IsPlayerPolitical(playerUid);
    }

    /// <summary>
    /// Returns true if either flag is set; for example, a participant whose political flag was
    /// cleared still counts.
    /// </summary>
    public bool GetPlayerPoliticalStatus(string playerUid)
    {
        if (!PoliticalApi.IsInitialized) return false;
        return PoliticalApi.IsPoliticalParticipant(playerUid) || PoliticalApi.IsPlayerPolitical(playerUid);
    }

    public void SetPlayerPoliticalStatus(string playerUid, bool status, bool permanent = false)
    {
        if (!PoliticalApi.IsInitialized) return;
        PoliticalApi.SetPlayerPolitical(playerUid, status, permanent);
    }

    /// <summary>
    /// Permanence is read through PoliticalApi's participant query, while the only way it is
    /// supplied from here is the permanent argument of SetPlayerPolitical.
    /// </summary>
    public bool IsPlayerPermanent(string playerUid)
    {
        if (!PoliticalApi.IsInitialized) return false;
        return PoliticalApi.IsPoliticalParticipantPermanent(playerUid);
    }

    public int GetPoliticalGroupId()
    {
        // Returns 0 when PoliticalApi is not loaded.
        if (!PoliticalApi.IsInitialized) return 0;
        return PoliticalApi.GetPoliticalGroupId();
    }

    public void EnsurePolitical(string playerUid, bool permanent = false)
    {
        if (!PoliticalApi.IsInitialized) return;

        // The political flag is written only when it is not already set, so an existing flag keeps
        // its permanence and the permanent argument is then ignored. Participant membership is
        // added on every call.
        if (!PoliticalApi.IsPlayerPolitical(playerUid))
        {
            PoliticalApi.SetPlayerPolitical(playerUid, true, permanent);
        }

        PoliticalApi.AddParticipant(playerUid);
    }

    public void RemovePolitical(string playerUid)
    {
        if (!PoliticalApi.IsInitialized) return;

        // Participant membership is dropped first. The political flag is then cleared with
        // permanent false, but only if it was set.
        PoliticalApi.RemoveParticipant(playerUid);

        if (PoliticalApi.IsPlayerPolitical(playerUid))
        {
            PoliticalApi.SetPlayerPolitical(playerUid, false, permanent: false);
        }
    }
}
