using System.Text.Json;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Simulation;

namespace TorlaVo.AI.Acceptance.Schematic;

/// <summary>
/// What every schematic gate judges: the spec, the synthesized design, the compiled schematic and
/// its path, the design's annotations re-attached to the sheet, and the simulation expectations
/// (null when there are none, which makes the simulation gate skip).
/// </summary>
public sealed record SchematicAcceptanceSubject(
    DesignSpec Spec,
    BoardDesign Design,
    TorlaVo.Core.Model.Schematic.Schematic Schematic,
    string SchematicPath,
    SchematicQualityAnnotations Annotations,
    List<SimulationExpectation>? SimulationExpectation);

/// <summary>The subject built from a workflow's persisted artifacts, or why it could not be.</summary>
public sealed record SubjectBuildResult(SchematicAcceptanceSubject? Subject, string? Error)
{
    public bool Succeeded => Subject is not null;

    public static SubjectBuildResult Ok(SchematicAcceptanceSubject subject) =>
        new(subject ?? throw new ArgumentNullException(nameof(subject)), null);

    public static SubjectBuildResult Failure(string error) => new(null, error);
}

/// <summary>The thresholds and switches one schematic acceptance run uses.</summary>
public sealed record AcceptanceOptions
{
    /// <summary>Share of spec requirements the design must cover (0-1).</summary>
    public double CoverageFloor { get; init; } = 1.0;
    /// <summary>Share of spec nets the design must realize (0-1).</summary>
    public double NetRealizationFloor { get; init; } = 1.0;
    /// <summary>Advisory floor of the overall hierarchy score (0-100).</summary>
    public double DqaFloor { get; init; } = 85;
    public bool LlmEnabled { get; init; } = true;
    /// <summary>The LLM review's overall score needed to pass (0-100).</summary>
    public double LlmThreshold { get; init; } = 80;
    /// <summary>Most LLM review calls one run may make.</summary>
    public int MaxLlmCalls { get; init; } = 1;
    /// <summary>Share of accepted subjects sampled for a human spot audit.</summary>
    public double AuditRate { get; init; } = 0.25;
    /// <summary>Audit every accepted subject.</summary>
    public bool ForceAudit { get; init; }
}

/// <summary>
/// The project-side audit record of acceptance verdicts: each verdict is appended as one JSON
/// line to <c>.torlavo/acceptance/ledger.jsonl</c> under the project, with its render (when there
/// is one) saved beside it and named in the line.
/// </summary>
public sealed class AcceptanceLedger
{
    private static readonly JsonSerializerOptions s_json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly SemaphoreSlim _gate = new(1, 1);

    public static string DirectoryFor(string projectDir) => Path.Combine(projectDir, ".torlavo", "acceptance");

    public async Task WriteAsync(string projectDir, AcceptanceVerdict verdict, byte[]? renderPng, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentNullException.ThrowIfNull(verdict);
        string directory = DirectoryFor(projectDir);
        Directory.CreateDirectory(directory);
        DateTime recorded = DateTime.UtcNow;
        string? render = null;
        if (renderPng is { Length: > 0 })
        {
            render = $"{Sanitize(verdict.SubjectId)}-{recorded:yyyyMMddTHHmmssfff}.png";
            await File.WriteAllBytesAsync(Path.Combine(directory, render), renderPng, ct).ConfigureAwait(false);
        }

        string line = JsonSerializer.Serialize(new { recordedUtc = recorded, verdict, render }, s_json);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await File.AppendAllTextAsync(Path.Combine(directory, "ledger.jsonl"), line + "\n", ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string Sanitize(string id) =>
        new(id.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
}

/// <summary>
/// The KiCad netlist round trip: how many pins both sides have, and each short or open found
/// between the design's nets and the nets KiCad exported.
/// </summary>
public sealed record NetlistRoundTripResult(int ComparedPins, IReadOnlyList<string> Mismatches)
{
    public bool Passed => Mismatches.Count == 0;
}
