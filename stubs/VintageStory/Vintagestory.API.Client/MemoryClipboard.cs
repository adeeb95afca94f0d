// Stand-in helper (no game type): the clipboard behind ICoreClientAPI.Forms, text kept in memory.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    internal sealed class MemoryClipboard : IXPlatformInterface
    {
        public static readonly MemoryClipboard Instance = new MemoryClipboard();
        string text = "";
        public void SetClipboardText(string text) => this.text = text ?? "";
        public string GetClipboardText() => text;
    }
}
