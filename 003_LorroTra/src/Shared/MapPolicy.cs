using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LorroTra.Shared;

/// <summary>Map visibility policy the server sends to clients.</summary>
[ProtoBuf.ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class MapPolicyPacket
{
    public bool SeesAll = false;
    public string PlayerClaims = ClaimMapRules.Everyone;
    public string VanillaClaims = ClaimMapRules.Hidden;
    public string TraderClaims = ClaimMapRules.Hidden;
    public string RuinClaims = ClaimMapRules.Hidden;
    public List<string> OverridePatterns = new();
    public List<string> OverrideModes = new();
    public int NearbyChunks = 3;

    /// <summary>Gap between claims, in chunks.</summary>
    public int Gap = 1;

    /// <summary>Whether the claims map layer is enabled.</summary>
    public bool WorldMapEnabled = true;
}

/// <summary>Decides which claims a player sees on the world map.</summary>
public static class ClaimMapRules
{
    public const string Everyone = "Everyone", NearbyOnly = "NearbyOnly", Hidden = "Hidden";

    /// <summary>
    /// Map mode of a claim. Creature-owned claims take the first override pattern that matches the
    /// creature's code, else the trader mode; ownerless claims take the ruin mode.
    /// </summary>
    public static string ModeOf(LandClaim c, MapPolicyPacket pol, IWorldAccessor world)
    {
        if (c.OwnedByEntityId != 0)
        {
            var e = world.GetEntityById(c.OwnedByEntityId);
            if (e != null)
            {
                string type = e.Code.ToString();
                // Patterns and modes pair by index; extra entries in the longer list are ignored.
                for (int i = 0; i < pol.OverridePatterns.Count && i < pol.OverrideModes.Count; i++)
                    if (Vintagestory.API.Util.WildcardUtil.Match(pol.OverridePatterns[i], type)) return pol.OverrideModes[i];
            }
            // A creature claim whose entity is not loaded falls back to the trader mode.
            return pol.TraderClaims;
        }
        if (string.IsNullOrEmpty(c.OwnedByPlayerUid)) return pol.RuinClaims;
        // Player claims not made of whole chunks use the vanilla mode.
        return ChunkMath.IsAligned(c, world.BlockAccessor.MapSizeY) ? pol.PlayerClaims : pol.VanillaClaims;
    }

    public static bool Visible(LandClaim c, MapPolicyPacket pol, IWorldAccessor world, string playerUid, bool hasStake, int pcx, int pcz)
    {
        // Staff view, own claims and claims the player has a stake in are always shown.
        if ((pol.SeesAll || c.OwnedByPlayerUid == playerUid || hasStake)) return true;
        // Modes are compared without case or padding; unknown or null modes hide the claim.
        switch ((ModeOf(c, pol, world) ?? "").Trim().ToLowerInvariant())
        {
            case "everyone": return true;
            case "nearbyonly":
                // The radius is at least Gap + 1, so claims close enough to block a new one stay
                // visible. With NearbyChunks 3 and Gap 1 it is 3 chunks, a 7x7 square around the
                // player.
                int n = Math.Max(pol.NearbyChunks, pol.Gap + 1);
                return c.Intersects2d(new HorRectanglei((pcx - n) * ChunkMath.Size, (pcz - n) * ChunkMath.Size, (pcx + n + 1) * ChunkMath.Size, (pcz + n + 1) * ChunkMath.Size));
            default: return false;
        }
    }
}
