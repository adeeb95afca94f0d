/*
 * Builds the construction plan for the huge cabin and ties its 3D model to that plan. Profile
 * lists every build stage in order, each with its material costs, and swaps that list into an
 * existing profile. Part takes one model element (its root group, name, texture and position) and
 * returns the stage it belongs to. It uses the same stage-code patterns as Profile, plus the
 * shared PostX table. Source prepares the model shape once per instance: it splits frame columns
 * into storeys and retextures timber faces through TimberFaces.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace GondolaCableCar;

internal static class CabinHugeBuildPlan
{
    /// <summary>
    /// Stamped into the profile that Profile builds, and used as Part's default revision. With the
    /// default, the branches gated on revision 8, 9 or 10 are not taken.
    /// </summary>
    internal const int Revision = 7;
    /// <summary>
    /// Returns a copy of previous in which only Construction is replaced. Stages are appended to
    /// one list in the order they are declared, and the local helpers all write into that list.
    /// </summary>
    internal static CabinConstructionProfile Profile(CabinConstructionProfile previous)
    {
        var stages = new List<ConstructionStage>();
        // The base frame stage costs 2 plates plus 2 iron rods.
        Floors("lower"); AddPost("frame-base", ConstructionMaterial.Plate, 2, new[] { new ConstructionIngredient(ConstructionMaterial.Rod, 2, ConstructionMetals.Iron) });
        Posts("lower");
        Panels("lower", "wall", ConstructionMaterial.Boards, 8);
        Add("wall-lower-end", ConstructionMaterial.Boards, 16);
        Add("wall-fore-partition-left", ConstructionMaterial.Boards, 12);
        Add("wall-fore-partition-right", ConstructionMaterial.Boards, 12);
        Panels("lower", "frame-window", ConstructionMaterial.DebarkedLogs, 2);
        Add("frame-window-lower-end", ConstructionMaterial.DebarkedLogs, 2);
        Add("frame-fore-partition", ConstructionMaterial.DebarkedLogs, 2);
        // When an amounts array is given, it overrides count for each band, so these lower glass
        // panes cost 4, 5 and 6 for bands 0, 1 and 2.
        Panels("lower", "glass", ConstructionMaterial.CabinGlass, 4, [4, 5, 6]);
        Add("glass-lower-end", ConstructionMaterial.CabinGlass, 6);
        Add("glass-fore-partition", ConstructionMaterial.CabinGlass, 6);
        // Each balcony rail stage costs 8 boards.
        foreach (var side in new[] { "left", "right", "end" }) Add($"rail-lower-{side}", ConstructionMaterial.Boards, 8);
        Add("door-balcony-lower", ConstructionMaterial.Boards, 4);
        Add("glass-door-balcony-lower", ConstructionMaterial.CabinGlass, 1);
        // Each side of the upper deck frame costs 4 logs plus 2 iron rods.
        foreach (var side in new[] { "left", "right", "front", "rear" })
            Add($"frame-deck-upper-{side}", ConstructionMaterial.DebarkedLogs, 4, new[] { new ConstructionIngredient(ConstructionMaterial.Rod, 2, ConstructionMetals.Iron) });
        Add("stairs-stringers", ConstructionMaterial.DebarkedLogs, 4);
        // Flights 0 to 2 take 8 boards each; flight 3 takes 4.
        for (var flight = 0; flight < 4; flight++) Add($"stairs-treads-{flight}", ConstructionMaterial.Boards, flight == 3 ? 4 : 8);
        // floor-upper-right-1 is added here, ahead of the loop. The loop below skips that one
        // code, so it appears once, at the front of the upper floor stages.
        Add("floor-upper-right-1", ConstructionMaterial.Planks, 8);
        foreach (var side in new[] { "right", "left" }) for (var band = 0; band < 3; band++) if (side != "right" || band != 1) Add($"floor-upper-{side}-{band}", ConstructionMaterial.Planks, 8);
        Add("rail-stairwell", ConstructionMaterial.Boards, 4, new[] { new ConstructionIngredient(ConstructionMaterial.Rod, 2, ConstructionMetals.Iron) });
        Posts("upper");
        // Upper wall panels cost 12, 8 and 4 boards for bands 0, 1 and 2 on each side.
        Panels("upper", "wall", ConstructionMaterial.Boards, 8, [12, 8, 4]);
        Add("wall-upper-end", ConstructionMaterial.Boards, 16);
        Add("wall-captain-left", ConstructionMaterial.Boards, 4);
        Add("wall-captain-right", ConstructionMaterial.Boards, 12);
        Add("wall-rear-partition-left", ConstructionMaterial.Boards, 12);
        Add("wall-rear-partition-right", ConstructionMaterial.Boards, 4);
        // With hinges set, only the band 1 window frames get an extra iron rod.
        Panels("upper", "frame-window", ConstructionMaterial.DebarkedLogs, 2, [4, 3, 2], true);
        Add("frame-window-upper-end", ConstructionMaterial.DebarkedLogs, 2);
        Add("frame-captain", ConstructionMaterial.DebarkedLogs, 2);
        Add("frame-rear-partition", ConstructionMaterial.DebarkedLogs, 2);
        // Four entry door leaves, pair 0 to 1 and side 0 to 1, each costing 4 boards. Part
        // rebuilds these codes from the root name.
        for (var pair = 0; pair < 2; pair++) for (var side = 0; side < 2; side++) Add($"door-entry-{pair}-{side}", ConstructionMaterial.Boards, 4);
        Add("door-captain", ConstructionMaterial.Boards, 4);
        Add("door-balcony-middle", ConstructionMaterial.Boards, 4);
        Panels("upper", "glass", ConstructionMaterial.CabinGlass, 5, [6, 4, 3]);
        Add("glass-upper-end", ConstructionMaterial.CabinGlass, 6);
        Add("glass-captain", ConstructionMaterial.CabinGlass, 6);
        Add("glass-rear-partition", ConstructionMaterial.CabinGlass, 6);
        for (var pair = 0; pair < 2; pair++) for (var side = 0; side < 2; side++) Add($"glass-door-entry-{pair}-{side}", ConstructionMaterial.CabinGlass, 1);
        Add("glass-door-balcony-middle", ConstructionMaterial.CabinGlass, 1);
        foreach (var side in new[] { "left", "right", "end" }) Add($"rail-middle-{side}", ConstructionMaterial.Boards, 8);
        // The attic deck frame has left, right and front sides only, each costing 1 iron rod on
        // top of 4 logs.
        foreach (var side in new[] { "left", "right", "front" }) Add($"frame-deck-attic-{side}", ConstructionMaterial.DebarkedLogs, 4, new[] { new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Iron) });
        Add("ladder-attic", ConstructionMaterial.Ladder, 4);
        Add("ladder-terrace", ConstructionMaterial.Ladder, 4);
        // Attic floor stages are keyed by pair 0 or 1. Part picks the pair from the sign of x.
        foreach (var side in new[] { "left", "right" }) for (var pair = 0; pair < 2; pair++) Add($"floor-attic-{side}-{pair}", ConstructionMaterial.Planks, 6);
        foreach (var side in new[] { "left", "right" }) Add($"frame-attic-{side}", ConstructionMaterial.DebarkedLogs, 4);
        Add("wall-attic-front", ConstructionMaterial.Boards, 24);
        Add("wall-attic-rear", ConstructionMaterial.Boards, 24);
        foreach (var side in new[] { "left", "right", "end" }) Add($"rail-upper-{side}", ConstructionMaterial.Boards, 8);
        Add("roof-frame-front", ConstructionMaterial.DebarkedLogs, 4, new[] { new ConstructionIngredient(ConstructionMaterial.Plate, 1, ConstructionMetals.Iron) });
        Add("roof-frame-rear", ConstructionMaterial.DebarkedLogs, 4, new[] { new ConstructionIngredient(ConstructionMaterial.Plate, 1, ConstructionMetals.Iron) });
        // Roof panels 0 to 6 cost 8 planks; panel 7 costs 6.
        for (var panel = 0; panel < 8; panel++) Add($"roof-panel-{panel}", ConstructionMaterial.Planks, panel == 7 ? 6 : 8);
        Add("roof-bindings", ConstructionMaterial.Plate, 2, new[] { new ConstructionIngredient(ConstructionMaterial.Rod, 2, ConstructionMetals.Iron) });
        Add("roof-canopy-frame", ConstructionMaterial.Rod, 2);
        Add("roof-canopy-left", ConstructionMaterial.Planks, 8);
        Add("roof-canopy-right", ConstructionMaterial.Planks, 8);
        Add("door-hatch-attic", ConstructionMaterial.Boards, 2);
        Add("door-hatch-terrace", ConstructionMaterial.Boards, 2);
        // Door and glass stages for each attic leaf are interleaved, so the order runs door,
        // glass, door, glass.
        for (var pair = 0; pair < 2; pair++) for (var side = 0; side < 2; side++)
        {
            Add($"door-attic-{pair}-{side}", ConstructionMaterial.Boards, 4);
            Add($"glass-attic-{pair}-{side}", ConstructionMaterial.CabinGlass, 3);
        }
        // Shoe and brace indices 0 to 3 match the slot that Part computes from the signs of x and
        // z.
        for (var shoe = 0; shoe < 4; shoe++) Add($"grip-shoe-{shoe}", ConstructionMaterial.Plate, 1);
        for (var brace = 0; brace < 4; brace++) Add($"grip-brace-{brace}", ConstructionMaterial.Rod, 2);
        Add("grip-saddle", ConstructionMaterial.Plate, 2);
        Add("grip-clamp", ConstructionMaterial.Rod, 4, new[] { new ConstructionIngredient(ConstructionMaterial.Plate, 2, ConstructionMetals.Iron) });
        Add("control-housing", ConstructionMaterial.Boards, 4, new[] { new ConstructionIngredient(ConstructionMaterial.Plate, 1, ConstructionMetals.Iron) });
        // The control stage is built directly rather than through Add. Its only ingredient is a
        // single copper rod.
        stages.Add(new ConstructionStage("control", ConstructionMaterial.Rod,
            new[] { new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Copper) }, null));
        var construction = previous.Construction;
        // The with-expression keeps every other field of previous. The new ConstructionProfile
        // copies code, size flags, recipe and kit material from the old one, then sets the new
        // stages, Revision and cabin output.
        return previous with
        {
            Construction = new ConstructionProfile(construction.Code, construction.Small, construction.Ceiling,
                construction.Recipe, construction.KitMaterial, stages, true, Revision, ConstructionOutput.Cabin),
        };

        // Every stage's first ingredient is its own material at the given amount, tagged Iron.
        // Extra ingredients follow it, and a null extra adds nothing.
        void Add(string code, ConstructionMaterial material, int amount,
            ConstructionIngredient[]? extra = null)
            => stages.Add(new ConstructionStage(code, material,
                new[] { new ConstructionIngredient(material, amount, ConstructionMetals.Iron) }.Concat(extra ?? Array.Empty<ConstructionIngredient>()), null));
        // Adds six floor stages, left and right for bands 0 to 2, at 8 planks each.
        void Floors(string level)
        {
            foreach (var side in new[] { "left", "right" })
                for (var band = 0; band < 3; band++)
                    Add($"floor-{level}-{side}-{band}", ConstructionMaterial.Planks, 8);
        }
        // Adds one post stage per entry in PostX, so eight per level, each costing 4 logs plus 1
        // iron plate.
        void Posts(string level)
        {
            for (var post = 0; post < PostX.Length; post++)
                AddPost($"frame-post-{level}-{post}", ConstructionMaterial.DebarkedLogs, 4,
                    new[] { new ConstructionIngredient(ConstructionMaterial.Plate, 1, ConstructionMetals.Iron) });
        }
        // Adds six stages named prefix-level-side-band. Example: Panels("lower", "wall", Boards,
        // 8) gives wall-lower-left-0 through wall-lower-right-2, at 8 boards each.
        void Panels(string level, string prefix, ConstructionMaterial material, int count,
            int[]? amounts = null, bool hinges = false)
        {
            foreach (var side in new[] { "left", "right" })
                for (var band = 0; band < 3; band++)
                    Add($"{prefix}-{level}-{side}-{band}", material, amounts?[band] ?? count,
                        hinges && band == 1 ? new[] { new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Iron) } : Array.Empty<ConstructionIngredient>());
        }
        // Same as Add, except extra must not be null.
        void AddPost(string code, ConstructionMaterial material, int amount, ConstructionIngredient[] extra)
            => stages.Add(new ConstructionStage(code, material,
                new[] { new ConstructionIngredient(material, amount, ConstructionMetals.Iron) }.Concat(extra), null));
    }
    /// <summary>
    /// Trims a model element name to its member name by cutting at " tile " and then at " timber
    /// section ". Example: "Side infill x tile 2" becomes "Side infill x". Part matches all its
    /// prefixes against this trimmed name.
    /// </summary>
    internal static string Member(string name)
    {
        var tile = name.IndexOf(" tile ", StringComparison.Ordinal); if (tile >= 0) name = name[..tile];
        var section = name.IndexOf(" timber section ", StringComparison.Ordinal); return section < 0 ? name : name[..section];
    }
    /// <summary>
    /// ConditionalWeakTable.GetValue runs the factory only once per source Shape instance. Later
    /// calls return the cached result, and the entry goes away when the source is collected.
    /// </summary>
    internal static Shape Source(Shape source) => Sources.GetValue(source, original =>
    {
        var shape = CabinHugeAssembly.LoftGlazing(original);
        // Only children of elements named "Large cabin iron frame" are rebuilt; all other elements
        // are returned as LoftGlazing produced them.
        foreach (var parent in shape.Elements.Where(e => e.Name == "Large cabin iron frame"))
        {
            var split = new List<ShapeElement>();
            foreach (var part in parent.Children ?? Array.Empty<ShapeElement>())
            {
                if (part.Name.StartsWith("Frame column ", StringComparison.Ordinal))
                {
                    // Each frame column is cut at multiples of 56 model units, so it becomes at
                    // most two segments: storey 0 below 56 and storey 1 from 56 to 112.
                    for (var storey = 0; storey < 2; storey++)
                    {
                        // Storey 0 keeps the column's own bottom. Storey 1 starts at 56 or at the
                        // column's bottom, whichever is higher. Example: a column from 0 to 100
                        // becomes 0–56 and 56–100.
                        var lower = storey == 0 ? part.From[1] : Math.Max(part.From[1], storey * 56d);
                        var upper = Math.Min(part.To[1], (storey + 1) * 56d);
                        // A column that ends at or below 56 has an empty storey 1 range (for
                        // example 56 to 40), so no second segment is made.
                        if (upper <= lower) continue;
                        var segment = part.Clone();
                        segment.Name = $"{part.Name} storey {storey}";
                        segment.From[1] = lower; segment.To[1] = upper;
                        // Grain 1 marks the column as vertical. TimberFaces then gives its y faces
                        // end grain and its side faces darkwood.
                        TimberFaces(segment, 1);
                        // Drops the y-facing face where the two segments meet: index 4 (up) on the
                        // lower segment and index 5 (down) on the upper.
                        if (storey == 0) segment.FacesResolved[4] = null;
                        else segment.FacesResolved[5] = null;
                        split.Add(segment);
                    }
                    // The unsplit column is left out; only its segments go into the new child
                    // list.
                    continue;
                }
                // Only rims whose bottom lies above 16 units are retextured. Lower rims are kept
                // unchanged.
                if ((part.Name.StartsWith("Long rim ", StringComparison.Ordinal) ||
                     part.Name.StartsWith("End rim ", StringComparison.Ordinal)) && part.From[1] > 16d)
                {
                    // The grain runs along the longer horizontal extent: 0 for x, 2 for z. A rim
                    // 40 units long in x and 4 in z gets grain 0.
                    var grain = part.To[0] - part.From[0] > part.To[2] - part.From[2] ? 0 : 2;
                    TimberFaces(part, grain);
                }
                split.Add(part);
            }
            // The children are swapped for the new array, keeping original order except that each
            // column is replaced by its segments.
            parent.Children = split.ToArray();
        }
        return shape;
    });
    /// <summary>
    /// Retextures every face that is not null according to which axis the face looks along. Faces 0
    /// and 2 look along z, faces 1 and 3 along x, and faces 4 and 5 along y. The face across the
    /// grain gets #endgrain and the rest get #darkwood.
    /// </summary>
    private static void TimberFaces(ShapeElement element, int grain)
    {
        foreach (var (face, index) in element.FacesResolved.Select((f, i) => (f, i)))
        {
            if (face is null) continue;
            var axis = index <= 3 ? (index is 0 or 2 ? 2 : 0) : 1;
            var end = index <= 3 ? 1 : 2;
            face.Texture = axis == grain ? "#endgrain" : "#darkwood";
            // Rotation is 90 when the grain runs along the face's texture axis: y for side faces,
            // z for top and bottom. Example: with grain 1, side faces get darkwood rotated 90, and
            // y faces get end grain at 0.
            face.Rotation = grain == end ? 90 : 0;
        }
    }
    /// <summary>
    /// Cache for Source, keyed by the source shape's identity.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Shape, Shape> Sources = new();
    /// <summary>
    /// Maps one model element to its build stage. Each root group has its own branch, and a root
    /// that matches no branch throws. Piece sets the second flag from the wood textures; Glazing
    /// sets both flags. Direct constructions pass false or a revision-gated condition.
    /// </summary>
    internal static CabinAssemblyPart Part(string root, string name, string texture, double x, double y, double z, int revision = CabinHugeBuildPlan.Revision)
    {
        var m = Member(name);
        // Default side and band come from position. z of 0 or less is left. x below -2.1 is band
        // 0, below 2.1 is band 1, otherwise band 2. Example: x = -3, z = 1 gives band 0 on the
        // right.
        var side = z <= 0 ? "left" : "right";
        var band = x < -2.1 ? 0 : x < 2.1 ? 1 : 2;
        var wood = texture is "wood" or "darkwood" or "endgrain";
        var glass = texture == "glass";
        // y below 3.5 is the lower level, anything else upper.
        var level = y < 3.5 ? "lower" : "upper";
        CabinAssemblyPart Glazing(string stage)
            => new(stage, true, true);
        CabinAssemblyPart Piece(string stage) => new(stage, wood, false);
        // Returns the index of the PostX value closest to x; MinBy keeps the first index on a tie.
        // Example: x = 1.5 is 0.48 from 1.02 and 0.95 from 2.45, so the result is post 4.
        int NearestPost() => Enumerable.Range(0, PostX.Length).MinBy(i => Math.Abs(PostX[i] - x));
        string Panel(string prefix) => $"{prefix}-{level}-{side}-{band}";
        if (root == "Large lower floor")
            return Piece($"floor-lower-{side}-{band}");
        if (root == "Large upper floor and stair landing")
            return Piece($"floor-upper-{side}-{band}");
        if (root == "Large attic floor around hatch")
            return Piece($"floor-attic-{side}-{(x >= 0 ? 1 : 0)}");
        if (root == "Large cabin iron frame")
        {
            if (m.StartsWith("Frame column ", StringComparison.Ordinal))
                return Piece($"frame-post-{level}-{NearestPost()}");
            // Straps and rivets join the nearest post's stage, but with both flags false
            // regardless of texture.
            if (m.StartsWith("Connection strap", StringComparison.Ordinal) ||
                m.StartsWith("Strap rivet", StringComparison.Ordinal))
                return new(($"frame-post-{level}-{NearestPost()}"), false, false);
            // Below y = 1 everything is frame-base. The flag is set only for revisions 8 and 9 on
            // metal texture, so it is false at the default revision.
            if (y < 1) return new("frame-base", revision >= 8 && revision < 10 && texture == "metal", false);
            if (y > 7) return Piece($"frame-attic-{side}");
            // End rims pick front or rear by the sign of x. Other members keep the z side. y below
            // 5 goes to the upper deck frame, above that to the attic deck.
            var field = m.StartsWith("End rim", StringComparison.Ordinal) ? x < 0 ? "front" : "rear" : side;
            return Piece((y < 5 ? "frame-deck-upper-" : "frame-deck-attic-") + field);
        }
        if (root == "Large stair flights")
        {
            if (m.StartsWith("Stair stringer", StringComparison.Ordinal)) return Piece("stairs-stringers");
            // Math.Round rounds halves to even by default, so y = 1.25 gives 4.5, which becomes
            // tread 4. Named lower-flight risers and treads use the number in their last word
            // instead.
            var tread = (int)Math.Round(7 - y * 2);
            if (m.StartsWith("Lower flight riser", StringComparison.Ordinal))
                tread = int.Parse(m.Split(' ').Last(), System.Globalization.CultureInfo.InvariantCulture);
            else if (m.StartsWith("Lower flight tread", StringComparison.Ordinal))
                tread = int.Parse(m.Split(' ').Last(), System.Globalization.CultureInfo.InvariantCulture);
            // Integer division truncates, so treads 6 and 5 map to flight 0, 4 and 3 to flight 1,
            // 2 and 1 to flight 2, and 0 to flight 3. The clamp keeps the result within flights 0
            // to 3.
            return Piece($"stairs-treads-{Math.Clamp((6 - tread) / 2, 0, 3)}");
        }
        if (root is "Large side walls and window frames" or "Large end walls and windows")
        {
            var end = root == "Large end walls and windows";
            // These name prefixes are tested in order, so the first match wins, before any wall or
            // glass sorting.
            if (m.StartsWith("Attic gable", StringComparison.Ordinal)) return Piece(x < 0 ? "wall-attic-front" : "wall-attic-rear");
            if (m.StartsWith("Fore terrace", StringComparison.Ordinal)) return Piece("rail-upper-" + (end ? "end" : side));
            if (m.StartsWith("Balcony", StringComparison.Ordinal)) return Piece("rail-" + (level == "upper" ? "middle" : "lower") + "-" + (end ? "end" : side));
            if (m.StartsWith("Attic door", StringComparison.Ordinal) || m.StartsWith("Attic outer hinge", StringComparison.Ordinal)) return Piece("frame-attic-" + side);
            if (m.StartsWith("Upper deck apron", StringComparison.Ordinal)) return Piece($"floor-upper-{side}-{band}");
            if (m.StartsWith("Side ", StringComparison.Ordinal))
            {
                var fields = m.Split(' ');
                // The band number is taken from the fifth word of the name when the second word is
                // "infill" or "glass", and from the sixth word otherwise. The parse throws if that
                // word is missing or not an integer.
                var count = int.Parse(fields[fields[1] is "infill" or "glass" ? 4 : 5], System.Globalization.CultureInfo.InvariantCulture);
                // On the lower level numbers 2 and 3 give band 0, 4 and 7 give band 1, and
                // anything else band 2. On the upper level up to 2 gives band 0, up to 4 band 1,
                // and above that band 2. This overrides the band taken from x.
                band = level == "lower" ? count is 2 or 3 ? 0 : count is 4 or 7 ? 1 : 2 : count <= 2 ? 0 : count <= 4 ? 1 : 2;
            }
            if (m.StartsWith("Entry hinge", StringComparison.Ordinal) || m.StartsWith("Entry fixed hinge", StringComparison.Ordinal) || m.StartsWith("Door lintel", StringComparison.Ordinal))
                return Piece(Panel("frame-window"));
            var framing = m.Contains("jamb", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("head", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("sill", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("glazing rail", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("lintel", StringComparison.OrdinalIgnoreCase);
            // Glass wins over framing. End walls drop side and band and use a single level-end
            // stage. Side walls use the full panel code.
            var where = end ? (glass ? "glass" : framing ? "frame-window" : "wall") + "-" + level + "-end" : Panel(glass ? "glass" : framing ? "frame-window" : "wall");
            return glass ? Glazing(where) : Piece(where);
        }
        if (root is "Large captain partition" or "Large rear balcony partition" or "Large fore balcony partition")
        {
            if (revision >= 8)
            {
                // Ladder bays are not windows; they are narrow opaque partitions.
                if (m == "Captain ladder opaque infill") return Piece("wall-captain-ladder");
                if (m == "Rear ladder opaque infill") return Piece("wall-rear-ladder");
            }
            var prefix = root == "Large captain partition" ? "captain" : root == "Large rear balcony partition" ? "rear-partition" : "fore-partition";
            // Captain and rear partitions choose side by a marker in the name instead of by z. The
            // fore partition keeps the z-based side.
            if (prefix == "captain") side = m.Contains("panel -3.25", StringComparison.Ordinal) ? "left" : "right";
            else if (prefix == "rear-partition") side = m.Contains("lower -3.375", StringComparison.Ordinal) ? "left" : "right";
            // Unlike the wall branch, "upper" also counts as framing here, so any member with that
            // word goes to frame-prefix unless it is glass.
            var framing = m.Contains("jamb", StringComparison.OrdinalIgnoreCase) || m.Contains("head", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("upper", StringComparison.OrdinalIgnoreCase) || m.Contains("lintel", StringComparison.OrdinalIgnoreCase);
            return glass ? Glazing("glass-" + prefix) : Piece(framing ? "frame-" + prefix : "wall-" + prefix + "-" + side);
        }
        if (root == "Large stairwell guard") return Piece("rail-stairwell");
        if (root == "Large roof and attic ceiling")
        {
            if (m.StartsWith("Roof crown section", StringComparison.Ordinal))
                return Piece($"roof-panel-{int.Parse(m.Split(' ').Last(), System.Globalization.CultureInfo.InvariantCulture)}");
            if (m.StartsWith("Roof crown seam", StringComparison.Ordinal))
                return new(revision >= 9 ? "roof-panel-7" : "roof-bindings", false, false);
            return Piece(x < 0 ? "roof-frame-front" : "roof-frame-rear");
        }
        if (root == "Large rear balcony canopy")
        {
            // The trailing space in each prefix keeps, for example, "Balcony canopy 1" from
            // matching "Balcony canopy 10".
            if (m.StartsWith("Balcony canopy -1 ", StringComparison.Ordinal) ||
                m.StartsWith("Balcony canopy 1 ", StringComparison.Ordinal))
                return Piece("roof-canopy-" + side);
            return new("roof-canopy-frame", false, false);
        }
        if (root == "Large attic ladder")
        {
            var terrace = m.StartsWith("Fore terrace", StringComparison.Ordinal);
            // Backing is ordinary finished interior hull; only rungs are fitted.
            if (revision >= 9 && m.Contains("ladder backing", StringComparison.Ordinal))
                return Piece(terrace
                    ? y < 4.65 ? "wall-captain-right" : "wall-captain-ladder"
                    : y < 4.6 ? "wall-rear-partition-right" : "wall-rear-ladder");
            // The flag follows the wood test only from revision 10; before that it is false.
            return new(terrace ? "ladder-terrace" : "ladder-attic",
                revision >= 10 && wood, false);
        }
        if (root == "Large captain console")
        {
            if (m.StartsWith("Lever ", StringComparison.Ordinal) ||
                m.StartsWith("Helm ", StringComparison.Ordinal)) return new("control", false, false);
            return Piece("control-housing");
        }
        if (root == "Large roof suspension and cable grip")
        {
            // From revision 10 the whole suspension goes to one grip stage.
            if (revision >= 10) return new("grip", false, false);
            // slot = 0 or 1 for the x sign, plus 0 or 2 for the z sign. Example: x = -1, z = 1
            // gives slot 2.
            var slot = (x < 0 ? 0 : 1) + (z < 0 ? 0 : 2);
            if (m.StartsWith("Suspension shoe", StringComparison.Ordinal) ||
                m.StartsWith("Suspension anchor", StringComparison.Ordinal)) return new("grip-shoe-" + slot, false, false);
            if (m.StartsWith("Suspension diagonal", StringComparison.Ordinal)) return new("grip-brace-" + slot, false, false);
            return new(m == "Suspension centre saddle" ? "grip-saddle" : "grip-clamp", false, false);
        }
        if (root.StartsWith("Large entry ", StringComparison.Ordinal))
        {
            // Any root name containing "left" is pair 0. A name ending in " 0" is leaf 0;
            // everything else is leaf 1.
            var pair = root.Contains("left", StringComparison.Ordinal) ? 0 : 1;
            var leaf = root.EndsWith(" 0", StringComparison.Ordinal) ? 0 : 1;
            return glass ? Glazing($"glass-door-entry-{pair}-{leaf}") : Piece($"door-entry-{pair}-{leaf}");
        }
        if (root == "Large captain door") return Piece("door-captain");
        if (root is "Large balcony door" or "Large fore balcony door")
        {
            var where = root == "Large balcony door" ? "balcony-middle" : "balcony-lower";
            return glass ? Glazing("glass-door-" + where) : Piece("door-" + where);
        }
        if (root is "Large attic hatch" or "Large fore terrace hatch")
            return Piece(root == "Large attic hatch" ? "door-hatch-attic" : "door-hatch-terrace");
        if (root.StartsWith("Large attic side ", StringComparison.Ordinal))
        {
            // Pair and leaf are read from markers in the root name, where the trailing spaces keep
            // the match exact. From revision 10 glass panes join the door stage.
            var pair = root.Contains("side -1 ", StringComparison.Ordinal) ? 0 : 1;
            var leaf = root.Contains("pair 0 ", StringComparison.Ordinal) ? 0 : 1;
            return revision >= 10 ? Piece($"door-attic-{pair}-{leaf}")
                : glass ? Glazing($"glass-attic-{pair}-{leaf}") : Piece($"door-attic-{pair}-{leaf}");
        }
        // Throwing here makes an unmapped group or name fail loudly instead of being left out of
        // every stage.
        throw new ArgumentException("Unassigned Huge house member: " + root + "/" + name);
    }
    /// <summary>
    /// Sorted x positions for the posts. Their count sets how many post stages Posts creates, and
    /// NearestPost searches them.
    /// </summary>
    private static readonly double[] PostX = [-6.375, -4.2, -2.45, -1.02, 1.02, 2.45, 4.2, 6.375];
}
