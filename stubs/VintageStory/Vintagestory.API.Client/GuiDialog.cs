// Stand-in of the game's type Vintagestory.API.Client.GuiDialog: a dialog: opening it registers it with the loaded dialogs (closing unregisters it when UnregisterOnClose), the stand-in records that it is open and tells the host.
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

namespace Vintagestory.API.Client
{
    public abstract class GuiDialog : IDisposable
    {
        public static event Action<GuiDialog, bool> OpenedOrClosed;
        protected ICoreClientAPI capi;
        protected bool opened;
        public Dictionary<string, GuiComposer> Composers = new Dictionary<string, GuiComposer>();
        public void ClearComposers() { foreach (var c in Composers.Values) c?.Dispose(); Composers.Clear(); }
        public GuiComposer SingleComposer { get => Composers.TryGetValue("single", out var c) ? c : null; set => Composers["single"] = value; }
        public abstract string ToggleKeyCombinationCode { get; }
        public virtual string DebugName => GetType().Name;
        public virtual bool PrefersUngrabbedMouse => true;
        public virtual bool DisableMouseGrab => false;
        public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
        public virtual double DrawOrder => 0.1;
        public virtual double InputOrder => 0.1;
        public virtual float ZSize => 150f;
        /// <summary>Whether the dialog is drawn and its render events run this frame (while opened, by default).</summary>
        public virtual bool ShouldReceiveRenderEvents() => opened;
        /// <summary>
        /// Here Focused only follows opened and Focus() does nothing, whereas the game's dialog
        /// keeps its focus state apart from being open.
        /// </summary>
        public virtual bool Focused => opened;
        public virtual bool UnregisterOnClose => false;
        public event Action OnOpened;
        public event Action OnClosed;
        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }
        public virtual bool IsOpened() => opened;
        public virtual bool IsOpened(string dialogComposerName) => opened;
        public virtual bool TryOpen() => TryOpen(true);
        /// <summary>
        /// The withFocus argument is ignored here, while the game's dialog asks for input focus
        /// when it is true.
        /// </summary>
        public virtual bool TryOpen(bool withFocus)
        {
            if (opened) return true;
            opened = true;
            if (!capi.Gui.LoadedGuis.Contains(this)) capi.Gui.LoadedGuis.Add(this);
            if (!capi.Gui.OpenedGuis.Contains(this)) capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened(); OnOpened?.Invoke(); OpenedOrClosed?.Invoke(this, true);
            return true;
        }
        public virtual bool TryClose()
        {
            if (!opened) return true;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            if (UnregisterOnClose) capi.Gui.LoadedGuis.Remove(this);
            OnGuiClosed(); OnClosed?.Invoke(); OpenedOrClosed?.Invoke(this, false);
            return true;
        }
        public virtual void Toggle() { if (IsOpened()) TryClose(); else TryOpen(); }
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void OnRenderGUI(float deltaTime) { }
        public virtual void OnKeyDown(KeyEvent args) { }
        public virtual bool CaptureAllInputs() => false;
        public virtual bool ShouldReceiveMouseEvents() => true;
        public virtual bool ShouldReceiveKeyboardEvents() => true;
        public virtual void OnOwnPlayerDataReceived() { }
        /// <summary>A mouse press on the screen: each composer hands it to its elements until one handles it.</summary>
        public virtual void OnMouseDown(MouseEvent args) { foreach (var c in Composers.Values.ToList()) { if (args.Handled) return; c?.OnMouseDown(args); } }
        public virtual void OnMouseMove(MouseEvent args) { }
        public string MouseOverCursor;
        // Screen spots taken by open block dialogs, per dialog group.
        static readonly Dictionary<string, EnumPosFlag> occupiedPositions = new Dictionary<string, EnumPosFlag>();
        protected EnumPosFlag GetFreePos(string code)
        {
            occupiedPositions.TryGetValue(code, out var taken);
            foreach (EnumPosFlag flag in Enum.GetValues(typeof(EnumPosFlag))) if ((taken & flag) == 0) return flag;
            return EnumPosFlag.RightMid;
        }
        protected void OccupyPos(string code, EnumPosFlag pos) { occupiedPositions.TryGetValue(code, out var taken); occupiedPositions[code] = taken | pos; }
        protected void FreePos(string code, EnumPosFlag pos) { if (occupiedPositions.TryGetValue(code, out var taken)) occupiedPositions[code] = taken & ~pos; }
        protected bool IsRight(EnumPosFlag flag) => (flag & (EnumPosFlag.RightMid | EnumPosFlag.RightTop | EnumPosFlag.RightBot)) != 0;
        protected float YOffsetMul(EnumPosFlag flag) => (flag & (EnumPosFlag.RightTop | EnumPosFlag.LeftTop)) != 0 ? -1 : (flag & (EnumPosFlag.RightBot | EnumPosFlag.LeftBot)) != 0 ? 1 : 0;
        protected float XOffsetMul(EnumPosFlag flag) => IsRight(flag) ? -1 : 1;
        /// <summary>A mouse release on the screen: each composer hands it to its elements until one handles it.</summary>
        public virtual void OnMouseUp(MouseEvent args) { foreach (var c in Composers.Values.ToList()) { if (args.Handled) return; c?.OnMouseUp(args); } }
        public virtual void OnMouseWheel(MouseWheelEventArgs args) { }
        public virtual void OnKeyUp(KeyEvent args) { }
        public virtual void OnFinalizeFrame(float dt) { }
        public virtual bool Focusable => true;
        public virtual bool OnEscapePressed() => TryClose();
        public virtual void Focus() { }
        public virtual void Dispose() { }
    }
}
