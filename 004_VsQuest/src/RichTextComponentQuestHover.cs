using Vintagestory.API.Client;

namespace VsQuest
{
    /// <summary>
    /// The text of a &lt;qhover text="..."&gt; tag: drawn as plain text, with the tag's text as
    /// the tooltip shown while the mouse is over it.
    /// </summary>
    public class RichTextComponentQuestHover : RichTextComponent
    {
        public string TooltipText { get; }

        public RichTextComponentQuestHover(ICoreClientAPI api, string displayText, string tooltipText, CairoFont font) : base(api, displayText, font)
        {
            TooltipText = tooltipText ?? "";
        }
    }
}
