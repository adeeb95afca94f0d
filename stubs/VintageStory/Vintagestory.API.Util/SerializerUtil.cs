// Stand-in of the game's type Vintagestory.API.Util.SerializerUtil: protobuf-net serialization helpers.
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

namespace Vintagestory.API.Util
{
    public static class SerializerUtil
    {
        public static byte[] Serialize<T>(T data)
        {
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, data);
            return ms.ToArray();
        }
        /// <summary>
        /// Null data reads as an empty stream here and gives protobuf-net's empty object, while the
        /// game hands the array to MemoryStream, which throws on null.
        /// </summary>
        public static T Deserialize<T>(byte[] data) { using var ms = new MemoryStream(data ?? Array.Empty<byte>()); return ProtoBuf.Serializer.Deserialize<T>(ms); }
        public static T Deserialize<T>(byte[] data, T defaultValue) { if (data == null) return defaultValue; try { return Deserialize<T>(data); } catch { return defaultValue; } }
        public static object Deserialize(Type t, byte[] data) { using var ms = new MemoryStream(data ?? Array.Empty<byte>()); return ProtoBuf.Serializer.NonGeneric.Deserialize(t, ms); }
        public static byte[] ToBytes(Action<BinaryWriter> toWrite) { using var ms = new MemoryStream(); using var w = new BinaryWriter(ms); toWrite(w); return ms.ToArray(); }
        public static void FromBytes(byte[] data, Action<BinaryReader> toRead) { using var ms = new MemoryStream(data); using var r = new BinaryReader(ms); toRead(r); }
    }
}
