// Stand-in of the game's type Vintagestory.API.Datastructures.ScalarAttribute: one typed value of an attribute tree.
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

namespace Vintagestory.API.Datastructures
{
    public class ScalarAttribute<T> : IAttribute
    {
        public T value;
        public ScalarAttribute() { }
        public ScalarAttribute(T value) { this.value = value; }
        public object GetValue() => value;
        public virtual IAttribute Clone() => (IAttribute)MemberwiseClone();
        public override string ToString() => value?.ToString();
    }
}
