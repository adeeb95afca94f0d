/*
 * Runs a wall clock block. On the server, a 250 ms tick watches the game calendar and plays three
 * queued sound sequences: hourly chimes, a melody when the year rolls over, and a falling warning
 * when a temporal storm starts. On the client, a ClockRenderer draws the hands and a
 * GuiDialogClock edits which hours chime. The chime-hour mask is the only saved and synced
 * setting; it travels as ClockSettingsData over two block-entity packet ids, and the server echoes
 * every save back. Each sequence is a counter plus a next-due time that the tick advances one note
 * at a time.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Clock;

public class BlockEntityClock : BlockEntity
{
    /// <summary>
    /// OnReceivedClientPacket acts only on PacketSave, and OnReceivedServerPacket acts only on
    /// PacketOpenGui.
    /// </summary>
    private const int PacketOpenGui = 4000;
    private const int PacketSave = 4001;
    /// <summary>
    /// The low 24 bits are set, one per hour of day; bit n enables the chime at display hour n.
    /// </summary>
    private const int DefaultEnabledHours = 0xFFFFFF;
    private const int NewYearNoteIntervalMs = 1800;
    private const int WarningNoteIntervalMs = 1800;
    /// <summary>
    /// Sixteen pitch multipliers; at 1800 ms spacing the last note starts at least 27 s after the
    /// first.
    /// </summary>
    private static readonly float[] NewYearPitches =
    [
        1.0f, 1.125f, 1.25f, 1.5f, 1.25f, 1.125f, 1f, 2f,
        1.0f, 1.125f, 1.25f, 1.5f, 1.25f, 1.125f, 1f, 2f,
    ];
    /// <summary>
    /// Ten notes; at 1800 ms spacing the last starts at least 16.2 s after the first.
    /// </summary>
    private static readonly float[] WarningPitches =
    [
        0.6f, 0.55f, 0.5f, 0.45f, 0.5f, 0.55f, 0.6f, 0.55f, 0.5f, 0.45f,
    ];

    /// <summary>
    /// Facing is read from the block variant and falls back to south when the block or variant is
    /// missing; ClockRenderer orients the face from it.
    /// </summary>
    public string Side => Block?.Variant?["side"] ?? "south";

    /// <summary>
    /// Last whole calendar hour and year seen by the server; Initialize seeds them with the current
    /// values.
    /// </summary>
    long observedHour = -1;
    int observedYear = -1;
    int _enabledChimeHours = DefaultEnabledHours;
    float _chimeRange = 300f;
    float _chimeVolume = 1f;
    float _newYearRange = 600f;
    float _warningRange = 300f;
    long serverTickId;
    long nextChimeAtMs;
    /// <summary>
    /// remainingChimes counts down; newYearNoteIndex and warningNoteIndex index their pitch arrays,
    /// and a value equal to the array length means that sequence is idle.
    /// </summary>
    int remainingChimes;
    int newYearNoteIndex;
    long nextNewYearNoteAtMs;
    SystemTemporalStability temporalStability;
    bool wasStormActive;
    int warningNoteIndex;
    long nextWarningNoteAtMs;
    ClockRenderer renderer;
    GuiDialogClock clientDialog;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        // Small variants, detected from the block code path, get shorter ranges and a lower
        // volume.
        if (Block?.Code?.Path?.Contains("small") == true)
        {
            _chimeRange = 80f;
            _chimeVolume = 0.75f;
            _newYearRange = 160f;
            _warningRange = 80f;
        }

        if (api is ICoreServerAPI serverApi)
        {
            // Seeding from the current time means placing or loading the block mid-hour does not
            // ring that hour.
            observedHour = (long)Math.Floor(api.World.Calendar.TotalHours);
            observedYear = api.World.Calendar.Year;
            // Index at array length marks the melody idle, and wasStormActive is seeded so a storm
            // already running at load does not fire the warning.
            newYearNoteIndex = NewYearPitches.Length;
            temporalStability = serverApi.ModLoader.GetModSystem<SystemTemporalStability>(true);
            wasStormActive = temporalStability?.StormData?.nowStormActive == true;
            warningNoteIndex = WarningPitches.Length;
            // Notes become due at 1500 or 1800 ms steps but only play on the first 250 ms tick at
            // or after that time.
            serverTickId = serverApi.Event.RegisterGameTickListener(OnServerTick, 250);
        }

        if (api is ICoreClientAPI clientApi)
        {
            renderer = new ClockRenderer(clientApi, this);
        }
    }

    public override void OnBlockRemoved()
    {
        DisposeRuntime();
        base.OnBlockRemoved();
    }

    public override void OnBlockUnloaded()
    {
        DisposeRuntime();
        base.OnBlockUnloaded();
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // Only the chime mask is saved; sequence state is rebuilt in Initialize.
        tree.SetInt("enabledChimeHours", _enabledChimeHours);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        _enabledChimeHours = tree.GetInt("enabledChimeHours", DefaultEnabledHours);
        // On the client this refreshes an open dialog when synced block entity data arrives.
        clientDialog?.UpdateFromServer(BuildSettingsData());
    }

    internal void OnInteract(IPlayer byPlayer)
    {
        if (byPlayer == null) return;

        // On the server the player is sent the current settings; on the client a dialog opens
        // right away from local data, and a later PacketOpenGui refreshes it.
        if (Api.Side == EnumAppSide.Server)
        {
            if (byPlayer is not IServerPlayer serverPlayer) return;
            var data = BuildSettingsData();
            (Api as ICoreServerAPI)?.Network.SendBlockEntityPacket(
                serverPlayer,
                Pos,
                PacketOpenGui,
                SerializerUtil.Serialize(data)
            );
        }
        else if (Api.Side == EnumAppSide.Client)
        {
            if (Api is not ICoreClientAPI capi) return;
            if (clientDialog == null || !clientDialog.IsOpened())
            {
                var data = BuildSettingsData();
                clientDialog = new GuiDialogClock(Pos, capi, data);
                clientDialog.TryOpen();
                // Disposing and clearing on close lets the next interaction build a fresh dialog.
                clientDialog.OnClosed += () => { clientDialog?.Dispose(); clientDialog = null; };
            }
        }
    }

    public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] bytes)
    {
        if (packetid != PacketSave) return;

        ClockSettingsData data;
        try { data = SerializerUtil.Deserialize<ClockSettingsData>(bytes); }
        catch (Exception) { return; }

        // Null data falls back to all hours, and the mask drops any bits above 23; for example,
        // 0x1000003 becomes 0x000003.
        _enabledChimeHours = (data?.EnabledHours ?? DefaultEnabledHours) & DefaultEnabledHours;
        // MarkDirty saves the block entity and syncs the new mask.
        MarkDirty();

        // Echoes the accepted mask to the sender so an open dialog shows the clamped value.
        var rt = BuildSettingsData();
        (Api as ICoreServerAPI)?.Network.SendBlockEntityPacket(
            fromPlayer as IServerPlayer, Pos, PacketOpenGui, SerializerUtil.Serialize(rt)
        );
    }

    public override void OnReceivedServerPacket(int packetid, byte[] bytes)
    {
        if (packetid != PacketOpenGui) return;

        ClockSettingsData data;
        try { data = SerializerUtil.Deserialize<ClockSettingsData>(bytes); }
        catch (Exception) { return; }

        if (data == null) return;

        // Opens a dialog if none is showing; otherwise it refreshes the one already open.
        if (clientDialog == null || !clientDialog.IsOpened())
        {
            if (Api is not ICoreClientAPI capi) return;
            clientDialog = new GuiDialogClock(Pos, capi, data);
            clientDialog.TryOpen();
            clientDialog.OnClosed += () => { clientDialog?.Dispose(); clientDialog = null; };
        }
        else
        {
            clientDialog.UpdateFromServer(data);
        }
    }

    ClockSettingsData BuildSettingsData() => new()
    {
        EnabledHours = _enabledChimeHours,
    };

    void OnServerTick(float dt)
    {
        // Floor puts every fractional time within one hour into the same whole hour.
        var totalHour = (long)Math.Floor(Api.World.Calendar.TotalHours);

        if (totalHour != observedHour)
        {
            // Only forward steps chime; a step back in time updates observedHour silently.
            // Negatives wrap, so -1 becomes 23. For hour 15, bit 15 is tested and GetChimeCount
            // gives three chimes.
            var advanced = totalHour > observedHour;
            observedHour = totalHour;
            var displayHour = (int)((totalHour % 24 + 24) % 24);
            var doChime = advanced && (_enabledChimeHours & (1 << displayHour)) != 0;
            remainingChimes = doChime ? ClockTime.GetChimeCount(totalHour) : 0;
            // The first chime is due now, and a new hour replaces any chimes still pending from
            // the previous one.
            nextChimeAtMs = Api.World.ElapsedMilliseconds;
        }

        var year = Api.World.Calendar.Year;
        // A year change restarts the melody from its first note, even if an earlier run is still
        // playing.
        if (year > observedYear)
        {
            observedYear = year;
            newYearNoteIndex = 0;
            nextNewYearNoteAtMs = Api.World.ElapsedMilliseconds;
        }

        if (remainingChimes > 0 && Api.World.ElapsedMilliseconds >= nextChimeAtMs)
        {
            PlayChime();
            remainingChimes--;
            // Chimes are at least 1.5 s apart, rounded up to the next tick.
            nextChimeAtMs = Api.World.ElapsedMilliseconds + 1500;
        }

        if (newYearNoteIndex < NewYearPitches.Length && Api.World.ElapsedMilliseconds >= nextNewYearNoteAtMs)
        {
            PlayNewYearNote(NewYearPitches[newYearNoteIndex]);
            newYearNoteIndex++;
            nextNewYearNoteAtMs = Api.World.ElapsedMilliseconds + NewYearNoteIntervalMs;
        }

        // A warning runs uninterrupted from start to finish, even if the storm
        // ends partway through; a new storm while one is still ringing fires again.
        var isStormActive = temporalStability?.StormData?.nowStormActive == true;
        if (isStormActive && !wasStormActive)
        {
            warningNoteIndex = 0;
            nextWarningNoteAtMs = Api.World.ElapsedMilliseconds;
        }
        wasStormActive = isStormActive;

        if (warningNoteIndex < WarningPitches.Length && Api.World.ElapsedMilliseconds >= nextWarningNoteAtMs)
        {
            PlayWarningNote(WarningPitches[warningNoteIndex]);
            warningNoteIndex++;
            nextWarningNoteAtMs = Api.World.ElapsedMilliseconds + WarningNoteIntervalMs;
        }
    }

    /// <summary>
    /// Rings the bell at the block centre with unrandomized pitch; on failure it logs and cancels
    /// the remaining chimes, so the error is not repeated every tick.
    /// </summary>
    void PlayChime()
    {
        try
        {
            Api.World.PlaySoundAt(
                new AssetLocation("zenvonix", "sounds/effect/deepbell"),
                Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5,
                null,
                randomizePitch: false,
                range: _chimeRange,
                volume: _chimeVolume
            );
        }
        catch (Exception exception)
        {
            Api.Logger.Error("[Clock] Failed to play chime at {0}: {1}", Pos, exception);
            remainingChimes = 0;
        }
    }

    /// <summary>
    /// On failure the melody ends by moving its index to the array length.
    /// </summary>
    void PlayNewYearNote(float pitch)
    {
        try
        {
            // Notes use the fixed pitch multipliers from NewYearPitches. Random pitch is off.
            Api.World.PlaySoundAt(
                new AssetLocation("zenvonix", "sounds/effect/deepbell"),
                Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5,
                null,
                pitch: pitch,
                range: _newYearRange,
                volume: _chimeVolume
            );
        }
        catch (Exception exception)
        {
            Api.Logger.Error("[Clock] Failed to play new year melody note at {0}: {1}", Pos, exception);
            newYearNoteIndex = NewYearPitches.Length;
        }
    }

    void PlayWarningNote(float pitch)
    {
        try
        {
            Api.World.PlaySoundAt(
                new AssetLocation("zenvonix", "sounds/effect/deepbell"),
                Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5,
                null,
                pitch: pitch,
                range: _warningRange,
                volume: _chimeVolume
            );
        }
        catch (Exception exception)
        {
            Api.Logger.Error("[Clock] Failed to play storm warning note at {0}: {1}", Pos, exception);
            // Moving the index to the array length stops the rest of the warning.
            warningNoteIndex = WarningPitches.Length;
        }
    }

    /// <summary>
    /// Both removal and unload call this; a serverTickId of 0 means no listener is registered, so a
    /// second call skips the unregister.
    /// </summary>
    void DisposeRuntime()
    {
        if (Api is ICoreServerAPI serverApi && serverTickId != 0)
        {
            serverApi.Event.UnregisterGameTickListener(serverTickId);
            serverTickId = 0;
        }

        renderer?.Dispose();
        renderer = null;
        clientDialog?.TryClose();
        clientDialog?.Dispose();
        clientDialog = null;
    }
}
