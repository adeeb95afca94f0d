// Stand-in of the game's type Vintagestory.API.Common.AnimationMetaData: how an animation is played.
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

namespace Vintagestory.API.Common
{
    public class AnimationMetaData
    {
        public AnimationMetaData Init() => this;
        /// <summary>CRC-32 of the lower-case code, the key animations are looked up by.</summary>
        public static uint GetCrc32(string code)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes((code ?? "").ToLowerInvariant()))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
        public AnimationMetaData Clone() => (AnimationMetaData)MemberwiseClone();
        public string Animation;
        public string Code;
        public float AnimationSpeed = 1f;
        public float EaseInSpeed = 10f;
        public float EaseOutSpeed = 10f;
        public float Weight = 1f;
        /// <summary>Whether a first-person variant of the animation ("code-fp") is used.</summary>
        public bool WithFpVariant;
        public EnumAnimationBlendMode BlendMode;

        /// <summary>CRC-32 of the lower-case animation code.</summary>
    }
}
