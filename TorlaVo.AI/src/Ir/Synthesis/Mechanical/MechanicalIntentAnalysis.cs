/*
 * Get-only holder for the result of mechanical-intent analysis: fixed placements both as a list
 * and keyed by reference, the error messages found, and an optional resolved mechanical contract.
 * The three flags are recomputed from these values on every read.
 */
using TorlaVo.Core.Model.Layout;

namespace TorlaVo.AI.Ir.Synthesis.Mechanical;

public sealed class MechanicalIntentAnalysis
{
    internal MechanicalIntentAnalysis(
        IReadOnlyList<FixedPlacement> fixedPlacements,
        IReadOnlyDictionary<string, FixedPlacement> fixedPlacementsByReference,
        IReadOnlyList<string> errors,
        ResolvedMechanicalContract mechanicalContract)
    {
        FixedPlacements = fixedPlacements;
        FixedPlacementsByReference = fixedPlacementsByReference;
        Errors = errors;
        MechanicalContract = mechanicalContract;
    }

    public IReadOnlyList<FixedPlacement> FixedPlacements { get; }
    public IReadOnlyDictionary<string, FixedPlacement> FixedPlacementsByReference { get; }
    public IReadOnlyList<string> Errors { get; }
    public ResolvedMechanicalContract MechanicalContract { get; }
    public bool HasMechanicalContract => MechanicalContract is not null;
    public bool HasFixedPlacements => FixedPlacements.Count > 0;
    /// <summary>
    /// Validity depends only on the error list, so an analysis with no placements and no contract
    /// still counts as valid.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}
