/*
 * Shows the player's in-game situation as Discord Rich Presence. Initialize opens a shared Discord
 * RPC client, registers a network channel whose messages replace lastData, and starts two tick
 * listeners. UpdatePresence rebuilds and sends a full presence from lastData and config at the
 * configured interval. ScanNearbyEncounters looks for encounter control blocks near the player at
 * most every three seconds and stores the closest one in nearbyEncounter. The Build methods fall
 * back in order from menu, to server-reported encounter, to nearby encounter, to configured
 * defaults, and Dispose stops both listeners and leaves a menu presence behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DiscordRPC;
using HarmonyLib;
using ArcanumLib.Gui.Hud;
using ProtoBuf;
using VsQuest;
using EncounterEngine = VsQuest.Systems.EncounterEngine;
using VsQuest.Systems.EncounterEngine;
using VsQuest.Systems;
using zenvonix.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.DiscordRichPresence;

/// <summary>
/// Payload pushed by the server over the presence channel; the ProtoMember numbers are the wire
/// tags, so both sides must keep them identical and new fields need fresh numbers.
/// </summary>
[ProtoContract]
public class DiscordPresenceData
{
    [ProtoMember(1)] public string PlayerTitle = "";
    [ProtoMember(2)] public float PlaytimeHours;
    [ProtoMember(3)] public string EncounterId = "";
    [ProtoMember(4)] public string EncounterName = "";
    /// <summary>
    /// Holds an EncounterEngine.EncounterStatus cast to int; BuildState and IsActiveEncounter cast
    /// it back.
    /// </summary>
    [ProtoMember(5)] public int EncounterStatus;
    [ProtoMember(6)] public bool IsBossWave;
    [ProtoMember(7)] public string BossName = "";
    [ProtoMember(8)] public bool IsAmbient;
    [ProtoMember(9)] public int ServerOnline;
    [ProtoMember(10)] public int AchievementsCount;
    [ProtoMember(11)] public int Wave;
    [ProtoMember(12)] public int TotalWaves;
    [ProtoMember(13)] public string Difficulty = "";
    [ProtoMember(14)] public string EncounterImageKey = "";
}

public class DiscordRichPresenceClient : IModule
{
    public string Name => "DiscordRichPresenceClient";
    private ICoreClientAPI? capi;
    /// <summary>
    /// Static, so one Discord connection outlives module instances; a later Initialize reuses it
    /// instead of opening a second one, keeping the application id it was created with.
    /// </summary>
    private static DiscordRpcClient? client;
    private long tickListenerId;
    private long scanListenerId;
    private DiscordRichPresenceConfig? config;
    private IClientNetworkChannel? channel;
    private DateTime sessionStart;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first scan after entering a world runs immediately.
    /// </summary>
    private DateTime lastScan;
    private record NearbyEncounter(string EncounterId, string Name, string ImageKey);
    /// <summary>
    /// Closest encounter block found by the last scan, or null when none was in range or encounters
    /// are hidden; used when the server reports no active encounter.
    /// </summary>
    private NearbyEncounter? nearbyEncounter;
    /// <summary>
    /// Replaced wholesale by each server message; starts empty so the builders see blank strings
    /// and zeros before the first message arrives.
    /// </summary>
    private DiscordPresenceData lastData = new();

    private const string LangPrefix = "zenvonix:";

    /// <summary>
    /// Client-only: on the server side, when disabled, or when the RPC client fails to start, it
    /// returns before the channel and listeners exist, so no presence is ever sent.
    /// </summary>
    public void Initialize(Harmony harmony, ICoreAPI api)
    {
        if (api is not ICoreClientAPI c) return;
        capi = c;
        config = ZenvoNix.Config.DiscordRichPresence;

        if (config == null || !config.Enabled)
        {
            capi.Logger.Notification("[DiscordRichPresenceClient] Disabled in config.");
            return;
        }

        var appId = string.IsNullOrWhiteSpace(config.ApplicationId)
            ? "YOUR_DISCORD_APPLICATION_ID"
            : config.ApplicationId.Trim();

        try
        {
            if (client == null)
            {
                client = new DiscordRpcClient(appId);
                client.Initialize();
            }
            else if (!client.IsInitialized)
            {
                client.Initialize();
            }
        }
        catch (Exception ex)
        {
            capi.Logger.Error("[DiscordRichPresenceClient] Failed to initialize DiscordRpcClient for {0}: {1}", appId, ex);
            return;
        }

        sessionStart = DateTime.UtcNow;
        // The channel name and message type must match what the server registers, or
        // OnDataReceived never fires.
        channel = capi.Network.RegisterChannel("cyterex-discord-presence")
            .RegisterMessageType<DiscordPresenceData>()
            .SetMessageHandler<DiscordPresenceData>(OnDataReceived);

        tickListenerId = capi.Event.RegisterGameTickListener(UpdatePresence, config.UpdateIntervalMs);
        // Fires every second, but ScanNearbyEncounters throttles itself to one real scan per three
        // seconds.
        scanListenerId = capi.Event.RegisterGameTickListener(ScanNearbyEncounters, 1000);
        capi.Logger.Notification("[DiscordRichPresenceClient] Initialized for {0}, IsInitialized={1}", appId, client.IsInitialized);
    }

    public void Dispose(Harmony harmony)
    {
        if (capi != null)
        {
            // An id of zero means Initialize returned before registering that listener.
            if (tickListenerId != 0) capi.Event.UnregisterGameTickListener(tickListenerId);
            if (scanListenerId != 0) capi.Event.UnregisterGameTickListener(scanListenerId);
        }

        try
        {
            // Rather than clearing the presence, it leaves a main-menu presence with the session
            // timer; any failure here is swallowed so shutdown continues.
            if (client?.IsInitialized == true && config != null)
            {
                var presence = new RichPresence
                {
                    Details = Lang.Get(LangPrefix + "discordrp-details-default"),
                    State = Lang.Get(LangPrefix + "discordrp-state-menu"),
                    Assets = new Assets
                    {
                        LargeImageKey = "menu",
                        LargeImageText = BuildLargeImageText(),
                        SmallImageKey = string.IsNullOrWhiteSpace(config.SmallImageKey) ? null : config.SmallImageKey,
                        SmallImageText = null,
                    },
                    Buttons = BuildButtons(),
                    Timestamps = new Timestamps(sessionStart)
                };
                client.SetPresence(presence);
            }
        }
        catch { }
    }

    /// <summary>
    /// A null payload resets to empty data, so the builders never dereference null.
    /// </summary>
    private void OnDataReceived(DiscordPresenceData data) => lastData = data ?? new DiscordPresenceData();

    /// <summary>
    /// Every field is rebuilt from lastData, nearbyEncounter and config on each tick; an exception
    /// from any builder, such as a custom text with unmatched format braces, skips this update and
    /// is logged.
    /// </summary>
    private void UpdatePresence(float dt)
    {
        if (client?.IsInitialized != true || capi == null || config == null) return;

        try
        {
            var presence = new RichPresence
            {
                Details = BuildDetails(),
                State = BuildState(),
                Assets = new Assets
                {
                    LargeImageKey = BuildLargeImageKey(),
                    LargeImageText = BuildLargeImageText(),
                    SmallImageKey = string.IsNullOrWhiteSpace(config.SmallImageKey) ? null : config.SmallImageKey,
                    SmallImageText = BuildSmallImageText()
                },
                Buttons = BuildButtons(),
                Timestamps = new Timestamps(sessionStart)
            };
            client.SetPresence(presence);
        }
        catch (Exception ex)
        {
            capi.Logger.Error("[DiscordRichPresenceClient] Failed to update presence: {0}", ex);
        }
    }

    /// <summary>
    /// Returns null rather than an empty array when neither URL is set, so the presence carries no
    /// buttons.
    /// </summary>
    private DiscordRPC.Button[]? BuildButtons()
    {
        var buttons = new List<DiscordRPC.Button>();

        // Website Button
        if (!string.IsNullOrWhiteSpace(config!.ButtonUrl))
        {
            // A label or URL the library rejects throws here; it is logged and only this button is
            // dropped, so the other one can still be added.
            try
            {
                buttons.Add(new DiscordRPC.Button
                {
                    Label = string.IsNullOrWhiteSpace(config.ButtonLabel) ? Lang.Get(LangPrefix + "discordrp-button-website") : config.ButtonLabel,
                    Url = config.ButtonUrl
                });
            }
            catch (Exception ex)
            {
                capi?.Logger.Warning("[DiscordRichPresenceClient] Invalid website button config ({0}, {1}): {2}", config.ButtonLabel, config.ButtonUrl, ex);
            }
        }

        // Discord Button
        if (!string.IsNullOrWhiteSpace(config.DiscordButtonUrl))
        {
            try
            {
                buttons.Add(new DiscordRPC.Button
                {
                    Label = string.IsNullOrWhiteSpace(config.DiscordButtonLabel) ? Lang.Get(LangPrefix + "discordrp-button-discord") : config.DiscordButtonLabel,
                    Url = config.DiscordButtonUrl
                });
            }
            catch (Exception ex)
            {
                capi?.Logger.Warning("[DiscordRichPresenceClient] Invalid discord button config ({0}, {1}): {2}", config.DiscordButtonLabel, config.DiscordButtonUrl, ex);
            }
        }

        return buttons.Count == 0 ? null : buttons.ToArray();
    }

    /// <summary>
    /// No player means the client is on a menu or loading screen rather than in a world.
    /// </summary>
    private bool IsInMenu() => capi?.World?.Player == null;

    /// <summary>
    /// Joins the enabled parts with " | ": with Details "Explorer", title "Knight", achievements
    /// and playtime on and 3.46 hours played, it yields Explorer, Knight, the achievements text and
    /// the playtime text showing 3.5, formatted in invariant culture.
    /// </summary>
    private string BuildDetails()
    {
        if (IsInMenu())
            return Lang.Get(LangPrefix + "discordrp-details-default");

        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(config!.Details))
            parts.Add(config.Details);

        if (config.ShowTitle && !string.IsNullOrWhiteSpace(lastData.PlayerTitle))
            parts.Add(lastData.PlayerTitle);

        if (config.ShowAchievements)
            parts.Add(Lang.Get(LangPrefix + "discordrp-achievements", lastData.AchievementsCount));

        if (config.ShowPlaytime)
            parts.Add(Lang.Get(LangPrefix + "discordrp-playtime-hours", lastData.PlaytimeHours.ToString("F1", CultureInfo.InvariantCulture)));

        return parts.Count == 0
            ? Lang.Get(LangPrefix + "discordrp-details-default")
            : string.Join(" | ", parts);
    }

    /// <summary>
    /// Takes the first matching case: menu, a server-reported encounter that is active or not
    /// started, a nearby encounter block, then the configured or localized default state.
    /// </summary>
    private string BuildState()
    {
        if (IsInMenu())
            return Lang.Get(LangPrefix + "discordrp-state-menu");

        if (IsActiveEncounter(out var name, out var boss))
        {
            var status = (EncounterEngine.EncounterStatus)lastData.EncounterStatus;

            if (status == EncounterEngine.EncounterStatus.NotStarted)
            {
                var notStarted = string.IsNullOrWhiteSpace(config!.NotStartedText)
                    ? Lang.Get(LangPrefix + "discordrp-notstarted")
                    : config.NotStartedText;
                return string.Format(CultureInfo.InvariantCulture, "{0}: {1}", name, notStarted);
            }

            if (status == EncounterEngine.EncounterStatus.Cooldown)
                return Lang.Get(LangPrefix + "discordrp-cooldown", name);

            var infoParts = new List<string>();

            // Custom BossText, WaveText and DifficultyText are used as format strings, so {0} (and
            // {1} for waves) receive the localized boss, the wave and total, or the difficulty;
            // WaveText "Wave {0}/{1}" at wave 3 of 5 gives "Wave 3/5".
            if (lastData.IsBossWave && !string.IsNullOrWhiteSpace(boss))
            {
                var bossLoc = GetLocalizedName(boss) ?? boss;
                infoParts.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    string.IsNullOrWhiteSpace(config!.BossText)
                        ? Lang.Get(LangPrefix + "discordrp-boss", bossLoc)
                        : config.BossText,
                    bossLoc));
            }

            // Ambient encounters show no wave or difficulty; the wave part also needs both counts
            // above zero.
            if (config!.ShowWaveDifficulty && !lastData.IsAmbient)
            {
                if (lastData.Wave > 0 && lastData.TotalWaves > 0)
                    infoParts.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        string.IsNullOrWhiteSpace(config.WaveText)
                            ? Lang.Get(LangPrefix + "discordrp-wave", lastData.Wave, lastData.TotalWaves)
                            : config.WaveText,
                        lastData.Wave, lastData.TotalWaves));

                if (!string.IsNullOrWhiteSpace(lastData.Difficulty))
                {
                    var diffLoc = GetLocalizedName(lastData.Difficulty) ?? lastData.Difficulty;
                    infoParts.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        string.IsNullOrWhiteSpace(config.DifficultyText)
                            ? Lang.Get(LangPrefix + "discordrp-difficulty", diffLoc)
                            : config.DifficultyText,
                        diffLoc));
                }
            }

            // With nothing to add only the encounter name is shown; otherwise the parts are joined
            // with " • " after "name: ".
            if (infoParts.Count == 0) return name;
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}: {1}",
                name,
                string.Join(" • ", infoParts));
        }

        // A nearby block is only described as not started, since the server has sent no active
        // encounter for it.
        if (nearbyEncounter != null && !string.IsNullOrWhiteSpace(nearbyEncounter.Name))
        {
            var notStarted = string.IsNullOrWhiteSpace(config!.NotStartedText)
                ? Lang.Get(LangPrefix + "discordrp-notstarted")
                : config.NotStartedText;
            return string.Format(CultureInfo.InvariantCulture, "{0}: {1}", nearbyEncounter.Name, notStarted);
        }

        return string.IsNullOrWhiteSpace(config!.DefaultState) ? Lang.Get(LangPrefix + "discordrp-state-default") : config.DefaultState;
    }

    /// <summary>
    /// Only a boss wave with a boss name puts hover text on the small image.
    /// </summary>
    private string? BuildSmallImageText()
    {
        if (IsInMenu()) return null;

        if (lastData.IsBossWave && !string.IsNullOrWhiteSpace(lastData.BossName))
            return GetLocalizedName(lastData.BossName) ?? lastData.BossName;
        return null;
    }

    /// <summary>
    /// Key priority: menu, the server's explicit image key, a key derived from the server's
    /// encounter id, the nearby encounter's key or id, then "openworld".
    /// </summary>
    private string BuildLargeImageKey()
    {
        if (IsInMenu())
            return "menu";

        if (!string.IsNullOrWhiteSpace(lastData.EncounterImageKey))
            return lastData.EncounterImageKey;

        if (!string.IsNullOrWhiteSpace(lastData.EncounterId))
        {
            var key = GetEncounterImageKey(lastData.EncounterId);
            if (!string.IsNullOrWhiteSpace(key)) return key;
        }

        if (nearbyEncounter != null)
        {
            if (!string.IsNullOrWhiteSpace(nearbyEncounter.ImageKey))
                return nearbyEncounter.ImageKey;
            if (!string.IsNullOrWhiteSpace(nearbyEncounter.EncounterId))
            {
                var key = GetEncounterImageKey(nearbyEncounter.EncounterId);
                if (!string.IsNullOrWhiteSpace(key)) return key;
            }
        }

        return "openworld";
    }

    /// <summary>
    /// Substring checks run in order, so an id containing both "duat" and "trials" maps to "duat";
    /// no match returns null so callers try their next source.
    /// </summary>
    private string? GetEncounterImageKey(string encounterId)
    {
        if (string.IsNullOrWhiteSpace(encounterId)) return null;
        if (encounterId.Contains("duat", StringComparison.OrdinalIgnoreCase)) return "duat";
        if (encounterId.Contains("ossuary", StringComparison.OrdinalIgnoreCase)) return "ossuary";
        if (encounterId.Contains("hollowtrials", StringComparison.OrdinalIgnoreCase) ||
            encounterId.Contains("trials", StringComparison.OrdinalIgnoreCase)) return "trials";
        return null;
    }

    private string BuildLargeImageText()
    {
        return string.IsNullOrWhiteSpace(config!.LargeImageText)
            ? Lang.Get(LangPrefix + "discordrp-large-text")
            : config.LargeImageText;
    }

    /// <summary>
    /// The name falls back from localized name to raw name to id. Returns true only for a non-blank
    /// encounter id with status Active or NotStarted; both out values are filled even when it
    /// returns false.
    /// </summary>
    private bool IsActiveEncounter(out string name, out string? boss)
    {
        name = GetLocalizedName(lastData.EncounterName) ?? lastData.EncounterName ?? lastData.EncounterId;
        boss = lastData.IsBossWave ? lastData.BossName : null;
        if (string.IsNullOrWhiteSpace(lastData.EncounterId)) return false;
        return lastData.EncounterStatus == (int)EncounterEngine.EncounterStatus.Active ||
               lastData.EncounterStatus == (int)EncounterEngine.EncounterStatus.NotStarted;
    }

    private void ScanNearbyEncounters(float dt)
    {
        // Without a loaded player entity there is nothing to scan, and nearbyEncounter keeps its
        // last value.
        if (capi?.World?.Player?.Entity?.Pos == null) return;

        if ((DateTime.UtcNow - lastScan).TotalSeconds < 3) return;
        lastScan = DateTime.UtcNow;

        // Clearing here stops BuildState and BuildLargeImageKey from using a stale nearby
        // encounter.
        if (config == null || !config.ShowEncounter)
        {
            nearbyEncounter = null;
            return;
        }

        try
        {
            var pos = capi.World.Player.Entity.Pos;
            var playerPos = new Vec3d(pos.X, pos.Y, pos.Z);

            var encounterHud = capi.ModLoader.GetModSystem<EncounterHudClientSystem>(true);

            // Positions are divided by 32 to get chunk coordinates covering 64 blocks horizontally
            // and 16 vertically around the player; at X 100 that is chunks 1 to 5, floor(36/32) to
            // floor(164/32).
            int scanRadius = 32;
            int cMinX = (int)Math.Floor((pos.X - 64) / scanRadius);
            int cMaxX = (int)Math.Floor((pos.X + 64) / scanRadius);
            int cMinY = (int)Math.Floor((pos.Y - 16) / scanRadius);
            int cMaxY = (int)Math.Floor((pos.Y + 16) / scanRadius);
            int cMinZ = (int)Math.Floor((pos.Z - 64) / scanRadius);
            int cMaxZ = (int)Math.Floor((pos.Z + 64) / scanRadius);

            NearbyEncounter? bestEncounter = null;
            double bestDist = double.MaxValue;

            for (int cx = cMinX; cx <= cMaxX; cx++)
            for (int cy = cMinY; cy <= cMaxY; cy++)
            for (int cz = cMinZ; cz <= cMaxZ; cz++)
            {
                var chunk = capi.World.BlockAccessor.GetChunk(cx, cy, cz);
                // Chunks not loaded on the client are skipped, so encounters outside loaded
                // terrain are not found.
                if (chunk == null || chunk.Disposed) continue;

                foreach (var kvp in chunk.BlockEntities)
                {
                    if (kvp.Value is not BlockEntityEncounterControl encounterControl) continue;
                    if (string.IsNullOrWhiteSpace(encounterControl.EncounterId)) continue;

                    // The HUD system's definition is preferred and the block's own definition is
                    // the fallback; def may still end up null.
                    var def = encounterHud?.GetDefinition(encounterControl.EncounterId)
                              ?? encounterControl.GetEncounterDefinition();

                    var blockPos = new Vec3d(encounterControl.Pos.X, encounterControl.Pos.Y, encounterControl.Pos.Z);
                    double dx = playerPos.X - blockPos.X;
                    double dy = playerPos.Y - blockPos.Y;
                    double dz = playerPos.Z - blockPos.Z;
                    double distSq = dx * dx + dy * dy + dz * dz;

                    // The effective radius is the largest of 8, the definition's activation range
                    // and the hologram range, compared squared: with range 12, a block 10 blocks
                    // away (100 ≤ 144) counts.
                    float range = Math.Max(8f, Math.Max(def?.activationRange ?? 8f, encounterControl.HologramRange));
                    if (distSq > range * range) continue;

                    string? locName = GetLocalizedName(def?.nameKey);
                    string? imageKey = DiscordRichPresenceImageKey.FromDefinition(def) ?? GetEncounterImageKey(encounterControl.EncounterId);

                    // Keeps the closest in-range block; on equal distance the first one found
                    // wins.
                    if (distSq < bestDist)
                    {
                        bestDist = distSq;
                        // Without a localized name the raw encounter id is shown; a missing image
                        // key becomes an empty string, which BuildLargeImageKey treats as absent.
                        bestEncounter = new NearbyEncounter(encounterControl.EncounterId, locName ?? encounterControl.EncounterId, imageKey ?? "");
                    }
                }
            }

            // Assigned after the loop, so an empty result clears the previous encounter; an
            // exception leaves the old value in place.
            nearbyEncounter = bestEncounter;
        }
        catch (Exception ex)
        {
            capi?.Logger.Error("[DiscordRichPresenceClient] Scan error: {0}", ex);
        }
    }

    /// <summary>
    /// Returns null when resolution is blank or just echoes the key ignoring case, letting callers
    /// fall back to the raw value.
    /// </summary>
    private string? GetLocalizedName(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var loc = HudTextResolver.Resolve(key, MobLocalizationUtils.GetMobDisplayName);
        if (string.IsNullOrWhiteSpace(loc) || loc.Equals(key, StringComparison.OrdinalIgnoreCase)) return null;
        return loc;
    }
}
/// <summary>
/// Maps an encounter to one of the Discord asset keys by substring, checking the encounter id and
/// the activation block name.
/// </summary>
public static class DiscordRichPresenceImageKey
{
    /// <summary>
    /// Same ordered checks as GetEncounterImageKey, but a match in either the id or the activation
    /// block counts; null when def is null or nothing matches.
    /// </summary>
    public static string? FromDefinition(VsQuest.Systems.EncounterEngine.EncounterDefinition? def)
    {
        if (def == null) return null;

        var id = def.encounterId ?? "";
        var activationBlock = def.activationBlock ?? "";

        if (id.Contains("duat", StringComparison.OrdinalIgnoreCase) ||
            activationBlock.Contains("duat", StringComparison.OrdinalIgnoreCase))
        {
            return "duat";
        }

        if (id.Contains("ossuary", StringComparison.OrdinalIgnoreCase) ||
            activationBlock.Contains("ossuary", StringComparison.OrdinalIgnoreCase))
        {
            return "ossuary";
        }

        if (id.Contains("hollowtrials", StringComparison.OrdinalIgnoreCase) ||
            id.Contains("trials", StringComparison.OrdinalIgnoreCase) ||
            activationBlock.Contains("hollowtrials", StringComparison.OrdinalIgnoreCase) ||
            activationBlock.Contains("trials", StringComparison.OrdinalIgnoreCase))
        {
            return "trials";
        }

        return null;
    }

    public static string? FromEncounterId(string? encounterId)
    {
        if (string.IsNullOrWhiteSpace(encounterId)) return null;
        if (encounterId.Contains("duat", StringComparison.OrdinalIgnoreCase)) return "duat";
        if (encounterId.Contains("ossuary", StringComparison.OrdinalIgnoreCase)) return "ossuary";
        if (encounterId.Contains("hollowtrials", StringComparison.OrdinalIgnoreCase) ||
            encounterId.Contains("trials", StringComparison.OrdinalIgnoreCase)) return "trials";
        return null;
    }
}
