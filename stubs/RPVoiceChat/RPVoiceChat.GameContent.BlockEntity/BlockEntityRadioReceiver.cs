// Stand-in of the mod RP Voice Chat's type RPVoiceChat.GameContent.BlockEntity.BlockEntityRadioReceiver: a radio receiver's settings (frequency, on/off, playback range and volume) and the station it hears.
using System;
using System.Runtime.CompilerServices;
using RPVoiceChat.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RPVoiceChat.GameContent.BlockEntity
{
    public class BlockEntityRadioReceiver : Vintagestory.API.Common.BlockEntity
    {
        string tunedFrequency = "100.0";
        bool isEnabled;
        int playbackRangeBlocks = 8;
        int playbackVolumePercent = 100;
        string heardStationName = "";

        public bool IsEnabled => isEnabled;
        public string TunedFrequency => tunedFrequency;
        public int PlaybackRangeBlocks => playbackRangeBlocks;
        public int PlaybackVolumePercent => playbackVolumePercent;
        public string HeardStationName => heardStationName;

        /// <summary>A placed receiver joins the server's radio network.</summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side == EnumAppSide.Server) { RadioRfPresenceRegistry.Register(this); Retune(); }
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            RadioRfPresenceRegistry.Unregister(this);
        }

        /// <summary>This receiver as the radio network sees it.</summary>
        public RadioRfReceiverPresence Presence() => new RadioRfReceiverPresence
        {
            Pos = Pos.Copy(), Dimension = Pos.dimension, TunedFrequency = tunedFrequency, PlaybackRangeBlocks = playbackRangeBlocks, IsEnabled = isEnabled
        };

        /// <summary>Tunes the receiver to the frequency.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestSetFrequency(string frequency) { tunedFrequency = frequency?.Trim() ?? ""; Retune(); }

        /// <summary>Switches the receiver on or off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestSetEnabled(bool enabled) { isEnabled = enabled; Retune(); }

        /// <summary>Sets how far, in blocks, the receiver is heard (0 to 15).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestSetPlaybackRange(int blocks) { playbackRangeBlocks = Math.Clamp(blocks, 0, 15); Retune(); }

        /// <summary>Sets the receiver's playback volume in percent (0 to 100).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestSetPlaybackVolume(int percent) { playbackVolumePercent = Math.Clamp(percent, 0, 100); Retune(); }

        /// <summary>The gain of a playback source: the volume of the receiver whose block it plays from, else full.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetPlaybackVolumeGainAtSource(ICoreClientAPI capi, Vec3d source, int dimension)
        {
            var pos = new BlockPos((int)Math.Floor(source.X), (int)Math.Floor(source.Y), (int)Math.Floor(source.Z), dimension);
            return capi?.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityRadioReceiver receiver ? receiver.playbackVolumePercent / 100f : 1f;
        }

        /// <summary>On the server, the station heard is resolved again and the change is saved and sent.</summary>
        void Retune()
        {
            if (Api?.Side != EnumAppSide.Server) return;
            heardStationName = isEnabled ? RadioStationNameResolver.Resolve(Api.World, tunedFrequency) : "";
            MarkDirty(true);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("frequency", tunedFrequency); tree.SetBool("enabled", isEnabled);
            tree.SetInt("range", playbackRangeBlocks); tree.SetInt("volume", playbackVolumePercent); tree.SetString("station", heardStationName);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            tunedFrequency = tree.GetString("frequency", "100.0"); isEnabled = tree.GetBool("enabled");
            playbackRangeBlocks = tree.GetInt("range", 8); playbackVolumePercent = tree.GetInt("volume", 100); heardStationName = tree.GetString("station", "");
        }
    }
}
