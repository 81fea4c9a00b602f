/*
 * Assembles the evidence bundle for the critique stage from a schematic and a board. It turns the
 * two designs into text digests, runs both quality scorers plus ERC and DRC, and ranks scored
 * violations into short cited lines. Build is the only method that combines these; the two public
 * digest builders walk sheets, symbols, nets, footprints, tracks and vias, and each trims its text
 * with Cap. A second ranked list collects findings for rules that the active profile marks as
 * score-exempt. The class holds no state, so every call rebuilds everything from the model.
 */
using Clipper2Lib;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Schematic;
using System.Globalization;
using System.Text;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// Builds the <see cref="EvidenceBundle"/> — deterministic ground truth the critique stage
/// cites against.
/// </summary>
public static class EvidenceBundleBuilder
{
    /// <summary>
    /// Character budget for each of the schematic and board digests.
    /// </summary>
    public const int MaxDigestChars = 4000;

    /// <summary>How many worst-penalty violation lines the critique cites by budget.</summary>
    private const int WorstViolationCount = 20;

    /// <summary>
    /// TopNetCount limits how many net names the schematic digest lists, and TopNetLengthCount
    /// limits how many routed nets the board digest lists.
    /// </summary>
    private const int TopNetCount = 30;
    private const int TopNetLengthCount = 10;
    /// <summary>
    /// Model coordinates and lengths are in nanometres, so dividing by this gives millimetres; for
    /// example, 25,400,000 nm becomes 25.4 mm.
    /// </summary>
    private const double NmPerMm = 1_000_000.0;

    /// <summary>
    /// Sets the order of entries on the REFDES CLASS COUNTS line. References whose whole letter
    /// prefix is not listed, such as "L3" or "Q1", are not counted, and "JP1" counts under JP
    /// rather than J.
    /// </summary>
    private static readonly string[] s_digestRefDesClasses = ["U", "J", "C", "R", "D", "Y", "JP"];

    /// <summary>
    /// Matching is ordinal, so a lowercase prefix such as "u5" does not count as a key component.
    /// </summary>
    private static readonly HashSet<string> s_keyComponentClasses = new(["U", "J", "Y"], StringComparer.Ordinal);

    /// <summary>Build the bundle, running erc/drc and both quality scorers.</summary>
    public static EvidenceBundle Build(Schematic schematic, Board board, QualitySettings settings)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(settings);

        string schematicDigest = BuildSchematicDigest(schematic);
        string boardDigest = BuildBoardDigest(board);

        // The scorers and engines are created fresh on each call. Only the quality scorers receive
        // the caller's settings; ERC and DRC run with default settings.
        SchematicQualityScore sqc = SchematicQualityEngine.CreateDefault().Run(schematic, settings);
        BoardQualityScore bqc = BoardQualityEngine.CreateDefault().Run(board, settings);
        ErcResult erc = ErcEngine.CreateDefault().Run(schematic, new ErcSettings());
        DrcResult drc = DrcEngine.CreateDefault().Run(board, new DrcSettings());
        // Worst-violation lines are built from the quality scores only, not from the ERC or DRC
        // results.
        List<string> worstViolations = BuildWorstViolationLines(sqc, bqc);
        List<string> profileAdvisoryLines = BuildProfileAdvisoryLines(sqc, bqc, settings.Profile);

