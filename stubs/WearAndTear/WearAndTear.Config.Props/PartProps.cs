// Stand-in of Wear and Tear's WearAndTear.Config.Props.PartProps: a part's definition (read from the behaviour's properties).
namespace WearAndTear.Config.Props
{
    public class PartProps
    {
        public string Code { get; set; }
        public string MaterialVariant { get; set; }
        public bool IsCritical { get; set; }
        public float AvgLifeSpanInYears { get; set; } = 1;
    }
}
