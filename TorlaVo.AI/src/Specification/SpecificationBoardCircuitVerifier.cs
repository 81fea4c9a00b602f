/*
 * Checks that a board saved during a specification run still matches the published schematic.
 * Verify locates and parses the saved board file, then hands it to RequireAgreement.
 * RequireAgreement walks each placed schematic part and compares its reference, value, library id,
 * selected fields and per-pin nets against the board's footprints and pads. Any disagreement is
 * thrown as an exception, which Verify turns into a single Error finding for its stage when it is
 * an IO, data, operation or argument exception; other exception types propagate.
 */
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Specification;

/// <summary>Rejects a board saved after schematic publication when it alters published components or connectivity.</summary>
internal sealed class SpecificationBoardCircuitVerifier : IStageVerifier
{
    public SpecificationBoardCircuitVerifier(WorkflowStage stage)
    {
        Stage = stage;
    }

    public WorkflowStage Stage { get; }

    /// <summary>
    /// Returns no findings when the workflow has no run binding or when the board agrees; otherwise
    /// returns one Error finding carrying the exception message.
    /// </summary>
    public IReadOnlyList<ReviewFinding> Verify(DesignWorkflow workflow)
    {
        try
        {
            if (SpecificationRunBinding.Read(workflow) is null)
                return [];
            string path = BoardDeterministicVerifier.FindBoardArtifact(workflow) ??
                          throw new InvalidDataException("The frozen run has no saved board to compare with its published schematic.");
            RequireAgreement(workflow, KicadPcbParser.ParseFile(path));
            return [];
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            return [new ReviewFinding { Stage = Stage.ToString(), Severity = "Error", Description = exception.Message }];
        }
    }

    internal static void RequireAgreement(DesignWorkflow workflow, Board board)
    {
        // Agreement is enforced only once board placement belongs to the frozen execution; without
        // that, the board passes unchecked.
        if (SpecificationRunBinding.RequireExecution(workflow, WorkflowStage.BoardPlacement) is null)
            return;
        if (workflow.StageStatuses.GetValueOrDefault(WorkflowStage.SchematicGeneration) != StageStatus.Verified)
            throw new InvalidDataException("The frozen board requires a verified published schematic.");
        Schematic schematic = SchematicQualifiedArtifactVerifier.RequireCurrent(workflow).ArtifactReadBack.CreateResolvedHierarchy();
        IReadOnlyList<SchematicSheet> sheets = SchematicHierarchy.EnumerateSheets(schematic, "root");
        // Off-board symbols, references beginning with '#' and symbols with a blank footprint are
        // not expected on the board. Grouping by reference gathers every unit of one part, so all
        // units must agree with the same single footprint.
        IGrouping<string, SchSymbol>[] parts = sheets
            .SelectMany(sheet => sheet.Schematic.Symbols)
            .Where(symbol => symbol.OnBoard && !symbol.Reference.StartsWith('#') && !string.IsNullOrWhiteSpace(symbol.Footprint))
            .GroupBy(symbol => symbol.Reference, StringComparer.Ordinal)
            .ToArray();
        SchematicNetGraph graph = SchematicNetGraph.BuildHierarchy(schematic, "root");
        foreach (IGrouping<string, SchSymbol> part in parts)
        {
            Footprint[] footprints = board.Footprints.Where(footprint => footprint.Reference == part.Key).ToArray();
            // Fails on a missing or duplicated footprint for the reference, or on a value or
            // library id that differs from any one unit.
            if (footprints.Length != 1 || part.Any(symbol => symbol.Value != footprints[0].Value || symbol.Footprint != footprints[0].LibraryId))
                throw new InvalidDataException("The saved board changed a published schematic component: " + part.Key);
            Footprint footprint = footprints[0];
            // Only MPN and fields prefixed with TorlaVo are compared; a field missing from the
            // footprint reads as null and fails unless the schematic value is also null.
            foreach (SchField field in part.SelectMany(symbol => symbol.Fields)
                                           .Where(field => field.Name == "MPN" || field.Name.StartsWith("TorlaVo", StringComparison.Ordinal)))
                if (footprint.Fields.GetValueOrDefault(field.Name) != field.Value)
                    throw new InvalidDataException("The saved board changed published component metadata: " + part.Key + "." + field.Name);
            (SchNetPin Pin, string? ExpectedNet)[] connections = graph.Nets.Values
                .SelectMany(net => net.Pins.Where(pin => pin.Symbol.Reference == part.Key).Select(pin => (pin, net.Name)))
                .ToArray();
            Dictionary<string, string?> expected = new(StringComparer.Ordinal);
            foreach ((SchNetPin pin, string? name) in connections)
            {
                // A pin is expected to be unconnected in three cases. The first is a no-connect
                // marker within squared distance 10_000; for example, an offset of 60 by 80 gives
                // 3600 + 6400 = 10_000 and still counts. The second is when the graph lists the
                // pin as unconnected, and the third is when its library type is not-connected.
                string? expectedName = sheets[pin.SheetIndex].Schematic.NoConnects.Any(marker => marker.Position.SquaredDistanceTo(pin.WorldPosition) <= 10_000) ||
                                       graph.UnconnectedPins.Contains(pin) || pin.LibPin.ElectricalType == PinElectricalType.NotConnected
                    ? null : name;
                // One pin number can arrive from several nets or units, and it must resolve to a
                // single net name, with null counting as its own value.
                if (expected.TryGetValue(pin.PinNumber, out string? previous) && previous != expectedName)
                    throw new InvalidDataException("The published schematic assigns conflicting nets to " + part.Key + "." + pin.PinNumber);
                expected[pin.PinNumber] = expectedName;
            }
            foreach (KeyValuePair<string, string?> connection in expected)
            {
                Pad[] mapped = footprint.Pads.Where(pad => pad.Number == connection.Key).ToArray();
                // Every pad with this number must match: net code 0 for an expected no-connect,
                // otherwise a board net whose name equals the schematic net. A pin number with no
                // pad also fails.
                if (mapped.Length == 0 || mapped.Any(pad => (connection.Value is null
                        ? pad.NetCode != 0
                        : board.Nets.GetByCode(pad.NetCode)?.Name != connection.Value)))
                    throw new InvalidDataException("The saved board changed published pin connectivity: " + part.Key + "." + connection.Key);
            }
            // Pads without a schematic pin may stay on the board only while they are unconnected.
            if (footprint.Pads.Any(pad => !expected.ContainsKey(pad.Number) && pad.NetCode != 0))
                throw new InvalidDataException("The saved board connects an undeclared schematic pin on " + part.Key);
        }
        // A footprint with no schematic reference is allowed only when its library id is auxiliary
        // and none of its pads carries a net.
        Footprint? extra = board.Footprints.FirstOrDefault(footprint => !parts.Any(part => part.Key == footprint.Reference) &&
                                                                        (!SpecificationBoardInput.IsAuxiliary(footprint.LibraryId) ||
                                                                         footprint.Pads.Any(pad => pad.NetCode != 0)));
        if (extra is not null)
            throw new InvalidDataException("The saved board contains an undeclared electrical component: " + extra.Reference);
    }
}
