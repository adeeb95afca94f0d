// Stand-in of the game's type Vintagestory.API.Datastructures.JsonObjectConverter: Newtonsoft converter that keeps a JSON value as a JsonObject.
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

namespace Vintagestory.API.Datastructures
{
    public class JsonObjectConverter : Newtonsoft.Json.JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(JsonObject);
        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
            => new JsonObject(Newtonsoft.Json.Linq.JToken.ReadFrom(reader));
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            var token = (value as JsonObject)?.Token;
            if (token == null) writer.WriteNull(); else token.WriteTo(writer);
        }
    }
}
