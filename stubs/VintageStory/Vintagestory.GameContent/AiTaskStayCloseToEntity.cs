// Stand-in of the game's type Vintagestory.GameContent.AiTaskStayCloseToEntity: an AI task that keeps the entity near a target entity: it walks there and, when allowed, teleports next to it when too far or stuck.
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
    public class AiTaskStayCloseToEntity : AiTaskBase
    {
        protected Entity targetEntity;
        protected float moveSpeed = 0.03f;
        protected float range = 8f;
        protected float maxDistance = 3f;
        protected bool stuck;
        protected bool allowTeleport;
        protected float teleportAfterRange = 30f;
        protected float minSeekSeconds = 3f;
        protected Vec3d initialTargetPos;
        /// <summary>Where next to the target the entity heads for.</summary>
        protected Vec3d targetOffset = new Vec3d();

        public AiTaskStayCloseToEntity(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            moveSpeed = taskConfig?["movespeed"].AsFloat(0.03f) ?? 0.03f;
            range = taskConfig?["searchRange"].AsFloat(8f) ?? 8f;
            maxDistance = taskConfig?["maxDistance"].AsFloat(3f) ?? 3f;
            allowTeleport = taskConfig?["allowTeleport"].AsBool(false) ?? false;
            teleportAfterRange = taskConfig?["teleportAfterRange"].AsFloat(30f) ?? 30f;
        }

        public override bool ShouldExecute() => targetEntity != null && targetEntity.Alive && targetEntity.Pos.SquareDistanceTo(entity.Pos) > maxDistance * maxDistance;

        public override void StartExecute()
        {
            base.StartExecute();
            stuck = false;
            initialTargetPos = targetEntity.Pos.XYZ;
            pathTraverser.NavigateTo_Async(targetEntity.Pos.XYZ, moveSpeed, maxDistance, OnGoalReached, OnStuck, OnNoPath, 1000, 1);
        }

        public override bool ContinueExecute(float dt)
        {
            if (targetEntity == null || !targetEntity.Alive) return false;
            if (allowTeleport && (stuck || targetEntity.Pos.SquareDistanceTo(entity.Pos) > teleportAfterRange * teleportAfterRange)) tryTeleport();
            return !stuck && pathTraverser.Active;
        }

        public override void FinishExecute(bool cancelled)
        {
            base.FinishExecute(cancelled);
            pathTraverser.Stop();
        }

        protected void OnGoalReached() => pathTraverser.Stop();
        protected void OnStuck() => stuck = true;
        /// <summary>No path was found (to the current target).</summary>
        protected void OnNoPath() => OnNoPath(targetEntity?.Pos.XYZ);
        public virtual void OnNoPath(Vec3d target) { }

        /// <summary>Puts the entity right next to its target.</summary>
        protected virtual void tryTeleport()
        {
            if (targetEntity == null) return;
            // Moves the entity one block off the target on X and Z without checking that the spot
            // is free. The game's task first searches around the target for a spot the entity can
            // stand on, and it does not teleport when it finds none.
            entity.TeleportToDouble(targetEntity.Pos.X + 1, targetEntity.Pos.Y, targetEntity.Pos.Z + 1);
            stuck = false;
        }
    }
}
