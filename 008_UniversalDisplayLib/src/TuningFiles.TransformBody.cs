using System.Globalization;
using Vintagestory.API.Common;

namespace UniversalDisplayLib
{
    public static partial class TuningFiles
    {
        // The transform's members as the lines of a JSON object body, indented like SizeBody.
        static string TransformBody(ModelTransform t) {
            t.EnsureDefaultValues();
            string V(string name, Vintagestory.API.MathTools.Vec3f v) => string.Format(CultureInfo.InvariantCulture,
                "\t\t\t\t\t\t\"{0}\": {{ \"x\": {1}, \"y\": {2}, \"z\": {3} }},\r\n", name, Fmt(v.X), Fmt(v.Y), Fmt(v.Z));
            return V("translation", t.Translation) + V("rotation", t.Rotation) + V("origin", t.Origin) +
                   "\t\t\t\t\t\t" + ScaleJson(t) + "\r\n";
        }
    }
}
