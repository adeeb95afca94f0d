// Stand-in of the game's type Vintagestory.API.Common.AnimationManager: the animation manager: keeps the running animations by code.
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
    public class AnimationManager : IAnimationManager, IAnimator
    {
        readonly Dictionary<string, RunningAnimation> running = new Dictionary<string, RunningAnimation>();
        public IAnimator Animator => this;
        public IHeadController HeadController { get; set; }
        /// <summary>
        /// Any non-null code starts here. The game only starts codes found in the entity's
        /// configured animations, and returns false otherwise.
        /// </summary>
        public bool StartAnimation(string configCode)
        {
            if (configCode == null) return false;
            running[configCode] = new RunningAnimation { meta = new AnimationMetaData { Code = configCode }, Active = true };
            return true;
        }
        public bool StartAnimation(AnimationMetaData animdata)
        {
            if (animdata?.Code == null) return false;
            running[animdata.Code] = new RunningAnimation { meta = animdata, Active = true };
            return true;
        }
        public void StopAnimation(string code) { if (code != null) running.Remove(code); }
        public bool IsAnimationActive(params string[] anims) => anims.Any(a => a != null && running.ContainsKey(a));
        public RunningAnimation GetAnimationState(string anim) => anim != null && running.TryGetValue(anim, out var state) ? state : null;
    }
}
