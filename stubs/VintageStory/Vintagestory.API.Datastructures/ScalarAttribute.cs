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
        public int GetAttributeId() => TreeAttribute.AttributeIdOf(GetType());
        public virtual void FromBytes(BinaryReader reader)
        {
            object v = typeof(T) == typeof(int) ? reader.ReadInt32() : typeof(T) == typeof(long) ? reader.ReadInt64()
                : typeof(T) == typeof(float) ? reader.ReadSingle() : typeof(T) == typeof(double) ? reader.ReadDouble()
                : typeof(T) == typeof(bool) ? reader.ReadBoolean() : typeof(T) == typeof(string) ? reader.ReadString()
                : typeof(T) == typeof(byte[]) ? reader.ReadBytes(reader.ReadInt32())
                : typeof(T) == typeof(int[]) ? Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadInt32()).ToArray()
                : typeof(T) == typeof(string[]) ? Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadString()).ToArray()
                : typeof(T) == typeof(ItemStack) ? ItemStack.FromBytes(reader.ReadBytes(reader.ReadInt32()))
                : throw new NotSupportedException("No byte form for " + typeof(T).Name);
            value = (T)v;
        }
    }
}
