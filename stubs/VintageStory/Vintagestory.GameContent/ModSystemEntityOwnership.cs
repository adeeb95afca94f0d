// Stand-in of the game's type Vintagestory.GameContent.ModSystemEntityOwnership: which player owns which entity (tamed or summoned).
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
using Vintagestory.GameContent;

namespace Vintagestory.GameContent
{
    public class ModSystemEntityOwnership : ModSystem
    {
        /// <summary>The player becomes the entity's owner: its watched "ownedby" tree (uid, name), which the clients are sent.</summary>
        public void ClaimOwnership(Entity toEntity, EntityAgent byEntity)
        {
            if (toEntity == null || byEntity is not EntityPlayer player) return;
            var tree = new TreeAttribute();
            tree.SetString("uid", player.PlayerUID);
            tree.SetString("name", player.Player?.PlayerName);
            toEntity.WatchedAttributes["ownedby"] = tree;
            toEntity.WatchedAttributes.MarkPathDirty("ownedby");
        }
    }
}
