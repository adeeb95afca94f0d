// Stand-in of the game's type Vintagestory.GameContent.Mechanics.MechNetworkRenderer: the client's renderer of the mechanical power devices, one MechBlockRenderer a shape; it draws nothing, and each frame has every MechBlockRenderer fill its device buffer.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace Vintagestory.GameContent.Mechanics
{
    public class MechNetworkRenderer : IRenderer
    {
        readonly Dictionary<string, MechBlockRenderer> renderers = new Dictionary<string, MechBlockRenderer>();
        public double RenderOrder => 0.5;
        public int RenderRange => 100;

        /// <summary>Draws the device with the renderer of its shape (a device with no shape is not drawn).</summary>
        public void AddDevice(BEBehaviorMPBase device)
        {
            string shape = device.GetShape()?.Base?.ToString();
            if (shape == null) return;
            if (!renderers.TryGetValue(shape, out var renderer)) renderers[shape] = renderer = new MechBlockRenderer();
            renderer.AddDevice(device.Position.Copy(), device);
        }

        /// <summary>Stops drawing the device at that position.</summary>
        public void RemoveDevice(BEBehaviorMPBase device)
        {
            foreach (var renderer in renderers.Values) if (renderer.renderedDevices.Remove(device.Position)) renderer.quantityBlocks = renderer.renderedDevices.Count;
        }

        /// <summary>Each frame every shape's renderer fills its buffer with its devices' angles.</summary>
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            foreach (var renderer in renderers.Values) renderer.UpdateCustomFloatBuffer();
        }

        public void Dispose() { }
    }
}
