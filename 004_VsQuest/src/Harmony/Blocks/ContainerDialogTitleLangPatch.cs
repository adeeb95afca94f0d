using System.IO;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace VsQuest.Harmony.Blocks
{
    /// <summary>
    /// Vanilla BlockEntityOpenableContainer.OnReceivedServerPacket(5000) reads
    /// [canTake:string][dialogTitle:string][data...]. Ashen's containers pass a translation
    /// key via dialogTitleLangCode; the client resolves that key before
    /// constructing the inventory dialog title.
    /// Prefix on the client: detect Ashen mod id from block code domain,
    /// confirm the key resolves with HasTranslation, rewrite packet bytes
    /// with the resolved string.
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityOpenableContainer), "OnReceivedServerPacket")]
    public static class ContainerDialogTitleLangPatch
    {
        /// <summary>
        /// Only the open-inventory packet is rewritten. All other packet ids pass through
        /// untouched.
        /// </summary>
        const int OpenPacketId = 5000;

        public static void Prefix(BlockEntityOpenableContainer __instance, int packetid, ref byte[] data)
        {
            if (packetid != OpenPacketId || data == null) return;
            var tgc = __instance as BlockEntityGenericTypedContainer;
            if (tgc == null) return;

            var api = __instance.Api;
            if (api == null || api.Side != EnumAppSide.Client) return;

            string domain = __instance.Block?.Code?.Domain;
            // This applies only to blocks whose code domain starts with "cyterex". Other mods'
            // containers keep their titles.
            if (domain == null || !domain.StartsWith("cyterex")) return;

            string langCode = tgc.dialogTitleLangCode;
            // If the key has no translation, the original title stays in place.
            if (string.IsNullOrEmpty(langCode) || !Lang.HasTranslation(langCode, true, true)) return;

            // The reads must follow the server's write order exactly: canTake, then the title,
            // then the rest. A mismatch corrupts the inventory data.
            using var inStream = new MemoryStream(data);
            var reader = new BinaryReader(inStream);
            string canTake = reader.ReadString();
            reader.ReadString(); // discard original dialogTitle
            // The remaining bytes are copied unchanged, so the inventory payload after the title
            // survives.
            byte[] rest = reader.ReadBytes((int)(inStream.Length - inStream.Position));

            using var outStream = new MemoryStream();
            var writer = new BinaryWriter(outStream);
            writer.Write(canTake);
            writer.Write(Lang.Get(langCode));
            writer.Write(rest);
            // Assigning through ref makes the original handler read the rewritten bytes.
            data = outStream.ToArray();
        }
    }
}
