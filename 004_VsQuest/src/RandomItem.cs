namespace VsQuest
{
    /// <summary>One entry of a random reward pool: an item code and the amount range to give.</summary>
    public class RandomItem
    {
        public string itemCode { get; set; }
        public int minAmount { get; set; } = 1;
        public int maxAmount { get; set; } = 1;
    }
}
