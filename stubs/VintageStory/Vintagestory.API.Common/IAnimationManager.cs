// Stand-in of the game's type Vintagestory.API.Common.IAnimationManager: the animation player of an entity; animations are drawing, a no-op here.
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
    public interface IAnimationManager
    {
        bool StartAnimation(string configCode) => false;
        bool StartAnimation(AnimationMetaData animdata) => StartAnimation(animdata?.Code);
        void StopAnimation(string code) { }
        IAnimator Animator { get; }
        /// <summary>The controller that turns the head each frame (the client's renderer calls its OnFrame).</summary>
        IHeadController HeadController { get => null; set { } }
        bool IsAnimationActive(params string[] anims);
        RunningAnimation GetAnimationState(string anim);
    }
}
