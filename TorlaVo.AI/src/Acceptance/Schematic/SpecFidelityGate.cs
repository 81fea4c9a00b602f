#nullable enable
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.AI.Acceptance.Schematic;

/// <summary>
/// Per-schematic spec-fidelity acceptance gate, hard reduce-to-rules floor, no LLM.
/// <para>
/// Wraps <see cref="SpecFidelityAnalyzer"/>: the synthesized <see cref="SchematicAcceptanceSubject.Design"/> is checked
/// against <see cref="SchematicAcceptanceSubject.Spec"/> for missing parts and nets (coverage + net-realization
/// fractions). This is the "does it do what was asked" reduce-to-rules gate.
/// </para>
/// <para>
/// When the spec declares nothing assessable (<see cref="SpecFidelityReport.Coverage"/> or
/// <see cref="SpecFidelityReport.NetRealization"/> is <c>null</c> — e.g. a pure prose spec),
/// the gate yields a passing <see cref="GateExecution.Ran"/> result with a no-op note.
/// </para>
/// </summary>
public sealed class SpecFidelityGate : IAcceptanceGate<SchematicAcceptanceSubject>
{
    /// <summary>
    /// Floors are not range-checked; a value above 1.0 makes the gate unpassable.
    /// </summary>
    private readonly double _coverageFloor;
    private readonly double _realizationFloor;

    /// <summary>
    /// Creates the gate with the minimum acceptable fractions (0..1). Default <c>1.0</c>: every spec-declared
    /// part/net must be present (100% coverage, 100% net realization) for the gate to pass.
    /// </summary>
    /// <param name="coverageFloor">Minimum acceptable part coverage fraction.</param>
    /// <param name="realizationFloor">Minimum acceptable net realization fraction.</param>
    public SpecFidelityGate(double coverageFloor = 1.0, double realizationFloor = 1.0)
    {
        _coverageFloor = coverageFloor;
        _realizationFloor = realizationFloor;
    }

    public string GateId => "spec-fidelity";
    public string GateVersion => "v1";
    public GateCostTier Cost => GateCostTier.Deterministic;

    public System.Threading.Tasks.Task<GateResult> EvaluateAsync(
        SchematicAcceptanceSubject subject,
        System.Threading.CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(subject);

        var report = SpecFidelityAnalyzer.Analyze(subject.Spec, subject.Design);

        // No spec-side assessables (prose-only spec): explicit no-op that passes with a note.
        if (report.Coverage is null || report.NetRealization is null)
        {
            return System.Threading.Tasks.Task.FromResult(new GateResult(
                GateId,
                GateVersion,
                Passed: true,
                Score01: null,
                NormalizedThreshold01: null,
                Findings: new[] { "spec fidelity not assessable (prose-only spec)" },
                Execution: GateExecution.Ran));
        }

        var coverage = report.Coverage.Value;
        var realization = report.NetRealization.Value;

        // Both floors must hold; the findings below do not affect the verdict.
        var passed = coverage >= _coverageFloor && realization >= _realizationFloor;

        var findings = new List<string>();
        if (report.MissingParts.Count > 0)
            findings.Add("missing parts: " + string.Join(", ", report.MissingParts));

        if (report.MissingNets.Count > 0)
            findings.Add("missing nets: " + string.Join(", ", report.MissingNets));

        // Report the weaker of the two axes as the headline 0..100 score; the threshold is the
        // coverage floor on the same scale.
        var score100 = 100.0 * Math.Min(coverage, realization);
        // Only the coverage floor is reported, so with different floors the headline can look
        // passing while realization fails.
        var threshold100 = 100.0 * _coverageFloor;

        return System.Threading.Tasks.Task.FromResult(new GateResult(
            GateId,
            GateVersion,
            Passed: passed,
            Score01: score100,
            NormalizedThreshold01: threshold100,
            Findings: findings,
            Execution: GateExecution.Ran));
    }
}
