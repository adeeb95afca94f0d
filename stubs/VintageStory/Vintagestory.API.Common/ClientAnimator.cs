// Stand-in of the game's type Vintagestory.API.Common.ClientAnimator: the client's shape animator: runs the active animations and gives the joint matrices.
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
    public class ClientAnimator : AnimatorBase, IAnimator
    {
        readonly Func<double> walkSpeedSupplier;
        readonly Dictionary<string, RunningAnimation> states = new Dictionary<string, RunningAnimation>();
        public float[] Matrices = new float[16 * 35];
        public ClientAnimator(Func<double> walkSpeedSupplier, Animation[] animations, ShapeElement[] rootElements, Dictionary<int, AnimationJoint> jointsById, Action<string> onAnimationStoppedListener = null, Action<string, string> onShapeElementMissing = null)
        {
            this.walkSpeedSupplier = walkSpeedSupplier;
            foreach (var a in animations ?? Array.Empty<Animation>()) if (a?.Code != null) states[a.Code] = new RunningAnimation();
            for (int i = 0; i < Matrices.Length; i += 16) { Matrices[i] = Matrices[i + 5] = Matrices[i + 10] = Matrices[i + 15] = 1; }
        }
        public RunningAnimation GetAnimationState(string code) => code != null && states.TryGetValue(code, out var s) ? s : null;
        /// <summary>Advances every active animation by dt at its speed; inactive ones rest at frame 0.</summary>
        public void OnFrame(Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode, float dt)
        {
            foreach (var pair in states)
            {
                bool active = activeAnimationsByAnimCode != null && activeAnimationsByAnimCode.TryGetValue(pair.Key, out var meta) && (pair.Value.meta = meta) != null;
                pair.Value.Active = active;
                pair.Value.CurrentFrame = active ? pair.Value.CurrentFrame + dt * 30 * (pair.Value.meta?.AnimationSpeed ?? 1) : 0;
            }
        }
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
