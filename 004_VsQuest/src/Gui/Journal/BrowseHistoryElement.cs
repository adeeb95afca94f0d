/*
 * Records a journal page along with a filter string and a vertical position.
 */
namespace VsQuest.Gui.Journal
{
    public class BrowseHistoryElement
    {
        public JournalPage Page;
        public string FilterContext;
        public float PosY;
    }
}
