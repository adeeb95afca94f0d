/*
 * Journal list entry contract: visibility, page and category codes, drawing its row into a cell, a
 * search match weight and disposal.
 */
using Vintagestory.API.Client;

namespace VsQuest.Gui.Journal
{
    public interface IJournalPage
    {
        bool Visible { get; }
        string PageCode { get; }
        string CategoryCode { get; }
        void RenderListEntryTo(ICoreClientAPI capi, float dt, double x, double y, double cellWidth, double cellHeight);
        void Dispose();
        float GetTextMatchWeight(string searchText);
    }
}
