/*
 * Sets the decoupling owner on design capacitors from a list of assignments. Each target is
 * checked first, and InvalidDataException is thrown for the first one that is missing, duplicated,
 * or not a positive-rail-to-ground decoupling capacitor. Assignments run in ordinal
 * reference-designator order, so the error that surfaces does not depend on input order. Parts
 * bound before a failure keep their new owner.
 */
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir.Synthesis;

public static class DecouplingOwnerBinder
{
    public static void Apply(BoardDesign design, IReadOnlyList<SynthesisDecouplingOwnerAssignment> assignments)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(assignments);

        foreach (var assignment in assignments.OrderBy(
                     item => item.CapacitorRefDes,
                     StringComparer.Ordinal))
        {
            var parts = design.Parts
                .Where(part => part.RefDes.Equals(
                    assignment.CapacitorRefDes,
                    StringComparison.Ordinal))
                .ToList();
            if (parts.Count != 1)
            {
                throw new InvalidDataException(
                    $"Decoupling-owner relationship targets '{assignment.CapacitorRefDes}', but the design " +
                    $"contains {parts.Count} matching parts.");
            }

            var part = parts[0];
            if (!DecouplingCapOwnership.TryResolveDecouplingCapacitor(
                    part,
                    out _,
                    out _))
            {
                throw new InvalidDataException(
                    "Decoupling-owner relationship target '" + assignment.CapacitorRefDes +
                    "' is not a positive-rail-to-ground decoupling capacitor.");
            }

            // OrderBy is stable, so when two assignments name one capacitor, the later one in the
            // input is applied last and wins.
            part.DecouplingOwner = assignment.Binding;
        }
    }
}
