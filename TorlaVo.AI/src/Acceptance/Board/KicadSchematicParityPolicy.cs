/*
 * Gives each KiCad schematic-parity occurrence exactly one classification, in input order, by
 * trying three classifiers and falling back to Unexplained with UnmappedOrUnsupported. The root
 * sheet's geometry and net graph are built once per Evaluate call and shared by the two
 * net_conflict classifiers. Every classifier first reduces the occurrence to its single item UUID
 * and resolves it to exactly one board pad or footprint. It then resolves to exactly one root
 * symbol pin and exactly one schematic net where needed; zero or multiple matches at any step
 * reject the occurrence. The two net_conflict paths also rebuild KiCad's description text and
 * require an exact ordinal match.
 */
using System.Collections.Generic;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Padstack;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Acceptance.Board;

using Board = TorlaVo.Core.Model.Board;
using Schematic = TorlaVo.Core.Model.Schematic.Schematic;

public enum KicadSchematicParityDisposition
{
    Equivalent,
    AuthorizedBoardOnly,
    Unexplained
}

public enum KicadSchematicParityReason
{
    RootLocalNetNameEquivalent,
    ExplicitNoConnectEquivalent,
    QualifiedBoardOnlyFiducial,
    QualifiedBoardOnlyMountingHole,
    UnmappedOrUnsupported,
    ArtifactContextUnavailable
}

/// <summary>
/// Classifies KiCad schematic-parity occurrences against exact local source semantics.
/// It is a pure classifier; callers must supply already bounded KiCad output and source-resolved objects.
/// The policy:
/// - authorizes only root-level local-label net_conflict aliasing, where the pad's board net and
///   its single schematic net carry the same name and KiCad reports only the sheet-path prefix
/// - authorizes only source-proven root no-connect pad occurrences on a single-pin schematic net
/// - authorizes only no-net fiducial/mounting-hole footprints that are board-only, excluded from
///   the BOM and carry the required fiducial or mechanical role
/// - leaves every other difference Unexplained
/// </summary>
public static class KicadSchematicParityPolicy
{
    public const int SemanticVersion = 1;

    /// <summary>
    /// Occurrence Type strings are compared ordinally, so case or spelling variants fall through to
    /// Unexplained.
    /// </summary>
    private const string NetConflict = "net_conflict";
    private const string ExtraFootprint = "extra_footprint";

    public static KicadSchematicParityResult Evaluate(
        Board board,
        Schematic root,
        IReadOnlyList<KicadSchematicParityOccurrence> occurrences)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(occurrences);

        // Built even when occurrences is empty; both are reused for every occurrence rather than
        // rebuilt per item.
        SchematicGeometry geometry = SchematicGeometry.Build(root);
        SchematicNetGraph graph = SchematicNetGraph.Build(root);
        List<KicadSchematicParityClassification> classifications = new(occurrences.Count);
        foreach (KicadSchematicParityOccurrence occurrence in occurrences)
        {
            KicadSchematicParityClassification? classification;
            // At most one classifier can succeed: the alias path needs NetCode > 0, the no-connect
            // path needs NetCode == 0, and the board-only path only accepts extra_footprint, so
            // the order does not change the result.
            if (TryClassifyRootLocalAlias(board, root, geometry, graph, occurrence, out classification) ||
                TryClassifyExplicitNoConnect(board, root, geometry, graph, occurrence, out classification) ||
                TryClassifyBoardOnlyFootprint(board, occurrence, out classification))
            {
                // A true return always sets a non-null classification, which makes the
                // null-forgiving operator sound here.
                classifications.Add(classification!);
                continue;
            }

            classifications.Add(new KicadSchematicParityClassification(
                occurrence,
                KicadSchematicParityDisposition.Unexplained,
                KicadSchematicParityReason.UnmappedOrUnsupported));
        }

