using ArcanumLib.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Supports effects that drive their own channel, such as the guided missile, which keeps
    /// steering toward the crosshair for as long as the player holds the button.
    /// </summary>
    public static class ChannelState
    {
        private const string TokenKey = "brinevan:channeltoken";
        private const string HeldKey = "brinevan:channelheld";

        /// <summary>The channel token of the player's current repetition, or 0 for none.</summary>
        public static long Current(EntityPlayer p)
        {
            // With no attribute stored, the token reads as 0.
            return p?.Attributes?.GetLong(TokenKey) ?? 0L;
        }

        /// <summary>True while the ability that opened this token is still channeling.</summary>
        public static bool IsHeld(EntityPlayer p, long token)
        {
            // Both the held flag and a matching token are required, so missiles from an older
            // repetition stop steering once a newer one starts.
            return p?.Attributes != null
                && p.Attributes.GetBool(HeldKey, false)
                && p.Attributes.GetLong(TokenKey) == token;
        }

        /// <summary>Opens a new repetition token; used by the channel loop before firing.</summary>
        public static void Start(EntityPlayer p)
        {
            if (p?.Attributes == null) return;
            // Incrementing rather than resetting the token makes each repetition distinct from
            // every earlier one on this player.
            p.Attributes.SetLong(TokenKey, p.Attributes.GetLong(TokenKey, 0L) + 1L);
            p.Attributes.SetBool(HeldKey, true);
        }

        /// <summary>Releases the button: the missile stops steering and homes in instead.</summary>
        public static void Stop(EntityPlayer p)
        {
            if (p == null) return;
            // Only the flag is cleared; the token is kept so Current still names the last
            // repetition.
            p.Attributes?.SetBool(HeldKey, false);
        }
    }
}
