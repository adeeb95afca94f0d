/*
 * Runs an internet radio as a placed block. The server holds the settings (station address,
 * volume, stereo, rolloff, reference and max distance, auto-reconnect, play state); it clamps each
 * change a client requests, saves it and broadcasts it. Each client mirrors those values and plays
 * the stream through its own OpenAL source at the block's position. On the client, LoadRadio tears
 * down any earlier playback, creates a source and starts RunStreamReader on a background task.
 * That task picks a decoder, and StreamReaderWorker then decodes frames into queued OpenAL
 * buffers. A 250 ms game tick on the main thread posts queued errors to chat, sets gain from the
 * player's distance and refreshes the dialog. Every OpenAL call from either thread goes through
 * one shared static lock.
 */
using NAudio.Wave;
using OpenTK.Audio.OpenAL;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VSRadioMod.Decoders;
using VSRadioMod.Gui;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
namespace VSRadioMod.BE
{
    public class BERadio : BlockEntity
    {
        #region Fields
        /// <summary>
        /// Static so every radio shares it, because OpenAL calls come from the game thread and from
        /// each radio's streaming task. Every AL call in this class runs inside this lock.
        /// </summary>
        private static readonly object AlGlobalLock = typeof(AL);

        /// <summary>
        /// Created on the first client interaction and reused after that. It stays null until then,
        /// which is why packet handlers call it with null-conditional access.
        /// </summary>
        private GuiDialogRadio dialogRadio = null;

        /// <summary>
        /// The value -100 means no OpenAL source exists. CreateSource replaces it, UnloadRadio
        /// always resets it, and gain and property updates are skipped while it holds.
        /// </summary>
        private int SoundSourceId = -100;

        private string StationUrl = "StationUrl";
        /// <summary>
        /// Percent of full gain; the server clamps it to 0..100, and it is combined with the global
        /// config volume in SetVolumePlayerRelative.
        /// </summary>
        private int Volume = 10;
        /// <summary>
        /// Percent form of the OpenAL rolloff factor. The server clamps it to 0..200, and it is
        /// divided by 100 before reaching OpenAL.
        /// </summary>
        private int RolloffFactor = 100;
        /// <summary>
        /// Kept between 0 and MaxDistance on both server and client, and passed to OpenAL
        /// unchanged.
        /// </summary>
        private int ReferenceDistance = 3;
        /// <summary>
        /// Clamped by the server to 0..128. Beyond this block distance the gain is forced to zero,
        /// whatever OpenAL's attenuation would give.
        /// </summary>
        private int MaxDistance = 64;

        private bool IsPlaying = false;
        private bool ForceStereo = false;
        private bool AutoReconnect = false;

        /// <summary>
        /// Carries error text from the streaming task to the main-thread tick, which posts it to
        /// chat. Only created on the client, in Initialize.
        /// </summary>
        private BlockingCollection<string> ExceptionsToPrint = null;

        /// <summary>
        /// Assigned by RunStreamReader at the start of each run and cancelled through this field by
        /// UnloadRadio.
        /// </summary>
        private CancellationTokenSource StreamerCTS = null;
        private Task StreamerTask = null;

        #endregion

        #region Lifecycle

        /// <summary>
        /// Runs on both sides. Saved tree attributes are already loaded by this point, so a radio
        /// saved as playing resumes its stream on the client once the block loads.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            // Only run on client
            if (api.Side == EnumAppSide.Client)
            {
                ExceptionsToPrint = new BlockingCollection<string>();

                // This tick drives chat errors, distance-based gain and the dialog status; it only
                // exists on the client.
                RegisterGameTickListener(OnGameTickClient250ms, 250);

                if (IsPlaying)
                {
                    LoadRadio();
                }
            }
        }

        #endregion

        #region Event Handlers

        private void OnGameTickClient250ms(float dt)
        {
            PrintExceptions();
            SetVolumePlayerRelative();
            UpdateClientStatus();
        }

        #endregion

        #region Client-Side Operations

        private void PrintExceptions()
        {
            // Drains everything the streaming task has queued so far. Take cannot block here
            // because Count was checked first and this method is the only consumer.
            while (ExceptionsToPrint.Count > 0)
            {
                (Api as ICoreClientAPI).ShowChatMessage(Lang.Get("vsradiomod:Radio-exception", ExceptionsToPrint.Take()));
            }
        }

