/*
 * Builds the power-axle models for a construction site, chosen by its profile code. A full station
 * gets roof and bottom axles, plus a console axle when the control is split. A slim standard site
 * gets one bottom axle, and an underground station one side axle. A small station gets side and
 * bottom axles plus an optional console shaft. Each part is a cloned asset wrapped in zero-size
 * parent elements that hold its rotation and block offset, and any other profile yields an empty
 * array.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;

namespace GondolaCableCar;

internal static class ConstructionPowerGeometry {
    internal static ConstructionPowerPart[] Create(ConstructionSiteState site, GondolaCableCarConfig config, Func<string, Shape> load) {
        List<ConstructionPowerPart> result = new();
        if(site.ProfileCode == "station") {
            axe("roof", "stationpoweraxle", "stationpowerport-" + StructureDefinition.GetStationPowerPortSide(site.Heading/2, GondolaStructureStyle.Surface), StructureDefinition.GetStationPowerPortOffset(site.Heading/2, config, GondolaStructureStyle.Surface), 0);
            axe("bottom", "stationpoweraxlebottom", "stationpowerport-bottom", StructureDefinition.GetStationBottomPowerPortOffset(site.Heading/2), 0);
            if(ConstructionControlGeometry.IsSplit(site)) axe("console", "stationconsoleaxle", "stationpowerport-bottom", GondolaUtil.RotateOffset(new BlockPos(3, 0, -3), site.Heading/2), 0);
            return result.ToArray();
        }
        // This is checked after the full station branch, so a site with profile "station" never
        // reaches the slim path; the slim offset takes another form once PlanRevision reaches 9.
        if(ConstructionControlGeometry.StandardSlim(site)) {
            axe("bottom", "stationpoweraxlebottom", "ceilingstationcontrol-north-neutral", ConstructionControlGeometry.SlimOffset(site.Heading/2, site.PlanRevision >= 9), 0);
            return result.ToArray();
        }
        if(site.ProfileCode == "station-underground") {
            // The yaw is -45 degrees per heading step, so a Heading of 2 turns the axle -90
            // degrees about the vertical axis.
            axe("side", "stationpoweraxlehorizontal", "stationpowerportunderground-" + StructureDefinition.GetStationPowerPortSide(site.Heading/2, GondolaStructureStyle.Underground), StructureDefinition.GetStationPowerPortOffset(site.Heading/2, config, GondolaStructureStyle.Underground), -site.Heading * 45);
            return result.ToArray();
        }
        if(site.ProfileCode == "small-station") {
            CollisionCell o = SmallStationControl.PowerOffset(site.Heading);
            BlockPos offset = new BlockPos(o.X, o.Y, o.Z);
            string source = SmallStationControl.Side(site.Heading);
            string texture = "small-station-power-" + source;
            // Each side maps to a count of quarter turns, used as a negative yaw: north gives 3
            // and so -270 degrees, and south gives -90.
            int quarter = source switch { "north" => 3, "east" => 0, "south" => 1, _ => 2 };
            axe("side", "small-poweraxle", texture, offset, -quarter * 90);
            axe("bottom", "stationpoweraxlebottom", texture, offset, 0);
            if(ConstructionControlGeometry.IsSplit(site)) {
                Shape shaft = load("small-poweraxle").Clone();
                // The shaft is laid horizontal by a 90 degree turn about Z around the block
                // centre, then lifted 6.5 shape units by the zero-size parent below.
                ShapeElement spin = new ShapeElement { Name = "Console wooden drive shaft", From = new double[3], To = new double[3], RotationOrigin = new double[] { 8, 8, 8 }, RotationZ = 90, FacesResolved = new ShapeElementFace[6], Children = shaft.Elements };
                ShapeElement posture = new ShapeElement { Name = "Console drive shaft height", From = new double[] { 0, 6.5, 0 }, To = new double[] { 0, 6.5, 0 }, FacesResolved = new ShapeElementFace[6], Children = new[] { spin } };
                Link(posture, null);
                shaft.Elements = new[] { posture };
                result.Add(new ConstructionPowerPart("console", texture, shaft));
            }
        }
        return result.ToArray();
        // Sets every element's ParentElement to the element that now holds it, so the asset's
        // elements point into the new wrapper chain.
        void Link(ShapeElement element, ShapeElement parent) {
            element.ParentElement = parent;
            if(element.Children != null) foreach(ShapeElement child in element.Children) Link(child, element);
        }
        void axe(string code, string asset, string texture, BlockPos offset, float yaw) {
            Shape shape = load(asset).Clone();
            ShapeElement shaper = new ShapeElement { Name = "Construction power orientation", From = new double[3], To = new double[3], RotationOrigin = new double[] { 8, 0, 8 }, RotationY = yaw, FacesResolved = new ShapeElementFace[6], Children = shape.Elements };
            // Block offsets become shape units at 16 per block, so an offset of (1, 0, -2) places
            // the part at (16, 0, -32).
            double[] translation = new double[] { offset.X * 16, offset.Y * 16, offset.Z * 16 };
            // From and To are equal, so this element has no size and only moves its child; To gets
            // its own array.
            ShapeElement placement = new ShapeElement { Name = "Construction power " + code, From = translation, To = (double[])translation.Clone(), FacesResolved = new ShapeElementFace[6], Children = new[] { shaper } };
            Link(placement, null);
            shape.Elements = new[] { placement };
            result.Add(new ConstructionPowerPart(code, texture, shape));
        }
    }
}
