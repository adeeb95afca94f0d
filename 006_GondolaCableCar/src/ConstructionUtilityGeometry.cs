/*
 * Builds the display shape for a construction site. Non-utility profiles load their static shape.
 * Controls combine the neutral ceiling control shape with a renamed axle shape and lower the
 * plinth on a medium deck. Platforms build one element per placement cell, each wrapping a rotated
 * step or flat platform shape at that cell's offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace GondolaCableCar; 

internal static class ConstructionUtilityGeometry {
    /// <summary>
    /// Works on a clone and moves the bottom of each plinth element to -4 only when the site sits
    /// on a medium deck.
    /// </summary>
    internal static Shape FitFloor(Shape source, ConstructionSiteState site) {
        var shape = source.Clone();
        if (OnMediumDeck(site)) {
            foreach (var element in shape.Elements)
                if (element.Name?.StartsWith("Oak control plinth",
                        StringComparison.Ordinal) ?? false)
                    if (element.From is { Length: >= 2 }) element.From[1] = -4;
        }
        return shape;
    }
    /// <summary>
    /// True for a medium-loop station control or any large single control, placed exactly 1 above
    /// or 5 below the station Y.
    /// </summary>
    internal static bool OnMediumDeck(ConstructionSiteState site) =>
        (site.UtilityMediumLoop && site.ProfileCode == "stationcontrol" ||
         site.ProfileCode == "large-single-control") &&
        (site.Y == site.UtilityStationY + 1 || site.Y == site.UtilityStationY - 5);
    internal static Shape Source(ConstructionSiteState site,
            Func<string, Shape> load) {
        if (!ConstructionUtilities.IsUtility(site.ProfileCode))
            return load(ConstructionShapeGroups.StaticShape(site.ProfileCode));
        if (ConstructionUtilities.IsControl(site.ProfileCode)) {
            var shape = load("ceilingstationcontrol-neutral").Clone();
            var large = site.ProfileCode == "large-single-control";
            var axle = load(large
                ? "large-single-control-axle"
                : "stationpoweraxlebottom").Clone();
            for (var i = 0; i < axle.Elements.Length; i++) {
                // Each element gets a numbered name, and new From and To arrays so the edits below
                // change only these arrays.
                var e = axle.Elements[i]; e.Name = "Utility wooden axle " + i;
                e.From = e.From.ToArray(); e.To = e.To.ToArray();
                if (!large) {
                    // The small axle spans 0 (or -4 on a medium deck) up to 8, with each element
                    // shifted 0.01 inward per index; element 2, for example, spans 0.02 to 7.98.
                    // The large axle keeps its loaded extents.
                    e.From[1] = OnMediumDeck(site) ? -4 + i * .01 : i * .01;
                    e.To[1] = 8 - i * .01;
                }
            }
            shape.Elements = shape.Elements.Concat(axle.Elements).ToArray();
            return FitFloor(shape, site);
        }
        var width = ConstructionUtilities.PlatformWidth(site);
        // Cells are computed around origin 0 with heading 0, giving offsets in block units
        // relative to the site.
        var cells = StationBoardingPlatform.GetPlacementCells(
            new BlockPos(0), 0, width, ConstructionUtilities.PlatformLength(site));
        var elements = new List<ShapeElement>();
        foreach (var (offset, location) in cells) {
            var step = location.StartsWith(
                "stationplatform-step", StringComparison.Ordinal);
            var local = load(step ? "stationplatform-step" : "stationplatform").Clone();
            // A step's suffix sets its turn: east 90, west 270, north 180, and any other suffix 0.
            var rotation = step
                ? location.EndsWith("east") ? 90 :
                  location.EndsWith("west") ? 270 :
                  location.EndsWith("north") ? 180 : 0
                : 0;
            // Two levels of nesting: the inner zero-size element turns the loaded parts about (8,
            // 0, 8), the block footprint's centre.
            var inner = new ShapeElement {
                Name = "Platform local orientation",
                From = new double[3], To = new double[3],
                RotationOrigin = new double[] { 8, 0, 8 }, RotationY = rotation,
                FacesResolved = new ShapeElementFace[6], Children = local.Elements
            };
            // The outer element moves the section to its cell, at 16 units per block.
            var from = new double[] { offset.X * 16, 0, offset.Z * 16 };
            var element = new ShapeElement {
                Name = "Boarding platform section", From = from,
                To = from.ToArray(), FacesResolved = new ShapeElementFace[6],
                Children = new[] { inner }
            };
            // Sets ParentElement down the whole new subtree, with the section as a root.
            Link(element, null);
            elements.Add(element);
        }
        return new Shape { TextureWidth = 16, TextureHeight = 16, Elements = elements.ToArray() };
    }
    private static void Link(ShapeElement element, ShapeElement parent) {
        element.ParentElement = parent;
        if (element.Children != null)
            foreach (var child in element.Children) Link(child, element);
    }
}
