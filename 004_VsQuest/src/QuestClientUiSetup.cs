/*
 * Sets up the client quest UI. Initialize registers a converter for the "qhover" VTML tag, which
 * renders the tag's content as plain rich text or, when a non-blank "text" attribute is present,
 * as a hover component carrying that tip, and then builds the discovery HUD.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest
{
    public static class QuestClientUiSetup
    {
        public static VsQuestDiscoveryHud Initialize(ICoreClientAPI capi)
        {
            // Without an API nothing is registered and the caller gets no HUD.
            if (capi == null)
            {
                return null;
            }

            capi.RegisterVtmlTagConverter("qhover", (clientApi, token, fontStack, onClick) =>
            {
                if (token == null) return null;
                string body = token.ContentText;
                string tip = null;
                if (token.Attributes != null && token.Attributes.TryGetValue("text", out var t))
                {
                    tip = t;
                }
                if (string.IsNullOrWhiteSpace(tip))
                {
                    return new RichTextComponent(clientApi, body, fontStack.Peek());
                }
                return new RichTextComponentQuestHover(clientApi, body, tip, fontStack.Peek());
            });

            // If the HUD constructor throws, null is returned, but the tag converter stays
            // registered.
            try
            {
                return new VsQuestDiscoveryHud(capi);
            }
            catch
            {
                return null;
            }
        }
    }
}
