using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib
{
    public partial class BEUniversalDisplay
    {
        /// <summary>An offset in the item's model voxels, put through the item's display transform (scale and rotation about its origin, then translation), in voxels.</summary>
        private static Vec3f TransformedOffset(Vec3f offsetVoxels, DisplayableAttributes attr)
        {
            if (offsetVoxels == null) return null;
            var tf = attr?.Transform;
            if (tf == null) return offsetVoxels;
            tf.EnsureDefaultValues();
            var o = tf.Origin;
            var m = new Matrixf().Translate(o.X, o.Y, o.Z)
                .Translate(tf.Translation.X, tf.Translation.Y, tf.Translation.Z)
                .RotateXDeg(tf.Rotation.X).RotateYDeg(tf.Rotation.Y).RotateZDeg(tf.Rotation.Z)
                .Scale(tf.ScaleXYZ.X, tf.ScaleXYZ.Y, tf.ScaleXYZ.Z)
                .Translate(-o.X, -o.Y, -o.Z);
            var v = m.TransformVector(new Vec4f(offsetVoxels.X / 16f, offsetVoxels.Y / 16f, offsetVoxels.Z / 16f, 1f));
            return new Vec3f(v.X * 16f, v.Y * 16f, v.Z * 16f);
        }
    }
}