        private void SetVolumePlayerRelative()
        {
            if (SoundSourceId != -100)
            {
                // Block distance from the local player's block position to the radio.
                double distance = (Api as ICoreClientAPI).World.Player.Entity.Pos.AsBlockPos.DistanceTo(Pos);

                // Past MaxDistance the source is silenced outright rather than left to OpenAL's
                // rolloff.
                if (distance > MaxDistance)
                {
                    lock (AlGlobalLock)
                    {
                        AL.Source(SoundSourceId, ALSourcef.Gain, 0.0f);
                    }
                }
                else
                {
                    lock (AlGlobalLock)
                    {
                        // Gain is the block volume times the global config volume, both as
                        // percentages. For example, Volume 50 and config 80 give 0.5 * 0.8 = 0.4.
                        // The upper bound 0.99 matches the MaxGain set in CreateSource.
                        AL.Source(SoundSourceId, ALSourcef.Gain, Math.Clamp(Volume / 100.0f * (VSRadioMod.Config.Volume / 100.0f), 0.0f, 0.99f));
                    }
                }
            }
        }

        private void UpdateClientStatus()
        {
            // Streaming counts as available unless a task exists, has faulted and the radio is
            // meant to be playing. RunStreamReader faults its task by throwing at the end when any
            // attempt hit an error.
            bool streamingAvailable = StreamerTask == null || !StreamerTask.IsFaulted || !IsPlaying;
            dialogRadio?.SetClientStatus(streamingAvailable);
        }

        #endregion

        #region Serialization

