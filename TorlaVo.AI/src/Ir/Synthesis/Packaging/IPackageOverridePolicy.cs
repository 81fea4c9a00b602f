namespace TorlaVo.AI.Ir.Synthesis.Packaging;

/// <summary>
/// Guardrail for overridden constraints: physical impossibilities are resolved by replacing
/// only geometric/packaging constraints — never pin function or net-role constraints. An
/// explicit requested override replaces one constraint type, and the substitution is
/// surfaced, never silent.
/// </summary>
public interface IPackageOverridePolicy
{
    /// <summary>Checks the already-made decisions. Returns (instanceReference, constraintKind,
    /// constraintSummary) for each conflict between the standing input and the real footprint,
    /// so the caller can invalidate and re-decide.</summary>
    IReadOnlyList<(string InstanceReference, PackageConstraint Kind, string Summary)> Evaluate(
        IReadOnlyDictionary<string, PackageDecision> decisions);
}
