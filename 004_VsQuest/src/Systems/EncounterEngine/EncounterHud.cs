/*
 * Client-side encounter HUD. It picks a theme from the current encounter definition and sizes and
 * creates its panel through the base HUD dialog. It reacts to each incoming snapshot by arming or
 * clearing a result-hold deadline and by playing a throttled warning tick while the speedkill
 * limit runs out. Each GUI frame it checks that deadline and closes the dialog once the deadline
 * has passed.
 */
using System.Collections.Generic;
using ArcanumLib.Gui.Hud;
using Vintagestory.API.Client;

namespace VsQuest.Systems.EncounterEngine;

public class EncounterHud : HudDialog<EncounterHudSnapshot, EncounterDefinition, EncounterHudTheme, EncounterHudPanel>
{
    /// <summary>
    /// World-time deadline in milliseconds after which the result screen is dropped; 0 means no
    /// hold is pending.
    /// </summary>
    private long _resultHoldUntilMs;
    /// <summary>
    /// World time of the last warning tick, used to space ticks at least _speedkillSoundIntervalMs
    /// apart.
    /// </summary>
    private long _lastSpeedkillSoundMs;
    private const int _speedkillSoundIntervalMs = 1000;
    private readonly Dictionary<string, EncounterHudTheme>? _hudThemes;

    public EncounterHud(ICoreClientAPI capi, Dictionary<string, EncounterHudTheme>? themes = null) : base(capi, "encounter-hud") => _hudThemes = themes;

    public void SetEncounterDefinition(EncounterDefinition definition) => SetDefinition(definition);

    protected override EncounterHudTheme ResolveTheme()
    {
        var hudDefinition = _definition?.hud;

        // Warns only when 'style' is set and 'theme' is blank; the theme id below is still taken
        // from EffectiveTheme.
        if (hudDefinition != null && string.IsNullOrWhiteSpace(hudDefinition.theme) && !string.IsNullOrWhiteSpace(hudDefinition.style))
        {
            QuestLog.Warning("system/errors", "[EncounterHud] Encounter '{0}' uses deprecated 'style' field — please migrate to 'theme'.", _definition?.encounterId ?? "?");
        }

        string themeId = hudDefinition?.EffectiveTheme ?? "default";

        return EncounterHudTheme.Resolve(themeId, _hudThemes);
    }

    protected override bool ShouldShow(EncounterHudSnapshot snapshot)
    {
        // Shows unless the definition explicitly sets hud.enabled to false, so a missing
        // definition or hud block still shows.
        return _definition?.hud?.enabled != false;
    }

    protected override (int width, int height) Measure(EncounterHudSnapshot snapshot, EncounterDefinition definition, EncounterHudTheme theme)
    {
        return EncounterHudPanel.Measure(snapshot, definition, theme);
    }

    protected override EncounterHudPanel CreatePanel(ICoreClientAPI capi, ElementBounds bounds)
    {
        return new EncounterHudPanel(capi, bounds);
    }

    public override void OnSnapshotReceived(EncounterHudSnapshot snapshot)
    {
        base.OnSnapshotReceived(snapshot);

        // The base call may leave _currentSnapshot null, and then there is nothing to hold or warn
        // about.
        if (snapshot == null || _currentSnapshot == null) return;

        // For status 3 with a zero hold, the existing deadline is left as it is, and only other
        // statuses clear it.
        if (snapshot.status == 3 && snapshot.resultHoldMs > 0)
        {
            _resultHoldUntilMs = capi.World.ElapsedMilliseconds + snapshot.resultHoldMs;
        }
        else if (snapshot.status != 3)
        {
            _resultHoldUntilMs = 0;
        }

        PlaySpeedkillWarningIfNeeded(snapshot);
    }

    private void PlaySpeedkillWarningIfNeeded(EncounterHudSnapshot snapshot)
    {
        if (snapshot.speedkillLimitMs <= 0 || snapshot.elapsedMs <= 0) return;
        if (snapshot.status != 1) return;

        float remainingSec = (snapshot.speedkillLimitMs - snapshot.elapsedMs) / 1000f;
        // Ticks only in the last 15 seconds, e.g. limit 60000 and elapsed 50000 give 10 s
        // remaining.
        if (remainingSec <= 0 || remainingSec > 15) return;

        long now = capi.World.ElapsedMilliseconds;
        if (now - _lastSpeedkillSoundMs < _speedkillSoundIntervalMs) return;
        _lastSpeedkillSoundMs = now;

        // Rises from 1.0 at 15 s left toward 1.8 near 0 s, e.g. 10 s left gives 1 + 5/15*0.8 ≈
        // 1.27.
        float intensity = 1.0f + (15f - remainingSec) / 15f * 0.8f;
        capi.World.PlaySoundAt(
            new Vintagestory.API.Common.AssetLocation("game:sounds/tick.ogg"),
            capi.World.Player.Entity,
            null,
            intensity,
            volume: 0.6f
        );
    }

    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);

        if (_resultHoldUntilMs > 0 && capi.World.ElapsedMilliseconds >= _resultHoldUntilMs)
        {
            // Clearing the deadline and the snapshot before closing keeps later frames from
            // closing again.
            _resultHoldUntilMs = 0;
            _currentSnapshot = null;
            TryClose();
        }
    }

    public override void Dispose()
    {
        _resultHoldUntilMs = 0;
        base.Dispose();
    }
}
