// Stand-in of the maker's type ArcanumLib.PlayerTransfer.PlayerTransferContext: one account merge (from → to) handed to each registered handler, which notes what it moved.
using System.Collections.Generic;

namespace ArcanumLib.PlayerTransfer
{
    public class PlayerTransferContext
    {
        public string FromUid { get; set; }
        public string FromName { get; set; }
        public string ToUid { get; set; }
        public string ToName { get; set; }
        public List<string> Notes { get; } = new List<string>();
        /// <summary>What was moved, one line a step (the notes).</summary>
        public List<string> Report => Notes;
        /// <summary>The steps that failed.</summary>
        public List<string> Failures { get; } = new List<string>();

        public void Note(string handlerId, string text) => Notes.Add(handlerId + ": " + text);
    }
}
