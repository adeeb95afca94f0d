// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorNameTag: an entity's name tag, kept in its watched attributes.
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
    /// <summary>
    /// Keeps the name and the players it is revealed to in the watched "nametag" tree; unlike the
    /// game, this stub reads none of the behaviour's JSON attributes.
    /// </summary>
    public class EntityBehaviorNameTag : EntityBehavior
    {
        public EntityBehaviorNameTag(Entity entity) : base(entity) { }
        public override string PropertyName() => "nametag";
        public string DisplayName { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get => entity.WatchedAttributes.GetTreeAttribute("nametag")?.GetString("name"); }
        public void SetName(string playername)
        {
            var tree = entity.WatchedAttributes.GetOrAddTreeAttribute("nametag");
            tree.SetString("name", playername);
            entity.WatchedAttributes.MarkPathDirty("nametag");
        }
        /// <summary>Shows the name to that player from now on (kept in the name tag's "revealedFor" list).</summary>
        public void SetNameRevealedFor(string playeruid)
        {
            if (playeruid == null || IsNameRevealedFor(playeruid)) return;
            var tree = entity.WatchedAttributes.GetOrAddTreeAttribute("nametag");
            var list = (tree["revealedFor"] as StringArrayAttribute)?.value ?? Array.Empty<string>();
            tree["revealedFor"] = new StringArrayAttribute(list.Append(playeruid).ToArray());
            entity.WatchedAttributes.MarkPathDirty("nametag");
        }
        public bool IsNameRevealedFor(string playeruid)
            => ((entity.WatchedAttributes.GetTreeAttribute("nametag")?["revealedFor"] as StringArrayAttribute)?.value ?? Array.Empty<string>()).Contains(playeruid);
    }
}
