// Stand-in of the maker's library type ArcanumLib.Gui.Icons.IconKeyAttribute: marks a vector icon class with the
// codes it is drawn under; CustomIconRegistry finds such classes by reflection.
using System;

namespace ArcanumLib.Gui.Icons
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class IconKeyAttribute : Attribute
    {
        public string[] Keys { get; }

        public IconKeyAttribute(params string[] keys)
        {
            Keys = keys ?? Array.Empty<string>();
        }
    }
}
