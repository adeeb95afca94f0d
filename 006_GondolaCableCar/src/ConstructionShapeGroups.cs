/*
 * Maps each baked construction element name to the animation group it moves with, and each profile
 * to its static shape code. The state-aware Group first applies per-profile, per-revision rules,
 * so saves from older plan revisions keep their grouping. Anything it does not settle falls
 * through to the name-only Group, which checks an ordered list of name patterns per profile. Both
 * overloads throw ArgumentException for names they cannot place, so an unknown part stops the
 * caller instead of landing in a default group.
 */
using System;
using System.Text.RegularExpressions;

#nullable disable
namespace GondolaCableCar;

/// <summary>Stable animation groups derived from the baked construction-element names.</summary>
internal static class ConstructionShapeGroups {
    /// <summary>Durable authored group for a baked part; obsolete revisions keep their authored grouping.</summary>
    internal static string Group(ConstructionSiteState state, string name) {
        // Medium-loop profiles are handled entirely in this block and end in the name-only
        // overload. That overload accepts only the text before the first '/' when it equals a
        // stage code of the profile.
        if (MediumLoopConstructionProfiles.ByCode.ContainsKey(state.ProfileCode)) {
            if (state.ProfileCode == "medium-loop-station" && name != null) {
                int separator = name.IndexOf('/');
                // A name without '/' or starting with it yields an empty element, so it matches
                // none of the control groups.
                string element = separator > 0 ? name[..separator] : "";
                if (element is "control" or "control-body" or "control-axle") {
                    return element;
                }
            }
            // Tower revisions below 3 fold every ladder part, whether named "ladder-..." or
            // "ladder/...", into one "ladder" group.
            if (state.ProfileCode is "medium-loop-tower" or "medium-loop-high-tower"
                && state.PlanRevision < 3 && (name?.StartsWith("ladder-", StringComparison.Ordinal) == true
                || name?.StartsWith("ladder/", StringComparison.Ordinal) == true)) {
                return "ladder";
            }
            if (state.ProfileCode is "medium-loop-tower" or "medium-loop-high-tower"
                && state.PlanRevision < 3 && name?.StartsWith("maintenance-platform/", StringComparison.Ordinal) == true) {
                return "maintenance-platform";
            }
            // Before revision 2, upper-frame-2, -3 and -4 all move with upper-frame-1.
            if (state.ProfileCode is "medium-loop-tower" or "medium-loop-high-tower"
                && state.PlanRevision < 2 && name is not null
                && (name.StartsWith("upper-frame-2/") || name.StartsWith("upper-frame-3/")
                || name.StartsWith("upper-frame-4/"))) {
                return "upper-frame-1";
            }
            if (state.ProfileCode == "medium-loop-entry" && state.PlanRevision < 2
                && name?.StartsWith("bearing-frame/", StringComparison.Ordinal) == true) {
                // Old entry plans split the bearing frame by name: a part containing " rear" goes
                // to cross-frame-0, any other to cross-frame-1.
                return name.Contains(" rear", StringComparison.Ordinal) ? "cross-frame-0" : "cross-frame-1";
            }
            return Group(state.ProfileCode, name);
        }
        if (state.ProfileCode == "stationguide" && state.PlanRevision >= 6 && name != null) {
            if (name.Contains("approach post")) return name.Contains("front") ? "posts-0" : "posts-1";
            if (name.StartsWith("Detailed roller", StringComparison.Ordinal)) return "mount";
            return name.Contains("side log rail") || name.Contains("approach eave") ? "frame" : "roof";
        }
        if (state.PlanRevision >= 4 && name != null && state.ProfileCode == "station-underground") {
            // From revision 5 the front/back split uses "front" in the name; revisions 4 uses a
            // leading "Left". A matching front or left log goes to posts-0, any other to posts-1.
            if (name.Contains("leaning station log")) return (state.PlanRevision >= 5
                ? name.Contains("front", StringComparison.Ordinal) : name.StartsWith("Left", StringComparison.Ordinal))
                ? "posts-0" : "posts-1";
            if (name.Contains("timber cap")) return "frame-long";
            if (name.Contains("timber crossbeam")) return "frame-cross";
            // Only rollers 0 to 2 followed by a space or the end of the name match. "Detailed
            // roller 1 axle" gives mount-1; "Detailed roller 12" does not match and falls through.
            System.Text.RegularExpressions.Match shared = System.Text.RegularExpressions.Regex.Match(
                name ?? "", "^Detailed roller ([012])(?: |$)");
            if (shared.Success) return "mount-" + shared.Groups[1].Value;
        }
        // Converging posts give four groups: front-left 0, front-right 1, rear-left 2, rear-right
        // 3. For example "Left front converging post" yields posts-0.
        if (state.PlanRevision >= 4 && name != null && state.ProfileCode == "tower" && name.EndsWith(
            "converging post", StringComparison.Ordinal)) return "posts-" + (name.Contains("front")
            ? name.StartsWith("Left", StringComparison.Ordinal) ? 0 : 1 : name.StartsWith("Left",
            StringComparison.Ordinal) ? 2 : 3);
        if (state.PlanRevision >= 4 && name != null && state.ProfileCode == "station-ceiling")
            return name?.StartsWith("Ceiling mounting plate", StringComparison.Ordinal) == true ? "mount" : "frame";
        // Every stationplatform part, including a null name, goes to the single "platform" group.
        if (state.ProfileCode == "stationplatform") return "platform";
        if (state.ProfileCode == "small-ceiling-station" && state.PlanRevision >= 3)
            return name?.StartsWith("Ceiling iron crossbeam", StringComparison.Ordinal) == true
                || name?.StartsWith("Mounting ", StringComparison.Ordinal) == true ? "mount" : "frame";
        // Control profiles split into the axle, a body group for pedestal or plinth parts, and
        // "control" for everything else, including a null name.
        if (ConstructionUtilities.IsControl(state.ProfileCode)) {
            if (name?.StartsWith("Utility wooden axle", StringComparison.Ordinal) == true) {
                return "control-axle";
            }

            return name != null && (name.Contains("pedestal") || name.Contains("plinth")) ? "control-body" : "control";
        }

        if (state.ProfileCode == "small-station" && state.PlanRevision >= 2
            && Group(state.ProfileCode, name) == "frame-control") {
            return name.Contains("-1.5", StringComparison.Ordinal) ? "frame-rear" : "frame-front";
        }

        // Station revision 0 and every profile not settled above use the name-only grouping.
        if (state.ProfileCode != "station" || state.PlanRevision == 0) {
            return Group(state.ProfileCode, name);
        }

        if (name == null) {
            throw new ArgumentException("Missing construction element name.");
        }

        if (name.StartsWith("Station floor section ", StringComparison.Ordinal)) {
            // The prefix is 22 characters, so this is the first character after it: "Station floor
            // section 2" gives "floor-2".
            return "floor-" + name[22];
        }

        if (name.StartsWith("Station roof section ", StringComparison.Ordinal)) {
            // Same pattern with the 21-character roof prefix: "Station roof section 0" gives
            // "roof-0".
            return "roof-" + name[21];
        }

        if (name.EndsWith(" post", StringComparison.Ordinal)) {
            // "front quarter" is tested before plain "front" because it also contains "front".
            // "Right front quarter post" gives posts-1, "Left rear post" gives posts-3.
            return "posts-" + (name.Contains("front quarter") ? 1 : name.Contains("rear quarter") ? 2
                : name.Contains("front") ? 0 : 3);
        }

        if (name.Contains("handrail") || name.Contains("outer brace")) {
            return name.Contains("front") ? "frame-front" : "frame-rear";
        }

        if (name.Contains("eave beam") || name.Contains("entrance arch")) {
            return "frame-center";
        }

        if (name.Contains("machinery bearer")) {
            return "bearers";
        }

        if (name.Contains("rafter")) {
            return name.Contains("front") ? "roof-0" : "roof-2";
        }

        // The optional "bridge " or "upper hanger " word lets these roller variants share the
        // mount group of their index.
        Match roller = Regex.Match(name, "^Detailed roller (?:bridge |upper hanger )?([012])(?: |$)");
        if (roller.Success) {
            return "mount-" + roller.Groups[1].Value;
        }

        // Revised station parts must match one rule above; a new part needs a rule here before it
        // can be grouped.
        throw new ArgumentException("Unassigned revised station part: " + name);
    }

