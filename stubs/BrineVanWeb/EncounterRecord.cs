// Stand-in of the website backend's stored encounter result.
namespace BrineVanWeb
{
    public class EncounterRecord
    {
        public string EncounterId { get; set; }
        public string DifficultyId { get; set; }
        public string Metric { get; set; }
        public double DurationSeconds { get; set; }
        public int WaveCount { get; set; }
        public int Deaths { get; set; }
        public bool Success { get; set; }
        public string RecordedAt { get; set; }
    }
}
