namespace TorlaVo.AI.Specialists;

/// <summary>The role a specialist plays in a session.</summary>
public enum SpecialistKind
{
    /// <summary>
    /// Reviewer sessions are read-only; a Designer session may hold tools that edit the design.
    /// </summary>
    Reviewer,
    Designer
}
