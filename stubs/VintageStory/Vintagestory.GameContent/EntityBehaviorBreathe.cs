// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorBreathe: the breath (oxygen) of an entity under water.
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
    public class EntityBehaviorBreathe : EntityBehavior
    {
        public EntityBehaviorBreathe(Entity entity) : base(entity) { }
        public override string PropertyName() => "breathe";

        private ITreeAttribute Tree
        {
            get
            {
                var tree = entity.WatchedAttributes.GetTreeAttribute("oxygen");
                if (tree == null)
                {
                    tree = new TreeAttribute();
                    tree.SetFloat("maxoxygen", 40000f);
                    tree.SetFloat("currentoxygen", 40000f);
                    entity.WatchedAttributes["oxygen"] = tree;
                }
                return tree;
            }
        }

        public float Oxygen { get => Tree.GetFloat("currentoxygen"); set { Tree.SetFloat("currentoxygen", value); entity.WatchedAttributes.MarkPathDirty("oxygen"); } }
        public float MaxOxygen { get => Tree.GetFloat("maxoxygen"); set { Tree.SetFloat("maxoxygen", value); entity.WatchedAttributes.MarkPathDirty("oxygen"); } }
    }
}
