// Stand-in of the game's type Vintagestory.API.Client.SkillItem: an entry of a tool-mode menu.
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

namespace Vintagestory.API.Client
{
    public class SkillItem : IDisposable
    {
        public AssetLocation Code;
        public string Name;
        public string Description;
        public bool Linebreak;
        public bool TexturePremultipliedAlpha = true;
        public LoadedTexture Texture;
        public object Data;
        public SkillItem WithIcon(ICoreClientAPI capi, LoadedTexture texture) { Texture = texture; return this; }
        /// <summary>Gives the item an icon showing one letter (drawing is a no-op here).</summary>
        public SkillItem WithLetterIcon(ICoreClientAPI capi, string letter) { Texture = new LoadedTexture(capi); return this; }
        public void Dispose() { Texture?.Dispose(); }
    }
}
