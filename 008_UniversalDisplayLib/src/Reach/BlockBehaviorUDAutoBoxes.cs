/*
 * Reads each pane's fallback open and close animation names from the behavior's JSON during
 * Initialize, then serves them by pane number through FallbackFor.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace UniversalDisplayLib.Reach;

/// <summary>
/// Behavior of UDAutoBoxes: keeps each pane's fallback open/close animations,
/// keyed by pane number.
/// </summary>
public class BlockBehaviorUDAutoBoxes : BlockBehavior
{
    private readonly Dictionary<int, (string open, string close)> fallbacks = new();

    public BlockBehaviorUDAutoBoxes(Block block) : base(block) { }

    public override void Initialize(JsonObject properties)
    {
        base.Initialize(properties);
        foreach (var pane in properties?["panes"]?.AsArray() ?? Array.Empty<JsonObject>())
        {
            string openAnim = pane["fallback"]["animOpen"].AsString(null);
            // Panes with no open animation get no entry, even if they name a close one.
            if (string.IsNullOrEmpty(openAnim)) continue;
            // A pane without a number is stored under -1, and a repeated number keeps the last
            // pane; the close name may be null.
            fallbacks[pane["pane"].AsInt(-1)] =
                (openAnim, pane["fallback"]["animClose"].AsString(null));
        }
    }

    /// <summary>
    /// Null means no fallback was stored for that pane.
    /// </summary>
    public (string open, string close)? FallbackFor(int pane) =>
        fallbacks.TryGetValue(pane, out var anims) ? anims : null;
}
