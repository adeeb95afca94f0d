// Stand-in of the game's type Vintagestory.API.Common.ShapeElement: one element of a shape.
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
    public class ShapeElement
    {
        public int JointId;
        public short RenderPass = -1;
        /// <summary>The element's own transform: translate to From, rotate about RotationOrigin (X, Y, Z in degrees), in block units.</summary>
        public float[] GetLocalTransformMatrix(int animVersion, float[] output = null, ElementPose tf = null)
        {
            // Ignores animVersion and the pose tf and never applies ScaleX, ScaleY or ScaleZ; the
            // game's method also folds the element's scale and any given pose into the matrix, so
            // results differ for scaled or animated elements.
            var o = RotationOrigin ?? new double[3];
            var m = new Matrixf().Translate((float)(o[0] / 16), (float)(o[1] / 16), (float)(o[2] / 16))
                .RotateXDeg((float)RotationX).RotateYDeg((float)RotationY).RotateZDeg((float)RotationZ)
                .Translate((float)((From[0] - o[0]) / 16), (float)((From[1] - o[1]) / 16), (float)((From[2] - o[2]) / 16));
            if (output != null) { Array.Copy(m.Values, output, 16); return output; }
            return m.Values;
        }
        public string Name;
        public double[] From = new double[3];
        public double[] To = new double[3];
        public ShapeElement[] Children;
        public AttachmentPoint[] AttachmentPoints;
        public ShapeElement ParentElement;
        public string StepParentName;
        public Dictionary<string, ShapeElementFace> Faces;
        public ShapeElementFace[] FacesResolved;
        /// <summary>After loading, the faces by name ("north", ...) go into FacesResolved by the facing's index, as the game does.</summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void ResolveFaces(System.Runtime.Serialization.StreamingContext context)
        {
            if (Faces == null) return;
            FacesResolved = new ShapeElementFace[6];
            foreach (var face in Faces) if (BlockFacing.FromFirstLetter(face.Key) is { } facing) FacesResolved[facing.Index] = face.Value;
        }
        public ShapeElement Clone()
        {
            var e = (ShapeElement)MemberwiseClone();
            e.From = (double[])From?.Clone(); e.To = (double[])To?.Clone(); e.RotationOrigin = (double[])RotationOrigin?.Clone();
            e.FacesResolved = (ShapeElementFace[])FacesResolved?.Clone();
            e.Children = Children?.Select(c => { var cc = c.Clone(); cc.ParentElement = e; return cc; }).ToArray();
            return e;
        }
        public double[] RotationOrigin;
        public double RotationX, RotationY, RotationZ;
        public double ScaleX = 1, ScaleY = 1, ScaleZ = 1;
    }
}