    /// <summary>
    /// Only the listed full-size profiles, medium-loop profiles and profiles defined as Small have
    /// a static shape; any other code throws.
    /// </summary>
    internal static string StaticShape(string profile) => profile switch {
        "station" => "stationlarge-detailed-static", "station-underground" => "stationundergroundlarge-detailed-static",
        "station-ceiling" => "stationceilinglarge-detailed-static",
        "tower-ceiling" => "towerceilinglarge-detailed-static",
        "stationguide" => "stationguidelarge-detailed-static",
        "stationguide-underground" => "stationguideundergroundlarge-detailed-static",
        "tower" => "towerlarge-detailed-static",
        _ when MediumLoopConstructionProfiles.ByCode.ContainsKey(profile) => profile + "-static",
        _ when ConstructionProfiles.All.TryGetValue(profile, out ConstructionProfile definition) && definition.Small
            => profile + "-static", _ => throw new ArgumentException("Unknown construction profile: " + profile)
    };

    internal static string Group(string profile, string name) {
        // Null and empty names are rejected for every profile, including ceiling profiles that
        // would otherwise ignore the name.
        if (string.IsNullOrEmpty(name)) {
            throw new ArgumentException("Construction elements need stable names.", nameof(name));
        }

        bool Has(string part) => name.Contains(part, StringComparison.Ordinal);
        bool Starts(string part) => name.StartsWith(part, StringComparison.Ordinal);
        // Medium-loop names resolve only through the profile's stage codes; a matching prefix that
        // is not a stage code throws.
        if (MediumLoopConstructionProfiles.ByCode.TryGetValue(profile, out ConstructionProfile medium)) {
            int separator = name.IndexOf('/');
            string element = separator > 0 ? name[..separator] : string.Empty;
            foreach (ConstructionStage stage in medium.Stages) {
                if (stage.Code == element) {
                    return element;
                }
            }

            throw new ArgumentException("Unassigned medium-loop model element: " + name);
        }

        // Ceiling profiles put every part, whatever its name, into "mount".
        if (profile == "station-ceiling" || profile == "tower-ceiling" || profile.StartsWith(
                "small-ceiling-", StringComparison.Ordinal)) {
            return "mount";
        }

        // Checks run in order and the first match wins, so "Roof post" groups as posts, not roof.
        if (profile == "station") {
            if (name == "Continuous station platform" || Starts("Station floor section ")) {
                return "floor";
            }
            if (name.EndsWith(" post", StringComparison.Ordinal)) {
                return "posts";
            }
            if (Has("roof") || Has("Roof") || Has("rafter")) {
                return "roof";
            }
            if (Has("eave beam") || Has("handrail") || Has("outer brace") || Has("entrance arch")
                || Has("machinery bearer") || Starts("Detailed roller")) {
                return "frame";
            }
        }
        if (profile == "station-underground") {
            if (Has("leaning station log")) return "posts";
            if (Has("timber cap") || Has("timber crossbeam") || Starts("Detailed roller")) return "frame";
        }
        if (profile == "stationguide") {
            if (Has("approach post")) return "posts";
            if (Starts("Detailed roller")) return "mount";
            if (Has("side log rail") || Has("approach eave") || Has("approach machinery")
                || Has("approach roof") || Has("Approach roof") || Has("approach rafter")) return "frame";
        }
        if (profile == "stationguide-underground") {
            if (Has("leaning underground entry log")) return "posts";
            if (Has("timber crossbeam")) return "frame";
            if (Starts("Detailed roller")) return "mount";
        }
        if (profile == "tower") {
            // Converging posts are checked first, so their names cannot fall into the brace or
            // mount groups below.
            if (name.EndsWith("converging post", StringComparison.Ordinal)) {
                return "posts";
            }
            if (Has("side log tie") || Has("connected side brace") || Starts("Lower portal cross brace")) {
                return "braces";
            }
            if (Starts("Tower crown crossbeam") || Starts("Crown longitudinal bearer")) {
                return "frame";
            }
            if (Starts("Maintenance ladder")) {
                return "ladder";
            }
            if (Has("post strap") || Has("post bolt") || Starts("Portal cross joint")
                || Starts("Portal joint rivet") || Starts("Detailed roller")) {
                return "mount";
            }
        }

        if (profile == "small-station") {
            if (Starts("Boarding deck") || Starts("Entry step") || name == "Console foundation") {
                return "platform";
            }
            if (Starts("Central stone upright")) {
                return "posts";
            }
            if (Starts("Crosshead") || Starts("Station joint") || Starts("Post steel foot")
                || Starts("Foot ") || Starts("Station roller")) {
                return "frame-control";
            }
        }
        if (profile == "small-double-tower" || profile == "small-single-tower") {
            if (Starts("Andesite pier") || Starts("Pier extension")) {
                return "posts";
            }
            if (Starts("Maintenance ladder") || Starts("Ladder extension")) {
                return "ladder";
            }
            if (Starts("Pier reinforcing") || Starts("Iron crosshead") || Starts("Crosshead") || Starts("Roller ")) {
                return "frame";
            }
        }
        if (profile == "small-entry" && Starts("Stone upright")) return "posts";
        if (profile == "small-entry" && (Starts("Upright collar") || Starts("Entry crosshead")
            || Starts("Entry joint") || Starts("Entry roller"))) return "frame";
        if (profile == "small-turnaround" && Starts("Turn central stone pier")) return "posts";

        // A profile whose rules all miss, or a profile without rules here, ends in this exception
        // with both profile and name in the message.
        throw new ArgumentException("Unassigned construction part: " + profile + "/" + name);
    }
}
