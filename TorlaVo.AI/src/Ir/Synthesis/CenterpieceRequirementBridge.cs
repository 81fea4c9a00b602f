using System.Globalization;
using TorlaVo.AI.Acceptance.Board;
using TorlaVo.AI.Ir.Blocks;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Centerpiece requirement→block bridge. When the model's spec extraction drops the spec's
/// centerpiece silicon, the synthesis loop has nothing to author and the silicon never lands.
/// This bridge detects uncovered silicon against the extraction's emitted requests and parts —
/// any request whose role or any part whose value, symbol or footprint names the candidate counts
/// as covered — and synthesizes a <see cref="SynthesisBlockRequest"/> for each uncovered one.
/// The model's own requests and values stay untouched.
/// </summary>
public static class CenterpieceRequirementBridge
{
    /// <summary>Instance-name prefix for bridge-synthesized requests — operator-readable and stable.</summary>
    public const string InstancePrefix = "CP";

    /// <summary>
    /// Synthesizes requests for every silicon centerpiece the spec names but the extraction
    /// neither carries as a part nor covers with a role-keyword request. The result holds one
    /// request per uncovered candidate, each yielding true from
    /// <see cref="SynthesisBlockRequest.RequireRoleCarrier"/>, with an instance name not already
    /// taken by the extraction; it is empty when nothing is uncovered.
    /// </summary>
    public static IReadOnlyList<SynthesisBlockRequest> BridgeUncoveredCenterpieces(
        DesignSpec spec, SpecExtraction extraction)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(extraction);
        var candidates = SpecFidelityCensus.ExtractCenterpieceCandidates(spec);
        // Returns early so a spec with no candidates costs no scan of the extraction.
        if (candidates.Count == 0) return [];

        // Names compare without case, so "cp1" taken by the extraction also blocks "CP1".
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in extraction.Parts) taken.Add(part.RefDes);
        foreach (var block in extraction.Blocks) taken.Add(block.Instance);

        var synthesized = new List<SynthesisBlockRequest>();
        var nextIndex = 1;
        // The counter is shared across candidates and only moves forward, so each synthesized
        // instance name is distinct: with CP1 taken, two uncovered candidates become CP2 and CP3.
        foreach (var candidate in candidates.Where(c => !IsCovered(c, extraction)))
        {
            string instance;
            // Add returns false for a taken name, so the loop keeps bumping the index until it
            // finds a free one.
            do { instance = InstancePrefix + (nextIndex++).ToString(CultureInfo.InvariantCulture); }
            while (!taken.Add(instance));
            // The last argument is true, so the authoring step later refuses any block that does
            // not carry this silicon.
            synthesized.Add(new SynthesisBlockRequest(instance, candidate, null, true));
        }
        return synthesized;
    }

    /// <summary>
    /// Post-build verification: the centerpiece candidates the spec names but no part of the
    /// emitted design carries in its value, symbol id or footprint id.
    /// </summary>
    public static IReadOnlyList<string> UncoveredCenterpieces(DesignSpec spec, BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(design);
        // Matching is a case-insensitive substring test, so a candidate that is part of a longer
        // value or library id still counts as covered.
        return SpecFidelityCensus.ExtractCenterpieceCandidates(spec)
            .Where(candidate => !design.Parts.Any(p =>
                p.Value.Contains(candidate, StringComparison.OrdinalIgnoreCase)
                || p.SymbolLibId.Contains(candidate, StringComparison.OrdinalIgnoreCase)
                || p.FootprintLibId.Contains(candidate, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Builds the silicon-naming brief hint for a role authoring request: the candidate, then every
    /// spec requirement that names it, then the spec's board family, power source, and rail
    /// assumptions — so the authored block carries the spec's own view of the silicon and its system
    /// context.
    /// </summary>
    public static string BuildCenterpieceBrief(DesignSpec spec, string candidate)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidate);
        var brief = new System.Text.StringBuilder();
        brief.Append(candidate).Append(" — the centerpiece part of this design.");
        foreach (var requirement in spec.AdditionalRequirements.Where(r =>
                     r.Description.Contains(candidate, StringComparison.OrdinalIgnoreCase))
                     .Select(r => r.Description.Trim()))
        {
            brief.Append(' ').Append(requirement);
            // Adds a period only when a requirement lacks one, so sentences join into one run
            // without doubled periods.
            if (!requirement.EndsWith('.')) brief.Append('.');
        }
        if (!string.IsNullOrWhiteSpace(spec.BoardFamily))
            brief.Append(" Board: ").Append(spec.BoardFamily.Trim()).Append('.');
        if (!string.IsNullOrWhiteSpace(spec.PowerSource))
            brief.Append(" Power: ").Append(spec.PowerSource.Trim()).Append('.');
        if (spec.RailAssumptions.Count > 0)
            brief.Append(" Rails: ").Append(string.Join(", ", spec.RailAssumptions)).Append('.');
        return brief.ToString();
    }

    /// <summary>
    /// Whether an accepted catalog or authored block actually carries the candidate silicon.
    /// A declarative block qualifies when any spec part names it (value or fallback symbol id);
    /// other block kinds qualify by block id.
    /// </summary>
    public static bool BlockCarriesCandidate(ICircuitBlock block, string candidate)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidate);
        // Authored blocks expose their parts, so those are checked; any other block kind can only
        // be judged by its id.
        return block is DeclarativeCircuitBlock declarative
            ? declarative.Spec.Parts.Any(p =>
                p.Value.Contains(candidate, StringComparison.OrdinalIgnoreCase)
                || p.FallbackSymbolLibId.Contains(candidate, StringComparison.OrdinalIgnoreCase))
            : block.Id.Contains(candidate, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Role-keyword coverage counts only for extracted blocks, while parts count through value,
    /// symbol or footprint.
    /// </summary>
    private static bool IsCovered(string candidate, SpecExtraction extraction) =>
        extraction.Parts.Any(p =>
            p.Value.Contains(candidate, StringComparison.OrdinalIgnoreCase)
            || p.SymbolLibId.Contains(candidate, StringComparison.OrdinalIgnoreCase)
            || p.FootprintLibId.Contains(candidate, StringComparison.OrdinalIgnoreCase))
        || extraction.Blocks.Any(b => b.RoleKeyword.Contains(candidate, StringComparison.OrdinalIgnoreCase));
}
