using System.Collections.Generic;

namespace zenvonix.Modules.ClientSignature
{
    /// <summary>
    /// Identifiers that mark a cheat-capable mod: the mod-ids it loads as, the
    /// Harmony owners it installs, and the assembly names it ships.
    ///
    /// These are exact identifiers, not substrings, compared case-insensitively.
    /// </summary>
    public static class Signatures
    {
        public static readonly SignatureSet Known = new SignatureSet(
            ModIds:
            [
                "modmenu",
                "blocksoverlay",
            ],

            HarmonyOwners:
            [
                "com.sampledev.modmenu",
            ],

            Assemblies:
            [
                "ModMenu",
                "BlockOverlay",
            ]);
    }

    public sealed record SignatureSet(
        IReadOnlyList<string> ModIds,
        IReadOnlyList<string> HarmonyOwners,
        IReadOnlyList<string> Assemblies);
}
