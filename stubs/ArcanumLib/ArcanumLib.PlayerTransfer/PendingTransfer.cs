// Stand-in of the maker's type ArcanumLib.PlayerTransfer.PendingTransfer: an account merge whose entity data still waits for a player to join.
using Vintagestory.API.Datastructures;

namespace ArcanumLib.PlayerTransfer
{
    public class PendingTransfer
    {
        public string FromUid { get; set; }
        public string FromName { get; set; }
        public string ToUid { get; set; }
        public string ToName { get; set; }
        /// <summary>True once the source's attributes were taken; the transfer then waits for the target.</summary>
        public bool Extracted { get; set; }
        /// <summary>The source's attributes taken, each key with whether it is fill-only (key "fillonly").</summary>
        public TreeAttribute Attributes { get; set; }
        public TreeAttribute FillOnly { get; set; }
    }
}
