// Stand-in of the game's type Vintagestory.API.Common.LandClaim: a claimed area.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    public class LandClaim
    {
        public List<Cuboidi> Areas = new List<Cuboidi>();
        public string OwnedByPlayerUid;
        public string LastKnownOwnerName;
        public string Description;
        public int ProtectionLevel;
        public Dictionary<string, EnumBlockAccessFlags> PermittedPlayerUids = new Dictionary<string, EnumBlockAccessFlags>();
        public Dictionary<string, string> PermittedPlayerLastKnownPlayerName = new Dictionary<string, string>();
        public bool AllowUseEveryone;
        public bool AllowTraverseEveryone;
        public long OwnedByEntityId;
        public int OwnedByPlayerGroupUid;
        public Dictionary<int, EnumBlockAccessFlags> PermittedPlayerGroupIds = new Dictionary<int, EnumBlockAccessFlags>();
        public int SizeXZ => Areas.Sum(a => a.SizeX * a.SizeZ);
        public int SizeXYZ => Areas.Sum(a => a.SizeXYZ);
        public BlockPos Center
        {
            get
            {
                if (Areas.Count == 0) return new BlockPos(0, 0, 0);
                int x1 = Areas.Min(a => a.MinX), y1 = Areas.Min(a => a.MinY), z1 = Areas.Min(a => a.MinZ);
                int x2 = Areas.Max(a => a.MaxX), y2 = Areas.Max(a => a.MaxY), z2 = Areas.Max(a => a.MaxZ);
                return new BlockPos((x1 + x2) / 2, (y1 + y2) / 2, (z1 + z2) / 2);
            }
        }
        public bool Intersects2d(HorRectanglei rec) => Areas.Any(a => a.MaxX > rec.MinX && a.MinX < rec.MaxX && a.MaxZ > rec.MinZ && a.MinZ < rec.MaxZ);
        public static LandClaim CreateClaim(IPlayer player, int protectionLevel) => new LandClaim
        {
            OwnedByPlayerUid = player.PlayerUID, LastKnownOwnerName = "Player " + player.PlayerName, ProtectionLevel = protectionLevel,
        };
        public LandClaim Clone() => new LandClaim
        {
            Areas = Areas.Select(a => a.Clone()).ToList(), OwnedByPlayerUid = OwnedByPlayerUid, LastKnownOwnerName = LastKnownOwnerName,
            Description = Description, ProtectionLevel = ProtectionLevel, OwnedByEntityId = OwnedByEntityId, OwnedByPlayerGroupUid = OwnedByPlayerGroupUid,
            PermittedPlayerUids = new Dictionary<string, EnumBlockAccessFlags>(PermittedPlayerUids),
            PermittedPlayerLastKnownPlayerName = new Dictionary<string, string>(PermittedPlayerLastKnownPlayerName),
            PermittedPlayerGroupIds = new Dictionary<int, EnumBlockAccessFlags>(PermittedPlayerGroupIds),
            AllowUseEveryone = AllowUseEveryone, AllowTraverseEveryone = AllowTraverseEveryone,
        };
        /// <summary>Whether the player may do what the flags ask on this claim, and why.</summary>
        public EnumPlayerAccessResult TestPlayerAccess(IPlayer player, EnumBlockAccessFlags claimFlag)
        {
            // The checks run in this order and never read AllowUseEveryone, AllowTraverseEveryone
            // or OwnedByPlayerGroupUid, so this stub denies access to a claim that is open to
            // everyone or owned by a group, where the game's check would grant it.
            if (player.PlayerUID == OwnedByPlayerUid) return EnumPlayerAccessResult.OkOwner;
            if (PermittedPlayerUids.TryGetValue(player.PlayerUID, out var f) && (f & claimFlag) != 0) return EnumPlayerAccessResult.OkGrantedPlayer;
            if (player.Groups != null && player.Groups.Any(g => PermittedPlayerGroupIds.TryGetValue(g.GroupUid, out var gf) && (gf & claimFlag) != 0)) return EnumPlayerAccessResult.OkGrantedGroup;
            if (player.Role != null && player.Role.PrivilegeLevel > ProtectionLevel && player.HasPrivilege(Privilege.commandplayer)) return EnumPlayerAccessResult.OkPrivilege;
            return EnumPlayerAccessResult.Denied;
        }
        public bool PositionInside(BlockPos pos) => Areas.Any(a => a.Contains(pos));
        public bool PositionInside(Vec3d pos) => Areas.Any(a => a.Contains(pos.AsBlockPos));
    }
}
