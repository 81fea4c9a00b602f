namespace TorlaVo.AI.Specification;

/// <summary>The circuit a frozen specification run hands to board generation.</summary>
internal sealed partial class SpecificationBoardInput
{
    /// <summary>
    /// Footprints board generation adds on its own, with no schematic symbol: mounting holes
    /// (the generator's and the specification mechanics') and fiducials.
    /// </summary>
    internal static bool IsAuxiliary(string? libraryId) =>
        libraryId is not null &&
        (libraryId.StartsWith("MountingHole:", StringComparison.Ordinal) ||
         libraryId.StartsWith("Fiducial:", StringComparison.Ordinal));
}
