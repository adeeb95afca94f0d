using System;
using System.Linq;

namespace VsQuest.Systems.Shop
{
  public partial class CaseOpenAnimationGui
  {
    /// <summary>Cards that roll past before the result: more for higher tiers, so longer rolls stay readable.</summary>
    private int CardsBeforeResult => 30 + Math.Max(0, message.CaseTier - 1) * 8;

    /// <summary>
    /// Fills the reel with random pool codes, puts the result card at <see cref="resultIndex"/>
    /// with three cards after it, and sets the scroll that stops it under the centre marker
    /// (the carousel shows sequence[floor(scroll) + 2] there).
    /// </summary>
    private void BuildSequence()
    {
      var pool = (message.PoolItemCodes ?? message.PoolItemIds ?? Array.Empty<string>())
          .Where(c => !string.IsNullOrWhiteSpace(c)).ToArray();
      string result = message.ResultItemCode ?? message.ResultItemId ?? "";
      if (pool.Length == 0) pool = new[] { result };

      var rand = new Random();
      resultIndex = CardsBeforeResult;
      sequence = new string[resultIndex + 4];
      for (int i = 0; i < sequence.Length; i++) sequence[i] = pool[rand.Next(pool.Length)];
      sequence[resultIndex] = result;
      totalScroll = resultIndex - 2;
      scrollOffset = 0;
    }
  }
}
