/*
 * Copies the rule values of a project JSON text onto an existing Board in three steps: the
 * board.Setup minimums, then named net classes, then net-to-class assignments looked up through
 * board.Nets by net name. Each property is optional, so a missing, non-numeric or wrongly typed
 * value leaves the board's current value in place. A non-object root, or a net_settings that is
 * absent or not an object, ends the load early. All lengths pass through TryReadNm, which turns
 * millimetre decimals into whole nanometres.
 */
using System.Globalization;
using System.Text.Json;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;

namespace TorlaVo.Core.IO;

/// <summary>
/// Applies the design rules of a KiCad project file (.kicad_pro JSON) to a parsed board: the
/// board-level minimums of board.design_settings.rules and the net classes and explicit net
/// assignments of net_settings (at the root or under board.design_settings). Lengths in the file
/// are millimetres; the board holds nanometres.
/// </summary>
public static class KicadProjectLoader
{
    /// <summary>
    /// The board is changed in place. Calling this again overwrites classes of the same name, and
    /// the last assignment for a net wins. JsonDocument.Parse throws JsonException on malformed
    /// text before anything on the board is touched.
    /// </summary>
    public static void LoadDesignRulesFromContent(Board board, string projectJson)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(projectJson);
        using var document = JsonDocument.Parse(projectJson);
        var root = document.RootElement;
        // A root that is an array or a scalar is valid JSON but holds no rules, so nothing is
        // applied.
        if (root.ValueKind != JsonValueKind.Object) return;

        // The default value keeps the variable definitely assigned; it is only read when
        // hasDesignSettings is true.
        JsonElement designSettings = default;
        var hasDesignSettings = root.TryGetProperty("board", out var boardElement) && boardElement.ValueKind == JsonValueKind.Object &&
            boardElement.TryGetProperty("design_settings", out designSettings) && designSettings.ValueKind == JsonValueKind.Object;
        // The board minimums are read only from board.design_settings.rules, never from the root.
        if (hasDesignSettings && designSettings.TryGetProperty("rules", out var rules) && rules.ValueKind == JsonValueKind.Object)
        {
            if (TryReadNm(rules, "min_clearance", out var clearance)) board.Setup.MinCopperClearance = clearance;
            if (TryReadNm(rules, "min_track_width", out var trackWidth)) board.Setup.MinTrackWidth = trackWidth;
            if (TryReadNm(rules, "min_via_diameter", out var viaDiameter)) board.Setup.MinViaDiameter = viaDiameter;
            if (TryReadNm(rules, "min_via_drill", out var viaDrill)) board.Setup.MinViaDrill = viaDrill;
            if (TryReadNm(rules, "min_copper_edge_clearance", out var edge)) board.Setup.MinEdgeClearance = edge;
            if (TryReadNm(rules, "min_hole_clearance", out var hole)) board.Setup.MinHoleClearance = hole;
        }

        JsonElement netSettings = default;
        // A root-level net_settings takes precedence; the design_settings one is looked up only
        // when the root has no such property. If the element found is not an object (for example
        // null), the method returns and does not fall back to the other location.
        if (!(root.TryGetProperty("net_settings", out netSettings) ||
              (hasDesignSettings && designSettings.TryGetProperty("net_settings", out netSettings))) ||
            netSettings.ValueKind != JsonValueKind.Object)
            return;

        if (netSettings.TryGetProperty("classes", out var classes) && classes.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in classes.EnumerateArray())
            {
                // An entry that is not an object, or whose name is missing, null or empty, is
                // skipped.
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("name", out var nameElement) ||
                    nameElement.GetString() is not { Length: > 0 } name)
                    continue;
                // Values missing from the entry keep NetClass's own defaults. A later entry with
                // the same name replaces the earlier one in both dictionaries.
                var netClass = new NetClass();
                if (TryReadNm(item, "clearance", out var value)) netClass.Clearance = value;
                if (TryReadNm(item, "track_width", out value)) netClass.TrackWidth = value;
                if (TryReadNm(item, "via_diameter", out value)) netClass.ViaDiameter = value;
                if (TryReadNm(item, "via_drill", out value)) netClass.ViaDrill = value;
                // One instance serves both stores, so the board and its setup cannot disagree.
                board.NetClasses[name] = netClass;
                board.Setup.NetClasses[name] = netClass;
            }
        }

        if (netSettings.TryGetProperty("netclass_assignments", out var assignments) && assignments.ValueKind == JsonValueKind.Object)
        {
            foreach (var assignment in assignments.EnumerateObject())
            {
                // An assignment is either a class-name string or an array whose first string
                // element is the primary class. Anything else, including an empty array, yields
                // null and is ignored.
                var className = assignment.Value.ValueKind switch
                {
                    JsonValueKind.String => assignment.Value.GetString(),
                    JsonValueKind.Array when assignment.Value.GetArrayLength() > 0 &&
                        assignment.Value[0].ValueKind == JsonValueKind.String => assignment.Value[0].GetString(),
                    _ => null
                };
                // Assignments naming a net the board does not have are dropped without error.
                if (className is null || board.Nets.GetByName(assignment.Name) is not { } net) continue;
                net.NetClassName = className;
                net.ExactNetClassName = className;
                // Further classes of a composite assignment are kept beside the first.
                if (assignment.Value.ValueKind == JsonValueKind.Array)
                    foreach (var extra in assignment.Value.EnumerateArray().Skip(1))
                        if (extra.GetString() is { } extraName && !net.AdditionalNetClasses.Contains(extraName))
                            net.AdditionalNetClasses.Add(extraName);
            }
        }
    }

    /// <summary>
    /// Reads the number as decimal rather than double, so values such as 0.2 mm scale exactly: 0.2
    /// × 1 000 000 = 200 000 nm. A missing or non-numeric property returns false with value 0, and
    /// the caller then keeps its current setting.
    /// </summary>
    private static bool TryReadNm(JsonElement parent, string name, out long value)
    {
        value = 0;
        if (!parent.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Number ||
            !element.TryGetDecimal(out var millimetres))
            return false;
        // Rounding is away from zero, so 0.0000005 mm becomes 1 nm and −0.0000005 mm becomes −1
        // nm. decimal.ToInt64 throws OverflowException when the scaled value falls outside the
        // long range.
        value = decimal.ToInt64(decimal.Round(millimetres * 1_000_000m, MidpointRounding.AwayFromZero));
        return true;
    }
}
