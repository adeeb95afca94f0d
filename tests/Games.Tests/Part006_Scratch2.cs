using System.Linq;
using GondolaCableCar;
using Xunit;
namespace Games.Tests
{
    public class Part006_Scratch2
    {
        [Fact]
        public void Stages()
        {
            string o = "";
            foreach (var p in MediumLoopConstructionProfiles.ByCode.Values)
            {
                var site = ConstructionSiteState.Create(p, "x");
                o += p.Code + " rev" + site.PlanRevision + ": " + string.Join(",", MediumLoopConstructionProfiles.For(site).Stages.Select(s => s.Code)) + "\n";
            }
            Assert.True(false, o);
        }
    }
}