        /// <summary>
        /// These keys must match the ones read back in FromTreeAttributes.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            tree.SetString("StationUrl", StationUrl);
            tree.SetInt("Volume", Volume);
            tree.SetBool("IsPlaying", IsPlaying);
            tree.SetBool("ForceStereo", ForceStereo);
            tree.SetInt("RolloffFactor", RolloffFactor);
            tree.SetInt("ReferenceDistance", ReferenceDistance);
            tree.SetInt("MaxDistance", MaxDistance);
            tree.SetBool("AutoReconnect", AutoReconnect);
        }

        /// <summary>
        /// A key missing from the tree yields the getter's default rather than this class's field
        /// initializer, so values such as MaxDistance can come back as zero.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);

            StationUrl = tree.GetString("StationUrl");
            Volume = tree.GetInt("Volume");
            IsPlaying = tree.GetBool("IsPlaying");
            ForceStereo = tree.GetBool("ForceStereo");
            RolloffFactor = tree.GetInt("RolloffFactor");
            ReferenceDistance = tree.GetInt("ReferenceDistance");
            MaxDistance = tree.GetInt("MaxDistance");
            AutoReconnect = tree.GetBool("AutoReconnect");
        }

        #endregion

        #region Packet Handlers

        /// <summary>
        /// Server side: each client request is validated or clamped, stored, rebroadcast to all
        /// clients as the matching Update packet, and marked dirty so it is saved. Clamped numbers
        /// are re-encoded before broadcasting, so clients receive the clamped value rather than the
        /// raw request.
        /// </summary>
        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
        {
            switch (packetid)
            {
                case (int)EnumRadioPacket.VolumePacket:
                    // A client sending 250 gets 100 stored and broadcast.
                    Volume = Math.Clamp(BitConverter.ToInt32(data), 0, 100);
                    (Api as ICoreServerAPI).Network.BroadcastBlockEntityPacket(Pos, (int)EnumRadioPacket.UpdateVolumePacket, BitConverter.GetBytes(Volume));
                    MarkDirty(false, null);
                    break;
                case (int)EnumRadioPacket.StatusPacket:
                    // A request to start playing is dropped while no station address is set.
                    // Nothing is broadcast and IsPlaying keeps its value; a request to stop always
                    // passes.
                    if (BitConverter.ToBoolean(data) && string.IsNullOrWhiteSpace(StationUrl))
                    {
                        return;
                    }
                    IsPlaying = BitConverter.ToBoolean(data);
                    (Api as ICoreServerAPI).Network.BroadcastBlockEntityPacket(Pos, (int)EnumRadioPacket.UpdateStatusPacket, data);
                    MarkDirty(false, null);
                    break;
                case (int)EnumRadioPacket.ForceStereoPacket:
                    ForceStereo = BitConverter.ToBoolean(data);
                    (Api as ICoreServerAPI).Network.BroadcastBlockEntityPacket(Pos, (int)EnumRadioPacket.UpdateForceStereoPacket, data);
                    MarkDirty(false, null);
                    break;
                case (int)EnumRadioPacket.StationUrlPacket:
                    // The address is stored and forwarded exactly as sent; decoding it is left to
                    // the client's decoders.
                    StationUrl = Encoding.UTF8.GetString(data);
                    (Api as ICoreServerAPI).Network.BroadcastBlockEntityPacket(Pos, (int)EnumRadioPacket.UpdateStationUrlPacket, data);
                    MarkDirty(false, null);
                    break;
                case (int)EnumRadioPacket.RolloffFactorPacket:
                    RolloffFactor = Math.Clamp(BitConverter.ToInt32(data), 0, 200);
                    (Api as ICoreServerAPI).Network.BroadcastBlockEntityPacket(Pos, (int)EnumRadioPacket.UpdateRolloffFactorPacket, BitConverter.GetBytes(RolloffFactor));
                    MarkDirty(false, null);
                    break;
                case (int)EnumRadioPacket.ReferenceDistancePacket:
                    // The upper bound is the current MaxDistance, so with MaxDistance 64 a request
                    // of 100 becomes 64.
                    ReferenceDistance = Math.Clamp(BitConverter.ToInt32(data), 0, MaxDistance);
                    (Api as ICoreServerAPI).Network.BroadcastBlockEntityPacket(Pos, (int)EnumRadioPacket.UpdateReferenceDistancePacket, BitConverter.GetBytes(ReferenceDistance));
                    MarkDirty(false, null);
                    break;
                case (int)EnumRadioPacket.MaxDistancePacket:
                    // Lowering MaxDistance pulls ReferenceDistance down with it. Only MaxDistance
                    // is broadcast, and clients apply the same adjustment in their
                    // UpdateMaxDistancePacket handler.
                    MaxDistance = Math.Clamp(BitConverter.ToInt32(data), 0, 128);
                    if (ReferenceDistance > MaxDistance)
                    {
                        ReferenceDistance = MaxDistance;
                    }
                    (Api as ICoreServerAPI).Network.BroadcastBlockEntityPacket(Pos, (int)EnumRadioPacket.UpdateMaxDistancePacket, BitConverter.GetBytes(MaxDistance));
                    MarkDirty(false, null);
                    break;
                case (int)EnumRadioPacket.AutoReconnectPacket:
                    AutoReconnect = BitConverter.ToBoolean(data);
                    (Api as ICoreServerAPI).Network.BroadcastBlockEntityPacket(Pos, (int)EnumRadioPacket.UpdateAutoReconnectPacket, data);
                    MarkDirty(false, null);
                    break;
            }

            base.OnReceivedClientPacket(fromPlayer, packetid, data);
        }

        /// <summary>
        /// Client side: each value from the server is mirrored, an open dialog is refreshed, and
        /// source properties are pushed into OpenAL when a source exists.
        /// </summary>
        public override void OnReceivedServerPacket(int packetid, byte[] data)
        {
            switch (packetid)
            {
                case (int)EnumRadioPacket.UpdateVolumePacket:
                    {
                        Volume = BitConverter.ToInt32(data);
                        dialogRadio?.SetVolume(Volume);
                        SetVolumePlayerRelative();
                        break;
                    }
                case (int)EnumRadioPacket.UpdateStatusPacket:
                    {
                        // Starting calls LoadRadio, which restarts playback from scratch even if a
                        // stream is already running. Stopping unloads the stream before clearing
                        // the flag.
                        if (BitConverter.ToBoolean(data))
                        {
                            IsPlaying = true;
                            LoadRadio();
                        }
                        else
                        {
                            UnloadRadio();
                            IsPlaying = false;
                        }
                        dialogRadio?.SetServerStatus(IsPlaying);
                        UpdateClientStatus();
                        break;
                    }
                case (int)EnumRadioPacket.UpdateForceStereoPacket:
                    {
                        ForceStereo = BitConverter.ToBoolean(data);
                        dialogRadio?.SetForceStereo(ForceStereo);
                        break;
                    }
                case (int)EnumRadioPacket.UpdateStationUrlPacket:
                    {
                        // A new address is only stored. The running stream keeps its station until
                        // the next LoadRadio reads StationUrl.
                        StationUrl = Encoding.UTF8.GetString(data);
                        break;
                    }
                case (int)EnumRadioPacket.UpdateRolloffFactorPacket:
                    {
                        RolloffFactor = BitConverter.ToInt32(data);
                        dialogRadio?.SetRolloffFactor(RolloffFactor);
                        if (SoundSourceId != -100)
                        {
                            lock (AlGlobalLock)
                            {
                                // OpenAL takes the rolloff as a float, so a stored 150 becomes
                                // 1.5.
                                AL.Source(SoundSourceId, ALSourcef.RolloffFactor, RolloffFactor / 100f);
                            }
                        }
                        break;
                    }
                case (int)EnumRadioPacket.UpdateReferenceDistancePacket:
                    {
                        ReferenceDistance = BitConverter.ToInt32(data);
                        dialogRadio?.SetReferenceDistance(ReferenceDistance);
                        if (SoundSourceId != -100)
                        {
                            lock (AlGlobalLock)
                            {
                                AL.Source(SoundSourceId, ALSourcef.ReferenceDistance, ReferenceDistance);
                            }
                        }
                        break;
                    }
                case (int)EnumRadioPacket.UpdateMaxDistancePacket:
                    {
                        MaxDistance = BitConverter.ToInt32(data);
                        // Same clamp the server applies, needed here because the server broadcasts
                        // only MaxDistance and not the adjusted ReferenceDistance.
                        if (ReferenceDistance > MaxDistance)
                        {
                            ReferenceDistance = MaxDistance;
                        }
                        dialogRadio?.SetMaxDistanceText(MaxDistance);
                        dialogRadio?.SetReferenceDistance(ReferenceDistance);
                        if (SoundSourceId != -100)
                        {
                            lock (AlGlobalLock)
                            {
                                AL.Source(SoundSourceId, ALSourcef.ReferenceDistance, ReferenceDistance);
                                AL.Source(SoundSourceId, ALSourcef.MaxDistance, MaxDistance);
                            }
                        }
                        break;
                    }
                case (int)EnumRadioPacket.UpdateAutoReconnectPacket:
                    {
                        AutoReconnect = BitConverter.ToBoolean(data);
                        dialogRadio?.SetAutoReconnect(AutoReconnect);
                        // RunStreamReader reads AutoReconnect only when it starts, so a playing
                        // radio is restarted to pick up the change.
                        if (IsPlaying)
                        {
                            LoadRadio();
                        }
                        break;
                    }
            }

            base.OnReceivedServerPacket(packetid, data);
        }

        #endregion

        #region Interaction

        /// <summary>
        /// Every dialog control is refreshed from the current fields before the dialog opens, so it
        /// shows the latest synced state. The method returns false on both sides.
        /// </summary>
        public bool OnInteract(IPlayer byPlayer, BlockSelection blockSel)
        {
            if (Api.Side == EnumAppSide.Client)
            {
                dialogRadio ??= new GuiDialogRadio("GuiDialogRadio", Pos, Api as ICoreClientAPI);

                dialogRadio.ComposeDialog();
                dialogRadio.SetVolume(Volume);
                dialogRadio.SetForceStereo(ForceStereo);
                dialogRadio.SetStationUrl(StationUrl);
                dialogRadio.SetRolloffFactor(RolloffFactor);
                dialogRadio.SetReferenceDistance(ReferenceDistance);
                dialogRadio.SetMaxDistanceText(MaxDistance);
                dialogRadio.SetAutoReconnect(AutoReconnect);
                dialogRadio.SetServerStatus(IsPlaying);
                UpdateClientStatus();
                dialogRadio.TryOpen();
            }

            return false;
        }

        #endregion

        #region Block Events

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();

            // Closing the dialog and unloading playback keep the dialog, source and streaming task
            // from outliving the loaded block.
            dialogRadio?.TryClose();

            if (Api.Side is EnumAppSide.Client)
            {
                UnloadRadio();
            }
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();

            if (Api.Side is EnumAppSide.Client)
            {
                UnloadRadio();
            }
        }

        #endregion

        #region Radio Control

        /// <summary>
        /// Generates a fresh source and overwrites SoundSourceId with its id. LoadRadio calls
        /// UnloadRadio first so the earlier source is released before this runs.
        /// </summary>
        public void CreateSource()
        {
            lock (AlGlobalLock)
            {
                SoundSourceId = AL.GenSource();

                // MinGain 0 and MaxGain 0.99 bound whatever gain SetVolumePlayerRelative later
                // sets.
                AL.Source(SoundSourceId, ALSourcef.RolloffFactor, RolloffFactor / 100.0f);
                AL.Source(SoundSourceId, ALSourcef.MinGain, 0.0f);
                AL.Source(SoundSourceId, ALSourcef.MaxGain, 0.99f);
                AL.Source(SoundSourceId, ALSourcef.ReferenceDistance, ReferenceDistance);
                AL.Source(SoundSourceId, ALSourcef.MaxDistance, MaxDistance);
            }

            // The lock is released around this call because it takes the lock itself. It sets the
            // starting gain from the player's current distance.
            SetVolumePlayerRelative();

            lock (AlGlobalLock)
            {
                AL.Source(SoundSourceId, ALSourcef.Pitch, 1);
                // The position uses the block's integer coordinates in world space, because
                // SourceRelative is false. OpenAL then attenuates by listener distance between
                // ReferenceDistance and MaxDistance.
                AL.Source(SoundSourceId, ALSource3f.Position, Pos.X, Pos.Y, Pos.Z);
                // Looping stays off because audio arrives as a stream of queued buffers.
                AL.Source(SoundSourceId, ALSourceb.Looping, false);
                AL.Source(SoundSourceId, ALSourceb.SourceRelative, false);
            }
        }

        /// <summary>
        /// Order matters here. The old task is cancelled and its source deleted before a new one is
        /// made. The new task starts only after SoundSourceId is valid, because the worker uses it
        /// at once. AutoReconnect is captured as it stands at this moment.
        /// </summary>
        public void LoadRadio()
        {
            UnloadRadio();
            CreateSource();
            StreamerTask = Task.Run(() => RunStreamReader(AutoReconnect));
        }

        public void UnloadRadio()
        {
            // Each teardown step is wrapped on its own so one failing call does not skip the rest.
            try
            {
                StreamerCTS?.Cancel();
            }
            catch { }

            try
            {
                // Gives the streaming task up to 500 ms to notice cancellation. If it has not
                // finished, teardown continues anyway. Wait rethrows a faulted task's exception,
                // which is swallowed here.
                StreamerTask?.Wait(500);
            }
            catch { }

            try
            {
                lock (AlGlobalLock)
                {
                    if (SoundSourceId != -100)
                    {
                        try
                        {
                            // Stopping marks every queued buffer as processed in OpenAL, so the
                            // next step can unqueue and delete them before the source goes away.
                            AL.SourceStop(SoundSourceId);
                        }
                        catch { }

                        try
                        {
                            AL.GetSource(SoundSourceId, ALGetSourcei.BuffersProcessed, out int processedBuffersCount);
                            if (processedBuffersCount > 0)
                            {
                                AL.DeleteBuffers(AL.SourceUnqueueBuffers(SoundSourceId, processedBuffersCount));
                            }
                        }
                        catch { }

                        try
                        {
                            AL.GetSource(SoundSourceId, ALGetSourcei.BuffersQueued, out int queuedBuffersCount);
                            if (queuedBuffersCount > 0)
                            {
                                AL.DeleteBuffers(AL.SourceUnqueueBuffers(SoundSourceId, queuedBuffersCount));
                            }
                        }
                        catch { }

                        try
                        {
                            AL.DeleteSource(SoundSourceId);
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                // Runs even when the locked block throws, so the -100 sentinel is restored on
                // every path.
                SoundSourceId = -100;
            }
        }

        #endregion

        #region Streaming

        /// <summary>
        /// Builds a fresh instance of every registered decoder type, highest Priority first. It
        /// returns the first one whose CheckFormat accepts the URL and whose Init succeeds, and the
        /// other instances are disposed. An exception from one decoder just moves on to the next.
        /// </summary>
        private static bool TryGetDecoder(string url, out IDecoder decoder)
        {
            decoder = null;
            var decoders = IDecoder.Decoders
                .Select(x => (IDecoder)Activator.CreateInstance(x))
                .Where(x => x != null)
                .OrderByDescending(x => x.Priority)
                .ToArray();

            var urlLower = url.ToLower();
            // Only used to decide whether the Content-Type pass below runs.
            var urlExtension = GetUrlExtension(urlLower);

            // Step 1: Try decoders in priority order by their format check
            foreach (var testDecoder in decoders)
            {
                try
                {
                    if (testDecoder.CheckFormat(url) && testDecoder.Init(url))
                    {
                        // Dispose unused decoders
                        decoders.Where(x => x != testDecoder).ToList().ForEach(x => x.Dispose());
                        decoder = testDecoder;
                        return true;
                    }
                    testDecoder.Dispose();
                }
                catch (Exception)
                {
                }
            }

            // Step 2: If the URL has no extension, try Content-Type
            if (string.IsNullOrEmpty(urlExtension))
            {
                // Matching below is on the lowered Content-Type string returned for the URL.
                var contentType = HttpStreamReader.GetContentType(url).ToLower();
                decoders = IDecoder.Decoders
                    .Select(x => (IDecoder)Activator.CreateInstance(x))
                    .Where(x => x != null)
                    .OrderByDescending(x => x.Priority)
                    .ToArray();

                foreach (var testDecoder in decoders)
                {
                    try
                    {
                        if (ContentTypeMatches(contentType, testDecoder) && testDecoder.Init(url))
                        {
                            decoders.Where(x => x != testDecoder).ToList().ForEach(x => x.Dispose());
                            decoder = testDecoder;
                            return true;
                        }
                        testDecoder.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches on substrings of the decoder's Name, not its type. A decoder whose name contains
        /// "mp3" accepts "audio/mpeg; charset=x". The checks run in this order, so a name
        /// containing both "aac" and "mp3" is treated as AAC. Default or fallback decoders accept
        /// any audio type.
        /// </summary>
        private static bool ContentTypeMatches(string contentType, IDecoder decoder)
        {
            var decoderName = decoder.Name.ToLower();

            if (decoderName.Contains("aac"))
            {
                return contentType.Contains("audio/aac") || contentType.Contains("audio/aacp") ||
                       contentType.Contains("audio/m4a") || contentType.Contains("audio/mp4");
            }
            if (decoderName.Contains("mp3"))
            {
                return contentType.Contains("audio/mpeg") || contentType.Contains("audio/mp3");
            }
            if (decoderName.Contains("youtube"))
            {
                return contentType.Contains("video") || contentType.Contains("audio");
            }
            if (decoder.IsDefault || decoderName.Contains("default") || decoderName.Contains("fallback"))
            {
                return contentType.Contains("audio");
            }

            return false;
        }

        private static string GetUrlExtension(string urlLower)
        {
            var dotIndex = urlLower.LastIndexOf('.');
            var slashIndex = urlLower.LastIndexOf('/');

            if (dotIndex > slashIndex && dotIndex >= 0)
            {
                return urlLower.Substring(dotIndex + 1).Split('?')[0];
            }

            return string.Empty;
        }

        /// <summary>
        /// The background entry point. With reconnect it loops: find a decoder, stream until the
        /// end or an error, dispose, pause 500 ms, and repeat until cancelled. Without reconnect it
        /// makes one attempt. Any failed attempt sets withException, and the final throw faults the
        /// task for UpdateClientStatus to report.
        /// </summary>
        private async Task RunStreamReader(bool withReconnect)
        {
            // A new token source is made for every run, and UnloadRadio cancels through this
            // field.
            StreamerCTS = new CancellationTokenSource();
            var ct = StreamerCTS.Token;
            var withException = false;
            IDecoder decoder = null;

            if (withReconnect)
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // Try with retries
                        var retryCount = 0;
                        // Up to three decoder lookups, with a backoff of 500 * 2^(retryCount - 1)
                        // ms. That is 500 ms after the first failure and 1000 ms after the second,
                        // with no wait after the third.
                        while (retryCount < 3 && !ct.IsCancellationRequested && !TryGetDecoder(StationUrl, out decoder))
                        {
                            retryCount++;
                            if (retryCount < 3)
                            {
                                var delayMs = (int)(500 * Math.Pow(2, retryCount - 1));
                                await Task.Delay(delayMs, ct);
                            }
                        }

                        // The decoder stays null when every lookup failed, and the exception is
                        // sorted into its own message below.
                        if (decoder == null)
                        {
                            throw new DecoderNotFoundException(StationUrl);
                        }

                        await StreamReaderWorker(decoder, ct);
                    }
                    catch (TaskCanceledException)
                    {
                        // Cancellation raised by an awaited delay ends the reconnect loop.
                        break;
                    }
                    catch (DecoderNotFoundException dnfe)
                    {
                        withException = true;
                        if (VSRadioMod.Config.ShowExceptions)
                        {
                            var errorMsg = $"[Decoder] No suitable decoder found for: {dnfe.Url}";
                            ExceptionsToPrint.Add(errorMsg);
                            Debug.WriteLine(errorMsg);
                        }
                    }
                    catch (Exception ex)
                    {
                        withException = true;
                        // With auto-reconnect, general stream errors reach chat only when a second
                        // setting allows it, since they can repeat every cycle. Decoder-not-found
                        // messages still depend on ShowExceptions alone.
                        if (VSRadioMod.Config.ShowExceptions && VSRadioMod.Config.ShowExceptionsWithAutoReconnect)
                        {
                            var errorMsg = $"[Decoder] {ex.GetType().Name}: {ex.Message}";
                            ExceptionsToPrint.Add(errorMsg);
                            Debug.WriteLine(errorMsg + "\n" + ex.StackTrace);
                        }
                    }
                    finally
                    {
                        // Disposed after every attempt so the next cycle starts with a newly
                        // chosen decoder.
                        decoder?.Dispose();
                        decoder = null;
                    }

                    if (!ct.IsCancellationRequested)
                    {
                        // Pause before reconnecting. This await sits outside the try, so a cancel
                        // here ends the task as cancelled without reaching the final error check.
                        await Task.Delay(500, ct);
                    }
                }
            }
            else
            {
                try
                {
                    // Try with retries
                    var retryCount = 0;
                    while (retryCount < 3 && !ct.IsCancellationRequested && !TryGetDecoder(StationUrl, out decoder))
                    {
                        retryCount++;
                        if (retryCount < 3)
                        {
                            var delayMs = (int)(500 * Math.Pow(2, retryCount - 1));
                            await Task.Delay(delayMs, ct);
                        }
                    }

                    if (decoder == null)
                    {
                        throw new DecoderNotFoundException(StationUrl);
                    }

                    await StreamReaderWorker(decoder, ct);
                }
                catch (TaskCanceledException)
                {
                }
                catch (DecoderNotFoundException dnfe)
                {
                    withException = true;
                    if (VSRadioMod.Config.ShowExceptions)
                    {
                        var errorMsg = $"[Decoder] No suitable decoder found for: {dnfe.Url}";
                        ExceptionsToPrint.Add(errorMsg);
                        Debug.WriteLine(errorMsg);
                    }
                }
                catch (Exception ex)
                {
                    withException = true;
                    if (VSRadioMod.Config.ShowExceptions)
                    {
                        var errorMsg = $"[Decoder] {ex.GetType().Name}: {ex.Message}";
                        ExceptionsToPrint.Add(errorMsg);
                        Debug.WriteLine(errorMsg + "\n" + ex.StackTrace);
                    }
                }
                finally
                {
                    decoder?.Dispose();
                }
            }

            if (withException)
            {
                // Faults the task, so UpdateClientStatus reports streaming as unavailable while
                // IsPlaying is true.
                throw new Exception("Stream reader encountered errors");
            }
        }

        /// <summary>
        /// The producer loop. It reclaims played buffers, throttles at 192 queued, decodes a frame,
        /// converts its channels to the target layout, queues it and starts playback when the
        /// source is not playing. It leaves on cancel or stream end, then waits for the queued tail
        /// to finish.
        /// </summary>
        private async Task StreamReaderWorker(IDecoder decoder, CancellationToken ct)
        {
            // The starting target format comes from ForceStereo. ForceStereo is read again for
            // every frame, so a toggle mid-stream is caught by the comparison below.
            var lastBufferFormat = ForceStereo ? ALFormat.Stereo16 : ALFormat.Mono16;

            while (!ct.IsCancellationRequested && !decoder.StreamEnded)
            {
                lock (AlGlobalLock)
                {
                    // Buffers the source has finished playing are unqueued and deleted so their
                    // memory is returned.
                    AL.GetSource(SoundSourceId, ALGetSourcei.BuffersProcessed, out var processedBuffersCount);
                    if (processedBuffersCount > 0)
                    {
                        AL.DeleteBuffers(AL.SourceUnqueueBuffers(SoundSourceId, processedBuffersCount));
                    }
                }

                int queuedBuffersCount;
                lock (AlGlobalLock)
                {
                    AL.GetSource(SoundSourceId, ALGetSourcei.BuffersQueued, out queuedBuffersCount);
                }
                // 192 queued buffers is the backlog cap. The loop polls every 250 ms until
                // playback frees some.
                if (queuedBuffersCount >= 192)
                {
                    await Task.Delay(250, ct);
                    continue;
                }

                var frame = decoder.ReadFrame();
                int bufferId;

                lock (AlGlobalLock)
                {
                    bufferId = AL.GenBuffer();
                }

                ALFormat bufferFormat;
                byte[] audioData;

                // Output is stereo only when forced; otherwise stereo input is averaged down to
                // mono. OpenAL positions only mono buffers in 3D, so this keeps the distance
                // effect.
                if (ForceStereo)
                {
                    bufferFormat = ALFormat.Stereo16;
                    audioData = decoder.WaveFormat.Channels == 1 ? ConvertMonoToStereo(frame) : frame;
                }
                else if (decoder.WaveFormat.Channels == 2)
                {
                    bufferFormat = ALFormat.Mono16;
                    audioData = ConvertStereoToMono(frame, frame.Length);
                }
                else
                {
                    bufferFormat = ALFormat.Mono16;
                    audioData = frame;
                }

                // When the target format changes, the source is rebuilt so mono and stereo buffers
                // never share one queue.
                if (lastBufferFormat != bufferFormat)
                {
                    lock (AlGlobalLock)
                    {
                        AL.SourceStop(SoundSourceId);
                    }
                    CreateSource();
                    lastBufferFormat = bufferFormat;
                }

                int sourceState;
                lock (AlGlobalLock)
                {
                    // The buffer is played at the decoder's sample rate, and the format marks the
                    // data as 16-bit PCM.
                    AL.BufferData(bufferId, bufferFormat, audioData, decoder.WaveFormat.SampleRate);
                    AL.SourceQueueBuffer(SoundSourceId, bufferId);
                    AL.GetSource(SoundSourceId, ALGetSourcei.SourceState, out sourceState);
                }

                // Starts playback after the first buffer and again after an underrun, because
                // OpenAL stops a source once it runs out of queued buffers.
                if ((ALSourceState)sourceState != ALSourceState.Playing)
                {
                    lock (AlGlobalLock)
                    {
                        AL.SourcePlay(SoundSourceId);
                    }
                }
            }

            // Only on a natural end of stream, not on cancel, does it wait for queued audio to
            // finish playing before returning.
            if (decoder.StreamEnded)
            {
                await WaitSourceComplete(ct);
            }
        }

        /// <summary>
        /// Polls the source state once per second until it is no longer playing or cancellation is
        /// requested. The state is read before the delay, so returning can lag the real end by up
        /// to a second. A cancel during the delay throws into RunStreamReader's handlers.
        /// </summary>
        private async Task WaitSourceComplete(CancellationToken ct)
        {
            bool stillPlaying;
            do
            {
                int sourceState;
                lock (AlGlobalLock)
                {
                    AL.GetSource(SoundSourceId, ALGetSourcei.SourceState, out sourceState);
                }
                await Task.Delay(1000, ct);
                stillPlaying = (ALSourceState)sourceState == ALSourceState.Playing && !ct.IsCancellationRequested;
            } while (stillPlaying);
        }

        /// <summary>
        /// Duplicates each 16-bit sample into the left and right channels, so bytes [a,b] become
        /// [a,b,a,b]. The output length is half the input rounded down, times 4, so a trailing odd
        /// byte is dropped: 6 bytes give 12, and 7 bytes also give 12.
        /// </summary>
        public static byte[] ConvertMonoToStereo(byte[] monoBytes)
        {
            var stereoBytes = new byte[monoBytes.Length / 2 * 4];
            for (int i = 0; i + 1 < monoBytes.Length; i += 2)
            {
                stereoBytes[2 * i] = stereoBytes[2 * i + 2] = monoBytes[i];
                stereoBytes[2 * i + 1] = stereoBytes[2 * i + 3] = monoBytes[i + 1];
            }
            return stereoBytes;
        }

        public static byte[] ConvertStereoToMono(byte[] stereoBytes, int len)
        {
            // Input shorter than one 4-byte stereo frame, or not a whole number of frames, is
            // returned unchanged.
            if (len < 4 || len % 4 != 0)
            {
                return stereoBytes;
            }

            var monoBytes = new byte[len / 2];
            for (int i = 0, j = 0; i < len; i += 4)
            {
                if (i + 3 >= len)
                {
                    break;
                }

                var left = BitConverter.ToInt16(stereoBytes, i);
                var right = BitConverter.ToInt16(stereoBytes, i + 2);
                // The sum is computed as int so it cannot overflow before halving. The average of
                // two shorts always fits back into a short. For example, left 1000 and right -200
                // give 400.
                var mono = BitConverter.GetBytes((short)((left + right) / 2));

                monoBytes[j++] = mono[0];
                monoBytes[j++] = mono[1];
            }
            return monoBytes;
        }

        #endregion
    }
}
