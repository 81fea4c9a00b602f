/*
 * Produces and seals the generation stage of a qualified routing search. The generator checks that
 * the supplied board bytes belong to the problem and reproduce its source-PCB hash, parses them
 * and resolves the net's two endpoint pads. It then tries four fixed path shapes in order,
 * collapsing repeated waypoints and skipping paths an earlier generator already produced. Each
 * distinct path becomes a candidate whose id comes from the hash of its segments. The attempts and
 * candidates are sealed into a batch that cannot be created unless its census is complete, and
 * failures are returned as indeterminate results with one issue code.
 */
using System.Text;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>One straight generated copper segment; coordinates and width in nanometres.</summary>
internal sealed record QualifiedRoutingGeneratedSegment(
    int Ordinal,
    string LayerKey,
    long StartXNm,
    long StartYNm,
    long EndXNm,
    long EndYNm,
    long WidthNm);

/// <summary>
/// One detached route candidate: the generator that emitted it, its segments in path order, and
/// the content hash of those segments from which its id is derived.
/// </summary>
internal sealed record QualifiedRoutingGeneratedCandidate
{
    /// <summary>
    /// Segments must be non-empty, contain no null, and carry ordinals 0, 1, 2 in list order, so
    /// ordinals 0, 2 are rejected. The generator must be one the profile attempts.
    /// </summary>
    public QualifiedRoutingGeneratedCandidate(
        string candidateId,
        string generatorId,
        ArtifactHash candidateContentHash,
        IReadOnlyList<QualifiedRoutingGeneratedSegment> segments)
    {
        ArgumentNullException.ThrowIfNull(segments);
        if (segments.Count == 0 || segments.Any(static value => value is null) ||
            segments.Select((value, index) => value.Ordinal == index).Any(static value => !value))
            throw new ArgumentException("A candidate has one or more segments with ordinals 0..n-1.", nameof(segments));
        if (!QualifiedRoutingGenerationV1.IsAttemptedGenerator(generatorId))
            throw new ArgumentException("Unknown route generator.", nameof(generatorId));
        // The segments are copied to an array before hashing and storing, so later changes to the
        // caller's list cannot make the stored segments disagree with the hash.
        var frozen = segments.ToArray();
        // The id and content hash are both recomputed, so a candidate can only carry its own.
        if (ContentHash(frozen) != candidateContentHash || !string.Equals(candidateId, IdFor(candidateContentHash), StringComparison.Ordinal))
            throw new ArgumentException("The candidate id or content hash does not reproduce its segments.", nameof(candidateContentHash));
        CandidateId = candidateId;
        GeneratorId = generatorId;
        CandidateContentHash = candidateContentHash;
        Segments = frozen;
    }

    public string CandidateId { get; }
    public string GeneratorId { get; }
    public ArtifactHash CandidateContentHash { get; }
    public IReadOnlyList<QualifiedRoutingGeneratedSegment> Segments { get; }

    /// <summary>
    /// Derives the hash and id from the segments and passes them to the constructor, which
    /// recomputes and checks them again.
    /// </summary>
    internal static QualifiedRoutingGeneratedCandidate Create(string generatorId, IReadOnlyList<QualifiedRoutingGeneratedSegment> segments)
    {
        var hash = ContentHash(segments.ToArray());
        return new QualifiedRoutingGeneratedCandidate(IdFor(hash), generatorId, hash, segments);
    }

    private static ArtifactHash ContentHash(QualifiedRoutingGeneratedSegment[] segments) => CanonicalDesignJson.ComputeHash(segments);

    /// <summary>
    /// The id is the profile's prefix followed by the hash's text, so identical segment lists get
    /// the same id whichever generator emitted them.
    /// </summary>
    private static string IdFor(ArtifactHash hash) => QualifiedRoutingGenerationV1.CandidateIdPrefix + hash;
}

/// <summary>One generator attempt: its id, disposition and the candidate it emitted, if any.</summary>
internal sealed record QualifiedRoutingGenerationAttempt(string GeneratorId, string Disposition, string? CandidateId);

/// <summary>The fixed generation profile a batch was produced under.</summary>
internal sealed record QualifiedRoutingGenerationProfile(
    string ProfileId,
    string ProfileVersion,
    IReadOnlyList<string> AttemptedGeneratorIds,
    string DeduplicationPolicyId,
    string DeduplicationPolicyVersion)
{
    /// <summary>
    /// The one profile that batches are built with; its attempted generator list fixes the attempt
    /// order IsComplete demands.
    /// </summary>
    internal static QualifiedRoutingGenerationProfile V1 { get; } = new(
        QualifiedRoutingGenerationV1.ProfileId,
        QualifiedRoutingGenerationV1.ProfileVersion,
        QualifiedRoutingGenerationV1.AttemptedGeneratorIds,
        QualifiedRoutingGenerationV1.DeduplicationPolicyId,
        QualifiedRoutingGenerationV1.DeduplicationPolicyVersion);
}

