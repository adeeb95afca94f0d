/*
 * Seven separate dialogue flags, each true by default, so a partial config leaves any flag it
 * omits switched on.
 */
using VsQuest;

namespace VsQuest
{
    public class DialoguePatchesCoreConfig
    {
        /// <summary>
        /// Each property is independent; turning one off does not change the others.
        /// </summary>
        public bool DlgTalkComponentColor { get; set; } = true;
        public bool DialogueComponentIsConditionMet { get; set; } = true;
        public bool GuiDialogueDialogCompose { get; set; } = true;
        public bool GuiDialogueDialogUpdateScrollbar { get; set; } = true;
        public bool VariablesModSystemOnDialogueData { get; set; } = true;
        public bool DialoguePlayerVariablesBridge { get; set; } = true;
        public bool DlgTalkComponentPatch { get; set; } = true;
    }
}
