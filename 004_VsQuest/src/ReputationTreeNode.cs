/*
 * Holds the data for one reputation tree node: its identifier, display text, icon references,
 * position and status.
 */
namespace VsQuest
{
    public class ReputationTreeNode
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string RequirementText { get; set; }
        public string IconItemCode { get; set; }
        public string CustomIconKey { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public ReputationNodeStatus Status { get; set; }
    }
}
