using Vintagestory.API.Client;

namespace zenvonix.Modules.DiscordImages
{
    /// <summary>
    /// An image from a chat link, shown inline in the chat text. It keeps the image address; the
    /// text run stands in the line for the image (the file name in brackets).
    /// </summary>
    public class RichTextComponentImage : RichTextComponent
    {
        public string Src { get; }

        public RichTextComponentImage(ICoreClientAPI api, string src, CairoFont font)
            : base(api, "[" + FileName(src) + "]", font)
        {
            Src = src;
        }

        private static string FileName(string src)
        {
            string path = src.Split('?', '#')[0].TrimEnd('/');
            int slash = path.LastIndexOf('/');
            return slash >= 0 ? path.Substring(slash + 1) : path;
        }
    }
}
