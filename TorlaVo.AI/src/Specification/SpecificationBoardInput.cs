using TorlaVo.AI.Ir;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Specification;

/// <summary>
/// The circuit a frozen specification run hands to board generation: the design the published
/// schematic stage kept beside its qualified package, captured with the exact package it was
/// published with, so a workflow or package change during routing is refused before staging.
/// </summary>
internal sealed class SpecificationBoardInput
{
    private readonly string? _runInputHash;
    private readonly ArtifactHash _publishedManifest;
    private readonly SpecificationElectricalGeneration? _electrical;

    private SpecificationBoardInput(BoardDesign circuit, string? runInputHash, ArtifactHash publishedManifest, SpecificationElectricalGeneration? electrical)
    {
        Circuit = circuit;
        _runInputHash = runInputHash;
        _publishedManifest = publishedManifest;
        _electrical = electrical;
    }

    /// <summary>The published circuit the board realizes.</summary>
    internal BoardDesign Circuit { get; }

    /// <summary>
    /// Footprints board generation adds on its own, with no schematic symbol: mounting holes
    /// (the generator's and the specification mechanics') and fiducials.
    /// </summary>
    internal static bool IsAuxiliary(string? libraryId) =>
        libraryId is not null &&
        (libraryId.StartsWith("MountingHole:", StringComparison.Ordinal) ||
         libraryId.StartsWith("Fiducial:", StringComparison.Ordinal));

    /// <summary>
    /// Requires a frozen run at board placement with its accepted parts in <paramref name="library"/>
    /// and a current published schematic, and captures the circuit that schematic stage kept.
    /// </summary>
    internal static async Task<SpecificationBoardInput> CaptureAsync(DesignWorkflow workflow, LibraryService library, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(library);
        var baseline = SpecificationRunBinding.RequireExecution(workflow, WorkflowStage.BoardPlacement) ??
                       throw new InvalidOperationException("Select a frozen specification before generating a qualified board.");
        var electrical = SpecificationElectricalGeneration.Create(baseline.Snapshot);
        electrical?.RequireLibrary(library, workflow.ProjectPath);
        var published = SchematicQualifiedArtifactVerifier.RequireCurrent(workflow);
        token.ThrowIfCancellationRequested();
        var circuit = await BoardDesignStore.TryLoadAsync(workflow, token).ConfigureAwait(false) ??
                      throw new InvalidDataException("The published schematic stage kept no circuit design for the board.");
        if (circuit.Parts.Count == 0 || circuit.Parts.Select(part => part.RefDes).Distinct(StringComparer.Ordinal).Count() != circuit.Parts.Count)
            throw new InvalidDataException("The published circuit names no parts or repeats a reference.");
        // Every accepted part must be in the kept circuit with its accepted value and footprint.
        foreach (var accepted in electrical?.Parts ?? [])
            if (!circuit.Parts.Any(part => part.RefDes == accepted.Reference && part.Value == accepted.Value && part.FootprintLibId == accepted.Footprint))
                throw new InvalidDataException("The published circuit differs from the accepted part " + accepted.Reference + ".");
        return new SpecificationBoardInput(circuit, workflow.SpecificationRunInputHash, published.ManifestExactBytesHash, electrical);
    }

    /// <summary>The project's scanned libraries, holding every accepted symbol and footprint.</summary>
    internal async Task<LibraryService> CreateLibraryAsync(DesignWorkflow workflow, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        var library = new LibraryService();
        library.Configure(workflow.ProjectPath, null);
        await library.ScanLibrariesAsync().ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        _electrical?.RequireLibrary(library, workflow.ProjectPath);
        return library;
    }

    /// <summary>Refuses a workflow whose frozen input or published schematic package changed since capture.</summary>
    internal void RequireCurrent(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        if (workflow.SpecificationRunInputHash != _runInputHash)
            throw new InvalidDataException("The frozen run input changed while the board was generated.");
        SpecificationRunBinding.RequireExecution(workflow, WorkflowStage.BoardPlacement);
        if (SchematicQualifiedArtifactVerifier.RequireCurrent(workflow).ManifestExactBytesHash != _publishedManifest)
            throw new InvalidDataException("The published schematic changed while the board was generated.");
    }

    /// <summary>
    /// Requires the board to realize the captured circuit: one footprint per part with its value and
    /// footprint, its pads on exactly the nets its pins are on, and any other footprint auxiliary with no net.
    /// A part without a footprint (a power flag) stays on the schematic.
    /// </summary>
    internal void RequireOutput(Board board)
    {
        ArgumentNullException.ThrowIfNull(board);
        foreach (var part in Circuit.Parts.Where(part => !string.IsNullOrEmpty(part.FootprintLibId)))
        {
            var footprints = board.Footprints.Where(footprint => footprint.Reference == part.RefDes).ToArray();
            if (footprints.Length != 1 || footprints[0].Value != part.Value || footprints[0].LibraryId != part.FootprintLibId)
                throw new InvalidDataException("The generated board changed the published component " + part.RefDes + ".");
            // Pin keys may name a symbol pin or a pad, so the footprint is compared by the nets it
            // joins: exactly the nets the published part's pins are on.
            var expected = part.PinNets.Values.ToHashSet(StringComparer.Ordinal);
            var actual = footprints[0].Pads.Where(pad => pad.NetCode != 0)
                .Select(pad => board.Nets.GetByCode(pad.NetCode)?.Name ?? "")
                .ToHashSet(StringComparer.Ordinal);
            if (!expected.SetEquals(actual))
                throw new InvalidDataException("The generated board changed the published connections of " + part.RefDes + ".");
        }
        var extra = board.Footprints.FirstOrDefault(footprint =>
            !Circuit.Parts.Any(part => part.RefDes == footprint.Reference) &&
            (!IsAuxiliary(footprint.LibraryId) || footprint.Pads.Any(pad => pad.NetCode != 0)));
        if (extra is not null)
            throw new InvalidDataException("The generated board contains an undeclared electrical component: " + extra.Reference);
    }
}
