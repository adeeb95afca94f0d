/*
 * Checks whether all 32-block chunks under a cabin or house footprint are loaded, and lists the
 * chunk columns that footprint covers. Bounds turns a yaw-rotated box, given by half widths and a
 * height, into an axis-aligned chunk range. AllLoaded then tests each chunk, either through the
 * block accessor or through a supplied predicate. A non-finite position, out-of-range coordinates,
 * or a footprint spanning more than eight chunks counts as not ready. More than four columns
 * yields an empty list.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

readonly record struct NativeTransportDestination(Vec3d Floor, float Yaw, int Dimension, CabinPickupRequest? Pickup = null);

static class NativeTransportFootprint
{
    /// <summary>
    /// Quarter of the speed magnitude, e.g. -8 gives 2.
    /// </summary>
    internal static double LookAheadDistance(double maximumSpeed) => Math.Abs(maximumSpeed) * .25;
    internal static bool Ready(IBlockAccessor blocks,Vec3d floor,float yaw,int dimension,bool small,bool viking) => Ready(floor,yaw,dimension,small,viking,cell=>blocks.GetChunkAtBlockPos(checked(new BlockPos(cell.X*32,cell.Y*32,cell.Z*32,cell.Dimension)))!=null);
    internal static bool Ready(Vec3d floor,float yaw,int dimension,bool small,bool viking,Func<NativeTransportChunkAddress,bool> isLoaded) => TryBounds(floor,yaw,small,viking,out var min,out var max) && AllLoaded(min,max,dimension,isLoaded);
    static bool AllLoaded(Vec3i min,Vec3i max,int dimension,Func<NativeTransportChunkAddress,bool> isLoaded)
    {
        // Nine or more chunks, e.g. a 3×3×1 range, is treated as not ready rather than checked.
        long count = (long)(max.X-min.X+1)*(max.Y-min.Y+1)*(max.Z-min.Z+1); if (count<=0 || count>8) return false;
        for (int x=min.X;x<=max.X;x++) for (int y=min.Y;y<=max.Y;y++) for (int z=min.Z;z<=max.Z;z++) if (!isLoaded(new(x,y,z,dimension))) return false;
        return true;
    }
    internal static bool ReadyHouse(IBlockAccessor blocks, Vec3d floor, float yaw, int dimension) => ReadyHouse(floor,yaw,dimension,cell=>blocks.GetChunkAtBlockPos(checked(new BlockPos(cell.X*32,cell.Y*32,cell.Z*32,cell.Dimension)))!=null);
    internal static bool ReadyHouse(Vec3d floor,float yaw,int dimension,Func<NativeTransportChunkAddress,bool> isLoaded) => HouseBounds(floor,yaw,out var min,out var max) && AllLoaded(min,max,dimension,isLoaded);
    /// <summary>
    /// Small is 1.05×1.425 half width and 3.625 high. Viking is 4.85×1.85 and 5.625 high. Other
    /// cabins are 2.35×1.85 and 5.625 high.
    /// </summary>
    static bool TryBounds(Vec3d floor,float yaw,bool small,bool viking,out Vec3i min,out Vec3i max) => Bounds(floor,yaw,small?1.05:viking?4.85:2.35,small?1.425:1.85,small?3.625:5.625,out min,out max);
    static bool HouseBounds(Vec3d floor, float yaw, out Vec3i min, out Vec3i max) => Bounds(floor,yaw,6.9,3.9,11.75,out min,out max);
    static bool Bounds(Vec3d floor,float yaw,double halfX,double halfZ,double height,out Vec3i min,out Vec3i max)
    {
        min=new(); max=new(); if (!double.IsFinite(floor.X)||!double.IsFinite(floor.Y)||!double.IsFinite(floor.Z)||!float.IsFinite(yaw)) return false;
        // Extent of the rotated rectangle. At yaw π/2, c≈0 and s=1, so hx=halfZ and hz=halfX.
        double c=Math.Abs(Math.Cos(yaw)),s=Math.Abs(Math.Sin(yaw)),hx=c*halfX+s*halfZ,hz=s*halfX+c*halfZ;
        // Y is padded 0.4 below the floor and above the top. Example: X=31.5 with hx=1.05 gives
        // floor(30.45/32)=0 and floor(32.55/32)=1.
        double minX=Math.Floor((floor.X-hx)/32),maxX=Math.Floor((floor.X+hx)/32),minY=Math.Floor((floor.Y-.4)/32),maxY=Math.Floor((floor.Y+height+.4)/32),minZ=Math.Floor((floor.Z-hz)/32),maxZ=Math.Floor((floor.Z+hz)/32);
        // Keeps chunk indices small enough that the int cast and the later cell*32 in Ready stay
        // within int range.
        if (minX<-67108862||minY<-67108862||minZ<-67108862||maxX>67108862||maxY>67108862||maxZ>67108862) return false;
        min.Set((int)minX,(int)minY,(int)minZ); max.Set((int)maxX,(int)maxY,(int)maxZ); return true;
    }
    internal static (int X,int Z)[] Columns(Vec3d floor,float yaw,bool small,bool viking)
        => TryBounds(floor,yaw,small,viking,out var min,out var max)?Columns(min,max):[];
    internal static (int X,int Z)[] HouseColumns(Vec3d floor,float yaw)
        => HouseBounds(floor,yaw,out var min,out var max)?Columns(min,max):[];
    static (int X, int Z)[] Columns(Vec3i min, Vec3i max)
    {
        // A footprint wider than four columns returns an empty array, the same result as invalid
        // bounds.
        if ((long)(max.X - min.X + 1) * (max.Z - min.Z + 1) > 4) return [];
        var cells = new (int, int)[(max.X - min.X + 1) * (max.Z - min.Z + 1)];
        int used = 0;
        for (int x = min.X; x <= max.X; x++) for (int z = min.Z; z <= max.Z; z++) cells[used++] = (x, z);
        return cells;
    }
}
