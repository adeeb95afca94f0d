/*
 * Client-side copy of one anvil module's state, tied to a non-empty cabin id and module id. Apply
 * accepts a reply only for the same pair and a strictly newer revision, so replies that arrive out
 * of order never roll the state back, and Snapshot hands out a clone. Revision starts at -1:
 * Inspect sends 0 until a reply arrives, and TryCommand refuses to build a command until then.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal sealed class LargeAnvilClientView
{
    private TreeAttribute? state;
    internal Guid Cabin { get; }
    internal Guid Module { get; }
    internal long Revision { get; private set; } = -1;
    internal bool LastAccepted { get; private set; }
    internal TreeAttribute? Snapshot => state is null ? null : (TreeAttribute)state.Clone();

    internal LargeAnvilClientView(Guid cabin, Guid module)
    {
        if (cabin == Guid.Empty || module == Guid.Empty) throw new ArgumentException("Missing anvil identity.");
        Cabin = cabin;
        Module = module;
    }

    internal bool Apply(LargeAnvilReply reply)
    {
        if (reply.Cabin != Cabin || reply.Module != Module || reply.Revision < 0 || reply.Revision <= Revision) return false;
        state = (TreeAttribute)reply.State.Clone();
        Revision = reply.Revision;
        LastAccepted = reply.Accepted;
        return true;
    }

    internal LargeAnvilRequest Inspect() => new(Cabin, Module, Math.Max(0, Revision), LargeAnvilAction.Inspect, 0, 0, 0, 0);

    internal bool TryCommand(LargeAnvilAction action, out LargeAnvilRequest request, int x = 0, int y = 0, int z = 0, int recipe = 0)
    {
        request = default;
        // Also refuses undefined actions and a revision of long.MaxValue.
        if (Revision < 0 || Revision == long.MaxValue || !Enum.IsDefined(action)) return false;
        request = new(Cabin, Module, Revision, action, x, y, z, recipe);
        return true;
    }
}
