// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorWritingSurface: the behavior of an entity that can be written on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.GameContent
{
    /// <summary>
    /// A click on the entity (client) opens a text editor and tells the server (packet 12311); saving sends the
    /// text (12312), closing without saving cancels (12313). The server keeps the text in the entity's watched
    /// attributes under <see cref="TextAttributeKey"/>; the client reads it back and re-tesselates.
    /// </summary>
    public abstract class EntityBehaviorWritingSurface : EntityBehavior
    {
        private const int OpenPacket = 12311;
        private const int SavePacket = 12312;
        private const int CancelPacket = 12313;
        public string Text;
        public string SurfaceName;
        public EntityBehaviorWritingSurface(Entity entity) : base(entity) { }
        /// <summary>Texture of the written text, made during tesselation on the client (one seven-argument GenTextTexture call, as in the game).</summary>
        public LoadedTexture TextTexture;
        public int TextureWidth = 128, TextureHeight = 64;
        /// <summary>The client's open editor of this surface (null when none is open).</summary>
        public GuiDialogTextInput Editor;
        /// <summary>The watched attribute holding the surface's text.</summary>
        public string TextAttributeKey => (SurfaceName ?? PropertyName()) + "Text";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            Text = entity.WatchedAttributes.GetString(TextAttributeKey, Text);
            if (entity.Api?.Side == EnumAppSide.Client) entity.WatchedAttributes.RegisterModifiedListener(TextAttributeKey, OnTextSynced);
        }

        void OnTextSynced()
        {
            Text = entity.WatchedAttributes.GetString(TextAttributeKey);
            entity.MarkShapeModified();
        }

        /// <summary>On the client a click opens the editor with the current text and tells the server it is open.</summary>
        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
        {
            if (mode != EnumInteractMode.Interact || entity.Api is not ICoreClientAPI capi) return;
            handled = EnumHandling.PreventSubsequent;
            if (Editor?.IsOpened() == true) return;
            bool saved = false;
            var dialog = new GuiDialogTextInput(Lang.Get("Edit text"), Text ?? "", capi, new TextAreaConfig());
            dialog.OnSave = text =>
            {
                saved = true;
                capi.Network.SendEntityPacket(entity.EntityId, SavePacket, Encoding.UTF8.GetBytes(text ?? ""));
            };
            dialog.OnClosed += () =>
            {
                if (!saved) capi.Network.SendEntityPacket(entity.EntityId, CancelPacket);
                if (Editor == dialog) Editor = null;
            };
            Editor = dialog;
            capi.Network.SendEntityPacket(entity.EntityId, OpenPacket);
            dialog.TryOpen();
        }

        /// <summary>The server stores saved text in the watched attributes (sent to the clients on the next tick).</summary>
        public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled)
        {
            if (packetid == OpenPacket || packetid == CancelPacket) { handled = EnumHandling.PreventSubsequent; return; }
            if (packetid != SavePacket) return;
            handled = EnumHandling.PreventSubsequent;
            Text = data == null ? "" : Encoding.UTF8.GetString(data);
            entity.WatchedAttributes.SetString(TextAttributeKey, Text);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
            if (entity.Api is not ICoreClientAPI capi || string.IsNullOrEmpty(Text)) return;
            var font = CairoFont.WhiteSmallText();
            var background = new TextBackground();
            TextTexture?.Dispose();
            TextTexture = capi.Gui.TextTexture.GenTextTexture(Text, font, TextureWidth, TextureHeight, background, EnumTextOrientation.Center, false);
        }
    }
}
