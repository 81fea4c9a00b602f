namespace TorlaVo.Core.DesignQuality;

/// <summary>
/// One dimension a board render review scores (0-100): its BQ id, title, what it means and what to
/// look for in the renders. A non-compensable dimension cannot be made up for by the others.
/// </summary>
public sealed record BoardReviewDimension(string Id, string Title, string Definition, string VisionCue, bool NonCompensable = false);

/// <summary>The board review rubric the render review scores against.</summary>
public static class BoardReviewRubric
{
    public static IReadOnlyList<BoardReviewDimension> Default { get; } =
    [
        new("BQ01", "Connectivity", "every net is fully routed; no open connections remain.",
            "Look for airwires, dangling tracks and pads with no copper reaching them.", NonCompensable: true),
        new("BQ02", "Placement", "parts of one function sit together, connectors at the edge, nothing crowded or stranded.",
            "Check grouping, orientation consistency and clearance around parts."),
        new("BQ03", "Decoupling", "each decoupling capacitor sits at the supply pin it serves with a short loop to ground.",
            "Measure by eye the distance and loop from capacitor pads to IC supply pins."),
        new("BQ04", "Routing quality", "tracks are short and direct, 45-degree bends, no acute angles, no needless layer changes.",
            "Look for detours, acute angles, stubs and via clusters."),
        new("BQ05", "Power and return path", "supply tracks are wide enough and ground is a continuous pour or plane with stitching.",
            "Look for thin supply tracks, split ground and missing stitching vias.", NonCompensable: true),
        new("BQ06", "Silkscreen", "reference designators are readable, upright and clear of pads and parts.",
            "Look for text over pads, unreadable sizes or mixed orientation."),
        new("BQ07", "Manufacturability", "clearances, annular rings and copper near the edge are comfortably within fab limits.",
            "Look for slivers, copper at the outline and tight gaps between pads and tracks."),
        new("BQ08", "Test and bring-up access", "key nets have test points or exposed pads for probing.",
            "Look for test points on supplies, grounds and communication lines."),
    ];
}