        return new KicadSchematicParityResult(classifications);
    }

    private static bool TryClassifyRootLocalAlias(
        Board board,
        Schematic root,
        SchematicGeometry geometry,
        SchematicNetGraph graph,
        KicadSchematicParityOccurrence occurrence,
        out KicadSchematicParityClassification classification)
    {
        // The placeholder is never read, because callers only use the out value after a true
        // return.
        classification = null!;
        // A pad with net code 0 or below has no board net to alias and is left to the no-connect
        // path.
        if (!string.Equals(occurrence.Type, NetConflict, StringComparison.Ordinal) ||
            !TryResolveSinglePad(board, occurrence, out Footprint footprint, out Pad pad) ||
            pad.NetCode <= 0)
        {
            return false;
        }

        // A missing net code entry or an empty name rejects the occurrence.
        string? boardNet = board.Nets.GetByCode(pad.NetCode)?.Name;
        // The board net name must be established only by a root local label. The pad's single pin
        // must sit on one schematic net with the identical name. No global label, hierarchical
        // label or power-symbol value on the root may carry that name.
        if (boardNet is not { Length: > 0 } ||
            !TryResolveSingleRootPin(root, geometry, footprint.Reference, pad.Number, out SchSymbol symbol, out QualityPin pin) ||
            !TryResolveSinglePinNet(graph, symbol, pin.PinNumber, out SchNet schematicNet) ||
            !string.Equals(schematicNet.Name, boardNet, StringComparison.Ordinal) ||
            !root.Labels.Any(label => string.Equals(label.Name, boardNet, StringComparison.Ordinal)) ||
            root.GlobalLabels.Any(label => string.Equals(label.Name, boardNet, StringComparison.Ordinal)) ||
            root.HierarchicalLabels.Any(label => string.Equals(label.Name, boardNet, StringComparison.Ordinal)) ||
            root.Symbols.Any(candidate => geometry.IsPowerSymbol(candidate) &&
                string.Equals(candidate.Value, boardNet, StringComparison.Ordinal)))
        {
            return false;
        }

        // For board net SDA this expects "Pad net (SDA) doesn't match net given by schematic
        // (/SDA)", where the root sheet prefix "/" is the only difference.
        string expectedDescription =
            $"Pad net ({boardNet}) doesn't match net given by schematic (/{boardNet})";
        if (!string.Equals(occurrence.Description, expectedDescription, StringComparison.Ordinal))
        {
            return false;
        }

        classification = new KicadSchematicParityClassification(
            occurrence,
            KicadSchematicParityDisposition.Equivalent,
            KicadSchematicParityReason.RootLocalNetNameEquivalent);
        return true;
    }

    private static bool TryClassifyExplicitNoConnect(
        Board board,
        Schematic root,
        SchematicGeometry geometry,
        SchematicNetGraph graph,
        KicadSchematicParityOccurrence occurrence,
        out KicadSchematicParityClassification classification)
    {
        classification = null!;
        // Requires an unconnected pad (net code exactly 0), a no-connect marker at the pin's exact
        // world position, and a schematic net holding only that one pin.
        if (!string.Equals(occurrence.Type, NetConflict, StringComparison.Ordinal) ||
            !TryResolveSinglePad(board, occurrence, out Footprint footprint, out Pad pad) ||
            pad.NetCode != 0 ||
            !TryResolveSingleRootPin(root, geometry, footprint.Reference, pad.Number, out SchSymbol symbol, out QualityPin pin) ||
            !root.NoConnects.Any(marker => marker.Position == pin.World) ||
            !TryResolveSinglePinNet(graph, symbol, pin.PinNumber, out SchNet net) ||
            net.Pins.Count != 1)
        {
            return false;
        }

        // For reference U1, pin number 5, pin name NC and pad 5, this expects net "Net-(U1-5)" and
        // description "Pad missing net given by schematic (unconnected-(U1-NC-Pad5))". The net
        // name uses the pin number, while the description uses the pin name and pad number.
        string expectedKicadName = $"Net-({footprint.Reference}-{pin.PinNumber})";
        string expectedDescription =
            $"Pad missing net given by schematic (unconnected-({footprint.Reference}-{pin.PinName}-Pad{pad.Number}))";
        if (!string.Equals(net.Name, expectedKicadName, StringComparison.Ordinal) ||
            !string.Equals(occurrence.Description, expectedDescription, StringComparison.Ordinal))
        {
            return false;
        }

        classification = new KicadSchematicParityClassification(
            occurrence,
            KicadSchematicParityDisposition.Equivalent,
            KicadSchematicParityReason.ExplicitNoConnectEquivalent);
        return true;
    }

    private static bool TryClassifyBoardOnlyFootprint(
        Board board,
        KicadSchematicParityOccurrence occurrence,
        out KicadSchematicParityClassification classification)
    {
        classification = null!;
        // A footprint with no pads is rejected, and so is one with any pad on a net, even if it is
        // board-only and excluded from the BOM.
        if (!string.Equals(occurrence.Type, ExtraFootprint, StringComparison.Ordinal) ||
            !TryGetSingleItemUuid(occurrence, out Guid itemId) ||
            !TryResolveSingleFootprint(board, itemId, out Footprint footprint) ||
            !footprint.IsBoardOnly ||
            !footprint.ExcludeFromBom ||
            footprint.Pads.Count == 0 ||
            footprint.Pads.Any(pad => pad.NetCode != 0))
        {
            return false;
        }

        KicadSchematicParityReason? reason = null;
        // The library prefix check is ordinal and case-sensitive. Any one of these is enough for
        // the fiducial role: the value is exactly "Fiducial", a tag matches case-insensitively, or
        // any pad has a fiducial property.
        if (footprint.LibraryId.StartsWith("Fiducial:", StringComparison.Ordinal))
        {
            bool fiducialRole =
                string.Equals(footprint.Value, "Fiducial", StringComparison.Ordinal) ||
                footprint.Tags.Contains("fiducial", StringComparison.OrdinalIgnoreCase) ||
                footprint.Pads.Any(pad => pad.Property is PadProperty.FiducialGlobal or PadProperty.FiducialLocal);
            if (fiducialRole)
            {
                reason = KicadSchematicParityReason.QualifiedBoardOnlyFiducial;
            }
        }
        else if (footprint.LibraryId.StartsWith("MountingHole:", StringComparison.Ordinal))
        {
            // A single plated pad leaves a mounting hole Unexplained.
            if (footprint.Pads.All(pad => pad.Attribute == PadMountType.Npth))
            {
                reason = KicadSchematicParityReason.QualifiedBoardOnlyMountingHole;
            }
        }

        // Reached for any other library prefix, or for a recognized prefix without the required
        // role evidence.
        if (reason is null)
        {
            return false;
        }

        classification = new KicadSchematicParityClassification(
            occurrence,
            KicadSchematicParityDisposition.AuthorizedBoardOnly,
            reason.Value);
        return true;
    }

    private static bool TryResolveSinglePad(Board board, KicadSchematicParityOccurrence occurrence,
        out Footprint footprint, out Pad pad)
    {
        footprint = null!;
        pad = null!;
        if (!TryGetSingleItemUuid(occurrence, out Guid itemId))
        {
            return false;
        }

        // Pads are counted across every footprint, so a pad UUID that appears twice yields 2
        // matches and fails. On failure the out values may still hold the last match and must not
        // be used.
        int matches = 0;
        foreach (Footprint candidateFootprint in board.Footprints)
        {
            foreach (Pad candidatePad in candidateFootprint.Pads.Where(candidate => candidate.Id == itemId))
            {
                footprint = candidateFootprint;
                pad = candidatePad;
                matches++;
            }
        }

        return matches == 1;
    }

    private static bool TryResolveSingleFootprint(Board board, Guid itemId, out Footprint footprint)
    {
        footprint = null!;
        // Counts all footprints with this id; two footprints sharing it give 2 and fail.
        int matches = 0;
        foreach (Footprint candidate in board.Footprints.Where(candidate => candidate.Id == itemId))
        {
            footprint = candidate;
            matches++;
        }

        return matches == 1;
    }

    private static bool TryGetSingleItemUuid(KicadSchematicParityOccurrence occurrence, out Guid itemId)
    {
        itemId = Guid.Empty;
        // Accepts only exactly one item with a non-null, non-empty UUID. The trailing comparison
        // just assigns itemId and is always true.
        return occurrence.Items.Count == 1 &&
               occurrence.Items[0].Uuid is { } uuid &&
               uuid != Guid.Empty &&
               (itemId = uuid) == uuid;
    }

    private static bool TryResolveSingleRootPin(Schematic root, SchematicGeometry geometry,
        string reference, string padNumber, out SchSymbol symbol, out QualityPin pin)
    {
        symbol = null!;
        pin = default;
        // Only root-sheet symbols are searched. Pins from every symbol sharing the reference
        // count, so the same pin number appearing twice among them fails resolution.
        int matches = 0;
        foreach (SchSymbol candidateSymbol in root.Symbols.Where(candidate =>
                     string.Equals(candidate.Reference, reference, StringComparison.Ordinal)))
        {
            foreach (QualityPin candidatePin in geometry.Pins(candidateSymbol)
                         .Where(candidate => string.Equals(candidate.PinNumber, padNumber, StringComparison.Ordinal)))
            {
                symbol = candidateSymbol;
                pin = candidatePin;
                matches++;
            }
        }

        return matches == 1;
    }

    private static bool TryResolveSinglePinNet(SchematicNetGraph graph, SchSymbol symbol, string pinNumber,
        out SchNet net)
    {
        net = null!;
        int matches = 0;
        // A pin is identified by the exact symbol object plus its pin number. A pin found in no
        // net, or in two nets, fails.
        foreach (SchNet candidate in graph.Nets.Values.Where(candidate =>
                     candidate.Pins.Any(pin => ReferenceEquals(pin.Symbol, symbol) && string.Equals(pin.PinNumber, pinNumber, StringComparison.Ordinal))))
        {
            net = candidate;
            matches++;
        }

        return matches == 1;
    }
}
