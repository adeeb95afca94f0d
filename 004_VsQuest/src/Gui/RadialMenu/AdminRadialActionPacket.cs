/*
 * Wire message holding one action name, serialized by ProtoBuf under tag 1 and handled by the
 * server-side admin radial network handler.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using ArcanumLib.Gui.RadialMenu;
using ArcanumLib.Gui.RadialMenu.Config;

namespace VsQuest.Gui.RadialMenu
{
    /// <summary>
    /// Admin radial action packet
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class AdminRadialActionPacket
    {
        [ProtoBuf.ProtoMember(1)]
        public string Action { get; set; }
    }
}
