/*
 * Apply writes contract-derived board properties, stackup settings and one stack layer per
 * contract row, retags each declared copper layer's descriptor as "signal" or "power", and then
 * hands the finished board to the qualifier. Check rebuilds the same expected values, including
 * the schema tag, content hash and copper-plan string, and compares them with a board, collecting
 * messages instead of throwing. It also inspects ground and power planes for foreign zone nets and
 * routed copper, and appends any qualifier issues. Both methods share CopperPlan, so the stored
 * and checked plan strings agree. Apply needs an empty stack; Check accepts any board.
 */
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Ir.Synthesis.Stackup;

/// <summary>
/// Applies an externally contracted physics-aware stack to the generator's
/// initially empty board and then runs the independent qualifier; Check
/// compares a board against the contract row by row. It deliberately does not
/// invent plane topology: callers pass the exact candidate contract they
/// independently audited, and this service refuses to replace existing stack rows.
/// </summary>
internal static class PhysicalStackupContractBoardService
{
    /// <summary>
    /// Apply writes these keys and Check reads them back with ordinal comparison, so the spelling
    /// and casing of the values must match exactly.
    /// </summary>
    internal const string SchemaProperty = "pcba.physical_stackup.schema";
    internal const string HashProperty = "pcba.physical_stackup.sha256";
    internal const string CopperPlanProperty = "pcba.physical_stackup.copper_plan";
    /// <summary>
    /// Throws InvalidOperationException if the board already has stack rows or if a copper row
    /// names a layer the board lacks. The second failure happens mid-loop, after properties and
    /// earlier rows have already been written.
    /// </summary>
    public static void Apply(Board board, ResolvedPhysicalStackupContract contract)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(contract);
        // This guard runs before any write, so a refused board is left unchanged.
        if (board.Stackup.Layers.Count > 0)
            throw new InvalidOperationException("Physical-stackup contract cannot replace pre-existing board stack rows.");
        board.Properties[SchemaProperty] = "torlavo.physical-stackup/v1";
        board.Properties[HashProperty] = contract.ContentHash;
        board.Properties[CopperPlanProperty] = CopperPlan(contract);
        board.Stackup.BoardThickness = contract.BoardThickness;
        board.Stackup.FinishType = contract.CopperFinish;
        board.Stackup.HasDielectricConstraints = contract.DielectricConstraints;
        board.Stackup.EdgeConnectorConstraint = contract.EdgeConnectorConstraint;
        board.Stackup.EdgePlating = contract.EdgePlating;
        // This is derived rather than read from the contract: a contract whose rows contain no
        // Dielectric entry yields false.
        board.Stackup.HasDielectricLayers = contract.Rows.Any(row => row.StackupType == StackupItemType.Dielectric);
        foreach (var row in contract.Rows)
        {
            board.Stackup.Layers.Add(new StackupLayer
            {
                Name = row.Name, LayerId = row.BoardLayer, Type = row.StackupType,
                TypeName = row.TypeName, Thickness = row.Thickness,
                ThicknessLocked = row.ThicknessLocked, Material = row.Material,
                EpsilonR = row.EpsilonR, LossTangent = row.LossTangent, Color = row.Color,
            });
            // Only copper rows that carry a board layer touch descriptors. Any role other than
            // Signal, such as Ground or Power, is stored as "power", which matches the mapping
            // Check uses.
            if (row.Kind == TorlaVo.AI.Models.Workflow.PhysicalStackupLayerKind.Copper && row.BoardLayer is LayerId layer)
            {
                if (!board.LayerDescriptors.TryGetValue(layer, out var descriptor))
                    throw new InvalidOperationException($"Physical stack names copper layer {layer}, but the board does not declare it.");
                descriptor.LayerType = row.CopperRole == LayerRole.Signal ? "signal" : "power";
            }
        }
        // This runs after every row and descriptor update, so the qualifier judges the completed
        // stack.
        PhysicalStackupQualifier.RequireQualified(board);
    }
    /// <summary>
    /// Returns every mismatch found in a single pass. An empty list means nothing differed, and the
    /// method throws only for null arguments.
    /// </summary>
    public static IReadOnlyList<string> Check(Board board, ResolvedPhysicalStackupContract contract)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(contract);
        var errors = new List<string>();
        CheckProperty(board, SchemaProperty, "torlavo.physical-stackup/v1", errors);
        CheckProperty(board, HashProperty, contract.ContentHash, errors);
        CheckProperty(board, CopperPlanProperty, CopperPlan(contract), errors);
        CheckValue("board thickness", contract.BoardThickness, board.Stackup.BoardThickness, errors);
        CheckValue("copper finish", contract.CopperFinish, board.Stackup.FinishType, errors);
        CheckValue("dielectric-constraint setting", contract.DielectricConstraints, board.Stackup.HasDielectricConstraints, errors);
        CheckValue("edge-connector setting", contract.EdgeConnectorConstraint, board.Stackup.EdgeConnectorConstraint, errors);
        CheckValue("edge-plating setting", contract.EdgePlating, board.Stackup.EdgePlating, errors);
        // A count mismatch is reported once; rows are then compared by position up to the shorter
        // length. For example, 5 board rows against 7 contract rows gives one count message plus
        // checks of rows 0 through 4.
        if (board.Stackup.Layers.Count != contract.Rows.Count)
            errors.Add($"physical stack has {board.Stackup.Layers.Count} row(s); contract requires {contract.Rows.Count}");
        int shared = Math.Min(board.Stackup.Layers.Count, contract.Rows.Count);
        for (int i = 0; i < shared; i++) CheckRow(board.Stackup.Layers[i], contract.Rows[i], errors);
        foreach (var expected in contract.CopperRows)
        {
            // A copper row with a null board layer is reported here too, and its message then
            // shows an empty layer name.
            if (!expected.BoardLayer.HasValue || !board.LayerDescriptors.TryGetValue(expected.BoardLayer.Value, out var descriptor))
            {
                errors.Add($"physical copper layer {expected.BoardLayer} is absent from the board layer table");
                continue;
            }
            string layerType = expected.CopperRole == LayerRole.Signal ? "signal" : "power";
            if (!string.Equals(descriptor.LayerType, layerType, StringComparison.Ordinal))
                errors.Add($"physical copper layer {expected.BoardLayer.Value} has board type '{descriptor.LayerType}'; " +
                    $"contract role {expected.CopperRole} requires '{layerType}'");
            // Only Ground and Power roles get plane checks; Signal layers are checked solely for
            // their descriptor type.
            if (expected.CopperRole is LayerRole.Ground or LayerRole.Power)
            {
                // Reserved layers have exact net identity and must not be an
                // ordinary signal role or an ordinary copper graphic surface.
                CheckPlaneZone(board, expected, expected.BoardLayer.Value, errors);
                CheckNoSignalCopperOnPlane(board, expected, expected.BoardLayer.Value, errors);
            }
        }
        // Qualifier issues are appended rather than thrown, so one call reports contract
        // mismatches and qualification problems together.
        foreach (var issue in PhysicalStackupQualifier.Evaluate(board).Issues)
            errors.Add($"physical stack is not qualified ({issue.Code}): {issue.Message}");
        return Array.AsReadOnly(errors.ToArray());
    }
    private static void CheckRow(StackupLayer actual, ResolvedPhysicalStackupRow expected, List<string> errors)
    {
        // Messages are labelled with the contract row's own Index, not the loop position.
        string prefix = $"physical row {expected.Index}";
        CheckValue($"{prefix} name", expected.Name, actual.Name, errors);
        CheckValue($"{prefix} board layer", expected.BoardLayer, actual.LayerId, errors);
        CheckValue($"{prefix} type", expected.StackupType, actual.Type, errors);
        CheckValue($"{prefix} type name", expected.TypeName, actual.TypeName, errors);
        // Schema v1 keeps per-row physical values in a single sublayer; any other count makes
        // those checks meaningless, so they are skipped.
        // A row holds its first sublayer's values itself; Sublayers lists the further ones.
        if (actual.Sublayers.Count != 0)
        {
            errors.Add($"{prefix} has {actual.Sublayers.Count + 1} sublayers; schema v1 requires exactly one");
            return;
        }
        // A row stores its first sublayer's values directly, so the physical fields are read from
        // the row itself.
        var sublayer = actual;
        CheckValue($"{prefix} thickness", expected.Thickness, sublayer.Thickness, errors);
        CheckValue($"{prefix} thickness lock", expected.ThicknessLocked, sublayer.ThicknessLocked, errors);
        CheckValue($"{prefix} material", expected.Material, sublayer.Material, errors);
        CheckValue($"{prefix} epsilon-r", expected.EpsilonR, sublayer.EpsilonR, errors);
        CheckValue($"{prefix} loss tangent", expected.LossTangent, sublayer.LossTangent, errors);
        CheckValue($"{prefix} color", expected.Color, sublayer.Color, errors);
        if (actual.UnknownTokens.Count > 0 || sublayer.UnknownTokens.Count > 0)
            errors.Add($"{prefix} contains unsupported preserved syntax");
    }
    private static void CheckPlaneZone(Board board, ResolvedPhysicalStackupRow row, LayerId layer, List<string> errors)
    {
        // If the contract's plane net is not on the board, the zone check for this layer stops
        // after one message.
        if (!board.Nets.TryGetCode(row.PlaneNetName, out int expectedNetCode))
        {
            errors.Add($"physical {row.CopperRole} plane {layer} names absent board net '{row.PlaneNetName}'");
            return;
        }
        // Rule areas are ignored, and a zone that spans several layers counts here as long as this
        // layer is one of them.
        var zones = board.Zones.Where(z => !z.IsRuleArea && z.Layers.Contains(layer)).ToArray();
        if (zones.Length == 0)
        {
            errors.Add($"physical {row.CopperRole} plane {layer} has no copper zone for net '{row.PlaneNetName}'");
            return;
        }
        // One message is added per offending zone, so two zones on the same wrong net produce two
        // messages. When a code has no net, the number is printed using invariant culture.
        foreach (int code in zones.Select(z => z.NetCode).Where(c => c != expectedNetCode))
        {
            string name = board.Nets.GetByCode(code)?.Name ?? code.ToString(System.Globalization.CultureInfo.InvariantCulture);
            errors.Add($"physical {row.CopperRole} plane {layer} contains zone net '{name}'; contract requires only '{row.PlaneNetName}'");
        }
    }
    private static void CheckNoSignalCopperOnPlane(Board board, ResolvedPhysicalStackupRow row, LayerId layer, List<string> errors)
    {
        // Only tracks and arcs count as signal copper; zones, pads and vias on the layer are not
        // counted here.
        int tracks = board.Tracks.Count(track => track.Layer == layer);
        int arcs = board.Arcs.Count(arc => arc.Layer == layer);
        if (tracks > 0 || arcs > 0)
        {
            errors.Add($"physical {row.CopperRole} plane {layer} contains {tracks} routed track(s) " +
                $"and {arcs} routed arc(s); contract plane layers are not signal-routing layers");
        }
    }
    /// <summary>
    /// Example: a Signal row followed by a Ground row on net GND gives
    /// "&lt;layer&gt;=Signal;&lt;layer&gt;=Ground:GND". The order follows CopperRows, so reordering
    /// the rows changes the string and fails the property check.
    /// </summary>
    private static string CopperPlan(ResolvedPhysicalStackupContract contract) =>
        string.Join(";", contract.CopperRows.Select(row => row.CopperRole == LayerRole.Signal
            ? $"{row.BoardLayer}=Signal"
            : $"{row.BoardLayer}={row.CopperRole}:{row.PlaneNetName}"));
    /// <summary>
    /// A missing property fails like a wrong value does, and its message shows "&lt;missing&gt;".
    /// </summary>
    private static void CheckProperty(Board board, string name, string expected, List<string> errors)
    {
        if (!board.Properties.TryGetValue(name, out string? actual) || !string.Equals(actual, expected, StringComparison.Ordinal))
            errors.Add($"board property '{name}' is '{actual ?? "<missing>"}'; expected '{expected}'");
    }
    /// <summary>
    /// Uses default equality, so doubles must match exactly with no tolerance, and nulls compare
    /// equal only to null.
    /// </summary>
    private static void CheckValue<T>(string name, T expected, T actual, List<string> errors)
    {
        if (!EqualityComparer<T>.Default.Equals(expected, actual))
            errors.Add($"{name} is '{actual}'; expected '{expected}'");
    }
}
