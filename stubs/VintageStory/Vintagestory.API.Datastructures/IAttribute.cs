// Stand-in of the game's type Vintagestory.API.Datastructures.IAttribute: an attribute value.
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
    public interface IAttribute
    {
        object GetValue();
        IAttribute Clone();
        /// <summary>The attribute's type id, the first byte of its byte form (see TreeAttribute.AttributeIdMapping).</summary>
        int GetAttributeId();
        /// <summary>Reads the value from its byte form (after the type id).</summary>
        void FromBytes(BinaryReader reader);
        /// <summary>Writes the value's byte form (without the type id).</summary>
        void ToBytes(BinaryWriter writer);
        string ToJsonToken() => Newtonsoft.Json.JsonConvert.SerializeObject(GetValue());
    }
}
