/*
 * Asks each specialist in turn, one prompt each through the shared sender, and turns the parsed
 * JSON array into normalised findings. The prompt carries the evidence digests, the worst
 * violations, every RepairAction name and the target encoding table, so suggested actions and
 * regions come back in forms the loop can parse. Entries without a rationale are dropped, and the
 * rest get defaults for missing severity, region, action and confidence.
 */
using System.Text.Json;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// The domain specialists of the quality loop. Each one reviews the round's evidence through its
/// own lens over the reviewer route and returns findings with a suggested repair from the closed
/// <see cref="RepairAction"/> vocabulary. A specialist whose reply stays unusable after one
/// repair request contributes no findings.
/// </summary>
public sealed class SpecialistRegistry
{
    /// <summary>The specialists and the lens each reviews through, in review order.</summary>
    public static IReadOnlyList<(string Id, string Lens)> Specialists { get; } =
    [
        ("power_integrity", "power integrity: rails, regulators, decoupling next to each IC, return paths and zone connections"),
        ("signal_wiring", "signal wiring: nets that are unconnected, mis-wired, single-ended where they should not be, or missing protection"),
        ("schematic_readability", "schematic readability: symbol placement, label clarity, wire crossings and annotation"),
        ("manufacturability", "manufacturability: spacing, silkscreen, courtyard overlaps, board size and assembly concerns"),
        ("placement_review", "placement: component grouping, decoupling distance, connector edges and crowded regions"),
        ("routing_review", "routing: unrouted edges, track widths, vias and clearance problems"),
    ];

    /// <summary>
    /// Takes a prompt and returns the model's reply text; each specialist calls it at most twice,
    /// once more only for the StrictJson repair request.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string>> _sender;

    public SpecialistRegistry(Func<string, CancellationToken, Task<string>> sender)
    {
        _sender = sender ?? throw new ArgumentNullException(nameof(sender));
    }

    /// <summary>Every specialist reviews the evidence in turn; their findings in specialist order.</summary>
    public async Task<IReadOnlyList<SpecialistFinding>> ReviewAsync(EvidenceBundle evidence, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        List<SpecialistFinding> findings = [];
        foreach ((string id, string lens) in Specialists)
        {
            // Cancellation between specialists throws, so findings already gathered are not
            // returned.
            ct.ThrowIfCancellationRequested();
            List<RawFinding>? raw;
            // The scope wraps the first call and any repair call StrictJson makes for this
            // specialist.
            using (Telemetry.LlmCallContext.Begin(stage: "specialist", specialistId: id))
            {
                raw = await StrictJson
                    .ParseWithOneRepairAsync<List<RawFinding>>(_sender, BuildPrompt(id, lens, evidence), ct)
                    .ConfigureAwait(false);
            }

            // Null means both replies were unusable, so this specialist adds nothing.
            foreach (RawFinding item in raw ?? [])
            {
                if (string.IsNullOrWhiteSpace(item.Rationale))
                {
                    continue;
                }

                // Matching ignores case, so "adddecoupling" gives AddDecoupling; IsDefined rejects
                // numeric strings such as "42" that TryParse accepts, and those become ReportOnly
                // like unknown names.
                RepairAction action = Enum.TryParse(item.SuggestedAction, ignoreCase: true, out RepairAction parsed) && Enum.IsDefined(parsed)
                    ? parsed
                    : RepairAction.ReportOnly;
                // Severity is trimmed and lower-cased but not checked against error, warning and
                // info; confidence is clamped, so 1.7 becomes 1 and a missing value becomes 0.
                findings.Add(new SpecialistFinding(
                    id,
                    string.IsNullOrWhiteSpace(item.Severity) ? "warning" : item.Severity.Trim().ToLowerInvariant(),
                    item.Region?.Trim() ?? string.Empty,
                    item.Rationale.Trim(),
                    action,
                    Math.Clamp(item.Confidence ?? 0, 0, 1)));
            }
        }

        return findings;
    }

    /// <summary>
    /// The $$ raw string keeps the single braces of the JSON example literal; only double braces
    /// interpolate.
    /// </summary>
    private static string BuildPrompt(string id, string lens, EvidenceBundle evidence) => $$"""
        You are the {{id}} specialist of an automated PCB design quality-iteration loop. Review the
        design below through this lens only: {{lens}}.

        SCHEMATIC DIGEST:
        {{evidence.SchematicDigest}}

        BOARD DIGEST:
        {{evidence.BoardDigest}}

        CURRENT WORST VIOLATIONS:
        {{string.Join('\n', evidence.WorstViolationLines)}}

        Report only problems the evidence shows. For each, suggest one repair action from:
        {{string.Join(", ", Enum.GetNames<RepairAction>())}}.
        {{RepairActionVocabulary.TargetEncodingHelp}}

        Reply with ONLY a JSON array, no prose, no markdown code fences, in this exact shape:
        [{"severity":"error|warning|info","region":"<target as encoded above>","rationale":"<one or two sentences>","suggestedAction":"<action>","confidence":0.0}]
        If you find nothing, reply with []
        """;

    /// <summary>
    /// All members are nullable so a missing field still deserialises, and names match
    /// case-insensitively under StrictJson's options.
    /// </summary>
    private sealed record RawFinding(string? Severity, string? Region, string? Rationale, string? SuggestedAction, double? Confidence);
}
