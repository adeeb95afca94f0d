// Stand-in of the game's type Vintagestory.ServerMods.WorldEdit.ImportTool: the tool that pastes an imported schematic.
namespace Vintagestory.ServerMods.WorldEdit
{
    public class ImportTool : ToolBase
    {
        /// <summary>Places the workspace's schematic with its lowest corner at the preview position.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Commit()
        {
            var s = workspace.PreviewBlockData;
            for (int i = 0; i < s.Indices.Count; i++)
            {
                uint p = s.Indices[i];
                ba.SetBlock(ba.GetBlock(s.BlockCodes[s.BlockIds[i]]).Id, workspace.PreviewPos.AddCopy((int)(p & 1023), (int)(p >> 20 & 1023), (int)(p >> 10 & 1023)));
            }
        }
    }
}
