/*
 * Holds at most one preview result and decides which incoming results replace it. A result matches
 * when both node ids equal those of the held one.
 */
using Vintagestory.API.MathTools;

namespace GondolaCableCar {
    internal sealed class PinnedCablePreview {
        internal CablePreviewResultMessage Current { get; private set; }

        internal bool Matches(CablePreviewResultMessage message) {
            return Current != null
                && Current.FirstNodeId == message.FirstNodeId
                && Current.SecondNodeId == message.SecondNodeId;
        }

        /// <summary>
        /// Status 2 removes the pin only if it is for the same node pair; otherwise it is ignored.
        /// </summary>
        internal void Accept(CablePreviewResultMessage message) {
            if (message.Status == 2) {
                if (Matches(message)) {
                    Clear();
                }
                return;
            }
            // A zero request id may pin any node pair; a nonzero one only refreshes the pair
            // already pinned.
            if (message.RequestId == 0 || Matches(message)) {
                Current = message;
            }
        }

        /// <summary>
        /// Status 1 with scanning finished and no obstacles is not enough: the caller must also
        /// report nothing dirty and no request in flight.
        /// </summary>
        internal bool IsReady(bool dirty, bool inFlight) {
            return Current?.Status == 1
                && !Current.HasMoreScanWork
                && Current.Obstacles.Count == 0
                && !dirty
                && !inFlight;
        }

        internal void Clear() {
            Current = null;
        }
    }
}
