/*
 * Tracks on the client which pet species and skin pairs are waiting to be revealed, keyed as
 * species:skin. Pending keys come from server state through SyncFromState or from MarkPending.
 * MarkSeen clears a key and reports it to the server, while seenLocally remembers it so that a
 * sync arriving before the server catches up does not bring it back. Every set access happens
 * under one lock, and the GUI notification runs outside it.
 */
using System;
using System.Collections.Generic;
using zenvonix.Modules.Pets.Data;

namespace zenvonix.Modules.Pets.Gui
{
    public static class PetRevealStore
    {
        private static readonly HashSet<string> pending = new HashSet<string>();
        private static readonly HashSet<string> seenLocally = new HashSet<string>();
        private static readonly object mutex = new object();

        private static string Key(string species, string skin) => species + ":" + skin;

        public static int Count
        {
            get { lock (mutex) { return pending.Count; } }
        }

        public static void MarkPending(string species, string skin)
        {
            if (string.IsNullOrEmpty(species) || string.IsNullOrEmpty(skin)) return;
            lock (mutex)
            {
                // A fresh reveal overrides an earlier local sighting of the same pair.
                seenLocally.Remove(Key(species, skin));
                pending.Add(Key(species, skin));
            }
            PetsTabDrawing.OnPetStateChanged();
        }

        public static void MarkSeen(string species, string skin)
        {
            bool had;
            lock (mutex)
            {
                had = pending.Remove(Key(species, skin));
                seenLocally.Add(Key(species, skin));
            }
            // Reports only when a pending key was actually removed, so repeated calls send once.
            if (had) zenvonix.Modules.Pets.Network.PetNetwork.ClientInstance?.SendRevealSeen(species, skin);
            PetsTabDrawing.OnPetStateChanged();
        }

        public static void SyncFromState(PetPlayerState state)
        {
            lock (mutex)
            {
                pending.Clear();
                var serverKeys = new HashSet<string>();
                foreach (var kv in state.Pets)
                {
                    if (kv.Value.PendingSkins == null) continue;
                    foreach (var skin in kv.Value.PendingSkins)
                    {
                        string k = Key(kv.Key, skin);
                        serverKeys.Add(k);
                        if (!seenLocally.Contains(k)) pending.Add(k);
                    }
                }
                // Forgets local sightings the server no longer lists, so a later reveal of the
                // same pair shows again.
                seenLocally.RemoveWhere(k => !serverKeys.Contains(k));
            }
        }

        public static bool IsPending(string species, string skin)
        {
            lock (mutex) { return pending.Contains(Key(species, skin)); }
        }

        public static string PendingFor(string species)
        {
            lock (mutex)
            {
                string prefix = species + ":";
                // Returns the skin of any one pending key for the species, since HashSet order is
                // unspecified; null means there is none.
                foreach (var k in pending)
                    if (k.StartsWith(prefix, StringComparison.Ordinal))
                        return k.Substring(prefix.Length);
            }
            return null;
        }
    }
}
