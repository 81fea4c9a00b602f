using System.Text.Json.Nodes;

namespace TorlaVo.Specification;

/// <summary>
/// Durable, public, concurrently readable view of an archived deterministic circuit run.
/// </summary>
public sealed class SpecificationCircuitProgressView
{
    /// <summary>Archived structured circuit progress.</summary>
    public SpecificationCircuitProgress Progress { get; }

    /// <summary>Operator-facing progress summary.</summary>
    public string Summary => Progress.Summary;

    /// <summary>Component and pricing evidence explored by the research steps.</summary>
    public SpecificationLibraryExploration Library { get; }

    /// <summary>Primary, annex, and visual source material made available to the circuit.</summary>
    public SpecificationDocumentExploration Documents { get; }

    /// <summary>Creates a strictly coherent circuit transparency view.</summary>
    public SpecificationCircuitProgressView(SpecificationCircuitProgress progress)
    {
        // Validation runs before any view is built, so a malformed progress throws here and no
        // partially populated view is ever exposed.
        progress.Validate();
        Progress = progress;
        // Library and Documents are both derived from the same validated facts, which keeps the
        // three views consistent with one another.
        Library = new(progress.Facts, progress.Research);
        Documents = new(progress.Facts, visuals: progress.Visuals);
    }
}