/// <summary>One reason generation stayed Indeterminate.</summary>
internal sealed record QualifiedRoutingGenerationIssue(
    QualifiedRoutingGenerationIssueCode Code,
    string? Subject,
    string Diagnostic);

/// <summary>
/// The complete candidate census of one generation run, bound to the problem hash, the exact
/// source-PCB hash and the router identity; its candidate-set hash binds later stages.
/// </summary>
internal sealed record QualifiedRoutingGenerationBatch
{
    /// <summary>
    /// Checks only nulls and the router text fields here; whether the census is complete is left to
    /// IsComplete, which Create requires.
    /// </summary>
    public QualifiedRoutingGenerationBatch(
        ArtifactHash problemHash,
        ArtifactHash sourcePcbHash,
        string routerId,
        string routerVersion,
        QualifiedRoutingGenerationProfile profile,
        IReadOnlyList<QualifiedRoutingGenerationAttempt> attempts,
        IReadOnlyList<QualifiedRoutingGeneratedCandidate> candidates,
        int candidateCount,
        ArtifactHash candidateSetHash)
    {
        ArgumentNullException.ThrowIfNull(attempts);
        ArgumentNullException.ThrowIfNull(candidates);
        ProblemHash = problemHash;
        SourcePcbHash = sourcePcbHash;
        RouterId = QualifiedRoutingContractGuards.RequireText(routerId, nameof(routerId));
        RouterVersion = QualifiedRoutingContractGuards.RequireText(routerVersion, nameof(routerVersion));
        Profile = profile ?? throw new ArgumentNullException(nameof(profile));
        // Attempts and candidates are copied to arrays so the batch does not share the caller's
        // lists.
        Attempts = attempts.ToArray();
        Candidates = candidates.ToArray();
        CandidateCount = candidateCount;
        CandidateSetHash = candidateSetHash;
    }

    public ArtifactHash ProblemHash { get; }
    public ArtifactHash SourcePcbHash { get; }
    public string RouterId { get; }
    public string RouterVersion { get; }
    public QualifiedRoutingGenerationProfile Profile { get; }
    public IReadOnlyList<QualifiedRoutingGenerationAttempt> Attempts { get; }
    public IReadOnlyList<QualifiedRoutingGeneratedCandidate> Candidates { get; }
    public int CandidateCount { get; }
    public ArtifactHash CandidateSetHash { get; }

    /// <summary>
    /// Complete when the attempts follow the profile's generator order with known dispositions,
    /// every emitted attempt names one listed candidate, ids are unique, and the counted size and
    /// candidate-set hash reproduce the candidates.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete =>
        ProblemHash.IsKnown && SourcePcbHash.IsKnown &&
        Attempts.Select(static value => value.GeneratorId).SequenceEqual(Profile.AttemptedGeneratorIds, StringComparer.Ordinal) &&
        Attempts.All(static value => QualifiedRoutingGenerationV1.IsAttemptDisposition(value.Disposition) &&
            (value.Disposition == QualifiedRoutingGenerationV1.AttemptEmitted) == (value.CandidateId is not null)) &&
        Attempts.Where(static value => value.CandidateId is not null).Select(static value => value.CandidateId!)
            .SequenceEqual(Candidates.Select(static value => value.CandidateId), StringComparer.Ordinal) &&
        Candidates.Select(static value => value.CandidateId).Distinct(StringComparer.Ordinal).Count() == Candidates.Count &&
        CandidateCount == Candidates.Count &&
        CandidateSetHash == ComputeCandidateSetHash(Candidates);

    /// <summary>
    /// Hashes the ordered array of (id, content hash) pairs, so reordering candidates changes the
    /// set hash.
    /// </summary>
    internal static ArtifactHash ComputeCandidateSetHash(IReadOnlyList<QualifiedRoutingGeneratedCandidate> candidates) =>
        CanonicalDesignJson.ComputeHash(candidates.Select(static value => (value.CandidateId, value.CandidateContentHash)).ToArray());

    internal static QualifiedRoutingGenerationBatch Create(
        QualifiedRoutingProblem problem,
        ArtifactHash sourcePcbHash,
        IReadOnlyList<QualifiedRoutingGenerationAttempt> attempts,
        IReadOnlyList<QualifiedRoutingGeneratedCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(problem);
        // The count and set hash are computed from the candidates themselves, so IsComplete mainly
        // tests the attempts against the profile and the candidate list.
        var batch = new QualifiedRoutingGenerationBatch(problem.ComputeHash(), sourcePcbHash, problem.RouterId, problem.RouterVersion,
            QualifiedRoutingGenerationProfile.V1, attempts, candidates, candidates.Count, ComputeCandidateSetHash(candidates));
        return batch.IsComplete ? batch : throw new ArgumentException("The generation census is not complete.");
    }
}

