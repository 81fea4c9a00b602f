/*
 * Checks generated routing candidates against one source PCB, rebuilding the source and candidate
 * boards from raw bytes. Verify first confirms that the source bytes, problem hash, router
 * identity and candidate census all bind together. It then parses the source twice to prove the
 * canonical text and UUID set are reproducible, and runs EvaluateCandidate on each candidate in
 * generation order. Each candidate gets a fresh parse, is added as front-copper tracks through one
 * composite command, and is serialized, reparsed, measured and then undone. A per-candidate
 * CandidateCheckCensus holds one row per mandatory check ID, and boundary exceptions become
 * indeterminate results instead of escaping.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Editing.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// Independent Core authority for prepare-sealed candidate bytes. It has no
/// provider, prompt, artifact-store, or Git dependency and deliberately
/// reconstructs its own source and candidate boards from exact byte sequences.
/// </summary>
internal static class QualifiedRoutingHardVerifier
{
    /// <summary>
    /// Reported as the authority identity on the verification batch. VerifierVersion is also
    /// stamped into every check row that CandidateCheckCensus creates.
    /// </summary>
    internal const string VerifierId = "torlavo.routing.absolute-hard-verifier";
    internal const string VerifierVersion = "v1";

    /// <summary>
    /// GetString on this encoding throws DecoderFallbackException on malformed bytes, which
    /// TryReadSource turns into a SourcePcbInvalid failure. Every hash of serialized board text in
    /// this class goes through the same encoding, so before and after hashes stay comparable.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Its big-endian bytes prefix the hash input in DeriveVerifierTrackId, so changing this value
    /// changes every derived track ID.
    /// </summary>
    private static readonly Guid VerifierTrackNamespace =
        Guid.Parse("f74341a5-63f0-4ab2-a34d-3f08720a13b8");

    /// <summary>
    /// Returns Indeterminate with every preflight issue found, or a source-parse failure, or a
    /// determinism failure. Otherwise it returns Completed with one verification per generation
    /// candidate, in the same order. Per-candidate problems become check rows, not a global
    /// failure, unless a boundary exception escapes a candidate's evaluation. In that case the
    /// whole result becomes VerifierFailure.
    /// </summary>
    internal static QualifiedRoutingVerificationResult Verify(
        QualifiedRoutingProblem problem,
        QualifiedRoutingInputContent sourceBoardContent,
        QualifiedRoutingGenerationBatch generation)
    {
        // These run outside the try block, so a null argument escapes as ArgumentNullException.
        // Inside the block it would be caught, because ArgumentNullException is an
        // ArgumentException.
        ArgumentNullException.ThrowIfNull(problem);
        ArgumentNullException.ThrowIfNull(sourceBoardContent);
        ArgumentNullException.ThrowIfNull(generation);

        try
        {
            // This one array feeds the hash, both global parses, every candidate's private parse,
            // and the final caller-byte check in EvaluateMutationIsolation.
            byte[] exactSourceBytes = sourceBoardContent.ExactBytes.ToArray();
            var problemHash = problem.ComputeHash();
            var exactSourceHash = ArtifactHash.Compute(exactSourceBytes);
            // Single throws InvalidOperationException when there is no source-pcb input or more
            // than one. That counts as a boundary exception, so the catch below reports it as
            // VerifierFailure.
            var sourceInput = problem.Inputs.Single(value => value.Role == "source-pcb");
            // Preflight checks append here instead of returning early, so one Indeterminate result
            // reports every binding mismatch at once.
            var preflightIssues = new List<QualifiedRoutingVerificationIssue>();

            // The supplied content must carry the problem's source input ID exactly, compared
            // ordinally and so case-sensitively.
            if (!string.Equals(
                sourceBoardContent.InputId,
                sourceInput.InputId,
                StringComparison.Ordinal))
            {
                preflightIssues.Add(GlobalIssue(
                    QualifiedRoutingVerificationIssueCode.SourceBindingInvalid,
                    sourceBoardContent.InputId,
                    "The supplied PCB bytes do not use the routing problem's exact source input identity."));
            }
            // The caller's bytes must hash to the hash sealed in the problem's source input. The
            // generation binding check below compares against the same computed hash.
            if (exactSourceHash != sourceInput.Artifact.ContentHash)
            {
                preflightIssues.Add(GlobalIssue(
                    QualifiedRoutingVerificationIssueCode.SourcePcbHashMismatch,
                    sourceInput.InputId,
                    "The supplied PCB bytes do not reproduce the routing problem's source-PCB hash."));
            }
            // The generation batch records the problem hash it was produced for. It must equal a
            // fresh ComputeHash of the problem passed in here.
            if (generation.ProblemHash != problemHash)
            {
                preflightIssues.Add(GlobalIssue(
                    QualifiedRoutingVerificationIssueCode.GenerationProblemHashMismatch,
                    problem.RoutingIntentId.ToString(),
                    "The generation batch is bound to a different compiled routing problem."));
            }
            if (generation.SourcePcbHash != exactSourceHash)
            {
                preflightIssues.Add(GlobalIssue(
                    QualifiedRoutingVerificationIssueCode.GenerationSourcePcbHashMismatch,
                    sourceInput.InputId,
                    "The generation batch is bound to different source PCB bytes."));
            }
            // Verifier identity describes the authority report, while router
            // identity binds every candidate.
            if (!string.Equals(generation.RouterId, problem.RouterId, StringComparison.Ordinal) ||
                !string.Equals(generation.RouterVersion, problem.RouterVersion, StringComparison.Ordinal))
            {
                // A router identity mismatch is reported under the problem-hash issue code, with
                // the routing intent ID as subject.
                preflightIssues.Add(GlobalIssue(
                    QualifiedRoutingVerificationIssueCode.GenerationProblemHashMismatch,
                    problem.RoutingIntentId.ToString(),
                    "The generation router identity does not match the compiled routing problem."));
            }
            // The batch must be marked complete, its declared CandidateCount must equal the actual
            // list length, and it must hold one attempt per generator ID in its profile. Example:
            // CandidateCount 3 with two listed candidates adds this issue.
            if (!generation.IsComplete ||
                generation.CandidateCount != generation.Candidates.Count ||
                generation.Attempts.Count != generation.Profile.AttemptedGeneratorIds.Count)
            {
                preflightIssues.Add(GlobalIssue(
                    QualifiedRoutingVerificationIssueCode.GenerationCandidateCensusMismatch,
                    problem.RoutingIntentId.ToString(),
                    "The generation batch is not a complete fixed-profile candidate census."));
            }

            // Any preflight issue stops verification here, before parsing, so no candidate is ever
            // evaluated against inputs that do not bind together.
            if (preflightIssues.Count > 0)
                return QualifiedRoutingVerificationResult.Indeterminate(preflightIssues);

            // The first parse becomes the global witness that every candidate's private parse is
            // compared against. Its failure keeps the failure's global issue code.
            if (!TryReadSource(problem, exactSourceBytes, out var globalSource, out var sourceFailure))
                return SourceIndeterminate(sourceInput.InputId, sourceFailure!);
            // Parse again rather than trusting the first object graph. Equality
            // is both text and source UUID census.
            if (!TryReadSource(problem, exactSourceBytes, out var repeatedSource, out sourceFailure))
                return SourceIndeterminate(sourceInput.InputId, sourceFailure!);
            // Each candidate later reparses the same bytes and must match this witness, so
            // disagreement between the two global parses ends verification before any candidate
            // runs.
            if (!string.Equals(globalSource!.CanonicalSource, repeatedSource!.CanonicalSource, StringComparison.Ordinal) ||
                !globalSource.SourceObjectIds.SetEquals(repeatedSource.SourceObjectIds))
            {
                return GlobalIndeterminate(
                    QualifiedRoutingVerificationIssueCode.PhysicalClosureInvalid,
                    sourceInput.InputId,
                    "Independent source parses do not produce one deterministic canonical board and UUID census.");
            }

            // Sized to the candidate list. The loop adds exactly one verification per candidate
            // unless an exception escapes, in which case nothing partial is returned.
            var candidates = new List<QualifiedRoutingCandidateVerification>(generation.Candidates.Count);
            foreach (var candidate in generation.Candidates)
            {
                candidates.Add(EvaluateCandidate(
                    problem,
                    exactSourceBytes,
                    exactSourceHash,
                    generation,
                    globalSource,
                    candidate));
            }

            // The batch seals the problem, source hash, generation and verifier identity together
            // with every candidate's rows.
            return QualifiedRoutingVerificationResult.Completed(
                QualifiedRoutingVerificationBatch.Create(
                    problem,
                    exactSourceHash,
                    generation,
                    VerifierId,
                    VerifierVersion,
                    candidates));
        }
        catch (Exception exception) when (IsBoundaryException(exception))
        {
            // Only exceptions accepted by IsBoundaryException are converted here, and other kinds
            // propagate to the caller. The diagnostic does not say which step failed.
            return GlobalIndeterminate(
                QualifiedRoutingVerificationIssueCode.VerifierFailure,
                problem.RoutingIntentId.ToString(),
                "The absolute hard verifier could not seal a complete candidate census.");
        }
    }

    /// <summary>
    /// Evaluates one candidate on a private reparse of the source, so the shared globalSource board
    /// is never mutated and serves only as a comparison witness. The checks run in a fixed order:
    /// lineage, source frontier, board edge, foreign clearance, materialization, read-back (with
    /// its nested checks) and mutation isolation. Early returns leave later rows unset, and Build
    /// then fills them as not evaluated. Exceptions from steps outside the inner try propagate to
    /// Verify.
    /// </summary>
    private static QualifiedRoutingCandidateVerification EvaluateCandidate(
        QualifiedRoutingProblem problem,
        byte[] exactSourceBytes,
        ArtifactHash exactSourceHash,
        QualifiedRoutingGenerationBatch generation,
        SourceBoardContext globalSource,
        QualifiedRoutingGeneratedCandidate candidate)
    {
        // Each check ID may be set at most once. A second Set for the same ID throws
        // InvalidOperationException, which is why later steps use Contains or
        // IndeterminateIfAbsent.
        var checks = new CandidateCheckCensus();
        // The problem hash is recomputed here and feeds both the binding measurements and the
        // derivation of every verifier track ID.
        var problemHash = problem.ComputeHash();
        // These binding measurements are attached to the lineage row whether that row passes or
        // fails.
        IReadOnlyList<QualifiedRoutingHardMeasurement> candidateBindings =
        [
            Hash(QualifiedRoutingHardMeasurementCode.ExpectedProblemHash, problemHash),
            Hash(QualifiedRoutingHardMeasurementCode.ObservedProblemHash, generation.ProblemHash),
            Hash(QualifiedRoutingHardMeasurementCode.ExpectedSourcePcbHash, problem.SourceBoardArtifact.ContentHash),
            Hash(QualifiedRoutingHardMeasurementCode.ObservedSourcePcbHash, exactSourceHash),
            Hash(QualifiedRoutingHardMeasurementCode.ExpectedGenerationCandidateSetHash, generation.CandidateSetHash),
            Hash(QualifiedRoutingHardMeasurementCode.ObservedGenerationCandidateSetHash, generation.CandidateSetHash),
            Hash(QualifiedRoutingHardMeasurementCode.ExpectedCandidateContentHash, candidate.CandidateContentHash),
            Hash(QualifiedRoutingHardMeasurementCode.ObservedCandidateContentHash, candidate.CandidateContentHash),
            Integer(QualifiedRoutingHardMeasurementCode.CandidateSegmentCount, candidate.Segments.Count)
        ];
        // Only the length of this ordered array is used below. The pad positions come from
        // globalSource.Endpoints, which TryValidateSourceFrontier resolved from the same PinId
        // ordering, so index 0 means the same pad in both.
        var expectedEndpoints = problem.EndpointBindings.OrderBy(value => value.PinId.ToString(), StringComparer.Ordinal).ToArray();
        // Lineage requires the first segment to start exactly on the first pad's absolute position
        // and the last segment to end exactly on the second pad's. Intermediate joints are not
        // checked here. Example: pads at (0,0) and (1000,0) with segments (0,0)-(500,0) and
        // (500,0)-(1000,0) pass, while starting at (1,0) fails. Zero segments fail.
        var endpointLineageMatches = expectedEndpoints.Length == 2 &&
            candidate.Segments.Count > 0 &&
            globalSource.Endpoints.Count == 2 &&
            CandidatePoint(candidate.Segments[0], start: true) == globalSource.Endpoints[0].Pad.AbsolutePosition &&
            CandidatePoint(candidate.Segments[^1], start: false) == globalSource.Endpoints[1].Pad.AbsolutePosition;
        // A lineage failure is a Fail row, but evaluation continues so the remaining checks still
        // report measurements.
        if (endpointLineageMatches)
        {
            checks.Pass("candidate-lineage", candidateBindings);
        }
        else
        {
            checks.Fail(
                "candidate-lineage",
                QualifiedRoutingHardIssueCode.CandidateLineageMismatch,
                candidate.CandidateId,
                "Candidate endpoints do not reproduce the canonical PinId-ordered source-pad binding.",
                candidateBindings);
        }

        // Each candidate mutates its own freshly parsed Board, so one candidate's tracks cannot
        // reach another's evaluation. The local parse must equal the global witness in canonical
        // text and UUID set.
        if (!TryReadSource(problem, exactSourceBytes, out var source, out var sourceFailure) ||
            source is null ||
            !string.Equals(source.CanonicalSource, globalSource.CanonicalSource, StringComparison.Ordinal) ||
            !source.SourceObjectIds.SetEquals(globalSource.SourceObjectIds))
        {
            // A parse that fails supplies its own local code and diagnostic. A parse that succeeds
            // but differs from the witness has no failure object and falls back to
            // SourceDeterminismUnavailable.
            checks.Indeterminate(
                "source-frontier",
                sourceFailure?.LocalIssueCode ?? QualifiedRoutingHardIssueCode.SourceDeterminismUnavailable,
                candidate.CandidateId,
                sourceFailure?.Diagnostic ?? "The candidate-local source parse differs from the global deterministic source witness.");
            // Returns with no materialized hash and no track IDs. Every row not yet set, including
            // lineage's successors, becomes NotEvaluated in Build.
            return QualifiedRoutingCandidateVerification.Create(
                candidate.CandidateId,
                candidate.CandidateContentHash,
                materializedBoardHash: null,
                [],
                checks.Build());
        }
        // The frontier validation inside TryReadSource already required zero tracks, zero vias,
        // zero foreign copper and exactly two endpoints, so these measurements record 0, 0, 0 and
        // 2.
        checks.Pass(
            "source-frontier",
            [
                Integer(QualifiedRoutingHardMeasurementCode.SourceTrackCount, source.Board.Tracks.Count),
                Integer(QualifiedRoutingHardMeasurementCode.SourceViaCount, source.Board.Vias.Count),
                Integer(QualifiedRoutingHardMeasurementCode.SourceForeignCopperItemCount, source.ForeignCopperItemCount),
                Integer(QualifiedRoutingHardMeasurementCode.RequiredEndpointCount, source.Endpoints.Count)
            ]);

        // These do not depend on materialization, so their rows exist even when a later step
        // returns early.
        EvaluateBoardEdge(problem, candidate, checks);
        EvaluateForeignClearance(source, checks);
        // Computed once and passed to read-back, so connectivity and length both report
        // NumericDomainUnsafe instead of running arithmetic that could overflow.
        var numericDomainSafe = IsNumericDomainSafe(source, candidate);

        // Track IDs derive only from the problem hash, the candidate content hash and the segment
        // ordinal, so repeated runs give the same IDs and the same serialized board.
        var trackIds = candidate.Segments
            .Select(segment => DeriveVerifierTrackId(problemHash, candidate.CandidateContentHash, segment.Ordinal))
            .ToArray();
        // The IDs must be pairwise distinct and absent from the source UUID set. Two segments
        // sharing an ordinal would derive the same ID and land here.
        if (trackIds.Distinct().Count() != trackIds.Length ||
            trackIds.Any(source.SourceObjectIds.Contains))
        {
            checks.Indeterminate(
                "candidate-materialization",
                QualifiedRoutingHardIssueCode.TrackIdCollision,
                candidate.CandidateId,
                "Deterministic verifier-local track UUIDs are not unique and foreign to the source UUID census.");
            // Width can still be judged from the candidate's own segment values, so the direct
            // form sets the track-width row that the read-back form would otherwise set.
            EvaluateDirectWidth(problem, candidate, checks);
            // Setting this row explicitly gives it MaterializationFailed instead of the generic
            // NotEvaluated issue that Build would assign.
            checks.Indeterminate(
                "routing-layer-net",
                QualifiedRoutingHardIssueCode.MaterializationFailed,
                candidate.CandidateId,
                "Layer and net read-back cannot run without collision-free materialization.");
            return QualifiedRoutingCandidateVerification.Create(
                candidate.CandidateId,
                candidate.CandidateContentHash,
                materializedBoardHash: null,
                [],
                checks.Build());
        }

        // Each segment becomes an unlocked F.Cu track on the bound net code with the candidate's
        // own width, which may differ from the rule. Read-back later expects the parsed copies to
        // carry a non-null net reference and a source net code equal to NetCode.
        var tracks = candidate.Segments.Select((segment, index) => new TorlaVo.Core.Model.Track
        {
            Id = trackIds[index],
            Start = CandidatePoint(segment, start: true),
            End = CandidatePoint(segment, start: false),
            Layer = LayerId.FCu,
            Width = segment.WidthNm,
            NetCode = source.Materialization.NetCode,
            IsLocked = false,
            SolderMaskMargin = null,
            RawNetReference = null,
            SourceNetCode = null
        }).ToArray();
        // All additions go through one composite command so EvaluateMutationIsolation can undo
        // them together on the private board.
        var command = new CompositeCommand(
            "Materialize detached routing candidate for absolute verification",
            tracks.Select(track => new AddToListCommand<TorlaVo.Core.Model.Track>(
                source.Board.Tracks,
                track,
                "Add verifier-local detached route segment")));

        // Tells the finally block whether Undo is needed. It stays false when Execute throws.
        var commandApplied = false;
        ArtifactHash? materializedBoardHash = null;
        IReadOnlyList<Guid> materializedTrackIds = [];
        string? serializedCandidate = null;
        try
        {
            command.Execute();
            commandApplied = true;
            // The source board starts with no tracks, so afterwards the list must hold exactly the
            // new tracks. Example: two segments must give Tracks.Count 2, with both created
            // instances present.
            var materializationSatisfied = source.Board.Tracks.Count == tracks.Length &&
                tracks.All(track => source.Board.Tracks.Contains(track));
            if (!materializationSatisfied)
            {
                checks.Indeterminate(
                    "candidate-materialization",
                    QualifiedRoutingHardIssueCode.MaterializationFailed,
                    candidate.CandidateId,
                    "Command-based private materialization did not create the exact candidate track census.");
            }
            else
            {
                // The serialized text is the materialized witness, and its strict UTF-8 hash
                // becomes the candidate's materialized board hash.
                serializedCandidate = KicadPcbSerializer.Serialize(source.Board);
                materializedBoardHash = ArtifactHash.Compute(StrictUtf8.GetBytes(serializedCandidate));
                materializedTrackIds = trackIds;
                checks.Pass(
                    "candidate-materialization",
                    [
                        Integer(QualifiedRoutingHardMeasurementCode.CandidateSegmentCount, candidate.Segments.Count),
                        Integer(QualifiedRoutingHardMeasurementCode.MaterializedTrackCount, tracks.Length),
                        Hash(QualifiedRoutingHardMeasurementCode.MaterializedBoardHash, materializedBoardHash.Value)
                    ]);
            }

            // Read-back runs only after a successful serialization. When it returns false, it may
            // already have set its own row, so Contains keeps the branch below from calling Set a
            // second time, which would throw.
            if (serializedCandidate is not null &&
                TryReadBackCandidate(
                    serializedCandidate,
                    source,
                    candidate,
                    trackIds,
                    numericDomainSafe,
                    checks,
                    out var readBackHash))
            {
                // ReadBackTrackCount can reuse tracks.Length because TryReadBackCandidate returns
                // true only when the read-back board holds exactly one track per segment.
                checks.Pass(
                    "read-back",
                    [
                        Integer(QualifiedRoutingHardMeasurementCode.MaterializedTrackCount, tracks.Length),
                        Integer(QualifiedRoutingHardMeasurementCode.ReadBackTrackCount, tracks.Length),
                        Hash(QualifiedRoutingHardMeasurementCode.MaterializedBoardHash, materializedBoardHash!.Value),
                        Hash(QualifiedRoutingHardMeasurementCode.ReadBackBoardHash, readBackHash)
                    ]);
            }
            else if (!checks.Contains("read-back"))
            {
                // Reached when materialization produced no text, or when read-back failed before
                // recording a row, for example on a reparse failure or a reserialization mismatch.
                checks.Indeterminate(
                    "read-back",
                    QualifiedRoutingHardIssueCode.ReadBackMismatch,
                    candidate.CandidateId,
                    "The materialized candidate did not produce an exact strict canonical read-back witness.");
            }
        }
        catch (Exception exception) when (IsBoundaryException(exception))
        {
            // An exception may arrive after the materialization row was already passed, for
            // example during read-back, so the row is set only if still absent.
            checks.IndeterminateIfAbsent(
                "candidate-materialization",
                QualifiedRoutingHardIssueCode.MaterializationFailed,
                candidate.CandidateId,
                "The candidate could not be serialized as a private materialized PCB.");
        }
        finally
        {
            // Runs in finally, so the private board is undone and the isolation row recorded on
            // every path out of the try.
            EvaluateMutationIsolation(
                source,
                exactSourceBytes,
                exactSourceHash,
                command,
                commandApplied,
                checks,
                candidate.CandidateId);
        }

        // Returns the materialized hash and track IDs only when materialization passed. Otherwise
        // they keep their null and empty defaults.
        return QualifiedRoutingCandidateVerification.Create(
            candidate.CandidateId,
            candidate.CandidateContentHash,
            materializedBoardHash,
            materializedTrackIds,
            checks.Build());
    }

    /// <summary>
    /// Reparses the materialized text, requires it to reserialize to the identical string, and
    /// matches every track to its segment by ID, geometry and flags. Only then does it run the
    /// width, routing, copper census, connectivity and length checks on the reparsed board. Finally
    /// it removes the verifier tracks and requires the remainder to serialize to the canonical
    /// source. It returns true only when everything here holds. On false it has either set its
    /// read-back row or left the caller to set it.
    /// </summary>
    private static bool TryReadBackCandidate(
        string serializedCandidate,
        SourceBoardContext source,
        QualifiedRoutingGeneratedCandidate candidate,
        Guid[] trackIds,
        bool numericDomainSafe,
        CandidateCheckCensus checks,
        out ArtifactHash readBackHash)
    {
        readBackHash = default;
        // The parse failure detail is discarded, and the caller records a generic read-back
        // mismatch.
        if (!TryParseBoardText(serializedCandidate, out var readBack, out _) || readBack is null)
            return false;
        // Reserializing the reparsed board must reproduce the materialized text character for
        // character. Only then is the read-back hash computed.
        var strictBytes = KicadPcbSerializer.Serialize(readBack);
        if (!string.Equals(strictBytes, serializedCandidate, StringComparison.Ordinal))
            return false;
        readBackHash = ArtifactHash.Compute(StrictUtf8.GetBytes(strictBytes));

        // Looks up each expected ID in order, so observed[i] lines up with segment i. A missing ID
        // is dropped by OfType, which shortens the array and fails the length test. An ID found
        // twice makes SingleOrDefault throw InvalidOperationException.
        var observed = trackIds
            .Select(id => readBack.Tracks.SingleOrDefault(value => value.Id == id))
            .OfType<TorlaVo.Core.Model.Track>()
            .ToArray();
        // The reparsed board must hold only the candidate tracks: no extra tracks, arcs, vias,
        // board zones or footprint zones.
        var readBackMatches = observed.Length == candidate.Segments.Count &&
            readBack.Tracks.Count == candidate.Segments.Count &&
            readBack.Arcs.Count == 0 &&
            readBack.Vias.Count == 0 &&
            readBack.Zones.Count == 0 &&
            // Pads and graphics can intentionally retain third-party custom
            // copper primitives. Those are source frontier evidence, not
            // candidate output, so only direct child zones count here.
            !readBack.Footprints.SelectMany(value => value.Zones).Any();
        if (readBackMatches)
        {
            // Each track must keep its derived ID and exact endpoints, be unlocked, have no mask
            // margin or unknown tokens, and carry a parsed net reference whose source net code
            // equals NetCode. Width is judged separately.
            for (var index = 0; index < observed.Length; index++)
            {
                var segment = candidate.Segments[index];
                var track = observed[index];
                readBackMatches &= track.Id == trackIds[index] &&
                    track.Start == CandidatePoint(segment, start: true) &&
                    track.End == CandidatePoint(segment, start: false) &&
                    !track.IsLocked &&
                    track.SolderMaskMargin is null &&
                    track.UnknownTokens.Count == 0 &&
                    track.RawNetReference is not null &&
                    track.SourceNetCode == track.NetCode;
            }
        }
        if (!readBackMatches)
        {
            checks.IndeterminateIfAbsent(
                "read-back",
                QualifiedRoutingHardIssueCode.ReadBackMismatch,
                candidate.CandidateId,
                "Read-back did not reproduce the exact track UUID, geometry, lock, net-token, and copper census.");
            return false;
        }

        // These run only on an exact read-back, so each sees tracks aligned with the candidate
        // segments. Each sets its own rows.
        EvaluateWidthAndRoutingTuple(source, candidate, observed, checks);
        EvaluateViaAndForeignCopperCensus(source, readBack, observed, checks);
        EvaluateConnectivity(
            source,
            readBack,
            observed,
            numericDomainSafe,
            checks,
            candidate.CandidateId);
        EvaluateLength(source, candidate, readBack, numericDomainSafe, checks);

        // Runs after the evaluations because it mutates readBack. Removing exactly the derived IDs
        // must restore the canonical source text. Example: three segments must remove exactly
        // three tracks.
        var candidateTrackIds = trackIds.ToHashSet();
        var removed = readBack.Tracks.RemoveAll(track => candidateTrackIds.Contains(track.Id));
        var restored = KicadPcbSerializer.Serialize(readBack);
        if (removed != trackIds.Length ||
            !string.Equals(restored, source.CanonicalSource, StringComparison.Ordinal))
        {
            checks.IndeterminateIfAbsent(
                "read-back",
                QualifiedRoutingHardIssueCode.ReadBackMismatch,
                candidate.CandidateId,
                "Removing exactly the verifier-local tracks did not restore the canonical source board.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Judges width from the candidate's segments alone and is used only when materialization
    /// cannot proceed. It sets the same track-width row as EvaluateWidthAndRoutingTuple, so only
    /// one of the two may run per candidate. Its subjects are segment ordinals, whereas the
    /// read-back form uses array indexes.
    /// </summary>
    private static void EvaluateDirectWidth(
        QualifiedRoutingProblem problem,
        QualifiedRoutingGeneratedCandidate candidate,
        CandidateCheckCensus checks)
    {
        // Single throws unless there is exactly one net rule. Frontier validation requires one,
        // and any throw here reaches Verify's catch.
        var expectedWidth = problem.NetRules.Single().TrackWidthNm;
        IReadOnlyList<QualifiedRoutingHardMeasurement> measurements =
        [
            Integer(QualifiedRoutingHardMeasurementCode.ExpectedTrackWidthNm, expectedWidth),
            .. candidate.Segments.Select(value => Integer(
                QualifiedRoutingHardMeasurementCode.ObservedTrackWidthNm,
                value.WidthNm,
                value.Ordinal.ToString(CultureInfo.InvariantCulture)))
        ];
        // All on an empty segment list is true, so a candidate with no segments passes this form.
        var formMatched = candidate.Segments.All(value => value.WidthNm == expectedWidth);
        if (formMatched)
            checks.Pass("track-width", measurements);
        else
        {
            checks.Fail(
                "track-width",
                QualifiedRoutingHardIssueCode.TrackWidthMismatch,
                candidate.CandidateId,
                "Generated segment width differs from the exact compiled per-net width.",
                measurements);
        }
    }

    /// <summary>
    /// Width passes only when every generated segment width and every read-back track width equal
    /// the rule width. The routing tuple passes only when every read-back track is on F.Cu with the
    /// bound net code. Both rows record the expected value followed by one observed value per track
    /// index.
    /// </summary>
    private static void EvaluateWidthAndRoutingTuple(
        SourceBoardContext source,
        QualifiedRoutingGeneratedCandidate candidate,
        TorlaVo.Core.Model.Track[] tracks,
        CandidateCheckCensus checks)
    {
        // The rule is problem.NetRules.Single(), stored in the context by frontier validation.
        var expectedWidth = source.Rule.TrackWidthNm;
        var widthMeasurements = new List<QualifiedRoutingHardMeasurement>
        {
            Integer(QualifiedRoutingHardMeasurementCode.ExpectedTrackWidthNm, expectedWidth)
        };
        widthMeasurements.AddRange(tracks.Select((track, index) => Integer(
            QualifiedRoutingHardMeasurementCode.ObservedTrackWidthNm,
            track.Width,
            index.ToString(CultureInfo.InvariantCulture))));
        var widthMeasurementList = (IReadOnlyList<QualifiedRoutingHardMeasurement>)widthMeasurements;

        var widthMatched = candidate.Segments.All(value => value.WidthNm == expectedWidth) &&
            tracks.All(value => value.Width == expectedWidth);
        if (widthMatched)
            checks.Pass("track-width", widthMeasurementList);
        else
        {
            checks.Fail(
                "track-width",
                QualifiedRoutingHardIssueCode.TrackWidthMismatch,
                candidate.CandidateId,
                "Materialized or read-back track width differs from the exact compiled per-net width.",
                widthMeasurementList);
        }

        var routingMeasurements = new List<QualifiedRoutingHardMeasurement>
        {
            Integer(QualifiedRoutingHardMeasurementCode.ExpectedNetCode, source.Materialization.NetCode)
        };
        routingMeasurements.AddRange(tracks.Select((track, index) => Integer(
            QualifiedRoutingHardMeasurementCode.ObservedNetCode,
            track.NetCode,
            index.ToString(CultureInfo.InvariantCulture))));
        routingMeasurements.Add(Text(QualifiedRoutingHardMeasurementCode.ExpectedLayerKey, "F.Cu"));
        // A layer with no mapped name is recorded by its enum name instead.
        routingMeasurements.AddRange(tracks.Select((track, index) => Text(
            QualifiedRoutingHardMeasurementCode.ObservedLayerKey,
            LayerNameMap.GetLayerName(track.Layer) ?? track.Layer.ToString(),
            index.ToString(CultureInfo.InvariantCulture))));
        var routingMeasurementList = (IReadOnlyList<QualifiedRoutingHardMeasurement>)routingMeasurements;
        var tupleMatched = tracks.All(track =>
            track.NetCode == source.Materialization.NetCode &&
            track.Layer == LayerId.FCu);
        if (tupleMatched)
            checks.Pass("routing-layer-net", routingMeasurementList);
        else
        {
            checks.Fail(
                "routing-layer-net",
                QualifiedRoutingHardIssueCode.RoutingTupleMismatch,
                candidate.CandidateId,
                "Read-back track layer or net differs from the exact compiled routing tuple.",
                routingMeasurementList);
        }
    }

    /// <summary>
    /// Checks every segment endpoint against the legal centerline rectangle, inclusive on all four
    /// sides. Because the rectangle is convex, two endpoints inside it keep the whole straight
    /// segment inside. On a pass it also records the smallest observed edge clearance: the distance
    /// from any endpoint to the nearest outline side, minus half the track width rounded up.
    /// </summary>
    private static void EvaluateBoardEdge(
        QualifiedRoutingProblem problem,
        QualifiedRoutingGeneratedCandidate candidate,
        CandidateCheckCensus checks)
    {
        var envelope = problem.PhysicalClosure.BoardEnvelope;
        var measurements = new List<QualifiedRoutingHardMeasurement>
        {
            Integer(QualifiedRoutingHardMeasurementCode.LegalCenterlineMinXNm, envelope.LegalCenterlineMinXNm),
            Integer(QualifiedRoutingHardMeasurementCode.LegalCenterlineMinYNm, envelope.LegalCenterlineMinYNm),
            Integer(QualifiedRoutingHardMeasurementCode.LegalCenterlineMaxXNm, envelope.LegalCenterlineMaxXNm),
            Integer(QualifiedRoutingHardMeasurementCode.LegalCenterlineMaxYNm, envelope.LegalCenterlineMaxYNm),
            Integer(QualifiedRoutingHardMeasurementCode.RequiredBoardEdgeClearanceNm, envelope.CopperEdgeClearanceNm)
        };
        var endpoints = candidate.Segments
            .SelectMany(value => new[] { CandidatePoint(value, true), CandidatePoint(value, false) })
            .ToArray();
        var envelopeSatisfied = endpoints.All(point =>
            point.X >= envelope.LegalCenterlineMinXNm &&
            point.X <= envelope.LegalCenterlineMaxXNm &&
            point.Y >= envelope.LegalCenterlineMinYNm &&
            point.Y <= envelope.LegalCenterlineMaxYNm);
        if (envelopeSatisfied)
        {
            // Half width rounded up: 250 gives 125 and 251 gives 126. It uses the rule width
            // rather than each segment's own width, and checked makes overflow throw to the
            // caller.
            var halfWidth = checked(problem.NetRules.Single().TrackWidthNm / 2 +
                problem.NetRules.Single().TrackWidthNm % 2);
            // A candidate with no segments trivially satisfies the envelope, and no observed
            // clearance is recorded.
            if (endpoints.Length > 0)
            {
                // Example: an outline of 0 to 10000 on both axes, an endpoint at (300, 5000) and
                // width 250 give a nearest-side distance of 300, minus 125, for a margin of 175.
                var margin = endpoints.Min(point => Math.Min(
                    Math.Min(point.X - envelope.MinXNm, envelope.MaxXNm - point.X),
                    Math.Min(point.Y - envelope.MinYNm, envelope.MaxYNm - point.Y))) - halfWidth;
                measurements.Add(Integer(QualifiedRoutingHardMeasurementCode.ObservedBoardEdgeClearanceNm, margin));
            }
            checks.Pass("board-edge-envelope", measurements);
        }
        else
        {
            checks.Fail(
                "board-edge-envelope",
                QualifiedRoutingHardIssueCode.BoardEdgeViolation,
                candidate.CandidateId,
                "At least one straight-segment endpoint lies outside the exact legal centerline rectangle.",
                measurements);
        }
    }

    /// <summary>
    /// Makes no distance measurement. It passes only when the source has no foreign copper and is
    /// indeterminate otherwise. Frontier validation rejects any nonzero count, so any source
    /// context reaching here has a count of zero.
    /// </summary>
    private static void EvaluateForeignClearance(
        SourceBoardContext source,
        CandidateCheckCensus checks)
    {
        IReadOnlyList<QualifiedRoutingHardMeasurement> measurements =
        [
            Integer(QualifiedRoutingHardMeasurementCode.RequiredForeignCopperClearanceNm, source.Rule.ClearanceNm),
            Integer(QualifiedRoutingHardMeasurementCode.ForeignCopperItemCount, source.ForeignCopperItemCount)
        ];
        if (source.ForeignCopperItemCount == 0)
            checks.Pass("foreign-copper-clearance", measurements);
        else
        {
            checks.Indeterminate(
                "foreign-copper-clearance",
                QualifiedRoutingHardIssueCode.ForeignCopperPresent,
                source.Materialization.NetId.ToString(),
                "The zero-obstacle verifier frontier contains unexpected foreign copper.",
                measurements);
        }
    }

    /// <summary>
    /// Counts read-back copper that is not a candidate track on the bound net: any other track, any
    /// candidate track on another net, and all arcs, vias, board zones and footprint zones. Zones
    /// are counted here whether or not they are rule areas.
    /// </summary>
    private static void EvaluateViaAndForeignCopperCensus(
        SourceBoardContext source,
        Board readBack,
        IReadOnlyList<TorlaVo.Core.Model.Track> candidateTracks,
        CandidateCheckCensus checks)
    {
        var observedForeign = readBack.Tracks.Count(value =>
            !candidateTracks.Contains(value) || value.NetCode != source.Materialization.NetCode) +
            readBack.Arcs.Count +
            readBack.Vias.Count +
            readBack.Zones.Count +
            readBack.Footprints.SelectMany(value => value.Zones).Count();
        IReadOnlyList<QualifiedRoutingHardMeasurement> measurements =
        [
            Integer(QualifiedRoutingHardMeasurementCode.ViaCount, readBack.Vias.Count),
            Integer(QualifiedRoutingHardMeasurementCode.ForeignCopperItemCount, observedForeign)
        ];
        if (readBack.Vias.Count == 0 && observedForeign == 0)
            checks.Pass("via-foreign-copper-census", measurements);
        else
        {
            checks.Indeterminate(
                "via-foreign-copper-census",
                QualifiedRoutingHardIssueCode.UnexpectedCopper,
                source.Materialization.NetId.ToString(),
                "Read-back contains copper outside the exact no-via candidate track census.",
                measurements);
        }
    }

    /// <summary>
    /// Runs two independent tests on the read-back board. The contact test checks that the first
    /// track's start and the last track's end each touch their pad shape on F.Cu, passing half the
    /// track width. The graph test requires ConnectivityBuilder, built with zero tolerance, to
    /// place both pads and every track in the net's single cluster with no ratsnest lines left.
    /// Failures of the two tests are separate issues in one Fail row.
    /// </summary>
    private static void EvaluateConnectivity(
        SourceBoardContext source,
        Board readBack,
        TorlaVo.Core.Model.Track[] tracks,
        bool numericDomainSafe,
        CandidateCheckCensus checks,
        string candidateId)
    {
        if (!numericDomainSafe)
        {
            checks.Indeterminate(
                "absolute-connectivity",
                QualifiedRoutingHardIssueCode.NumericDomainUnsafe,
                candidateId,
                "Candidate coordinates exceed the exact squared-distance domain used by Core connectivity.");
            return;
        }
        try
        {
            // Endpoints are resolved on the read-back board, so the pads are those in the
            // serialized candidate. An empty result leaves contacts at zero and connected false.
            var endpoints = ResolveEndpoints(readBack, source.ProblemEndpoints);
            var contacts = 0;
            if (endpoints.Length == 2 && tracks.Length > 0)
            {
                // Integer division truncates, so a width of 251 gives 125 here, unlike the
                // rounded-up half width in EvaluateBoardEdge.
                var firstHalf = tracks[0].Width / 2L;
                var lastHalf = tracks[^1].Width / 2L;
                if (ConnectivityBuilder.PadPresentsCopperOnLayer(endpoints[0].Pad, LayerId.FCu) &&
                    ConnectivityBuilder.PointTouchesPadShape(endpoints[0].Pad, endpoints[0].Footprint, tracks[0].Start, firstHalf))
                {
                    contacts++;
                }
                if (ConnectivityBuilder.PadPresentsCopperOnLayer(endpoints[1].Pad, LayerId.FCu) &&
                    ConnectivityBuilder.PointTouchesPadShape(endpoints[1].Pad, endpoints[1].Footprint, tracks[^1].End, lastHalf))
                {
                    contacts++;
                }
            }

            var graph = ConnectivityBuilder.Build(readBack, 0L, false);
            var clusters = graph.GetClusters(source.Materialization.NetCode);
            var cluster = endpoints.Length == 2 ? graph.FindClusterContaining(endpoints[0].Pad) : null;
            // Every term must hold: exactly one cluster for the net, both pads in that same
            // cluster instance, every candidate track in it, and no ratsnest lines for the net.
            var connected = clusters.Count == 1 &&
                cluster is not null &&
                endpoints.Length == 2 &&
                ReferenceEquals(cluster, graph.FindClusterContaining(endpoints[1].Pad)) &&
                tracks.All(track => ReferenceEquals(cluster, graph.FindClusterContaining(track))) &&
                !graph.GetRatsnestLines(source.Materialization.NetCode).Any();
            var measurements = new List<QualifiedRoutingHardMeasurement>
            {
                Integer(QualifiedRoutingHardMeasurementCode.RequiredEndpointCount, 2),
                Integer(QualifiedRoutingHardMeasurementCode.ObservedEndpointContactCount, contacts),
                Integer(QualifiedRoutingHardMeasurementCode.ExpectedConnectivityClusterCount, 1),
                Integer(QualifiedRoutingHardMeasurementCode.ObservedConnectivityClusterCount, clusters.Count)
            };
            var issues = new List<QualifiedRoutingHardCheckIssue>();
            if (contacts != 2)
            {
                issues.Add(LocalIssue(
                    QualifiedRoutingHardIssueCode.EndpointContactMissing,
                    candidateId,
                    "The first and last route endpoints do not each contact their exact bound pad shape."));
            }
            if (!connected)
            {
                issues.Add(LocalIssue(
                    QualifiedRoutingHardIssueCode.ConnectivityOpen,
                    candidateId,
                    "The exact two pads and every candidate track are not members of one zero-tolerance cluster."));
            }

            if (issues.Count == 0)
                checks.Pass("absolute-connectivity", measurements);
            else
            {
                checks.Set(
                    "absolute-connectivity",
                    QualifiedRoutingHardDisposition.Fail,
                    measurements,
                    issues);
            }
        }
        catch (Exception exception) when (IsBoundaryException(exception))
        {
            checks.Indeterminate(
                "absolute-connectivity",
                QualifiedRoutingHardIssueCode.VerifierFailure,
                candidateId,
                "Zero-tolerance connectivity could not produce complete exact evidence.");
        }
    }

    /// <summary>
    /// Compares Core's measured net length with the sum of each segment's Euclidean length
    /// truncated to whole nanometres. Disagreement is indeterminate, and only an agreeing length is
    /// tested against the optional maximum. Example: a segment with dx 3 and dy 4 adds 5, and one
    /// with dx 1 and dy 1 adds 1, since the square root of 2 truncates.
    /// </summary>
    private static void EvaluateLength(
        SourceBoardContext source,
        QualifiedRoutingGeneratedCandidate candidate,
        Board readBack,
        bool numericDomainSafe,
        CandidateCheckCensus checks)
    {
        if (!numericDomainSafe)
        {
            checks.Indeterminate(
                "route-length-limit",
                QualifiedRoutingHardIssueCode.NumericDomainUnsafe,
                candidate.CandidateId,
                "Candidate coordinates exceed the exact length-calculation domain.");
            return;
        }
        try
        {
            long generatedSum = 0;
            foreach (var segment in candidate.Segments)
            {
                var dx = segment.EndXNm - segment.StartXNm;
                var dy = segment.EndYNm - segment.StartYNm;
                // Squaring in double avoids integer overflow, and the cast to long truncates
                // toward zero.
                var rounded = (long)Math.Sqrt((double)dx * dx + (double)dy * dy);
                // Overflow of the running sum throws OverflowException, which the catch below
                // reports as NumericDomainUnsafe.
                generatedSum = checked(generatedSum + rounded);
            }

            var measured = NetLengthCalculator.ComputeNetLength(readBack, source.Materialization.NetCode);
            var measurements = new List<QualifiedRoutingHardMeasurement>
            {
                Integer(QualifiedRoutingHardMeasurementCode.RouteLengthNm, measured.TotalLengthNm)
            };
            // With no maximum, that measurement is omitted and any agreeing length passes.
            if (source.Rule.MaximumLengthNm is { } maximum)
                measurements.Add(Integer(QualifiedRoutingHardMeasurementCode.MaximumRouteLengthNm, maximum));

            if (measured.TotalLengthNm != generatedSum)
            {
                checks.Indeterminate(
                    "route-length-limit",
                    QualifiedRoutingHardIssueCode.ReadBackMismatch,
                    candidate.CandidateId,
                    "Core net-length read-back differs from the exact generated straight-segment sum.",
                    measurements);
            }
            else if (source.Rule.MaximumLengthNm is { } boundedMaximum &&
                     measured.TotalLengthNm > boundedMaximum)
            {
                checks.Fail(
                    "route-length-limit",
                    QualifiedRoutingHardIssueCode.RouteLengthExceeded,
                    candidate.CandidateId,
                    "The measured route length exceeds the applicable compiled maximum.",
                    measurements);
            }
            else
            {
                checks.Pass("route-length-limit", measurements);
            }
        }
        catch (Exception exception) when (IsBoundaryException(exception))
        {
            checks.Indeterminate(
                "route-length-limit",
                QualifiedRoutingHardIssueCode.NumericDomainUnsafe,
                candidate.CandidateId,
                "Route length could not be measured without unsafe arithmetic.");
        }
    }

    /// <summary>
    /// Undoes the composite command if it ran, then requires three things: the private board
    /// serializes back to its canonical source, it holds no tracks, and the caller's byte array
    /// still hashes to the hash taken at the start of Verify. Rehashing exactSourceBytes detects
    /// any change to that shared array during evaluation.
    /// </summary>
    private static void EvaluateMutationIsolation(
        SourceBoardContext source,
        byte[] exactSourceBytes,
        ArtifactHash exactSourceHash,
        CompositeCommand command,
        bool commandExecuted,
        CandidateCheckCensus checks,
        string candidateId)
    {
        try
        {
            // Undo runs only after Execute completed. If Execute threw, the comparisons below
            // check whatever state the board was left in.
            if (commandExecuted)
                command.Undo();
            var afterSource = KicadPcbSerializer.Serialize(source.Board);
            var beforeHash = ArtifactHash.Compute(StrictUtf8.GetBytes(source.CanonicalSource));
            var afterHash = ArtifactHash.Compute(StrictUtf8.GetBytes(afterSource));
            var originalBytes = ArtifactHash.Compute(exactSourceBytes);
            IReadOnlyList<QualifiedRoutingHardMeasurement> measurements =
            [
                Hash(QualifiedRoutingHardMeasurementCode.SourceBoardBeforeHash, beforeHash),
                Hash(QualifiedRoutingHardMeasurementCode.SourceBoardAfterHash, afterHash),
                Integer(QualifiedRoutingHardMeasurementCode.SourceTrackCount, 0),
                Integer(QualifiedRoutingHardMeasurementCode.RestoredSourceTrackCount, source.Board.Tracks.Count)
            ];
            if (!string.Equals(afterSource, source.CanonicalSource, StringComparison.Ordinal) ||
                source.Board.Tracks.Count != 0 ||
                originalBytes != exactSourceHash)
            {
                checks.Indeterminate(
                    "mutation-isolation",
                    QualifiedRoutingHardIssueCode.MutationIsolationFailed,
                    candidateId,
                    "Undo did not exactly restore the private canonical source and caller-byte witnesses.",
                    measurements);
            }
            else
            {
                checks.Pass("mutation-isolation", measurements);
            }
        }
        catch (Exception exception) when (IsBoundaryException(exception))
        {
            checks.IndeterminateIfAbsent(
                "mutation-isolation",
                QualifiedRoutingHardIssueCode.MutationIsolationFailed,
                candidateId,
                "Private candidate materialization could not be undone to the exact source witness.");
        }
    }

    /// <summary>
    /// Decodes the bytes as strict UTF-8, parses without recovery, validates the one-net
    /// empty-copper frontier, serializes canonically, and collects a duplicate-free UUID set from
    /// that canonical text. Every failure produces a SourceReadFailure holding a global code for
    /// Verify and a local code for candidate rows. Each call parses anew from the bytes.
    /// </summary>
    private static bool TryReadSource(
        QualifiedRoutingProblem problem,
        byte[] exactBytes,
        out SourceBoardContext? context,
        out SourceReadFailure? failure)
    {
        context = null;
        failure = null;
        string text;
        try
        {
            text = StrictUtf8.GetString(exactBytes);
        }
        catch (DecoderFallbackException)
        {
            failure = new SourceReadFailure(
                QualifiedRoutingVerificationIssueCode.SourcePcbInvalid,
                QualifiedRoutingHardIssueCode.SourceFrontierMismatch,
                "The source PCB is not strict UTF-8.");
            return false;
        }
        // TryParseBoardText has already filled failure when it returns false.
        if (!TryParseBoardText(text, out var board, out failure))
            return false;
        try
        {
            if (!TryValidateSourceFrontier(
                problem,
                board!,
                out var materialization,
                out var rule,
                out var problemEndpoints,
                out var endpoints,
                out var foreignCopperCount,
                out var frontierDiagnostic))
            {
                failure = new SourceReadFailure(
                    QualifiedRoutingVerificationIssueCode.PhysicalClosureInvalid,
                    QualifiedRoutingHardIssueCode.SourceFrontierMismatch,
                    frontierDiagnostic!);
                return false;
            }

            // The canonical text is the serializer's output, not the input bytes. The UUID census
            // and every later text comparison use this serialized form.
            var canonical = KicadPcbSerializer.Serialize(board!);
            // The UUID collector can throw FormatException on a malformed uuid node, and the catch
            // below turns that into a frontier failure.
            if (!TryCollectUniqueSourceUuids(canonical, out var sourceIds))
            {
                failure = new SourceReadFailure(
                    QualifiedRoutingVerificationIssueCode.PhysicalClosureInvalid,
                    QualifiedRoutingHardIssueCode.SourceDeterminismUnavailable,
                    "The canonical source does not contain one unique valid UUID census.");
                return false;
            }

            context = new SourceBoardContext(
                board!,
                canonical,
                sourceIds!,
                materialization!,
                rule!,
                problemEndpoints!,
                endpoints!,
                foreignCopperCount);
            return true;
        }
        catch (Exception exception) when (IsBoundaryException(exception))
        {
            failure = new SourceReadFailure(
                QualifiedRoutingVerificationIssueCode.PhysicalClosureInvalid,
                QualifiedRoutingHardIssueCode.SourceFrontierMismatch,
                "The source PCB could not reproduce the compiled physical frontier.");
            return false;
        }
    }

    /// <summary>
    /// Parses in two stages: the generic S-expression parser must yield a kicad_pcb root with zero
    /// recoveries, then the board parser must also report no recoveries. Used both for source bytes
    /// and for read-back text.
    /// </summary>
    private static bool TryParseBoardText(
        string text,
        out Board? board,
        out SourceReadFailure? failure)
    {
        board = null;
        failure = null;
        try
        {
            var root = SExprParser.Parse(text, out var recoveries);
            // The root keyword is checked before recoveries, so a wrong root reports
            // SourcePcbInvalid even when recoveries also occurred.
            if (!string.Equals(root.Keyword, "kicad_pcb", StringComparison.Ordinal))
            {
                failure = new SourceReadFailure(
                    QualifiedRoutingVerificationIssueCode.SourcePcbInvalid,
                    QualifiedRoutingHardIssueCode.SourceFrontierMismatch,
                    "The source artifact does not have a kicad_pcb root.");
                return false;
            }
            if (recoveries.Count > 0)
            {
                failure = new SourceReadFailure(
                    QualifiedRoutingVerificationIssueCode.SourcePcbRecoveryRequired,
                    QualifiedRoutingHardIssueCode.SourceFrontierMismatch,
                    "The source PCB required S-expression recovery.");
                return false;
            }
            board = KicadPcbParser.Parse(text);
            if (board.SourceRecoveries.Count > 0)
            {
                // Reset so that callers never receive a board together with a false result.
                board = null;
                failure = new SourceReadFailure(
                    QualifiedRoutingVerificationIssueCode.SourcePcbRecoveryRequired,
                    QualifiedRoutingHardIssueCode.SourceFrontierMismatch,
                    "The parsed source board retained recovery evidence.");
                return false;
            }
            return true;
        }
        catch (Exception exception) when (IsBoundaryException(exception))
        {
            failure = new SourceReadFailure(
                QualifiedRoutingVerificationIssueCode.SourcePcbInvalid,
                QualifiedRoutingHardIssueCode.SourceFrontierMismatch,
                "The source PCB could not be parsed without recovery.");
            return false;
        }
    }

    /// <summary>
    /// Accepts only one narrow case. The problem must have one net, one materialization, one rule,
    /// two endpoints, and no obstacles, keepouts or preexisting copper. The board must have one
    /// positive-code net, F.Cu as its only copper layer, no copper items, and exactly two pads
    /// matching the bindings. Its Edge.Cuts must be one unfilled rectangle equal to the envelope,
    /// with a diagonal whose square fits in long. Finally, each endpoint pad's clearance outline
    /// must lie strictly inside that rectangle.
    /// </summary>
    private static bool TryValidateSourceFrontier(
        QualifiedRoutingProblem problem,
        Board board,
        out QualifiedRoutingMaterializationBinding? materialization,
        out QualifiedRoutingNetRuleProfile? rule,
        out QualifiedRoutingEndpointBinding[]? problemEndpoints,
        out EndpointOnBoard[]? endpoints,
        out int foreignCopperCount,
        out string? diagnostic)
    {
        materialization = null;
        rule = null;
        problemEndpoints = null;
        endpoints = null;
        // Counted before any other check so this out value is set on every return path.
        foreignCopperCount = CountForeignCopper(board);
        diagnostic = null;

        if (problem.AffectedNetIds.Count != 1 ||
            problem.MaterializationBindings.Count != 1 ||
            problem.NetRules.Count != 1 ||
            problem.EndpointBindings.Count != 2 ||
            problem.PhysicalClosure.ForeignObstacleCount != 0 ||
            problem.PhysicalClosure.KeepoutCount != 0 ||
            problem.PhysicalClosure.PreexistingRoutableCopperCount != 0)
        {
            diagnostic = "The hard verifier supports only the exact initial one-net zero-obstacle physical frontier.";
            return false;
        }

        var candidateMaterialization = problem.MaterializationBindings.Single();
        materialization = candidateMaterialization;
        rule = problem.NetRules.Single();
        // PinId ordering, compared ordinally, fixes which pad is endpoint 0 and which is endpoint
        // 1 for the lineage and connectivity checks.
        problemEndpoints = problem.EndpointBindings
            .OrderBy(value => value.PinId.ToString(), StringComparer.Ordinal)
            .ToArray();
        // Nets with code 0 or below are excluded, and exactly one must remain, matching the
        // binding's net code and name.
        var nets = board.Nets.All.Where(value => value.NetCode > 0).ToArray();
        // The copper layers in the board's layer order must be exactly F.Cu and nothing else.
        var layersMatch = board.LayerOrder
            .Where(value => value.IsCopperLayer())
            .SequenceEqual([LayerId.FCu]);
        if (nets.Length != 1 ||
            nets[0].NetCode != candidateMaterialization.NetCode ||
            !string.Equals(nets[0].Name, candidateMaterialization.NetName, StringComparison.Ordinal) ||
            !layersMatch ||
            board.Tracks.Count != 0 ||
            board.Arcs.Count != 0 ||
            board.Vias.Count != 0 ||
            board.Zones.Count != 0 ||
            board.Footprints.SelectMany(value => value.Zones).Any() ||
            foreignCopperCount != 0)
        {
            diagnostic = "The parsed source net/layer/copper census does not reproduce the compiled empty-copper frontier.";
            return false;
        }

        // Exactly two pads may exist on the whole board, and they must equal the problem's
        // endpoint pad set. Each resolved pad must be on the bound net, sit on F.Cu and present
        // copper there.
        var resolved = ResolveEndpoints(board, problemEndpoints);
        var pads = board.Footprints.SelectMany(value => value.Pads).Select(value => value.Id).ToArray();
        if (resolved.Length != 2 ||
            pads.Length != 2 ||
            !pads.ToHashSet().SetEquals(problem.PhysicalClosure.EndpointPadIds) ||
            resolved.Any(value =>
                value.Pad.NetCode != candidateMaterialization.NetCode ||
                value.Pad.Layer != LayerId.FCu ||
                !ConnectivityBuilder.PadPresentsCopperOnLayer(value.Pad, LayerId.FCu)))
        {
            diagnostic = "The exact two endpoint footprints and pads do not reproduce the compiled binding.";
            return false;
        }

        var envelope = problem.PhysicalClosure.BoardEnvelope;
        // A shape counts when Edge.Cuts is its primary layer or appears in its layer list, and
        // exactly one such shape must exist.
        var outlines = board.Shapes.Where(value =>
            value.Layer == LayerId.EdgeCuts || (value.Layers?.Contains(LayerId.EdgeCuts) ?? false)).ToArray();
        var outline = BoardOutlineService.AnalyzeBoardOutline(board);
        // Min and max normalize the rectangle's two corners, so a rectangle drawn from either
        // corner matches the envelope.
        var rectangleMatches = outlines.Length == 1 &&
            outlines[0].ShapeType == ShapeType.Rectangle &&
            outlines[0].Fill == FillType.NoFill &&
            outline.HasEdgeCutsGeometry &&
            outline.IsValid &&
            outline.Diagnostics.Count == 0 &&
            outline.ValidatedContours.Count == 1 &&
            Math.Min(outlines[0].AbsoluteStart.X, outlines[0].AbsoluteEnd.X) == envelope.MinXNm &&
            Math.Min(outlines[0].AbsoluteStart.Y, outlines[0].AbsoluteEnd.Y) == envelope.MinYNm &&
            Math.Max(outlines[0].AbsoluteStart.X, outlines[0].AbsoluteEnd.X) == envelope.MaxXNm &&
            Math.Max(outlines[0].AbsoluteStart.Y, outlines[0].AbsoluteEnd.Y) == envelope.MaxYNm;
        if (!rectangleMatches)
        {
            diagnostic = "The exact rectangular Edge.Cuts geometry does not reproduce the compiled board envelope.";
            return false;
        }
        // BigInteger keeps the squares exact. Example: a board 3,000,000,000 nm on each side has a
        // diagonal squared of 1.8e19, above long.MaxValue of about 9.22e18, so it is rejected.
        var diagonalX = checked((System.Numerics.BigInteger)envelope.MaxXNm -
            (System.Numerics.BigInteger)envelope.MinXNm);
        var diagonalY = checked((System.Numerics.BigInteger)envelope.MaxYNm -
            (System.Numerics.BigInteger)envelope.MinYNm);
        if (diagonalX * diagonalX + diagonalY * diagonalY > long.MaxValue)
        {
            diagnostic = "The board diagonal exceeds Core's exact signed squared-distance domain.";
            return false;
        }

        // Conservatively prove that each endpoint pad's clearance shape stays
        // strictly inside the rectangular outline before accepting the footprint.
        foreach (var endpoint in resolved)
        {
            // The clearance outline is built at the pad's absolute position with the envelope's
            // copper edge clearance. An empty outline fails, and every vertex must lie strictly
            // inside the rectangle, so touching an edge also fails.
            var endpointClearance = EffectiveGeometryService.BuildPadClearanceShapes(
                endpoint.Pad,
                endpoint.Footprint,
                endpoint.Pad.AbsolutePosition,
                envelope.CopperEdgeClearanceNm,
                LayerId.FCu,
                1L);
            var insideOutline = endpointClearance.Count != 0 &&
                !endpointClearance.SelectMany(path => path).Any(point =>
                    point.X <= envelope.MinXNm ||
                    point.X >= envelope.MaxXNm ||
                    point.Y <= envelope.MinYNm ||
                    point.Y >= envelope.MaxYNm);
            if (insideOutline)
                continue;
            diagnostic = "Endpoint-pad edge clearance cannot be conservatively proven inside the rectangular outline.";
            return false;
        }

        endpoints = resolved;
        return true;
    }

    /// <summary>
    /// Returns an array in binding order, or an empty array as soon as any binding fails to
    /// resolve. A binding resolves only to exactly one footprint matching ID and reference, with
    /// exactly one pad ID, and exactly one pad matching ID, number and net code.
    /// </summary>
    private static EndpointOnBoard[] ResolveEndpoints(
        Board board,
        IReadOnlyList<QualifiedRoutingEndpointBinding> bindings)
    {
        var resolved = new List<EndpointOnBoard>(bindings.Count);
        foreach (var binding in bindings)
        {
            var footprint = board.Footprints.Where(value =>
                value.Id == binding.FootprintId &&
                string.Equals(value.Reference, binding.FootprintReference, StringComparison.Ordinal)).ToArray();
            if (footprint.Length != 1 || binding.PadIds.Count != 1)
                return [];
            var pad = footprint[0].Pads.Where(value =>
                value.Id == binding.PadIds[0] &&
                string.Equals(value.Number, binding.FootprintPadKey, StringComparison.Ordinal) &&
                value.NetCode == binding.NetCode).ToArray();
            if (pad.Length != 1)
                return [];
            resolved.Add(new EndpointOnBoard(binding, footprint[0], pad[0]));
        }
        return resolved.ToArray();
    }

    /// <summary>
    /// Counts every item that could carry copper: tracks, arcs, vias, non-rule-area zones on the
    /// board and in footprints, board shapes and other items on copper layers, copper footprint
    /// graphics, and pads with custom copper shapes. Frontier validation requires this total to be
    /// zero.
    /// </summary>
    private static int CountForeignCopper(Board board) =>
        board.Tracks.Count +
        board.Arcs.Count +
        board.Vias.Count +
        board.Zones.Count(value => !value.IsRuleArea) +
        board.Footprints.SelectMany(value => value.Zones).Count(value => !value.IsRuleArea) +
        (board.Shapes.Count(IsOnCopper) +
         board.Texts.Count(value => value.Layer.IsCopperLayer()) +
         board.TextBoxes.Count(value => value.Layer.IsCopperLayer()) +
         board.Images.Count(value => value.Layer.IsCopperLayer()) +
         board.Barcodes.Count(value => value.Layer.IsCopperLayer()) +
         board.Tables.Count(value => value.Layer.IsCopperLayer()) +
         board.Points.Count(value => value.Layer.IsCopperLayer()) +
         board.Targets.Count(value => value.Layer.IsCopperLayer()) +
         board.Generators.Count(value => value.Layer.IsCopperLayer()) +
         board.Dimensions.Count(value => value.Layer.IsCopperLayer()) +
         board.Footprints.SelectMany(value => value.Graphics)
             .OfType<LayeredBoardItem>()
             .Count(value => value.Layer.IsCopperLayer() ||
                 (value is Shape shape && IsOnCopper(shape))) +
         board.Footprints.SelectMany(value => value.Pads).Count(value =>
             value.Padstack.CopperLayers.Values.Any(copper => copper.CustomShapes.Count > 0)));

    /// <summary>
    /// A shape counts when its primary layer is copper or any layer in its optional list is. A null
    /// list counts as no extra layers.
    /// </summary>
    private static bool IsOnCopper(Shape shape) =>
        shape.Layer.IsCopperLayer() || (shape.Layers?.Any(value => value.IsCopperLayer()) ?? false);

    /// <summary>
    /// Checks every pair among pad positions and candidate endpoints, so n points need n(n-1)/2
    /// comparisons. Example: two pads and three segments give eight points and 28 pairs. Any pair
    /// whose squared distance exceeds long.MaxValue makes the candidate unsafe.
    /// </summary>
    private static bool IsNumericDomainSafe(
        SourceBoardContext source,
        QualifiedRoutingGeneratedCandidate candidate)
    {
        var points = new List<Vector2L>();
        points.AddRange(source.Endpoints.Select(value => value.Pad.AbsolutePosition));
        points.AddRange(candidate.Segments.SelectMany(value =>
            new[] { CandidatePoint(value, true), CandidatePoint(value, false) }));
        for (var first = 0; first < points.Count; first++)
        {
            for (var second = first + 1; second < points.Count; second++)
            {
                var deltaX = (System.Numerics.BigInteger)points[first].X -
                    (System.Numerics.BigInteger)points[second].X;
                var deltaY = (System.Numerics.BigInteger)points[first].Y -
                    (System.Numerics.BigInteger)points[second].Y;
                if (deltaX * deltaX + deltaY * deltaY > long.MaxValue)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds a name-based UUID: SHA-256 over the namespace bytes followed by UTF-8 text of the
    /// problem hash, candidate content hash and ordinal, truncated to the first 16 bytes. The
    /// version and variant fields are then set before the bytes are read back as a big-endian Guid.
    /// </summary>
    private static Guid DeriveVerifierTrackId(
        ArtifactHash problemHash,
        ArtifactHash candidateContentHash,
        int ordinal)
    {
        Span<byte> namespaceBytes = stackalloc byte[16];
        // Fixed big-endian bytes are used so that the hash input does not depend on the machine's
        // byte order.
        if (!VerifierTrackNamespace.TryWriteBytes(namespaceBytes, bigEndian: true, out var written) ||
            written != namespaceBytes.Length)
        {
            throw new InvalidOperationException("Could not encode the verifier UUID namespace.");
        }
        var suffix = StrictUtf8.GetBytes(
            $"qualified-route-verifier|v1|{problemHash}|{candidateContentHash}|{ordinal:D8}");
        var material = new byte[namespaceBytes.Length + suffix.Length];
        namespaceBytes.CopyTo(material);
        suffix.CopyTo(material.AsSpan(namespaceBytes.Length));
        var buffer = SHA256.HashData(material).AsSpan(0, 16);
        // The high nibble of byte 6 becomes 8, which is the UUID version field.
        buffer[6] = (byte)((buffer[6] & 0x0f) | 0x80);
        // The top two bits of byte 8 become binary 10, the standard UUID variant field.
        buffer[8] = (byte)((buffer[8] & 0x3f) | 0x80);
        return new Guid(buffer, bigEndian: true);
    }

    /// <summary>
    /// Reparses the canonical text and gathers every uuid node's value. It fails on any recovery,
    /// on finding no UUIDs, on Guid.Empty, or on any duplicate. A malformed UUID throws instead of
    /// returning false.
    /// </summary>
    private static bool TryCollectUniqueSourceUuids(
        string canonicalSource,
        out HashSet<Guid>? ids)
    {
        ids = null;
        var root = SExprParser.Parse(canonicalSource, out var recoveries);
        if (recoveries.Count > 0)
            return false;
        var values = new List<Guid>();
        CollectUuids(root, values);
        if (values.Count == 0 || values.Any(value => value == Guid.Empty) || values.Distinct().Count() != values.Count)
            return false;
        ids = values.ToHashSet();
        return true;
    }

    /// <summary>
    /// Walks list nodes depth-first. A uuid node's first argument must parse in the hyphenated D
    /// format, otherwise FormatException aborts the whole collection. A uuid node's own children
    /// are still visited.
    /// </summary>
    private static void CollectUuids(SExprNode node, List<Guid> ids)
    {
        if (!node.IsList) return;
        if (string.Equals(node.Keyword, "uuid", StringComparison.Ordinal))
        {
            if (!Guid.TryParseExact(node.GetChildValue(1), "D", out var value))
                throw new FormatException("Canonical board UUID is invalid.");
            ids.Add(value);
        }
        foreach (var child in node.Children)
            CollectUuids(child, ids);
    }

    private static Vector2L CandidatePoint(
        QualifiedRoutingGeneratedSegment segment,
        bool start)
    {
        return start ?
            new Vector2L(segment.StartXNm, segment.StartYNm) :
            new Vector2L(segment.EndXNm, segment.EndYNm);
    }

private static QualifiedRoutingHardMeasurement Integer(
    QualifiedRoutingHardMeasurementCode code,
    long value,
    string? subject = null) =>
    QualifiedRoutingHardMeasurement.Integer(code, value, subject);
private static QualifiedRoutingHardMeasurement Text(
    QualifiedRoutingHardMeasurementCode code,
    string value,
    string? subject = null) =>
    QualifiedRoutingHardMeasurement.Text(code, value, subject);
private static QualifiedRoutingHardMeasurement Hash(
    QualifiedRoutingHardMeasurementCode code,
    ArtifactHash value,
    string? subject = null) =>
    QualifiedRoutingHardMeasurement.Hash(code, value, subject);
private static QualifiedRoutingHardCheckIssue LocalIssue(
    QualifiedRoutingHardIssueCode code,
    string? subject,
    string diagnostic) => new(code, subject, diagnostic);
private static QualifiedRoutingVerificationIssue GlobalIssue(
    QualifiedRoutingVerificationIssueCode code,
    string? subject,
    string diagnostic) => new(code, subject, diagnostic);
private static QualifiedRoutingVerificationResult GlobalIndeterminate(
    QualifiedRoutingVerificationIssueCode code,
    string? subject,
    string diagnostic) =>
    QualifiedRoutingVerificationResult.Indeterminate([GlobalIssue(code, subject, diagnostic)]);
/// <summary>
/// A source parse failure in Verify reaches the caller this way, carrying the failure's global code
/// and diagnostic.
/// </summary>
private static QualifiedRoutingVerificationResult SourceIndeterminate(
    string sourceInputId,
    SourceReadFailure failure) =>
    GlobalIndeterminate(failure.GlobalIssueCode, sourceInputId, failure.Diagnostic);

/// <summary>
/// These exception kinds are treated as expected failures of input, lookup or arithmetic. Any other
/// exception type propagates out of every catch in this class.
/// </summary>
private static bool IsBoundaryException(Exception exception) =>
    exception is ArgumentException or FormatException or InvalidOperationException or
        OverflowException or ParseException;

    /// <summary>
    /// Pairs a problem binding with the footprint and pad it resolved to on one particular board.
    /// </summary>
    private sealed record EndpointOnBoard(
        QualifiedRoutingEndpointBinding Binding,
        Footprint Footprint,
        Pad Pad);

    /// <summary>
    /// Everything TryReadSource produced from one parse. Board is mutable and belongs to whichever
    /// caller parsed it, while CanonicalSource and SourceObjectIds are the witnesses other parses
    /// are compared against.
    /// </summary>
    private sealed record SourceBoardContext(
        Board Board,
        string CanonicalSource,
        HashSet<Guid> SourceObjectIds,
        QualifiedRoutingMaterializationBinding Materialization,
        QualifiedRoutingNetRuleProfile Rule,
        IReadOnlyList<QualifiedRoutingEndpointBinding> ProblemEndpoints,
        IReadOnlyList<EndpointOnBoard> Endpoints,
        int ForeignCopperItemCount);

    /// <summary>
    /// Carries both codes so one failure can become a global issue in Verify or a local row issue
    /// in EvaluateCandidate.
    /// </summary>
    private sealed record SourceReadFailure(
        QualifiedRoutingVerificationIssueCode GlobalIssueCode,
        QualifiedRoutingHardIssueCode LocalIssueCode,
        string Diagnostic);

    /// <summary>
    /// Holds one result per check ID for a single candidate. Set rejects unknown IDs and any second
    /// write. Build returns rows in mandatory order and fills every missing row as indeterminate
    /// with NotEvaluated.
    /// </summary>
    private sealed class CandidateCheckCensus
    {
        private readonly Dictionary<string, QualifiedRoutingHardCheckResult> _checks =
            new(StringComparer.Ordinal);

        internal bool Contains(string checkId) => _checks.ContainsKey(checkId);

        internal void Pass(
            string checkId,
            IReadOnlyList<QualifiedRoutingHardMeasurement>? measurements = null) =>
            Set(checkId, QualifiedRoutingHardDisposition.Pass, measurements ?? [], []);

        internal void Fail(
            string checkId,
            QualifiedRoutingHardIssueCode issueCode,
            string? subject,
            string diagnostic,
            IReadOnlyList<QualifiedRoutingHardMeasurement>? measurements = null) =>
            Set(
                checkId,
                QualifiedRoutingHardDisposition.Fail,
                measurements ?? [],
                [LocalIssue(issueCode, subject, diagnostic)]);

        internal void Indeterminate(
            string checkId,
            QualifiedRoutingHardIssueCode issueCode,
            string? subject,
            string diagnostic,
            IReadOnlyList<QualifiedRoutingHardMeasurement>? measurements = null) =>
            Set(
                checkId,
                QualifiedRoutingHardDisposition.Indeterminate,
                measurements ?? [],
                [LocalIssue(issueCode, subject, diagnostic)]);

        /// <summary>
        /// Used where an earlier step may already have recorded the row, so it avoids the throw
        /// that a second Set would cause.
        /// </summary>
        internal void IndeterminateIfAbsent(
            string checkId,
            QualifiedRoutingHardIssueCode issueCode,
            string? subject,
            string diagnostic,
            IReadOnlyList<QualifiedRoutingHardMeasurement>? measurements = null)
        {
            if (!Contains(checkId))
                Indeterminate(checkId, issueCode, subject, diagnostic, measurements);
        }

        internal void Set(
            string checkId,
            QualifiedRoutingHardDisposition disposition,
            IReadOnlyList<QualifiedRoutingHardMeasurement> measurements,
            IReadOnlyList<QualifiedRoutingHardCheckIssue> issues)
        {
            // A negative ordinal marks an ID outside the mandatory list. Both that and a repeated
            // ID throw InvalidOperationException, which is a boundary exception.
            var ordinal = QualifiedRoutingHardVerificationV1.MandatoryCheckOrdinal(checkId);
            if (ordinal < 0 || _checks.ContainsKey(checkId))
                throw new InvalidOperationException("A fixed hard-check row was unknown or evaluated twice.");
            _checks.Add(
                checkId,
                new QualifiedRoutingHardCheckResult(
                    ordinal,
                    checkId,
                    VerifierVersion,
                    disposition,
                    measurements,
                    issues));
        }

        /// <summary>
        /// The output always has one row per mandatory check ID, in the order of MandatoryCheckIds,
        /// whatever subset was actually set.
        /// </summary>
        internal QualifiedRoutingHardCheckResult[] Build()
        {
            return QualifiedRoutingHardVerificationV1.MandatoryCheckIds
                .Select((checkId, ordinal) => _checks.TryGetValue(checkId, out var value)
                    ? value
                    : new QualifiedRoutingHardCheckResult(
                        ordinal,
                        checkId,
                        VerifierVersion,
                        QualifiedRoutingHardDisposition.Indeterminate,
                        [],
                        [LocalIssue(
                            QualifiedRoutingHardIssueCode.NotEvaluated,
                            null,
                            "A prerequisite prevented this mandatory hard check from running.")]))
                .ToArray();
        }
    }
}
