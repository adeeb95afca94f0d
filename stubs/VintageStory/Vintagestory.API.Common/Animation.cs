// Stand-in of the game's type Vintagestory.API.Common.Animation: an animation of a shape: its key frames.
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
    public class Animation
    {
        public string Name;
        public string Code;
        public int QuantityFrames;
        public AnimationKeyFrame[] KeyFrames = Array.Empty<AnimationKeyFrame>();
        public int Version;
        public uint CodeCrc32;
        /// <summary>Previous and next key frame per frame, built when the animation is resolved; null until then.</summary>
        public AnimationFrame[][] PrevNextKeyFrameByFrame;

        /// <summary>A copy with copied key frames (their element maps copied too).</summary>
        public Animation Clone()
        {
            var copy = (Animation)MemberwiseClone();
            copy.KeyFrames = KeyFrames?.Select(kf => new AnimationKeyFrame { Frame = kf.Frame, Elements = new Dictionary<string, AnimationKeyFrameElement>(kf.Elements) }).ToArray();
            return copy;
        }

        /// <summary>Sets the offset (forFlag 0), rotation (1) or stretch (2) of the pose between two key frame elements at t (0..1).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void lerpKeyFrameElement(AnimationKeyFrameElement prev, AnimationKeyFrameElement next, int forFlag, float t, ref ElementPose transform)
        {
            if (prev == null && next == null) return;
            prev ??= next; next ??= prev;
            static float L(double? a, double? b, float t) => (float)(a.Value + (b.Value - a.Value) * t);
            if (forFlag == 0) { transform.translateX = L(prev.OffsetX, next.OffsetX, t) / 16f; transform.translateY = L(prev.OffsetY, next.OffsetY, t) / 16f; transform.translateZ = L(prev.OffsetZ, next.OffsetZ, t) / 16f; }
            else if (forFlag == 1) { transform.degX = L(prev.RotationX, next.RotationX, t); transform.degY = L(prev.RotationY, next.RotationY, t); transform.degZ = L(prev.RotationZ, next.RotationZ, t); }
            else { transform.scaleX = L(prev.StretchX, next.StretchX, t); transform.scaleY = L(prev.StretchY, next.StretchY, t); transform.scaleZ = L(prev.StretchZ, next.StretchZ, t); }
        }
    }
}
