using System;
using System.Collections.Generic;
using System.Linq;

namespace zenvonix.Modules.ClientSignature
{
    /// <summary>
    /// Pure matching logic, deliberately free of any Vintage Story or Harmony dependency so it
    /// can be exercised without a running client.
    /// </summary>
    public static class SignatureScanner
    {
        public static IReadOnlyList<string> Scan(
            IEnumerable<string> loadedModIds,
            IEnumerable<PatchedMethod> patchedMethods,
            IEnumerable<string> assemblyNames,
            SignatureSet signatures)
        {
            // Output order follows signature order: mods first, then assemblies, then Harmony
            // owners.
            var findings = new List<string>();

            var loaded = new HashSet<string>(loadedModIds, StringComparer.OrdinalIgnoreCase);
            foreach (string id in signatures.ModIds)
            {
                // The reported id uses the signature's spelling, not the loaded mod's casing.
                if (loaded.Contains(id)) findings.Add("mod:" + id);
            }

            var assemblies = new HashSet<string>(assemblyNames, StringComparer.OrdinalIgnoreCase);
            foreach (string name in signatures.Assemblies)
            {
                if (assemblies.Contains(name)) findings.Add("assembly:" + name);
            }

            // The method-level signal: for each listed Harmony owner, count the game methods it
            // patches and remember the first one seen.
            var owners = new HashSet<string>(signatures.HarmonyOwners, StringComparer.OrdinalIgnoreCase);
            var footprint = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var firstMethod = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var patched in patchedMethods)
            {
                foreach (string owner in patched.Owners)
                {
                    if (!owners.Contains(owner)) continue;

                    // Counts patched methods per owner. Because owners arrive deduplicated per
                    // method, this is a method count.
                    footprint[owner] = footprint.TryGetValue(owner, out int count) ? count + 1 : 1;
                    // TryAdd keeps the first method seen for the owner and ignores later ones.
                    firstMethod.TryAdd(owner, patched.Name);
                }
            }

            foreach (string owner in signatures.HarmonyOwners)
            {
                // Owners that patch nothing produce no finding.
                if (!footprint.TryGetValue(owner, out int count)) continue;

                // Example: an owner with patches on three methods gives
                // "harmony:com.sampledev.modmenu x3 on SomeType.SomeMethod".
                findings.Add($"harmony:{owner} x{count} on {firstMethod[owner]}");
            }

            return findings;
        }
    }
}
