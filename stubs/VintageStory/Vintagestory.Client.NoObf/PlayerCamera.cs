// Stand-in of the game's type Vintagestory.Client.NoObf.PlayerCamera: the player's camera; before each 3D frame its eye follows the player's entity and its camera offset (nothing is drawn).
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf
{
    public class PlayerCamera
    {
        public EntityPlayer Player;
        public Vec3d CameraEyePos = new Vec3d();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBeforeRenderFrame3D(float dt)
        {
            var plr = Player;
            if (plr == null) return;
            CameraEyePos.Set(plr.Pos.X + plr.CameraPosOffset.X, plr.Pos.Y + plr.LocalEyePos.Y + plr.CameraPosOffset.Y, plr.Pos.Z + plr.CameraPosOffset.Z);
        }
    }
}
