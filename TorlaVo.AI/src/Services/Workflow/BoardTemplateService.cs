using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Provides predefined board outlines for known board families.
/// This is elegant and robust because:
/// 1. The AI doesn't need to know coordinates - we provide the template
/// 2. The outline is consistent and correct for each board type
/// 3. Adding new boards is easy - just add a new case
/// </summary>
public static class BoardTemplateService {
    /// <summary>
    /// Gets the board outline points for a known board family.
    /// Returns an empty list if no predefined outline is available.
    /// </summary>
    public static IReadOnlyList<(long X, long Y)> GetOutlinePoints(string boardFamily) {
        // Null, empty or whitespace-only families get no outline, so callers must treat an empty
        // list as "draw it manually".
        if (string.IsNullOrWhiteSpace(boardFamily)) {
            return [];
        }

        // Check for Arduino Uno R3
        if (IsArduinoUnoFamily(boardFamily)) {
            return GetArduinoUnoOutline();
        }

        // Return an empty list if no predefined outline
        return [];
    }

    /// <summary>
    /// Default rectangular board dimensions for ad-hoc / non-shield designs.
    /// </summary>
    public const double DefaultBoardWidthMm = 50.0;
    public const double DefaultBoardHeightMm = 40.0;
    private const long NmPerMm = 1_000_000L;

    /// <summary>
    /// For an Arduino-shield form factor returns the canonical Uno R3 outline;
    /// otherwise returns an axis-aligned rectangle sized by the design's width/height
    /// (falling back to <see cref="DefaultBoardWidthMm"/> / <see cref="DefaultBoardHeightMm"/>).
    /// </summary>
    public static IReadOnlyList<(long X, long Y)> GetOutlineForDesign(string? boardFamily, double widthMm, double heightMm)
    {
        // The Uno check runs first, so width and height are ignored entirely for shield families.
        if (!string.IsNullOrWhiteSpace(boardFamily) && IsArduinoUnoFamily(boardFamily))
        {
            return GetArduinoUnoOutline();
        }

        // Zero or negative sizes fall back to the defaults, e.g. a 0 × 0 design becomes a 50 × 40
        // mm rectangle rather than reaching the throwing guards below.
        var width = widthMm > 0 ? widthMm : DefaultBoardWidthMm;
        var height = heightMm > 0 ? heightMm : DefaultBoardHeightMm;
        return GetRectangleOutline(width, height);
    }

    /// <summary>
    /// Returns an axis-aligned rectangle outline (origin at 0,0) in nanometre coordinates.
    /// </summary>
    public static IReadOnlyList<(long X, long Y)> GetRectangleOutline(double widthMm, double heightMm)
    {
        // Direct callers must pass positive sizes; only GetOutlineForDesign substitutes the
        // defaults first.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(widthMm);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(heightMm);

        // Corners run counter-clockwise from the origin, and the closing edge back to (0,0) is
        // implied rather than repeated.
        return
        [
            Mm(0, 0),
            Mm(widthMm, 0),
            Mm(widthMm, heightMm),
            Mm(0, heightMm),
        ];
    }

