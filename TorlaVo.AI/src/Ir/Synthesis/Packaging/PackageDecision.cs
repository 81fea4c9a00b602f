/*
 * Holds the outcome of choosing a package for one base part: name and rationale are fixed at
 * initialization, while chosen IDs, profile and driving constraint are settable only within the
 * assembly.
 */
using System.Collections.Generic;

namespace TorlaVo.AI.Ir.Synthesis.Packaging;

public sealed class PackageDecision
{
    public required string BasePartName { get; init; }
    public string? ChosenSymbolLibId { get; internal set; }
    public string? ChosenFootprintLibId { get; internal set; }
    public PackageProfile? Profile { get; internal set; }
    public PackageConstraint? DrivingConstraint { get; internal set; }
    public required string Rationale { get; init; }
    public IReadOnlyList<PackageCandidate> Candidates { get; init; } = System.Array.Empty<PackageCandidate>();
    /// <summary>
    /// Unlike the read-only Candidates, this is a mutable list, so overrides can be appended after
    /// construction.
    /// </summary>
    public List<PackageOverride> OverrideHistory { get; init; } = new();
}
