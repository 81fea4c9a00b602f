/*
 * Checks generated schematic and board output against the logical design graph of an accepted
 * specification snapshot, and manages a fixed set of generator assets embedded in the assembly.
 * Both output checks map each graph pin's part id to a reference through
 * SpecificationElectricalReader, find that pin in the emitted output by reference and footprint
 * pad key, and throw InvalidDataException at the first disagreement. On the asset side, Capture
 * reads the embedded resources and Roster turns them into a sorted list of hashes. RequireRetained
 * compares that list with the run input and rechecks the retained copies, and Footprints reads
 * footprint bytes back after verifying each hash again.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using Board = TorlaVo.Core.Model.Board;
using System.IO;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>Proves generated source faithfully represents accepted circuit intent.</summary>
static class SpecificationElectricalOutput
{
    /// <summary>
    /// Positions are compared as squared distances, so two points count as the same when they are
    /// at most 100 units apart (100² = 10,000).
    /// </summary>
    const long PositionToleranceSquared = 10_000;

    /// <summary>
    /// For each graph pin there must be at least one emitted occurrence. Pins with a no-connect
    /// intent must be isolated under a marker, and all other pins must sit on their expected net
    /// with no marker. Afterwards every marker must match an approved pin position.
    /// </summary>
    internal static void RequireSchematic(SpecificationSnapshot source, Schematic schematic)
    {
        var graph = source.Root.LogicalDesignGraph;
        var parts = SpecificationElectricalReader.Read(source)
            .SelectMany(receipt => receipt.Parts)
            .ToDictionary(part => part.PartId, part => part.Reference);
        // Each net is flattened into (net, pin) pairs, so one symbol pin can be found in every net
        // where it appears.
        var nets = SchematicNetGraph.Build(schematic).Nets.Values
            .SelectMany(net => net.Pins.Select(pin => (Net: net, Pin: pin))).ToArray();
        var approvedPositions = new HashSet<Vector2L>();
        // These are anchors that would join a pin to something else. A no-connect pin lying near
        // any of them is rejected.
        var labelLinks = schematic.Labels.Select(label => label.Position)
            .Concat(schematic.GlobalLabels.Select(label => label.Position))
            .Concat(schematic.HierarchicalLabels.Select(label => label.Position))
            .Concat(schematic.Junctions.Select(junction => junction.Position))
            .Concat(schematic.Sheets.SelectMany(sheet => sheet.Pins.Select(pin => pin.Position))).ToArray();
        foreach (var pin in graph.Pins)
        {
            string reference = parts[pin.PartId];
            string location = reference + "." + pin.SymbolPinKey;
            // Schematic pin numbers are matched against FootprintPadKey. SymbolPinKey only labels
            // error messages. Every matching occurrence is checked, not just the first.
            var occurrences = nets.Where(value => value.Pin.Symbol.Reference == reference && value.Pin.PinNumber == pin.FootprintPadKey).ToArray();
            if (occurrences.Length == 0)
                throw new InvalidDataException("The generated schematic is missing accepted pin " + location + ".");
            // SingleOrDefault throws if two no-connect intents name the same endpoint.
            bool compliantUnused = graph.NoConnects.SingleOrDefault(intent => intent.EndpointId == pin.Id.Value) is not null;
            if (!compliantUnused)
            {
                // Single throws when the pin belongs to no net or to more than one net.
                string expected = graph.Nets.Single(net => net.EndpointIds.Contains(pin.Id.Value)).Name;
                // A connected pin fails if any of its occurrences is on another net or has a
                // no-connect marker within tolerance.
                if (occurrences.Any(value => value.Net.Name != expected || schematic.NoConnects.Any(marker => Near(marker.Position, value.Pin.WorldPosition))))
                    throw new InvalidDataException("The generated schematic disagrees with the accepted net for " + location + ". Expected " + expected + "; emitted " + string.Join(", ", occurrences.Select(value => value.Net.Name).Distinct()) + ".");
                continue;
            }
            foreach (var occurrence in occurrences)
            {
                Vector2L position = occurrence.Pin.WorldPosition;
                // An unused pin passes only if a marker is near it, its net holds nothing but this
                // pin, no wire passes within tolerance of it, and no label, junction or sheet pin
                // is near it.
                if (!schematic.NoConnects.Any(marker => Near(marker.Position, position)) ||
                    occurrence.Net.Pins.Any(other => other.Symbol.Reference != reference || other.PinNumber != pin.FootprintPadKey) ||
                    schematic.Wires.Any(wire => SegmentGeometry.SquaredPointToSegmentDistance(position, wire.Start, wire.End) <= PositionToleranceSquared) ||
                    labelLinks.Any(anchor => Near(anchor, position)))
                    throw new InvalidDataException("The generated schematic must leave " + location + " open with its reviewed no-connect marker.");
                // Recording the position lets the final sweep accept the marker that sits here.
                approvedPositions.Add(position);
            }
        }
        // Each marker must be near an approved pin and alone. For example, two markers 50 units
        // apart (squared distance 2,500) each see two nearby markers, so both are rejected as
        // duplicates.
        if (schematic.NoConnects.Any(marker => !approvedPositions.Any(at => Near(at, marker.Position)) ||
            schematic.NoConnects.Count(other => Near(other.Position, marker.Position)) != 1))
            throw new InvalidDataException("The generated schematic contains an unapproved or duplicate no-connect marker.");
    }

    /// <summary>
    /// Each graph pin's reference must match exactly one footprint that has at least one pad with
    /// the pin's pad number.
    /// </summary>
    internal static void RequireBoard(SpecificationSnapshot source, Board board)
    {
        var graph = source.Root.LogicalDesignGraph;
        var parts = SpecificationElectricalReader.Read(source)
            .SelectMany(receipt => receipt.Parts)
            .ToDictionary(part => part.PartId, part => part.Reference);
        foreach (var pin in graph.Pins)
        {
            string reference = parts[pin.PartId];
            var footprints = board.Footprints.Where(footprint => footprint.Reference == reference).ToArray();
            var pads = footprints.SelectMany(footprint => footprint.Pads.Where(pad => pad.Number == pin.FootprintPadKey)).ToArray();
            bool unshared = graph.NoConnects.Any(intent => intent.EndpointId == pin.Id.Value);
            if (unshared)
            {
                // Net code 0 is treated as unassigned, so every matching pad of a no-connect pin
                // must carry code 0.
                if (footprints.Length != 1 || pads.Length == 0 || pads.Any(pad => pad.NetCode != 0))
                    throw new InvalidDataException("The generated board must leave accepted no-connect pad " + reference + "." + pin.FootprintPadKey + " without an assigned net.");
                continue;
            }
            string expected = graph.Nets.Single(net => net.EndpointIds.Contains(pin.Id.Value)).Name;
            // A code that GetByCode cannot resolve gives a null name, which fails the comparison
            // with the expected net.
            if (footprints.Length != 1 || pads.Length == 0 || pads.Any(pad => board.Nets.GetByCode(pad.NetCode)?.Name != expected))
                throw new InvalidDataException("The generated board disagrees with accepted signal " + expected + " on " + reference + "." + pin.FootprintPadKey + ".");
        }
    }

    static bool Near(Vector2L first, Vector2L second) => first.SquaredDistanceTo(second) <= PositionToleranceSquared;
}

/// <summary>Captures the minimal fixed asset roster consumed by generation.</summary>
static class SpecificationGeneratorAssets
{
    /// <summary>
    /// Ids take the form library:name. Footprints derives the retained file name from the part
    /// after the colon.
    /// </summary>
    internal static IReadOnlyList<string> FootprintIds { get; } =
        ["MountingHole:MountingHole_3.2mm_M3", "Fiducial:Fiducial_1mm_Mask2mm"];
    /// <summary>
    /// Each resource name is this file name prefixed with the manifest namespace. Their order does
    /// not matter, because Roster sorts by path.
    /// </summary>
    static readonly string[] FileNames =
    [
        "Fiducial_1mm_Mask2mm.kicad_mod",
        "MountingHole_3.2mm_M3.kicad_mod",
        "LICENSE.md",
        "NOTICE.md"
    ];

    /// <summary>
    /// Each embedded resource is buffered fully into memory and keyed by "runner-assets/" plus its
    /// name, using ordinal comparison. A missing resource throws.
    /// </summary>
    internal static Dictionary<string, byte[]> Capture()
    {
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (string name in FileNames)
        {
            using var stream = typeof(SpecificationGeneratorAssets).Assembly.GetManifestResourceStream(
                "TorlaVo.AI.Specification.GeneratorAssets." + name) ??
                throw new InvalidDataException("The compiled generator asset is missing: " + name);
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            files.Add("runner-assets/" + name, copy.ToArray());
        }
        return files;
    }

    /// <summary>
    /// Sorting by ordinal path lets RequireRetained compare rosters with SequenceEqual, regardless
    /// of dictionary enumeration order.
    /// </summary>
    internal static SpecificationBaselineDependency[] Roster(IReadOnlyDictionary<string, byte[]> files) =>
        files.Select(file => new SpecificationBaselineDependency(file.Key, ArtifactHash.Compute(file.Value)))
            .OrderBy(asset => asset.Path, StringComparer.Ordinal).ToArray();

    internal static void RequireRetained(TorlaVo.AI.Models.Workflow.DesignWorkflow workflow, SpecificationRunInput input)
    {
        input.ValidateRunnerAssets();
        // v1 inputs stop after validation and skip the retained-file checks entirely.
        if (input.SchemaId == "torlavo.specification.run-input.v1") return;
        if (!Roster(Capture()).SequenceEqual(input.RunnerAssets))
            throw new InvalidDataException("The fixed generator assets differ from this compiled runner. Review a new execution.");
        string root = Path.Combine(workflow.ProjectPath, ".torlavo", "design-workflows", workflow.WorkflowId);
        string directory = Path.Combine(root, "runner-assets");
        // The reparse-point check rejects symbolic links and junctions, both here for the
        // directory and below for each file.
        if (!Directory.Exists(directory) || System.IO.File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("The retained generator asset directory is missing or is a filesystem link.");
        foreach (var asset in input.RunnerAssets)
        {
            string file = Path.Combine(root, asset.Path);
            // The checks short-circuit, so a file is only read and hashed once it exists, is not a
            // link and is at most 1 MiB.
            if (!System.IO.File.Exists(file) ||
                System.IO.File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint) ||
                new FileInfo(file).Length > 1_048_576 ||
                ArtifactHash.Compute(System.IO.File.ReadAllBytes(file)) != asset.ContentHash)
                throw new InvalidDataException("A retained generator asset is missing or changed: " + asset.Path);
        }
    }

    internal static IReadOnlyList<TorlaVo.AI.Ir.SchematicQualifiedFootprintAsset> Footprints(TorlaVo.AI.Models.Workflow.DesignWorkflow workflow)
    {
        var context = SpecificationRunBinding.Open(workflow) ??
            throw new InvalidOperationException("A frozen run is required for generator libraries.");
        // Only v2 inputs retained the footprint files, so earlier runs cannot supply libraries.
        if (context.Input.SchemaId != "torlavo.specification.run-input.v2")
            throw new InvalidOperationException("This earlier execution did not retain generator libraries. Start a new reviewed run before generating CAD.");
        string directory = Path.Combine(workflow.ProjectPath, ".torlavo", "design-workflows",
            workflow.WorkflowId, "runner-assets");
        return FootprintIds.Select(id =>
        {
            // For example, "MountingHole:MountingHole_3.2mm_M3" becomes
            // "MountingHole_3.2mm_M3.kicad_mod".
            string name = id.Split(':')[1] + ".kicad_mod";
            byte[] bytes = System.IO.File.ReadAllBytes(Path.Combine(directory, name));
            // The bytes are rehashed after reading, so a file changed since RequireRetained is
            // still caught. Single throws if the roster lacks this path.
            if (ArtifactHash.Compute(bytes) != context.Input.RunnerAssets
                    .Single(asset => asset.Path == "runner-assets/" + name).ContentHash)
                throw new InvalidDataException("A retained generator footprint changed during capture: " + id);
            return new TorlaVo.AI.Ir.SchematicQualifiedFootprintAsset(id, bytes);
        }).ToArray();
    }
}
