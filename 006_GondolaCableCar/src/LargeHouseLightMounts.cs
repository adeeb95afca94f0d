/*
 * Maps a fixed table of 17 authored mount points onto synthetic cells at deck 5, z 500 and x 500
 * to 516, where a cell's x minus 500 indexes the table. For such a cell, the helpers answer
 * whether it is a mount and which held kinds it accepts. They also give the block variant it takes
 * and the selection box shown while it is empty.
 */
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>Authored ceiling/wall points for detachable furniture and portable lanterns.</summary>
internal static class LargeHouseLightMounts
{
    internal enum MountKind { Wall, Post, Hanging }
    internal readonly record struct Mount(double X, double Y, double Z, int Turn, int Deck, MountKind Kind=MountKind.Wall);
    private static readonly Mount[] mounts =
    [
        new(-2.45,5.40625,-2.8,2,1), new(2.45,5.40625,-2.8,2,1),new(-2.45,5.40625,2.8,0,1),new(2.45,5.40625,2.8,0,1),
        new(-5.8,5.40625,1.1625,1,1), new(4.8125,5.40625,0,1,1),new(-3.8125,7.65625,-1,3,2),new(-3.8125,7.65625,1,3,2),
        new(-1.02,2.15625,-2.8,2,0),new(4.2,2.15625,-2.8,2,0),new(-1.02,2.15625,2.8,0,0),
        new(-4.75,1.12,-3.375,0,0,MountKind.Post),new(-4.75,1.12,3.375,0,0,MountKind.Post),new(3.6875,7.65625,-1,3,2),new(3.6875,7.65625,1,3,2),
        new(-4.75,2.3125,0,0,0,MountKind.Hanging),
        new(6.2,5.6225,0,0,1,MountKind.Hanging),
    ];
    internal static bool IsMount(LargeHouseCell cell)=>cell.Deck==5&&cell.Z==500&&cell.X is>=500 and<500+17;
    internal static Mount Get(LargeHouseCell cell)=>mounts[cell.X-500];
    internal static bool LanternOnly(LargeHouseCell cell)=>IsMount(cell)&&Get(cell).Kind!=MountKind.Wall;
    internal static bool Hanging(LargeHouseCell cell)=>IsMount(cell)&&Get(cell).Kind==MountKind.Hanging;
    /// <summary>
    /// Yields every mount cell except indices 11 and 12, which are the two Post mounts.
    /// </summary>
    internal static IEnumerable<LargeHouseCell> Cells(){for(int i=0;i<mounts.Length;i++) if(i is not (11 or 12))yield return new(5,500+i,500);}
    /// <summary>
    /// Kind 1 accepts any mount and kind 2 only wall mounts. Kind 3 defers to
    /// LargeHouseWallFixtures.RackMount, and every other value accepts any cell.
    /// </summary>
    internal static bool Offers(LargeHouseCell cell,int heldKind)=>heldKind switch{
        1=>IsMount(cell),
        2=>IsMount(cell)&&!LanternOnly(cell),
        3=>LargeHouseWallFixtures.RackMount(cell),
        _=>true,
    };
    /// <summary>Installed block variant used for this wall point.</summary>
    internal static string Position(LargeHouseCell cell)=>IsMount(cell)&&Get(cell).Kind!=MountKind.Wall
        ? Hanging(cell)?"down":"up" : "north";
    /// <summary>
    /// The cell must be a mount cell, since Get indexes the table by x minus 500. Wall mounts use a
    /// fixed box rotated by the mount's turn. Other mounts get a 0.48-wide box around the point,
    /// 0.18 tall for posts and 0.985 tall for hanging mounts.
    /// </summary>
    internal static Cuboidd EmptyBox(LargeHouseCell cell)
    {
        var m=Get(cell);return m.Kind==MountKind.Wall?LargeHousePicking.Transform(
            new Cuboidf(.15f,.25f,.9f,.85f,.875f,1.02f),cell,m.Turn):new(
            m.X-.24,m.Y+.015,m.Z-.24,m.X+.24,m.Y+(m.Kind==MountKind.Post?.18:.985),m.Z+.24);
    }
}
