// Stand-in of the game's type Vintagestory.API.Common.ClientAnimator: the client's animator of an entity's shape.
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

namespace Vintagestory.API.Common
{
    public class ClientAnimator : AnimatorBase
    {
        /// <summary>The poses of the shape's elements, filled from the running animation's key frame elements.</summary>
        public ElementPose[] Poses = Array.Empty<ElementPose>();
        public Animation CurrentAnimation;
        public int CurrentFrame;

        public ClientAnimator(Entity entity) { entityForLogging = entity; }

        /// <summary>Poses every element of the current key frame: element i of the frame goes to pose i.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected virtual void calculateMatrices(float dt)
        {
            if (CurrentAnimation == null) return;
            var frame = CurrentAnimation.KeyFrames[CurrentFrame];
            int i = 0;
            foreach (var kv in frame.Elements)
            {
                var pose = Poses[i++];
                for (int flag = 0; flag < 3; flag++) CurrentAnimation.lerpKeyFrameElement(kv.Value, kv.Value, flag, 0, ref pose);
            }
        }

        public void OnFrame(float dt) => calculateMatrices(dt);
    }
}
