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
        // Byte form (after the type id): the value; an array, byte array or stack with its length first (-1: none), a string never null.
        public virtual void FromBytes(BinaryReader reader)
        {
            object v = typeof(T) == typeof(int) ? reader.ReadInt32() : typeof(T) == typeof(long) ? reader.ReadInt64()
                : typeof(T) == typeof(float) ? reader.ReadSingle() : typeof(T) == typeof(double) ? reader.ReadDouble()
                : typeof(T) == typeof(bool) ? reader.ReadBoolean() : typeof(T) == typeof(string) ? reader.ReadString()
                : ReadCounted(reader);
            value = (T)v;
        }
        object ReadCounted(BinaryReader reader)
        {
            int n = reader.ReadInt32();
            if (n < 0) return null;
            return typeof(T) == typeof(byte[]) ? reader.ReadBytes(n)
                : typeof(T) == typeof(int[]) ? Enumerable.Range(0, n).Select(_ => reader.ReadInt32()).ToArray()
                : typeof(T) == typeof(float[]) ? Enumerable.Range(0, n).Select(_ => reader.ReadSingle()).ToArray()
                : typeof(T) == typeof(string[]) ? Enumerable.Range(0, n).Select(_ => reader.ReadString()).ToArray()
                : typeof(T) == typeof(TreeAttribute[]) ? Enumerable.Range(0, n).Select(_ => { var t = new TreeAttribute(); t.FromBytes(reader); return t; }).ToArray()
                : typeof(T) == typeof(ItemStack) ? ItemStack.FromBytes(reader.ReadBytes(n))
                : throw new NotSupportedException("No byte form for " + typeof(T).Name);
        }
        public virtual void ToBytes(BinaryWriter writer)
        {
            switch (value)
            {
                case int i: writer.Write(i); break;
                case long l: writer.Write(l); break;
                case float f: writer.Write(f); break;
                case double d: writer.Write(d); break;
                case bool b: writer.Write(b); break;
                case string s: writer.Write(s); break;
                case null when typeof(T) == typeof(string): writer.Write(""); break;
                case null: writer.Write(-1); break;
                case byte[] a: writer.Write(a.Length); writer.Write(a); break;
                case int[] a: writer.Write(a.Length); foreach (var x in a) writer.Write(x); break;
                case float[] a: writer.Write(a.Length); foreach (var x in a) writer.Write(x); break;
                case string[] a: writer.Write(a.Length); foreach (var x in a) writer.Write(x ?? ""); break;
                case TreeAttribute[] a: writer.Write(a.Length); foreach (var x in a) (x ?? new TreeAttribute()).ToBytes(writer); break;
                case ItemStack st: var bytes = st.ToBytes(); writer.Write(bytes.Length); writer.Write(bytes); break;
                default: throw new NotSupportedException("No byte form for " + typeof(T).Name);
            }
        }
    }
}
