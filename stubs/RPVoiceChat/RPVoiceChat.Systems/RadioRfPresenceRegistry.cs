// Stand-in of the mod RP Voice Chat's type RPVoiceChat.Systems.RadioRfPresenceRegistry: the receivers placed on the server, for the radio network to play to.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RPVoiceChat.GameContent.BlockEntity;

namespace RPVoiceChat.Systems
{
    public static class RadioRfPresenceRegistry
    {
        static readonly List<BlockEntityRadioReceiver> receivers = new List<BlockEntityRadioReceiver>();

        public static void Register(BlockEntityRadioReceiver receiver) { lock (receivers) if (!receivers.Contains(receiver)) receivers.Add(receiver); }

        public static void Unregister(BlockEntityRadioReceiver receiver) { lock (receivers) receivers.Remove(receiver); }

        /// <summary>Every placed receiver that is switched on, with its position, frequency and range.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<RadioRfReceiverPresence> GetReceivers()
        {
            lock (receivers) return receivers.Where(r => r.IsEnabled).Select(r => r.Presence()).ToList();
        }
    }
}