        return new EvidenceBundle(schematicDigest, boardDigest, sqc, bqc, erc, drc, worstViolations)
        {
            ProfileAdvisoryLines = profileAdvisoryLines,
        };
    }

    /// <summary>Digest over the design title, symbol counts and net names.</summary>
    public static string BuildSchematicDigest(Schematic schematic)
    {
        ArgumentNullException.ThrowIfNull(schematic);

        var symbols = new List<(Schematic Sheet, SchSymbol Symbol)>();
        // A fresh visited set per digest means a sub-sheet reached through several parent sheets
        // is collected once.
        CollectSymbols(schematic, new HashSet<Schematic>(), symbols);

        // Real components only: graphical symbols (PWR_FLAG etc., Reference "#...")
        // are ERC plumbing, not content.
        var components = symbols
            .Where(t => t.Symbol.Reference.Length > 0 && t.Symbol.Reference[0] != '#')
            .ToList();

        var sb = new StringBuilder();
        sb.AppendLine(CultureInfo.InvariantCulture, $"TITLE: {schematic.Title}");
        sb.AppendLine();

        sb.Append("REFDES CLASS COUNTS:");
        foreach (string cls in s_digestRefDesClasses)
        {
            // A class with no matching component still prints, so the line always has all seven
            // entries, such as " U=3 J=2 C=0 R=0 D=0 Y=1 JP=0".
            int count = components.Count(t => RefDesClass(t.Symbol.Reference) == cls);
            sb.Append(CultureInfo.InvariantCulture, $" {cls}={count}");
        }

        sb.AppendLine();
        sb.AppendLine();

        // Key components: ICs/connectors/crystals with pin counts.
        sb.AppendLine("KEY COMPONENTS (U/J/Y):");
        // References are sorted as strings, ignoring case, not by number, so "U10" comes before
        // "U2".
        foreach ((Schematic sheet, SchSymbol symbol) in components
                     .Where(t => s_keyComponentClasses.Contains(RefDesClass(t.Symbol.Reference)))
                     .OrderBy(t => t.Symbol.Reference, StringComparer.OrdinalIgnoreCase))
        {
            // The pin count is resolved against the library symbols of the sheet that holds the
            // symbol, so symbols on sub-sheets use their own sheet's libraries.
            int pinCount = CountPins(sheet, symbol);
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"- {symbol.Reference} | {symbol.Value} | {pinCount} pins");
        }

        sb.AppendLine();

        // Net names: top 30 by pin count.
        IEnumerable<string> netNames = SchematicNetGraph.Build(schematic).Nets.Values
            .OrderByDescending(n => n.Pins.Count)
            .ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
            .Take(TopNetCount)
            .Select(n => n.Name);
        // Nets with equal pin counts are ordered by name so the output is stable. If there are
        // fewer than TopNetCount nets, all of them are listed, and a design with no nets leaves
        // nothing after the colon.
        sb.AppendLine(CultureInfo.InvariantCulture,
            $"NET NAMES (top {TopNetCount} by pin count): {string.Join(", ", netNames)}");

        // If the digest is longer than MaxDigestChars, Cap cuts it at that exact length, which can
        // break a line or a net name in half.
        return Cap(sb.ToString());
    }

    /// <summary>Digest over board size, layer/track/via counts and long nets.</summary>
    public static string BuildBoardDigest(Board board)
    {
        ArgumentNullException.ThrowIfNull(board);

        var sb = new StringBuilder();

        // Unlike the schematic digest, which always writes a TITLE line, the board digest omits
        // the line when the page title is null or empty.
        if (!string.IsNullOrEmpty(board.PageSettings.Title))
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"TITLE: {board.PageSettings.Title}");
        }

        sb.AppendLine(BoardSizeLine(board));

        // Only copper layers in the board's layer order are counted, so silkscreen, mask and
        // similar layers do not raise the count.
        int copperLayerCount = board.LayerOrder.Count(l => l.IsCopperLayer());
        sb.AppendLine(CultureInfo.InvariantCulture, $"LAYER COUNT: {copperLayerCount}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"FOOTPRINT COUNT: {board.Footprints.Count}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"TRACK COUNT: {board.Tracks.Count}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"VIA COUNT: {board.Vias.Count}");
        sb.AppendLine();

        // Longest routed nets by total copper length.
        sb.AppendLine(CultureInfo.InvariantCulture,
            $"TOP NET LENGTHS (top {TopNetLengthCount} by routed length):");
        // Ties in length are broken by name, ignoring case. Each length prints with one decimal;
        // for example, 123,456,789 nm prints as "123.5 mm".
        IEnumerable<NetLengthInfo> topNets = NetLengthCalculator.ComputeAllNetLengths(board)
            .OrderByDescending(n => n.TotalLengthNm)
            .ThenBy(n => n.NetName, StringComparer.OrdinalIgnoreCase)
            .Take(TopNetLengthCount);
        foreach (NetLengthInfo net in topNets)
        {
            double mm = net.TotalLengthNm / NmPerMm;
            sb.AppendLine(CultureInfo.InvariantCulture, $"- {net.NetName}: {mm:F1} mm");
        }

        sb.AppendLine();

        // Unrouted ratsnest.
        int ratsnestCount = ConnectivityBuilder.Build(board).RatsnestLines.Count;
        // The count of ratsnest lines from a fresh connectivity build stands for the connections
        // that are still unrouted.
        sb.AppendLine(CultureInfo.InvariantCulture, $"UNROUTED RATSNEST COUNT: {ratsnestCount}");

        return Cap(sb.ToString());
    }

    // ---- digest helpers ----

    /// <summary>
    /// "BOARD SIZE: W x H mm" — from the board outline polygons when set, otherwise an
    /// estimate from footprint positions (flagged as estimated).
    /// </summary>
    private static string BoardSizeLine(Board board)
    {
        // When the outline yields any paths, their bounding box gives the size; otherwise the
        // estimate from footprints is used.
        Paths64 outline = BoardOutlineService.BuildBoardOutline(board);
        if (outline.Count > 0)
        {
            // The bounding box spans the points of every outline path together, so inner cutouts
            // cannot change it. For example, X values from 0 to 100,000,000 nm give a width of
            // 100.0 mm.
            List<Point64> points = outline.SelectMany(path => path).ToList();
            double widthMm = (points.Max(p => p.X) - points.Min(p => p.X)) / NmPerMm;
            double heightMm = (points.Max(p => p.Y) - points.Min(p => p.Y)) / NmPerMm;
            return string.Create(CultureInfo.InvariantCulture,
                $"BOARD SIZE: {widthMm:F1} x {heightMm:F1} mm");
        }

        (double estW, double estH) = FootprintBoundsMm(board);
        // This fallback line is labelled as estimated so the critique can tell it apart from a
        // real outline size.
        return string.Create(CultureInfo.InvariantCulture,
            $"BOARD SIZE: {estW:F1} x {estH:F1} mm (estimated from footprints)");
    }

    private static (double W, double H) FootprintBoundsMm(Board board)
    {
        // A board with no footprints reports 0.0 x 0.0 instead of calling Min or Max on an empty
        // list, which would throw.
        if (board.Footprints.Count == 0)
        {
            return (0.0, 0.0);
        }

        // Only footprint origins are used, not footprint extents, so the estimate is smaller than
        // the true footprint area, and a single footprint gives 0 x 0.
        List<Vector2L> positions = board.Footprints.Select(fp => fp.Position).ToList();
        long minX = positions.Min(p => p.X);
        long maxX = positions.Max(p => p.X);
        long minY = positions.Min(p => p.Y);
        long maxY = positions.Max(p => p.Y);
        return ((maxX - minX) / NmPerMm, (maxY - minY) / NmPerMm);
    }

    /// <summary>
    /// Formatted lines for the worst-penalty violations across both reports; excluded
    /// (inherited-child) rows never cost points and are skipped.
    /// </summary>
    private static List<string> BuildWorstViolationLines(
        SchematicQualityScore schematicScore, BoardQualityScore boardScore)
    {
        IEnumerable<(double Penalty, string Line)> schematicLines = schematicScore.Violations
            .Where(v => !v.IsExcluded)
            .Select(v => (v.Penalty, Line: FormatViolation(v.RuleId, v.Category, v.Penalty, v.Description)));
        IEnumerable<(double Penalty, string Line)> boardLines = boardScore.Violations
            .Where(v => !v.IsExcluded)
            .Select(v => (v.Penalty, Line: FormatViolation(v.RuleId, v.Category, v.Penalty, v.Description)));

        // OrderByDescending is a stable sort, so schematic lines stay ahead of board lines when
        // penalties are equal. Only the first WorstViolationCount lines are kept.
        return schematicLines
            .Concat(boardLines)
            .OrderByDescending(v => v.Penalty)
            .Take(WorstViolationCount)
            .Select(v => v.Line)
            .ToList();
    }

    /// <summary>
    /// Collects the violations whose rule ID is score-exempt under the active profile. Unlike the
    /// worst list, it does not skip excluded rows, and its lines show the domain instead of the
    /// penalty.
    /// </summary>
    private static List<string> BuildProfileAdvisoryLines(
        SchematicQualityScore schematicScore,
        BoardQualityScore boardScore,
        QualityProfile profile)
    {
        // With no exempt rule IDs, the method returns at once, so the scores are not scanned.
        HashSet<string> profileRuleIds = profile.ScoreExemptRuleIds.ToHashSet(StringComparer.Ordinal);
        if (profileRuleIds.Count == 0)
        {
            return [];
        }

        IEnumerable<(double Penalty, string Line)> schematicFindings = schematicScore.Violations
            .Where(v => profileRuleIds.Contains(v.RuleId))
            .Select(v => (v.Penalty, Line: FormatProfileAdvisory(
                "schematic",
                v.RuleId,
                v.Category,
                v.Description)));
        IEnumerable<(double Penalty, string Line)> boardFindings = boardScore.Violations
            .Where(v => profileRuleIds.Contains(v.RuleId))
            .Select(v => (v.Penalty, Line: FormatProfileAdvisory(
                "board",
                v.RuleId,
                v.Category,
                v.Description)));

        // These lines are ranked by penalty and capped at WorstViolationCount, the same way as the
        // worst-violation lines.
        return schematicFindings
            .Concat(boardFindings)
            .OrderByDescending(finding => finding.Penalty)
            .Take(WorstViolationCount)
            .Select(finding => finding.Line)
            .ToList();
    }

    /// <summary>
    /// The penalty is rounded to one decimal with the invariant culture, so a penalty of 2.46
    /// prints as "penalty 2.5" on any machine.
    /// </summary>
    private static string FormatViolation(string ruleId, QualityCategory category, double penalty, string description)
        => string.Create(CultureInfo.InvariantCulture, $"{ruleId} [{category}] penalty {penalty:F1}: {description}");

    /// <summary>
    /// This line carries no number, so it uses plain interpolation without a culture argument.
    /// </summary>
    private static string FormatProfileAdvisory(
        string domain,
        string ruleId,
        QualityCategory category,
        string description)
        => $"{domain} {ruleId} [{category}]: {description}";

    // ---- schematic digest helpers ----

    /// <summary>
    /// Collect every symbol in <paramref name="sheet"/> and every reachable sub-sheet (guarded
    /// against cycles), pairing each with the sheet it lives on.
    /// </summary>
    private static void CollectSymbols(
        Schematic sheet,
        HashSet<Schematic> visited,
        List<(Schematic Sheet, SchSymbol Symbol)> accumulator)
    {
        // HashSet.Add returns false when the sheet is already in the set, which ends the recursion
        // on cycles and on repeated sub-sheets.
        if (!visited.Add(sheet))
        {
            return;  // cycle / already-collected guard
        }

        foreach (SchSymbol symbol in sheet.Symbols)
        {
            accumulator.Add((sheet, symbol));
        }

        // Sheet entries with no loaded sub-schematic are skipped, so the null-forgiving
        // dereference below only ever sees non-null values.
        foreach (SchSheet childSheet in sheet.Sheets.Where(child => child.SubSchematic is not null))
        {
            CollectSymbols(childSheet.SubSchematic!, visited, accumulator);
        }
    }

    /// <summary>Number of distinct pins on the symbol's resolved lib symbol (units included).</summary>
    private static int CountPins(Schematic sheet, SchSymbol symbol)
    {
        // A symbol whose library symbol cannot be resolved reports 0 pins instead of failing the
        // digest.
        if (!SchematicItemOperations.TryResolveLibSymbol(symbol, sheet.LibSymbols, out LibSymbol libSymbol))
        {
            return 0;
        }

        // Pins from every unit are combined, and pins are told apart only by number, so a pin
        // number that appears in several units counts once.
        return libSymbol.SubSymbols
            .SelectMany(ss => ss.Pins)
            .Select(p => p.Number)
            .Distinct(StringComparer.Ordinal)
            .Count();
    }

    /// <summary>Letter prefix of a refdes ("U12" → "U"); "?" prefixes yield "".</summary>
    private static string RefDesClass(string reference)
    {
        // The prefix is the run of leading letters: "U12" gives "U", "JP3" gives "JP", "U?" gives
        // "U", and "?1" gives an empty string, which matches no digest class.
        int i = 0;
        while (i < reference.Length && char.IsLetter(reference[i]))
        {
            i++;
        }

        return reference[..i];
    }

    /// <summary>
    /// Enforce the digest's budget (<see cref="MaxDigestChars"/>): a digest
    /// that exceeds it is truncated, never sent in full.
    /// </summary>
    private static string Cap(string text)
        => text.Length <= MaxDigestChars ? text : text[..MaxDigestChars];
}
