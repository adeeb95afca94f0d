/*
 * Derives an entity's touch distance and a ray-hit box from its model shape. Initialize resolves
 * the shape, loading the shape JSON asset when neither loaded shape is set.
 * ComputeMaxTouchDistance then walks the element tree through ComputeShapeAabb to get a bounding
 * box, turning it into a scaled local box and a horizontal touch radius. AfterInitialized and
 * UpdateColSelBoxes write that radius onto the entity, and IntersectsRay tests rays against the
 * local box rotated to the entity's current yaw on every call.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class EntityBehaviorShapeSelectionBox : EntityBehavior
    {
        Shape entityShape;
        /// <summary>
        /// Model scale from the client properties, multiplied into every local box coordinate.
        /// </summary>
        float entitySize;

        /// <summary>
        /// Zero means no shape was found; GetTouchDistance and ApplyTouchDistance treat any value
        /// at or below zero as absent.
        /// </summary>
        double cachedMaxTouchDistance = 0;
        Cuboidd shapeAabb;
        /// <summary>
        /// Shape box in blocks relative to the entity position, with x and z centred. It stays null
        /// without a shape, which turns off the shape test in IntersectsRay.
        /// </summary>
        Cuboidd localAabb;

        public EntityBehaviorShapeSelectionBox(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => "shapeselectionbox";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            entitySize = properties.Client.Size;
            // Prefers the entity-specific loaded shape and falls back to the shared one.
            entityShape = properties.Client.LoadedShapeForEntity ?? properties.Client.LoadedShape;

            // Never rely solely on LoadedShapeForEntity
            if (entityShape == null && entity.Api?.Assets != null && properties.Client.Shape?.Base != null)
            {
                var baseLoc = properties.Client.Shape.Base;
                // Builds the asset path from the shape base, for example "game:entity/wolf"
                // becomes "game:shapes/entity/wolf.json".
                var shapeLoc = new AssetLocation(baseLoc.Domain, "shapes/" + baseLoc.Path + ".json");
                IAsset shapeAsset = null;
                try
                {
                    shapeAsset = entity.Api.Assets.TryGet(shapeLoc, true);
                }
                catch (Exception ex)
                {
                    // A load failure is only logged; the shape stays null and the behavior falls
                    // back to default touch and ray handling.
                    QuestLog.Warning("system/errors", "[ShapeSelectionBox] Failed to load shape asset {0}: {1}", shapeLoc, ex);
                }

                if (shapeAsset != null)
                {
                    entityShape = shapeAsset.ToObject<Shape>(null);
                }
            }

            if (entityShape != null)
            {
                ComputeMaxTouchDistance();
            }

            // Required by GetTouchDistance and IntersectsRay to be called
            entity.trickleDownRayIntersects = true;
        }


        public override void AfterInitialized(bool onFirstSpawn)
        {
            base.AfterInitialized(onFirstSpawn);
            // Both apply steps also run in UpdateColSelBoxes, after the base call, so these values
            // are the last written in each pass.
            ApplyTouchDistance();
            ApplyShapeBox();
        }

        public override void UpdateColSelBoxes()
        {
            base.UpdateColSelBoxes();
            ApplyTouchDistance();
            ApplyShapeBox();
        }

        public override float GetTouchDistance(ref EnumHandling handling)
        {
            // Dead or shapeless entities return 0 with handling unchanged, leaving the default
            // touch distance in effect.
            if (entity.Alive && cachedMaxTouchDistance > 0)
            {
                handling = EnumHandling.PreventDefault;
                return (float)cachedMaxTouchDistance;
            }
            return 0f;
        }

        // Intercept ray traces to perform fast shape cuboid tests with dynamic yaw
        public override bool IntersectsRay(Ray ray, AABBIntersectionTest intersectionTester, out double intersectionDistance, ref int selectionBoxIndex, ref EnumHandling handled)
        {
            if (selectionBoxIndex > 0 && intersectionTester.hitPosition != null)
            {
                // Already hit by another selection box, report that hit
                intersectionDistance = intersectionTester.hitPosition.DistanceTo(ray.origin);
                // The distance is measured from the ray origin to the hit position already stored
                // in the tester.
                handled = EnumHandling.PreventSubsequent;
                return true;
            }

            // Otherwise run our yaw-aligned shape AABB check
            if (localAabb != null)
            {
                var fallbackBox = GetYawAlignedFallbackBox();
                // The box is relative to the entity, so the tester offsets it by the entity
                // position, using InternalY for height.
                if (intersectionTester.RayIntersectsWithCuboid(fallbackBox, entity.Pos.X, entity.Pos.InternalY, entity.Pos.Z))
                {
                    intersectionDistance = intersectionTester.hitPosition.DistanceTo(ray.origin);
                    // The tiny tolerance keeps hits exactly at the ray's end; farther hits fall
                    // through and return false.
                    if (intersectionDistance <= ray.Length + 0.0001)
                    {
                        selectionBoxIndex = 0;
                        handled = EnumHandling.PreventSubsequent;
                        return true;
                    }
                }
            }

            // On a miss, handling is left untouched so later behaviors and the default test still
            // run.
            intersectionDistance = double.MaxValue;
            return false;
        }

        // Compute a yaw-aligned AABB cuboid representing the shape's local bounding box
        private Cuboidf GetYawAlignedFallbackBox()
        {
            // World rotation angle in radians (counterclockwise positive)
            double angleRad = 90.0f * GameMath.DEG2RAD + entity.Pos.Yaw;
            double cos = Math.Cos(angleRad);
            double sin = Math.Sin(angleRad);

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            double[] xs = { localAabb.X1, localAabb.X2 };
            double[] ys = { localAabb.Y1, localAabb.Y2 };
            double[] zs = { localAabb.Z1, localAabb.Z2 };

            // Rotate all 8 corners
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    for (int k = 0; k < 2; k++)
                    {
                        double x = xs[i];
                        double y = ys[j];
                        double z = zs[k];

                        // Rotate around Y axis in world space
                        double rx = x * cos - z * sin;
                        double rz = x * sin + z * cos;

                        if (rx < minX) minX = rx;
                        if (rx > maxX) maxX = rx;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                        if (rz < minZ) minZ = rz;
                        if (rz > maxZ) maxZ = rz;
                    }
                }
            }

            // The result bounds the rotated box, so it is larger at angles that are not multiples
            // of 90°. A box with x from -0.5 to 0.5 and z from -1 to 1, rotated 45°, spans about
            // -1.06 to 1.06 on x.
            return new Cuboidf((float)minX, (float)minY, (float)minZ, (float)maxX, (float)maxY, (float)maxZ);
        }

        // Walk the shape element tree and compute the AABB corner extremes
        private void ComputeMaxTouchDistance()
        {
            // Starts inverted so the first transformed corner sets every bound.
            var bounds = new Cuboidd(
                double.MaxValue, double.MaxValue, double.MaxValue,
                double.MinValue, double.MinValue, double.MinValue
            );

            float[] matrix = Mat4f.Create();

            ComputeShapeAabb(entityShape.Elements, matrix, ref bounds);
            shapeAabb = bounds;

            // Shape coordinates are in blocks. Subtracting 0.5 centres x and z on the entity, and
            // entitySize scales them: bounds 0..1 at size 1 become -0.5..0.5.
            double lx1 = (bounds.X1 - 0.5) * entitySize;
            double lx2 = (bounds.X2 - 0.5) * entitySize;
            double lz1 = (bounds.Z1 - 0.5) * entitySize;
            double lz2 = (bounds.Z2 - 0.5) * entitySize;

            // Find the maximum horizontal distance to any bounding box corner
            double maxSq = 0;
            // Only bits 1 and 4 pick a corner, so the four x/z pairs are each visited twice. With
            // x at ±0.5 and z at ±1, the largest squared distance is 1.25, giving a radius of
            // about 1.118 and a touch distance of about 1.618.
            for (int ix = 0; ix < 8; ix++)
            {
                double x = (ix & 1) != 0 ? lx2 : lx1;
                double z = (ix & 4) != 0 ? lz2 : lz1;
                double sq = x * x + z * z;
                if (sq > maxSq) maxSq = sq;
            }

            // Add half a block of padding
            cachedMaxTouchDistance = Math.Sqrt(maxSq) + 0.5;

            // Height is scaled but not centred, so the box starts at the shape's own Y bounds.
            double ly1 = bounds.Y1 * entitySize;
            double ly2 = bounds.Y2 * entitySize;
            localAabb = new Cuboidd(lx1, ly1, lz1, lx2, ly2, lz2);
        }

        private void ApplyTouchDistance()
        {
            // Dead creatures, or those without a computed distance, keep whatever touch distance they last had.
            if (!entity.Alive || cachedMaxTouchDistance <= 0) return;

            // The squared value is kept in step with the distance for distance comparisons.
            entity.touchDistance = cachedMaxTouchDistance;
            entity.touchDistanceSq = cachedMaxTouchDistance * cachedMaxTouchDistance;
        }

        private void ApplyShapeBox()
        {
            // Ray traces are intercepted in IntersectsRay,
            // where the yaw-aligned fallback check is performed dynamically.
        }

        // Recursive AABB calculation with local and parent transform composition
        private void ComputeShapeAabb(ShapeElement[] elements, float[] parentMatrix, ref Cuboidd total)
        {
            // Leaf elements have null Children, which ends the recursion.
            if (elements == null) return;

            for (int i = 0; i < elements.Length; i++)
            {
                var element = elements[i];

                float[] localMatrix = element.GetLocalTransformMatrix(0, Mat4f.Create(), null);
                float[] combinedMatrix = Mat4f.Create();
                // Composing parent times local places nested elements in root shape space, so
                // rotations of parent elements also move their children.
                Mat4f.Mul(combinedMatrix, parentMatrix, localMatrix);

                if (element.From != null && element.To != null)
                {
                    // Element sizes are in sixteenths of a block; From 0 and To 16 give 1.0.
                    double sx = (element.To[0] - element.From[0]) / 16.0;
                    double sy = (element.To[1] - element.From[1]) / 16.0;
                    double sz = (element.To[2] - element.From[2]) / 16.0;

                    for (int ix = 0; ix < 8; ix++)
                    {
                        // Bits 1, 2 and 4 of ix choose 0 or the size on each axis, covering all 8
                        // corners of the element box.
                        float dx = (ix & 1) != 0 ? (float)sx : 0f;
                        float dy = (ix & 2) != 0 ? (float)sy : 0f;
                        float dz = (ix & 4) != 0 ? (float)sz : 0f;

                        // The w component of 1 makes the matrix translation apply to each corner.
                        float[] pt = new float[] { dx, dy, dz, 1f };
                        float[] tpt = Mat4f.MulWithVec4(combinedMatrix, pt);

                        if (tpt[0] < total.X1) total.X1 = tpt[0];
                        if (tpt[1] < total.Y1) total.Y1 = tpt[1];
                        if (tpt[2] < total.Z1) total.Z1 = tpt[2];
                        if (tpt[0] > total.X2) total.X2 = tpt[0];
                        if (tpt[1] > total.Y2) total.Y2 = tpt[1];
                        if (tpt[2] > total.Z2) total.Z2 = tpt[2];
                    }
                }

                // Recurses for every element, even one without From or To, so its children still
                // receive its transform.
                ComputeShapeAabb(element.Children, combinedMatrix, ref total);
            }
        }
    }
}
