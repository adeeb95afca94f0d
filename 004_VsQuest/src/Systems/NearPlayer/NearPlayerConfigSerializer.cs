/*
 * Converts NearPlayerConfig to and from its protobuf data form. ToData turns null strings into ""
 * and FromData turns blank strings back into null.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace VsQuest.Systems.NearPlayer;

public static class NearPlayerConfigSerializer
{
    public static NearPlayerConfigData ToData(NearPlayerConfig? cfg, string? discoverableList = null)
    {
        // A null config gives default data with radius 0, which FromData turns back into 8.
        if (cfg == null) return new NearPlayerConfigData();
        return new NearPlayerConfigData
        {
            radius = cfg.radius,
            achievementId = cfg.achievementId ?? "",
            triggerMode = (int)cfg.triggerMode,
            scope = (int)cfg.scope,
            oneTime = cfg.oneTime,
            cooldownSeconds = cfg.cooldownSeconds,
            particleType = cfg.particleType ?? "",
            particleColor = cfg.particleColor,
            discoverableAchievements = discoverableList ?? ""
        };
    }

    public static NearPlayerConfig FromData(NearPlayerConfigData? data)
    {
        // A null input yields a config holding the field defaults.
        if (data == null) return new NearPlayerConfig();
        return new NearPlayerConfig
        {
            radius = data.radius > 0 ? data.radius : 8f,
            achievementId = string.IsNullOrWhiteSpace(data.achievementId) ? null : data.achievementId,
            triggerMode = (NearPlayerTriggerMode)data.triggerMode,
            scope = (NearPlayerScope)data.scope,
            oneTime = data.oneTime,
            cooldownSeconds = data.cooldownSeconds,
            particleType = string.IsNullOrWhiteSpace(data.particleType) ? null : data.particleType,
            particleColor = data.particleColor ?? new[] { 100, 200, 255, 255 }
        };
    }
}
