namespace VsQuest.Gui.Theme
{
    /// <summary>
    /// One reward row of the reputation panel: title, subtitle, item or custom icon, its state
    /// and the rich text of its tooltip.
    /// </summary>
    public class ReputationRewardCard
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string IconItemCode { get; set; }
        public string CustomIconKey { get; set; }
        public ReputationRewardCardStatus Status { get; set; }
        public string TooltipRichText { get; set; }
    }
}
