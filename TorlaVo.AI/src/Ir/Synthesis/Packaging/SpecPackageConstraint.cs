using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Ir.Synthesis.Packaging;

/// <summary>
/// Bridge from a cross-session <see cref="DesignSpec"/> to a per-stage <see cref="PackageConstraint"/>.
/// Lives in <c>TorlaVo.AI</c> (not <c>.Core</c>) so <c>PackageConstraint</c>'s dependency direction
/// (stays a leaf, ignorant of <c>DesignSpec</c>) is preserved — only this AI-layer bridge knows both types.
/// </summary>
public static class SpecPackageConstraint
{
    /// <summary>
    /// Builds a constraint carrying only the spec's package preference; no area cap, family
    /// restriction or solderability floor is set.
    /// </summary>
    public static PackageConstraint From(DesignSpec spec)
    {
        // Leaves MaxAreaMm2 null so the preference alone drives scoring; a size cap arrives only
        // later, through an override condition.
        return new PackageConstraint(
            spec.PackagePreference,
            null,
            null,
            null,
            null,
            true);
    }
}