    /// <summary>
    /// Matching is substring-based and case-insensitive, so "arduino uno" or "Arduino Uno R3
    /// shield" both qualify, but "Arduino" alone does not.
    /// </summary>
    private static bool IsArduinoUnoFamily(string boardFamily) {
        // Match any board family containing "Arduino" and "Uno"
        return boardFamily.Contains("Arduino", StringComparison.OrdinalIgnoreCase) &&
               boardFamily.Contains("Uno", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets a human-readable description of the board dimensions.
    /// </summary>
    public static string GetOutlineDimensions(string boardFamily) {
        if (string.IsNullOrWhiteSpace(boardFamily)) {
            return string.Empty;
        }

        // This repeats the IsArduinoUnoFamily test inline; keep the two in step or the dimension
        // text will disagree with the outline.
        if (boardFamily.Contains("Arduino", StringComparison.OrdinalIgnoreCase) &&
            boardFamily.Contains("Uno", StringComparison.OrdinalIgnoreCase)) {
            // The text must match the outline's extreme vertices (68.6 by 53.3) in
            // GetArduinoUnoOutline.
            return "68.6mm x 53.3mm";
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the official Arduino Uno R3 board outline.
    /// </summary>
    /// <remarks>
    /// Standard PCB edge (68.6 mm × 53.3 mm): <c>(0,0)</c> → <c>(68.6,0)</c> →
    /// <c>(68.6,53.3)</c> → notch corner <c>(15.24,53.3)</c> → <c>(15.24,50.76)</c> → <c>(0,50.76)</c>.
    /// The 15.24 mm × 2.54 mm cut-out sits in the top-left corner for the upper
    /// header bank. Coordinates are in millimetres relative to the lower-left board origin,
    /// converted to nanometres for the plan contract.
    /// </remarks>
    private static IReadOnlyList<(long X, long Y)> GetArduinoUnoOutline() {
        // Six vertices, because the notch adds two corners to the rectangle; the plugin only
        // reports an outline when there are at least three.
        return
        [
            Mm(0, 0),
            Mm(68.6, 0),
            Mm(68.6, 53.3),
            Mm(15.24, 53.3),
            Mm(15.24, 50.76),
            Mm(0, 50.76),
        ];
    }

    /// <summary>
    /// Millimetres are scaled to nanometres and rounded away from zero, e.g. 15.24 mm becomes
    /// 15_240_000 nm, so fractional-mm inputs do not truncate.
    /// </summary>
    private static (long X, long Y) Mm(double x, double y)
        => ((long)Math.Round(x * NmPerMm, MidpointRounding.AwayFromZero),
            (long)Math.Round(y * NmPerMm, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Pin1 is in nanometres, on the same origin as the outline.
    /// </summary>
    public readonly record struct BoardPlacement(
        string RefDes,
        string FootprintLibId,
        string Value,
        (long X, long Y) Pin1,
        double OrientationDegrees);

    /// <summary>
    /// Pin1 positions are written directly in nanometres rather than through Mm, so each must be
    /// kept equal to the millimetre figure in its comment.
    /// </summary>
    public static IReadOnlyList<BoardPlacement> GetArduinoUnoR3Headers()
    {
        // Arduino Uno R3 header bank, using the
        // PinHeader_1xNN_P2.54mm_Vertical footprints.
        return
        [
            // J2: Power header 1x08 @ (10.16, 48.26) mm.
            new BoardPlacement("J2", "Connector_PinHeader_2.54mm:PinHeader_1x08_P2.54mm_Vertical", "Arduino_Power",
                (10_160_000, 48_260_000), 90),
            // J3: Analog header 1x06 @ (40.64, 48.26) mm.
            new BoardPlacement("J3", "Connector_PinHeader_2.54mm:PinHeader_1x06_P2.54mm_Vertical", "Arduino_Analog",
                (40_640_000, 48_260_000), 90),
            // J4: Digital 0–7 header 1x08 @ (10.16, 5.08) mm.
            new BoardPlacement("J4", "Connector_PinHeader_2.54mm:PinHeader_1x08_P2.54mm_Vertical", "Arduino_Digital0_7",
                (10_160_000, 5_080_000), 90),
            // J5: Digital 8–13 header 1x10 @ (40.64, 5.08) mm.
            new BoardPlacement("J5", "Connector_PinHeader_2.54mm:PinHeader_1x10_P2.54mm_Vertical", "Arduino_Digital8_13",
                (40_640_000, 5_080_000), 90),
        ];
    }

    // -----------------------------------------------------------------
    // Mounting holes (M3, 3.2 mm) on the Uno board.
    // -----------------------------------------------------------------

    /// <summary>
    /// Value given to each mounting-hole placement.
    /// </summary>
    public const string MountingHoleNickname = "MountingHole";

    /// <summary>
    /// Footprint library id used when placing the mounting holes on the Uno board.
    /// </summary>
    public const string MountingHoleFootprintLibId = "MountingHole:MountingHole_3.2mm_M3";

    /// <summary>
    /// The four M3 (3.2 mm) mounting holes of the Uno board. Origin is the
    /// lower-left corner of the 68.6 × 53.3 mm board; reference designators run H1..H4.
    /// </summary>
    public static IReadOnlyList<BoardPlacement> GetArduinoUnoR3MountingHoles()
    {
        (long X, long Y)[] holes =
        [
            // Lower-left
            Mm(4.5, 12.0),
            // Lower-right
            Mm(64.1, 12.0),
            // Upper-left
            Mm(4.5, 41.0),
            // Upper-right
            Mm(64.1, 41.0),
        ];

        // Reference designators follow list order, so reordering the holes renumbers H1..H4.
        var placements = new List<BoardPlacement>(holes.Length);
        for (int i = 0; i < holes.Length; i++)
        {
            placements.Add(new BoardPlacement(
                RefDes: $"H{(i + 1).ToString(CultureInfo.InvariantCulture)}",
                FootprintLibId: MountingHoleFootprintLibId,
                Value: MountingHoleNickname,
                Pin1: holes[i],
                OrientationDegrees: 0));
        }

        return placements;
    }
}
