using ProtoBuf;

namespace VsQuest.Systems.NearPlayer;

/// <summary>
/// Runtime configuration for a near-player trigger block entity.
/// </summary>
public class NearPlayerConfig
{
    /// <summary>Detection radius in blocks.</summary>
    public float radius = 8f;

    /// <summary>Achievement ID to unlock on trigger.</summary>
    public string? achievementId;

    /// <summary>When to trigger: on enter or while staying.</summary>
    public NearPlayerTriggerMode triggerMode = NearPlayerTriggerMode.OnEnter;

    /// <summary>Track per-player or globally across all players.</summary>
    public NearPlayerScope scope = NearPlayerScope.PerPlayer;

    /// <summary>Only trigger once per player/global (persisted in block entity).</summary>
    public bool oneTime = true;

    /// <summary>Cooldown in seconds before re-triggering (0 = no cooldown).</summary>
    public float cooldownSeconds = 0f;

    /// <summary>Optional particle type name for visual feedback on trigger.</summary>
    public string? particleType;

    /// <summary>RGBA color for optional particles [r, g, b, a] each 0-255.</summary>
    public int[]? particleColor = new[] { 100, 200, 255, 255 };
}