/// <summary>
/// The deterministic single-layer router of generation profile v1: for the two endpoint pads of
/// the one affected net it tries, in order, a direct vertical segment (pads share X), a direct
/// straight segment, a pad-escape L (horizontal out of the first pad, then vertical) and a
/// Manhattan L (vertical first, then horizontal). A path whose exact waypoints an earlier
/// generator already emitted records no-unique-candidate. The source bytes are only read.
/// </summary>
internal static class QualifiedRoutingCandidateGenerator
{
    /// <summary>
    /// Decoding throws on invalid UTF-8 instead of substituting characters, so malformed bytes
    /// surface as DecoderFallbackException and are reported as an invalid source PCB.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static QualifiedRoutingGenerationResult Generate(
        QualifiedRoutingProblem problem,
        QualifiedRoutingInputContent sourceBoardContent)
    {
        ArgumentNullException.ThrowIfNull(problem);
        ArgumentNullException.ThrowIfNull(sourceBoardContent);
        // The problem must list exactly one source-PCB input, or Single throws.
        var source = problem.Inputs.Single(static value => value.Role == QualifiedRoutingV1.InputSourcePcb);
        // The bytes are copied once so hashing and parsing use one snapshot; the live content is
        // hashed again at the end.
        var bytes = sourceBoardContent.ExactBytes.ToArray();
        var sourceHash = ArtifactHash.Compute(bytes);
        // Identity is checked before the hash, so a wrong input id is reported first even when the
        // bytes also differ.
        if (!string.Equals(sourceBoardContent.InputId, source.InputId, StringComparison.Ordinal))
            return Indeterminate(QualifiedRoutingGenerationIssueCode.SourceBindingInvalid, sourceBoardContent.InputId,
                "The supplied PCB bytes do not use the problem's source input identity.");
        if (sourceHash != source.Artifact.ContentHash)
            return Indeterminate(QualifiedRoutingGenerationIssueCode.SourcePcbHashMismatch, source.InputId,
                "The supplied PCB bytes do not reproduce the problem's source-PCB hash.");
        // Profile v1 handles exactly one net with two endpoint bindings and one net rule, and
        // anything else is refused before parsing.
        if (problem.AffectedNetIds.Count != 1 || problem.EndpointBindings.Count != 2 || problem.NetRules.Count != 1)
            return Indeterminate(QualifiedRoutingGenerationIssueCode.RouterBindingInvalid, problem.RoutingIntentId.ToString(),
                "Generation profile v1 routes exactly one two-endpoint net.");

        Board board;
        try
        {
            var text = StrictUtf8.GetString(bytes);
            // The generic S-expression parse runs first only to learn whether recovery was needed;
            // any recovery makes the result indeterminate instead of routing on a repaired board.
            SExprParser.Parse(text, out var recoveries);
            if (recoveries.Count != 0)
                return Indeterminate(QualifiedRoutingGenerationIssueCode.SourcePcbRecoveryRequired, source.InputId,
                    "The source PCB required S-expression recovery.");
            board = KicadPcbParser.Parse(text);
        }
        catch (Exception exception) when (exception is DecoderFallbackException or ParseException or FormatException or ArgumentException or OverflowException)
        {
            return Indeterminate(QualifiedRoutingGenerationIssueCode.SourcePcbInvalid, source.InputId,
                "The source PCB bytes are not a parseable KiCad board.");
        }

        // Endpoints in PinId order: the first segment starts at endpoint 0, the last ends at 1.
        var endpoints = new List<Pad>();
        // Ordering by the ordinal text of the pin id makes the start and end pads, and so every
        // waypoint list and candidate id, independent of binding order.
        foreach (var binding in problem.EndpointBindings.OrderBy(static value => value.PinId.ToString(), StringComparer.Ordinal))
        {
            // A pad must lie on the bound footprint, be among the bound pad ids and carry the
            // bound net code; zero or several matches refuse the binding.
            var pads = board.Footprints.Where(value => value.Id == binding.FootprintId)
                .SelectMany(static value => value.Pads)
                .Where(value => binding.PadIds.Contains(value.Id) && value.NetCode == binding.NetCode).ToArray();
            if (pads.Length != 1)
                return Indeterminate(QualifiedRoutingGenerationIssueCode.SourceBindingInvalid, binding.PinId.ToString(),
                    "An endpoint binding does not resolve to exactly one pad on the source board.");
            endpoints.Add(pads[0]);
        }

        // The rule must allow exactly one layer, and every segment goes on it with the rule's
        // track width.
        var rule = problem.NetRules.Single();
        var layerKey = rule.AllowedLayerKeys.Single();
        var start = endpoints[0].AbsolutePosition;
        var end = endpoints[1].AbsolutePosition;
        // Waypoints per generator in attempt order. For start (0,0) and end (10,5): vertical is
        // null because X differs, direct is (0,0)-(10,5), pad escape is (0,0)-(10,0)-(10,5), and
        // Manhattan is (0,0)-(0,5)-(10,5).
        var paths = new (string Generator, (long X, long Y)[]? Waypoints)[]
        {
            (QualifiedRoutingGenerationV1.DirectVerticalGenerator, start.X == end.X ? [(start.X, start.Y), (end.X, end.Y)] : null),
            (QualifiedRoutingGenerationV1.DirectDiagonalGenerator, [(start.X, start.Y), (end.X, end.Y)]),
            (QualifiedRoutingGenerationV1.PadEscapeGenerator, [(start.X, start.Y), (end.X, start.Y), (end.X, end.Y)]),
            (QualifiedRoutingGenerationV1.ManhattanGenerator, [(start.X, start.Y), (start.X, end.Y), (end.X, end.Y)])
        };

        var attempts = new List<QualifiedRoutingGenerationAttempt>();
        var candidates = new List<QualifiedRoutingGeneratedCandidate>();
        // Keys of the waypoint lists already emitted, used to deduplicate across generators.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            foreach (var (generator, waypoints) in paths)
            {
                // Zero-length legs are dropped, so an L between pads on one axis becomes the same
                // waypoint list as the direct path and is deduplicated against it.
                var points = waypoints is null ? [] : Simplify(waypoints);
                // The key is the waypoints as x,y pairs joined by semicolons, for example
                // 0,0;10,5.
                var key = string.Join(';', points.Select(static point => $"{point.X},{point.Y}"));
                // A null path or one whose start equals its end has fewer than two points and is
                // recorded like a duplicate. For pads at (0,0) and (0,9), only the vertical
                // generator emits; direct, pad escape and Manhattan all collapse to the same key.
                if (points.Count < 2 || !seen.Add(key))
                {
                    attempts.Add(new(generator, QualifiedRoutingGenerationV1.AttemptNoUniqueCandidate, null));
                    continue;
                }
                // Consecutive waypoints are paired into legs numbered from 0, as the candidate
                // constructor requires.
                var segments = points.Zip(points.Skip(1), (from, to) => (from, to))
                    .Select((leg, ordinal) => new QualifiedRoutingGeneratedSegment(
                        ordinal, layerKey, leg.from.X, leg.from.Y, leg.to.X, leg.to.Y, rule.TrackWidthNm))
                    .ToArray();
                var candidate = QualifiedRoutingGeneratedCandidate.Create(generator, segments);
                candidates.Add(candidate);
                attempts.Add(new(generator, QualifiedRoutingGenerationV1.AttemptEmitted, candidate.CandidateId));
            }
            // The live content, not the copy, is rehashed to detect whether the caller's buffer
            // changed during generation.
            if (ArtifactHash.Compute(sourceBoardContent.ExactBytes.Span) != sourceHash)
                return Indeterminate(QualifiedRoutingGenerationIssueCode.SourceMutationDetected, source.InputId,
                    "The source bytes changed while candidates were generated.");
            // Batch creation throws ArgumentException if the census is incomplete, and the catch
            // below turns that into RouterFailure.
            return QualifiedRoutingGenerationResult.Completed(
                QualifiedRoutingGenerationBatch.Create(problem, sourceHash, attempts, candidates));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException)
        {
            return Indeterminate(QualifiedRoutingGenerationIssueCode.RouterFailure, problem.RoutingIntentId.ToString(),
                "The router could not seal a complete candidate census.");
        }
    }

    /// <summary>
    /// Removes only consecutive duplicate points and keeps collinear ones; (0,0), (10,0), (10,0)
    /// becomes (0,0), (10,0).
    /// </summary>
    private static List<(long X, long Y)> Simplify((long X, long Y)[] waypoints)
    {
        var points = new List<(long X, long Y)>();
        foreach (var point in waypoints)
            if (points.Count == 0 || points[^1] != point) points.Add(point);
        return points;
    }

    /// <summary>
    /// Wraps a single issue into an indeterminate generation result.
    /// </summary>
    private static QualifiedRoutingGenerationResult Indeterminate(
        QualifiedRoutingGenerationIssueCode code, string? subject, string diagnostic) =>
        QualifiedRoutingGenerationResult.Indeterminate([new QualifiedRoutingGenerationIssue(code, subject, diagnostic)]);
}
