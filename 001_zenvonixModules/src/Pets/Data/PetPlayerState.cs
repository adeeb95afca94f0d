using System.Collections.Generic;

namespace zenvonix.Modules.Pets.Data;

/// <summary>
/// A player's pet collection, keyed by species.
/// </summary>
public class PetPlayerState
{
    public List<string> Unlocked = new List<string>();
    /// <summary>
    /// Holds a species key from Pets, or empty when no pet is active.
    /// </summary>
    public string Active = "";
    /// <summary>Per-pet skin choice: species code → variant.</summary>
    public Dictionary<string, string> Selected = new Dictionary<string, string>();
    /// <summary>Per-pet state: species code → entry.</summary>
    public Dictionary<string, PetEntry> Pets = new Dictionary<string, PetEntry>();
}

public class PetEntry
{
    /// <summary>Stored at save time with HappyTs; current value = Happiness − decayPerHour × elapsed(hours).</summary>
    public float Happiness;
    /// <summary>
    /// Hours on the same clock as the nowHours passed to PetHappiness.Current.
    /// </summary>
    public double HappyTs;
    public int Fed;
    public int Petted;
    /// <summary>
    /// Read and written as 0 when unset, so 0 also means never fed.
    /// </summary>
    public double LastFedTs;
    /// <summary>Friendship xp.</summary>
    public int Friendship;
    /// <summary>Day key the PetXpToday counter belongs to.</summary>
    public int PetXpDay;
    /// <summary>Friendship xp earned on that day.</summary>
    public int PetXpToday;
    /// <summary>Minutes spent together with the owner.</summary>
    public double MinutesTogether;

    /// <summary>Skins this pet has — null until first saved.</summary>
    public List<string> UnlockedSkins;
    /// <summary>Earned skins not yet handed over; null when none.</summary>
    public List<string> PendingSkins;
    public string Name = "";
}
