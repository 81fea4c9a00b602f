/*
 * Checks that a detached set of fabrication files (Excellon drill programs plus one SVG drill map)
 * is exactly what a canonical kicad_pcb source would produce under one frozen profile. Evaluate
 * first validates the profile. TryProjectSource then parses the exact source bytes, requires a
 * byte-identical writer replay, qualifies the stackup and drill program, and regenerates the
 * canonical program and map bytes. Next, the observed file census is indexed, its paths and bytes
 * are compared, and each Excellon file and the map are parsed on their own. The comparison helpers
 * then test the parsed outputs against the source program and against each other. Every named
 * check starts Indeterminate and is overwritten as evidence is gathered, so an early return
 * through Finish leaves the later checks Indeterminate.
 */
using System.Text;
using System.Globalization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Export;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;
using TorlaVo.Core.IO;

namespace TorlaVo.AI.Ir.Production;

/// <summary>Reconstructs and compares detached Excellon and SVG drill outputs.</summary>
internal static class DetachedFabricationDrillProgramEvaluator
{
    /// <summary>
    /// Encodes without a byte-order mark and throws DecoderFallbackException on invalid UTF-8
    /// instead of substituting characters. TryProjectSource turns that exception into an
    /// indeterminate source. The same encoder produces the input bytes for every Evidence hash.
    /// </summary>
    private static readonly UTF8Encoding s_strictUtf8 = new(false, true);

    /// <summary>
    /// Runs its gates in a fixed order: profile, then source projection, then census exactness,
    /// then path indexing, then the comparisons. It returns at the first blocking gate, and the
    /// issues list builds up in the same order as the checks. A null observation is accepted and
    /// reported as a non-exact census.
    /// </summary>
    internal static DetachedFabricationDrillProgramEvaluationResult Evaluate(
        ReadOnlyMemory<byte> exactSourceBoardBytes,
        DetachedFabricationDrillProgramProfile profile,
        DetachedFabricationFileCensusObservation? observation)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Seeds every check ID with an Indeterminate state, using an ordinal comparer. Finish
        // looks up states[checkId] for all IDs, so this seeding is what lets an early return still
        // produce a complete result.
        var states = DetachedFabricationDrillProgramV1.CheckIds.ToDictionary(
            checkId => checkId,
            checkId => CheckState.Indeterminate(checkId + " has not been measured."),
            StringComparer.Ordinal);
        var issues = new List<DetachedFabricationDrillProgramIssue>();
        // An unsupported profile stops evaluation before the source bytes are touched. Only
        // source-and-policy becomes Mismatch; every other check stays Indeterminate.
        if (!IsSupported(profile))
        {
            states["source-and-policy"] = CheckState.Mismatch(
                "The detached drill-program profile is unsupported.",
                Evidence("unsupported-profile", profile.ProfileId, profile.ProfileVersion.ToString(
                    CultureInfo.InvariantCulture)));
            issues.Add(Issue(
                DetachedFabricationDrillProgramIssueCode.ProfileUnsupported,
                profile.ProfileId,
                "The drill-program profile ID, version, numeric format, or file policy is unsupported."));
            return Finish(states, issues);
        }

        // Copied once into an array because the same bytes are hashed, projected and compared as
        // spans several times below.
        byte[] exactBytes = exactSourceBoardBytes.ToArray();
        SourceProjectionResult projection = TryProjectSource(exactBytes, profile);
        if (projection.Program is null)
        {
            // Empty input has no hash to report, so the state carries null evidence in that case.
            ArtifactHash? sourceHash = exactBytes.Length == 0
                ? null
                : ArtifactHash.Compute(exactBytes);
            // Indeterminate means the source could not be read as a canonical board. Mismatch
            // means the board was readable but failed the origin, stackup or drill-program
            // qualification.
            states["source-and-policy"] = projection.IsIndeterminate
                ? CheckState.Indeterminate(projection.Diagnostic, sourceHash)
                : CheckState.Mismatch(projection.Diagnostic, sourceHash);
            issues.Add(Issue(projection.IssueCode, projection.Subject, projection.Diagnostic));
            return Finish(states, issues);
        }

        DrillProgram program = projection.Program;
        // Complete is the only factory that sets Program, and it always sets the payloads as well.
        // This throw guards that pairing.
        var canonicalPayloads = projection.CanonicalPayloads
            ?? throw new InvalidOperationException(
                "A complete source projection has no canonical payloads.");
        ArtifactHash sourceBoardHash = ArtifactHash.Compute(exactBytes);
        // Binds the source board hash to every profile field, joined by newlines, so changing any
        // field changes policySourceHash. This hash is folded again into evidenceHash further
        // down.
        ArtifactHash policySourceHash = Evidence(
            sourceBoardHash.ToString(), profile.ProfileId, profile.ProfileVersion
                .ToString(CultureInfo.InvariantCulture), profile.FilenamePrefix,
            profile.UseDrillPlaceFileOrigin.ToString(CultureInfo.InvariantCulture),
            profile.NumericFormat.ToString(), profile.FilePolicy.ToString());
        states["source-and-policy"] = CheckState.Matched(
            "The exact canonical PCB, qualified physical stack, strict drill program, and frozen policy agree.",
            policySourceHash);

        // Without an exact observation no file comparison can be trusted. The census check becomes
        // Indeterminate, carrying the census hash if there is one, and every comparison check
        // keeps its seeded Indeterminate state.
        if (observation is null || !observation.IsExact)
        {
            ArtifactHash? sourceHash = observation?.Evaluation.CensusContentHash;
            states["file-census"] = CheckState.Indeterminate(
                "No exact immutable detached file-census observation is available.", sourceHash);
            // Lists census issues as Code:path, with <root> standing in for a null path and
            // entries joined by "; ". For example, two issues A on x.drl and B with no path give
            // "A:x.drl; B:<root>".
            string diagnostic = observation is null || observation.Evaluation.Issues.Count == 0
                ? "The detached fabrication census observation is absent or incomplete."
                : string.Join(
                    "; ",
                    observation.Evaluation.Issues.Select(
                        issue => $"{issue.Code}:{issue.RelativePath ?? "<root>"}"));
            issues.Add(Issue(DetachedFabricationDrillProgramIssueCode.FileCensusNotExact, null, diagnostic));
            return Finish(states, issues);
        }
        states["file-census"] = CheckState.Matched(
            "The evaluator consumes one exact immutable detached file-tree observation.",
            observation.Evaluation.CensusContentHash);

        Dictionary<string, DetachedFabricationFileSnapshot> payloads;
        try
        {
            // Leaves the census manifest out so it is never counted as a payload. ToDictionary
            // throws ArgumentException when two files share a RelativePath, and the catch below
            // turns that into a non-exact census.
            payloads = observation.Files
                .Where(file => !string.Equals(
                    file.RelativePath,
                    "torlavo-fabrication-file-census.v1.json",
                    StringComparison.Ordinal))
                .ToDictionary(file => file.RelativePath, StringComparer.Ordinal);
        }
        catch (ArgumentException)
        {
            states["file-census"] = CheckState.Indeterminate(
                "The immutable observation contains duplicate portable paths.",
                observation.Evaluation.CensusContentHash);
            issues.Add(Issue(
                DetachedFabricationDrillProgramIssueCode.FileCensusNotExact,
                null,
                "The immutable observation cannot be indexed as one exact path census."));
            return Finish(states, issues);
        }

        // One required path per source program file, built from the profile prefix and the file
        // suffix in the same way as the payload keys in TryProjectSource.
        var requiredPaths = program.Files.Select(file => DetachedFabricationDrillProgramV1
            .GetProgramPath(profile.FilenamePrefix, file.Suffix)).ToArray();
        // Collects every observed path ending in .drl (case-insensitive) and sorts it ordinally.
        // Comparing this with the sorted required paths means both a missing program and any extra
        // .drl file make pathSetMatches false.
        string[] actualDrillPaths = payloads.Keys
            .Where(path => path.EndsWith(
                ".drl",
                StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal).ToArray();
        bool pathSetMatches = actualDrillPaths.SequenceEqual(
            requiredPaths.Order(StringComparer.Ordinal), StringComparer.Ordinal);
        // A required file passes only if its bytes equal the regenerated canonical bytes exactly.
        // The indexer uses the same path string that keyed ProgramPayloads.
        bool payloadsMatch = requiredPaths.All(path =>
            payloads.TryGetValue(path, out DetachedFabricationFileSnapshot? actual)
            && actual.ExactBytes.AsSpan().SequenceEqual(canonicalPayloads.ProgramPayloads[path]));
        bool fileSetMatches = pathSetMatches && payloadsMatch;
        // Lists the source-derived canonical payloads as path:hash in ordinal order.
        // observedPayloadSet lists the observed .drl files the same way, and programHash covers
        // both lists.
        string observedPathSet = string.Join("|", canonicalPayloads.ProgramPayloads
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => $"{pair.Key}:{ArtifactHash.Compute(pair.Value)}"));
        string observedPayloadSet = string.Join("|", actualDrillPaths.Select(path =>
            $"{path}:{payloads[path].ContentHash}"));
        ArtifactHash programHash = Evidence(
            "program-file-set", observedPathSet, observedPayloadSet);
        states["program-file-set"] = fileSetMatches
            ? CheckState.Matched(
                "The detached Excellon path and canonical-byte set exactly matches the strict source program.",
                programHash)
            : CheckState.Mismatch(
                "The detached Excellon path or canonical-byte set does not match the strict source program.",
                programHash);
        if (!fileSetMatches)
        {
            // The message tells apart a wrong path set from correct paths that carry different
            // bytes.
            issues.Add(Issue(
                DetachedFabricationDrillProgramIssueCode.ProgramFileSetMismatch,
                null,
                pathSetMatches
                    ? "One or more required drill programs differs from exact source-derived canonical bytes."
                    : "A required drill program is absent or an unrequested drill program is present."));
        }

        // Keyed by suffix and filled only for files that are present and parse. Parsing runs even
        // when the bytes already differ, so the structural checks below can say which aspect
        // (tools, geometry, span) disagrees.
        var observedMachine =
            new Dictionary<string, ExcellonDrillProgramObservation>(StringComparer.Ordinal);
        bool allMachineReadsSucceeded = true;
        foreach (string suffix in program.Files.Select(expectedFile => expectedFile.Suffix))
        {
            string path = DetachedFabricationDrillProgramV1.GetProgramPath(
                profile.FilenamePrefix, suffix);
            // A missing program clears allMachineReadsSucceeded. That forces every check below
            // that depends on machine observations to Mismatch.
            if (!payloads.TryGetValue(path, out DetachedFabricationFileSnapshot? snapshot))
            {
                allMachineReadsSucceeded = false;
                issues.Add(Issue(
                    DetachedFabricationDrillProgramIssueCode.RequiredPayloadMissing,
                    path,
                    "A mandatory Excellon payload is absent from the immutable observation."));
                continue;
            }

            // The reader works on the observed bytes alone, independent of the canonical
            // comparison above.
            ExcellonDrillProgramReadResult read = ExcellonDrillProgramReader.Read(
                snapshot.ExactBytes.AsMemory());
            if (!read.IsValid)
            {
                allMachineReadsSucceeded = false;
                issues.Add(Issue(
                    DetachedFabricationDrillProgramIssueCode.ExcellonInvalidOrNonCanonical,
                    path,
                    read.Diagnostic ?? "The Excellon reader refused the payload."));
                continue;
            }
            // A valid read is taken to carry an observation, hence the null-forgiving operator.
            observedMachine.Add(suffix, read.Observation!);
        }

        string drillMapPath = DetachedFabricationDrillProgramV1.GetDrillMapPath(profile.FilenamePrefix);
        DrillMapPopulationObservation? observedMap = null;
        bool mapPayloadMatches = false;
        // Every observed path ending in -drill-map.svg (case-insensitive) must reduce to exactly
        // the one expected map path. A missing map or a second map both fail this.
        bool mapPathSetMatches = payloads.Keys
            .Where(path => path.EndsWith("-drill-map.svg", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal)
            .SequenceEqual([drillMapPath], StringComparer.Ordinal);
        // The map is compared byte-for-byte and also parsed. If it fails to parse, observedMap
        // stays null, so every check that depends on the map becomes Mismatch.
        if (payloads.TryGetValue(drillMapPath, out DetachedFabricationFileSnapshot? mapSnapshot))
        {
            mapPayloadMatches = mapSnapshot.ExactBytes.AsSpan().SequenceEqual(
                canonicalPayloads.DrillMapPayload);
            DrillMapPopulationReadResult mapRead = DrillMapPopulationReader.Read(
                mapSnapshot.ExactBytes.AsMemory());
            if (mapRead.IsValid)
            {
                observedMap = mapRead.Observation;
            }
            else
            {
                issues.Add(Issue(
                    DetachedFabricationDrillProgramIssueCode.DrillMapInvalidOrNonCanonical,
                    drillMapPath,
                    mapRead.Diagnostic ?? "The drill-map reader refused the payload."));
            }
        }
        else
        {
            issues.Add(Issue(
                DetachedFabricationDrillProgramIssueCode.RequiredPayloadMissing,
                drillMapPath,
                "The mandatory canonical drill-map payload is absent from the immutable observation."));
        }

        // A single hash shared by every remaining check. It binds the policy/source hash, the
        // census hash (an empty string when there is none), the expected program hashes, the
        // expected map hash, and each observed payload path and hash, non-drill files included.
        ArtifactHash evidenceHash = Evidence(
            policySourceHash.ToString(), observation.Evaluation.CensusContentHash?.ToString() ?? string.Empty,
            observedPathSet,
            $"{drillMapPath}:{ArtifactHash.Compute(canonicalPayloads.DrillMapPayload)}",
            string.Join("|", payloads.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => $"{pair.Key}:{pair.Value.ContentHash}")));
        // The tool census needs the machine and map tool tables to agree with the source. A failed
        // read or an absent map fails it even when the other side matches.
        bool allMachineMatched = allMachineReadsSucceeded && MachineToolsMatch(program, observedMachine)
            && observedMap is not null && MapToolsMatch(program, observedMap);
        SetComparison(states, issues, "tool-census", allMachineMatched, evidenceHash,
            DetachedFabricationDrillProgramIssueCode.ToolCensusMismatch,
            "Every machine and map tool number, diameter, function, and count agrees with the strict source program.");
        // Compares machine hits in the origin-shifted, Y-negated frame and map hits in both source
        // and plot coordinates.
        bool geometryMatched = allMachineReadsSucceeded && MachineGeometryMatches(program, observedMachine)
            && observedMap is not null && MapGeometryMatches(program, observedMap);
        SetComparison(states, issues, "hit-and-slot-geometry", geometryMatched, evidenceHash,
            DetachedFabricationDrillProgramIssueCode.HitOrSlotGeometryMismatch,
            "Every round hit and slot centerline agrees with the strict source program.");
        // Unlike the other comparisons, this also requires fileSetMatches and correct machine
        // tools and geometry. A byte-level difference in any program therefore fails
        // plating-process-and-layer-span as well.
        bool processAndSpanMatched = fileSetMatches && allMachineReadsSucceeded
            && MachineToolsMatch(program, observedMachine) && MachineGeometryMatches(program, observedMachine)
            && observedMap is not null && MapProcessAndSpanMatches(program, observedMap);
        SetComparison(states, issues, "plating-process-and-layer-span", processAndSpanMatched,
            evidenceHash, DetachedFabricationDrillProgramIssueCode.PlatingProcessOrLayerSpanMismatch,
            "Every file plating/process role and every via layer span agrees with the strict source program.");
        // Machine coordinates already have the origin subtracted (see ExpectedMachineHit), so
        // matching machine geometry implies the machine origin is right. The map states its origin
        // separately, and that is compared directly.
        bool coordinateOriginMatched = allMachineReadsSucceeded && MachineGeometryMatches(program, observedMachine)
            && observedMap is not null
            && observedMap.OriginXNm == program.Origin.X
            && observedMap.OriginYNm == program.Origin.Y;
        SetComparison(states, issues, "coordinate-origin", coordinateOriginMatched, evidenceHash,
            DetachedFabricationDrillProgramIssueCode.CoordinateOriginMismatch,
            "Machine and map coordinates use the exact selected source-board origin and Y transform.");
        // Compares the parsed outputs with each other, not with the source, so it is an
        // independent consistency check between the two formats.
        bool crossMatched = allMachineReadsSucceeded && observedMap is not null
            && MachineAndMapMatch(observedMachine, observedMap);
        // The map census needs exactly one map path, canonical bytes, and a full structural match
        // including source identity fields.
        bool mapMatched = mapPathSetMatches && mapPayloadMatches && observedMap is not null
            && MapFullyMatches(program, observedMap);
        SetComparison(states, issues, "drill-map-census", mapMatched, evidenceHash,
            DetachedFabricationDrillProgramIssueCode.DrillMapCensusMismatch,
            "The canonical map contains every source-bound file, tool, hit, slot, and legend fact exactly once.");
        bool machineMapMatched = allMachineReadsSucceeded && observedMap is not null && crossMatched;
        SetComparison(states, issues, "machine-map-cross-output", machineMapMatched, evidenceHash,
            DetachedFabricationDrillProgramIssueCode.MachineMapCrossOutputMismatch,
            "The independently parsed Excellon programs and SVG map describe the same emitted drill population.");
        return Finish(states, issues);
    }

    /// <summary>
    /// Gates run in order: non-empty and no BOM, a recovery-free kicad_pcb syntax tree, an exact
    /// writer round trip, an available origin, a qualified stackup, a qualified drill program, and
    /// finally regeneration of the outputs. The first gate that fails decides the result.
    /// </summary>
    private static SourceProjectionResult TryProjectSource(
        byte[] exactBytes,
        DetachedFabricationDrillProgramProfile profile)
    {
        try
        {
            // Catches an empty source or a leading byte-order mark before decoding, so
            // BOM-prefixed bytes never reach the parser.
            if (exactBytes.Length == 0 || exactBytes.AsSpan().StartsWith(Encoding.UTF8.Preamble))
            {
                return SourceProjectionResult.Indeterminate(
                    DetachedFabricationDrillProgramIssueCode.SourceBoardInvalidOrNonCanonical,
                    "The exact source PCB bytes are absent or begin with a UTF-8 byte-order mark.");
            }
            string text = s_strictUtf8.GetString(exactBytes);
            // The generic S-expression parse reports syntax recoveries. Any recovery, or a root
            // keyword other than kicad_pcb, makes the source indeterminate.
            var sourceTree = SExprParser.Parse(text, out IReadOnlyList<SExprRecovery> syntaxRecoveries);
            if (!string.Equals(
                    sourceTree.Keyword, "kicad_pcb", StringComparison.Ordinal)
                || syntaxRecoveries.Count != 0)
            {
                return SourceProjectionResult.Indeterminate(
                    DetachedFabricationDrillProgramIssueCode.SourceBoardInvalidOrNonCanonical,
                    "The exact source is not a recovery-free kicad_pcb document.");
            }

            // Parses the text, serialises it again, and requires the result to equal the exact
            // input bytes. The board must also carry no SourcePath and no recoveries. The appended
            // detail gives both lengths and where the bytes first diverge.
            var board = KicadPcbParser.Parse(text);
            byte[] canonical = s_strictUtf8.GetBytes(
                KicadPcbSerializer.Serialize(board));
            if (board.SourcePath is not null || board.SourceRecoveries.Count != 0
                || !exactBytes.AsSpan().SequenceEqual(canonical))
            {
                return SourceProjectionResult.Indeterminate(
                    DetachedFabricationDrillProgramIssueCode.SourceBoardInvalidOrNonCanonical,
                    "The exact source PCB is not a canonical path-free TorlaVo writer replay"
                    + DescribeByteMismatch(exactBytes, canonical));
            }
            // A missing aux-axis origin is a Mismatch rather than Indeterminate, because the
            // source was read correctly and simply lacks what the profile selects.
            if (profile.UseDrillPlaceFileOrigin
                && !board.Setup.AuxAxisOrigin.HasValue)
            {
                return SourceProjectionResult.Mismatch(
                    DetachedFabricationDrillProgramIssueCode.SourceOriginUnavailable,
                    "The profile selects the drill/place origin but the source PCB does not define one.");
            }
            // The stackup issue codes are listed comma-separated in the diagnostic.
            PhysicalStackupQualification stackupQualification =
                PhysicalStackupQualifier.Evaluate(board);
            if (!stackupQualification.IsQualified)
            {
                return SourceProjectionResult.Mismatch(
                    DetachedFabricationDrillProgramIssueCode.PhysicalStackupNotQualified,
                    "The source physical stackup is not qualified: " + string.Join(", ",
                        stackupQualification.Issues.Select(issue => issue.Code)) + ".");
            }
            // Strict evaluation uses the qualified stackup and the profile's origin choice, so the
            // resulting program already carries the origin that later comparisons use.
            DrillProgramQualification qualification = DrillProgramBuilder.EvaluateStrict(board,
                stackupQualification.QualifiedStackup, profile.UseDrillPlaceFileOrigin);
            if (!qualification.IsQualified)
            {
                return SourceProjectionResult.Mismatch(
                    DetachedFabricationDrillProgramIssueCode.DrillProgramNotQualified,
                    "The source drill program is not qualified: " + string.Join(", ",
                        qualification.Issues.Select(issue => issue.Code)) + ".");
            }
            // IsQualified was checked above; a qualified result is taken to carry a program.
            DrillProgram program = qualification.Program!;
            try
            {
                // One canonical Excellon payload per program file, keyed exactly as Evaluate
                // builds its required paths. A duplicate path throws ArgumentException, which the
                // inner catch reports as a Mismatch.
                var payloads = program.Files.ToDictionary(file =>
                        DetachedFabricationDrillProgramV1.GetProgramPath(profile.FilenamePrefix, file.Suffix),
                    file => s_strictUtf8.GetBytes(
                        ExcellonExporter.GenerateFile(program, file.Suffix)),
                    StringComparer.Ordinal);
                // The map export needs the board outline in addition to the program.
                BoardOutlineAnalysis outline = BoardOutlineService.AnalyzeBoardOutline(board);
                byte[] sourceMapBytes = s_strictUtf8.GetBytes(
                    DrillMapDocumentExporter.Export(program, outline));
                return SourceProjectionResult.Complete(
                    program,
                    new CanonicalPayloadProjection(payloads, sourceMapBytes));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                                               or NotSupportedException or OverflowException)
            {
                // Output-generation failures land here as Mismatch. This catch is nested inside
                // the outer try, so exceptions from generation never reach the outer Indeterminate
                // handler.
                return SourceProjectionResult.Mismatch(
                    DetachedFabricationDrillProgramIssueCode.DrillProgramNotQualified,
                    "The source cannot reproduce the frozen canonical drill outputs ("
                    + ex.GetType().Name + ").");
            }
        }
        catch (Exception ex) when (ex is DecoderFallbackException or ParseException or ArgumentException
                                       or FormatException or InvalidOperationException or OverflowException)
        {
            // Decoding and parsing failures before generation are reported as an indeterminate
            // source, with the exception type name in the diagnostic.
            return SourceProjectionResult.Indeterminate(
                DetachedFabricationDrillProgramIssueCode.SourceBoardInvalidOrNonCanonical,
                "The exact source PCB could not be parsed and replayed ("
                + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Walks the expected files in order, finds each observed file by suffix, and compares tools by
    /// position on number, diameter and hit count. The Excellon observation has no tool function,
    /// so function is not compared here. The final count check rejects any entries beyond the
    /// expected files.
    /// </summary>
    private static bool MachineToolsMatch(
        DrillProgram expected,
        Dictionary<string, ExcellonDrillProgramObservation> actual)
    {
        foreach (DrillProgramFile expectedFile in expected.Files)
        {
            if (!actual.TryGetValue(expectedFile.Suffix, out ExcellonDrillProgramObservation? file)
                || file.Tools.Count != expectedFile.Tools.Length)
            {
                return false;
            }
            for (int i = 0; i < expectedFile.Tools.Length; i++)
            {
                DrillProgramTool expectedTool = expectedFile.Tools[i];
                ExcellonDrillToolObservation observedTool = file.Tools[i];
                if (observedTool.Number != expectedTool.Number
                    || observedTool.DiameterNm != expectedTool.DiameterNm
                    || observedTool.Hits.Count != expectedTool.Hits.Length)
                {
                    return false;
                }
            }
        }
        return actual.Count == expected.Files.Length;
    }

    /// <summary>
    /// Map files are matched by position, not by suffix lookup, so the map must list files in the
    /// same order as the program. Unlike the machine check, this one also compares each tool's
    /// function.
    /// </summary>
    private static bool MapToolsMatch(DrillProgram expected, DrillMapPopulationObservation actual)
    {
        if (actual.Files.Count != expected.Files.Length)
        {
            return false;
        }
        for (int fileIndex = 0; fileIndex < expected.Files.Length; fileIndex++)
        {
            DrillProgramFile expectedFile = expected.Files[fileIndex];
            DrillMapFileObservation observedFile = actual.Files[fileIndex];
            if (observedFile.Suffix != expectedFile.Suffix
                || observedFile.Tools.Count != expectedFile.Tools.Length)
            {
                return false;
            }
            for (int toolIndex = 0; toolIndex < expectedFile.Tools.Length; toolIndex++)
            {
                DrillProgramTool expectedTool = expectedFile.Tools[toolIndex];
                DrillMapToolObservation observedTool = observedFile.Tools[toolIndex];
                if (observedTool.Number != expectedTool.Number
                    || observedTool.DiameterNm != expectedTool.DiameterNm
                    || observedTool.Function != expectedTool.Function
                    || observedTool.Hits.Count != expectedTool.Hits.Length)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Each tool's hit sequence must equal the expected machine hits, in the same order, under the
    /// default equality of ExcellonDrillHitObservation.
    /// </summary>
    private static bool MachineGeometryMatches(
        DrillProgram expected,
        Dictionary<string, ExcellonDrillProgramObservation> actual)
    {
        foreach (DrillProgramFile expectedFile in expected.Files)
        {
            if (!actual.TryGetValue(expectedFile.Suffix, out ExcellonDrillProgramObservation? file)
                || file.Tools.Count != expectedFile.Tools.Length)
            {
                return false;
            }
            for (int toolIndex = 0; toolIndex < expectedFile.Tools.Length; toolIndex++)
            {
                DrillProgramTool expectedTool = expectedFile.Tools[toolIndex];
                // Expected hits are rebuilt from source positions in the machine frame, so a wrong
                // origin shows up here as a geometry mismatch.
                var expectedHits = expectedTool.Hits.Select(
                    hit => ExpectedMachineHit(hit, expected)).ToArray();
                if (!file.Tools[toolIndex].Hits.SequenceEqual(expectedHits))
                {
                    return false;
                }
            }
        }
        return actual.Count == expected.Files.Length;
    }

    /// <summary>
    /// Positional comparison of every map hit on shape, size, source coordinates, plot coordinates
    /// and slot endpoints. Counts are checked before indexing into the observed lists.
    /// </summary>
    private static bool MapGeometryMatches(
        DrillProgram expected,
        DrillMapPopulationObservation actual)
    {
        if (actual.Files.Count != expected.Files.Length)
        {
            return false;
        }
        for (int fileIndex = 0; fileIndex < expected.Files.Length; fileIndex++)
        {
            DrillProgramFile expectedFile = expected.Files[fileIndex];
            DrillMapFileObservation observedFile = actual.Files[fileIndex];
            if (observedFile.Tools.Count != expectedFile.Tools.Length)
            {
                return false;
            }
            for (int toolIndex = 0; toolIndex < expectedFile.Tools.Length; toolIndex++)
            {
                DrillProgramTool expectedTool = expectedFile.Tools[toolIndex];
                DrillMapToolObservation observedTool = observedFile.Tools[toolIndex];
                if (observedTool.Hits.Count != expectedTool.Hits.Length)
                {
                    return false;
                }
                for (int hitIndex = 0; hitIndex < expectedTool.Hits.Length; hitIndex++)
                {
                    // Hit indices are 1-based within each tool, so the first hit of every tool is
                    // expected to carry Index 1.
                    ExpectedMapHit expectedHit = ExpectedMapHit.From(
                        expectedTool.Hits[hitIndex], expected, hitIndex + 1);
                    DrillMapHitObservation observedHit = observedTool.Hits[hitIndex];
                    if (observedHit.Index != expectedHit.Index
                        || observedHit.Shape != expectedHit.Shape
                        || observedHit.DiameterNm != expectedHit.DiameterNm
                        || observedHit.MajorDimensionNm != expectedHit.MajorDimensionNm
                        || observedHit.SourceXNm != expectedHit.SourceXNm
                        || observedHit.SourceYNm != expectedHit.SourceYNm
                        || observedHit.PlotXNm != expectedHit.PlotXNm
                        || observedHit.PlotYNm != expectedHit.PlotYNm
                        || observedHit.SlotStartXNm != expectedHit.SlotStartXNm
                        || observedHit.SlotStartYNm != expectedHit.SlotStartYNm
                        || observedHit.SlotEndXNm != expectedHit.SlotEndXNm
                        || observedHit.SlotEndYNm != expectedHit.SlotEndYNm)
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Compares the file-level plating, process and layer span, then the via type and layer span of
    /// each hit, all by position.
    /// </summary>
    private static bool MapProcessAndSpanMatches(
        DrillProgram expected,
        DrillMapPopulationObservation actual)
    {
        if (actual.Files.Count != expected.Files.Length)
        {
            return false;
        }
        for (int fileIndex = 0; fileIndex < expected.Files.Length; fileIndex++)
        {
            DrillProgramFile expectedFile = expected.Files[fileIndex];
            DrillMapFileObservation observedFile = actual.Files[fileIndex];
            if (observedFile.Suffix != expectedFile.Suffix
                || observedFile.Plating != expectedFile.Plating
                || observedFile.Process != expectedFile.Process
                || observedFile.StartLayer != expectedFile.StartLayer
                || observedFile.EndLayer != expectedFile.EndLayer
                || observedFile.Tools.Count != expectedFile.Tools.Length)
            {
                return false;
            }
            for (int toolIndex = 0; toolIndex < expectedFile.Tools.Length; toolIndex++)
            {
                DrillProgramTool expectedTool = expectedFile.Tools[toolIndex];
                DrillMapToolObservation observedTool = observedFile.Tools[toolIndex];
                if (observedTool.Hits.Count != expectedTool.Hits.Length)
                {
                    return false;
                }
                for (int hitIndex = 0; hitIndex < expectedTool.Hits.Length; hitIndex++)
                {
                    DrillProgramHit expectedHit = expectedTool.Hits[hitIndex];
                    DrillMapHitObservation observedHit = observedTool.Hits[hitIndex];
                    if (observedHit.ViaType != expectedHit.ViaType
                        || observedHit.StartLayer != expectedHit.StartLayer
                        || observedHit.EndLayer != expectedHit.EndLayer)
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Reruns the three map comparisons and the origin check. It then compares the source identity
    /// fields of each hit, with ordinal string comparison for the owner reference and pad number.
    /// </summary>
    private static bool MapFullyMatches(
        DrillProgram expected,
        DrillMapPopulationObservation actual)
    {
        if (!MapToolsMatch(expected, actual)
            || !MapGeometryMatches(expected, actual)
            || !MapProcessAndSpanMatches(expected, actual)
            || actual.OriginXNm != expected.Origin.X
            || actual.OriginYNm != expected.Origin.Y)
        {
            return false;
        }
        // No count checks are needed in these loops, because MapToolsMatch has already confirmed
        // that the file, tool and hit counts line up.
        for (int fileIndex = 0; fileIndex < expected.Files.Length; fileIndex++)
        {
            DrillProgramFile expectedFile = expected.Files[fileIndex];
            DrillMapFileObservation observedFile = actual.Files[fileIndex];
            for (int toolIndex = 0; toolIndex < expectedFile.Tools.Length; toolIndex++)
            {
                DrillProgramTool expectedTool = expectedFile.Tools[toolIndex];
                DrillMapToolObservation observedTool = observedFile.Tools[toolIndex];
                for (int hitIndex = 0; hitIndex < expectedTool.Hits.Length; hitIndex++)
                {
                    DrillProgramHit expectedHit = expectedTool.Hits[hitIndex];
                    DrillMapHitObservation observedHit = observedTool.Hits[hitIndex];
                    if (observedHit.Function != expectedHit.Function
                        || observedHit.SourceItemId != expectedHit.SourceItemId
                        || observedHit.SourceOwnerId != expectedHit.SourceOwnerId
                        || !string.Equals(
                            observedHit.SourceOwnerReference,
                            expectedHit.SourceOwnerReference,
                            StringComparison.Ordinal)
                        || !string.Equals(
                            observedHit.SourcePadNumber,
                            expectedHit.SourcePadNumber,
                            StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// The map's file order drives this walk, while machine files are looked up by suffix. Each map
    /// hit is converted to the machine representation and compared as an ordered sequence per tool.
    /// </summary>
    private static bool MachineAndMapMatch(
        Dictionary<string, ExcellonDrillProgramObservation> machine,
        DrillMapPopulationObservation map)
    {
        if (machine.Count != map.Files.Count)
        {
            return false;
        }
        foreach (DrillMapFileObservation file in map.Files)
        {
            if (!machine.TryGetValue(file.Suffix, out ExcellonDrillProgramObservation? parsed)
                || parsed.Tools.Count != file.Tools.Count)
            {
                return false;
            }
            for (int i = 0; i < file.Tools.Count; i++)
            {
                ExcellonDrillToolObservation parsedTool = parsed.Tools[i];
                DrillMapToolObservation mappedTool = file.Tools[i];
                if (parsedTool.Number != mappedTool.Number
                    || parsedTool.DiameterNm != mappedTool.DiameterNm
                    || !parsedTool.Hits.SequenceEqual(mappedTool.Hits.Select(MapMachineHit)))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Moves a source position into the machine frame by subtracting the origin and negating Y. For
    /// example, a position (5000000, 2000000) with origin (1000000, 3000000) gives centre (4000000,
    /// 1000000). With slot offset (500000, 0), a slot runs from X 3500000 to 4500000 at the same Y.
    /// The checked arithmetic throws OverflowException instead of wrapping.
    /// </summary>
    private static ExcellonDrillHitObservation ExpectedMachineHit(
        DrillProgramHit hit, DrillProgram program) => hit.Shape == PadDrillShape.Oblong
        ? new(
            ExcellonDrillHitShape.Oblong,
            checked(hit.Position.X - program.Origin.X),
            checked(-(hit.Position.Y - program.Origin.Y)),
            checked((hit.Position.X - hit.SlotOffset.X) - program.Origin.X),
            checked(-((hit.Position.Y - hit.SlotOffset.Y) - program.Origin.Y)),
            checked((hit.Position.X + hit.SlotOffset.X) - program.Origin.X),
            checked(-((hit.Position.Y + hit.SlotOffset.Y) - program.Origin.Y)))
        : new(
            ExcellonDrillHitShape.Circle,
            checked(hit.Position.X - program.Origin.X),
            checked(-(hit.Position.Y - program.Origin.Y)),
            null,
            null,
            null,
            null);

    /// <summary>
    /// Uses the map's plot coordinates, which are already in the machine frame. Any shape other
    /// than Circle becomes Oblong.
    /// </summary>
    private static ExcellonDrillHitObservation MapMachineHit(DrillMapHitObservation hit)
    {
        return new(
            hit.Shape == PadDrillShape.Circle
                ? ExcellonDrillHitShape.Circle
                : ExcellonDrillHitShape.Oblong,
            hit.PlotXNm,
            hit.PlotYNm,
            hit.SlotStartXNm,
            hit.SlotStartYNm,
            hit.SlotEndXNm,
            hit.SlotEndYNm);
    }

    /// <summary>
    /// Only the exact profile ID, version 1, the default numeric format and StrictNamedRoles are
    /// supported. Any other value in any of these fields rejects the profile.
    /// </summary>
    private static bool IsSupported(DetachedFabricationDrillProgramProfile profile)
    {
        return string.Equals(
                profile.ProfileId,
                "torlavo.ai.detached-fabrication-drill-program",
                StringComparison.Ordinal)
            && profile.ProfileVersion == 1
            && profile.NumericFormat == default(DetachedFabricationDrillNumericFormat)
            && profile.FilePolicy == DetachedFabricationDrillFilePolicy.StrictNamedRoles;
    }

    /// <summary>
    /// A mismatch reuses the matched wording with a "Mismatch: " prefix. The issue added for it
    /// carries that same diagnostic and no subject.
    /// </summary>
    private static void SetComparison(
        IDictionary<string, CheckState> states,
        List<DetachedFabricationDrillProgramIssue> issues,
        string checkId,
        bool matches,
        ArtifactHash evidenceHash,
        DetachedFabricationDrillProgramIssueCode issueCode,
        string matchedDiagnostic)
    {
        states[checkId] = matches
            ? CheckState.Matched(matchedDiagnostic, evidenceHash)
            : CheckState.Mismatch("Mismatch: " + matchedDiagnostic, evidenceHash);
        if (!matches)
        {
            issues.Add(Issue(issueCode, null, states[checkId].Diagnostic));
        }
    }

    /// <summary>
    /// Output follows the order of CheckIds, whatever order the states were written in.
    /// </summary>
    private static DetachedFabricationDrillProgramEvaluationResult Finish(
        IReadOnlyDictionary<string, CheckState> states,
        IReadOnlyList<DetachedFabricationDrillProgramIssue> issues)
    {
        return new DetachedFabricationDrillProgramEvaluationResult(
            DetachedFabricationDrillProgramV1.CheckIds.Select(
                checkId => states[checkId].ToContract(checkId)).ToArray(),
            issues);
    }

    private static DetachedFabricationDrillProgramIssue Issue(
        DetachedFabricationDrillProgramIssueCode code,
        string? subject,
        string diagnostic) => new(code, subject,
            DetachedFabricationFileCensusGuards.RequireText(diagnostic, nameof(diagnostic)));

    /// <summary>
    /// Joins the facts with newlines, adds a trailing newline, encodes as UTF-8 and hashes the
    /// result. For example, facts "a" and "b" hash the text "a\nb\n".
    /// </summary>
    private static ArtifactHash Evidence(params string[] facts) =>
        ArtifactHash.Compute(s_strictUtf8.GetBytes(string.Join("\n", facts) + "\n"));

    /// <summary>
    /// Finds the first differing byte. For example, a 10-byte source and a 12-byte replay that
    /// agree on their first 7 bytes give " (source length 10, replay length 12, first mismatch
    /// 7).". When one array is a prefix of the other, the mismatch index equals the shorter length.
    /// Equal input returns ".", so the caller's sentence always ends with a period.
    /// </summary>
    private static string DescribeByteMismatch(
        ReadOnlySpan<byte> source,
        ReadOnlySpan<byte> replay)
    {
        if (source.SequenceEqual(replay))
        {
            return ".";
        }
        int commonLength = Math.Min(source.Length, replay.Length);
        int divergence = 0;
        while (divergence < commonLength
               && source[divergence] == replay[divergence])
        {
            divergence++;
        }
        return $" (source length {source.Length}, replay length {replay.Length}, first mismatch {divergence}).";
    }

    /// <summary>
    /// Program and CanonicalPayloads are non-null only through Complete. Evaluate reads
    /// IsIndeterminate, IssueCode, Subject and Diagnostic only when Program is null.
    /// </summary>
    private sealed record SourceProjectionResult(
        DrillProgram? Program,
        CanonicalPayloadProjection? CanonicalPayloads,
        bool IsIndeterminate,
        DetachedFabricationDrillProgramIssueCode IssueCode,
        string? Subject,
        string Diagnostic)
    {
        internal static SourceProjectionResult Complete(
            DrillProgram program,
            CanonicalPayloadProjection canonicalPayloads) =>
            new(program,
                canonicalPayloads,
                false,
                DetachedFabricationDrillProgramIssueCode.ProfileUnsupported,
                null,
                "The source drill program is complete.");
        internal static SourceProjectionResult Indeterminate(
            DetachedFabricationDrillProgramIssueCode code, string diagnostic, string? subject = null) =>
            new(null, null, true, code, subject, diagnostic);
        internal static SourceProjectionResult Mismatch(
            DetachedFabricationDrillProgramIssueCode code, string diagnostic, string? subject = null) =>
            new(null, null, false, code, subject, diagnostic);
    }

    /// <summary>
    /// Program payloads keyed by detached path, plus the single canonical map payload, both as
    /// UTF-8 bytes.
    /// </summary>
    private sealed record CanonicalPayloadProjection(
        IReadOnlyDictionary<string, byte[]> ProgramPayloads,
        byte[] DrillMapPayload);

    /// <summary>
    /// Holds the working state of one check. ToContract attaches the check ID only when Finish
    /// builds the result.
    /// </summary>
    private sealed record CheckState(
        DetachedFabricationDrillProgramCheckOutcome Outcome,
        ArtifactHash? EvidenceHash,
        string Diagnostic)
    {
        internal static CheckState Matched(string diagnostic, ArtifactHash? evidenceHash = null) =>
            new(DetachedFabricationDrillProgramCheckOutcome.Matched, evidenceHash, diagnostic);
        internal static CheckState Mismatch(string diagnostic, ArtifactHash? evidenceHash = null) =>
            new(DetachedFabricationDrillProgramCheckOutcome.Mismatch, evidenceHash, diagnostic);
        internal static CheckState Indeterminate(string diagnostic, ArtifactHash? evidenceHash = null) =>
            new(DetachedFabricationDrillProgramCheckOutcome.Indeterminate, evidenceHash, diagnostic);

        internal DetachedFabricationDrillProgramCheck ToContract(string checkId) =>
            new(checkId, Outcome, EvidenceHash, Diagnostic);
    }

    /// <summary>
    /// Combines source-frame coordinates and size with the machine-frame plot centre and slot
    /// endpoints taken from ExpectedMachineHit. This is the shape a correct map hit must have.
    /// </summary>
    private sealed record ExpectedMapHit(
        int Index,
        PadDrillShape Shape,
        long DiameterNm,
        long MajorDimensionNm,
        long SourceXNm,
        long SourceYNm,
        long PlotXNm,
        long PlotYNm,
        long? SlotStartXNm,
        long? SlotStartYNm,
        long? SlotEndXNm,
        long? SlotEndYNm)
    {
        internal static ExpectedMapHit From(
            DrillProgramHit hit, DrillProgram program, int index)
        {
            ExcellonDrillHitObservation machine = ExpectedMachineHit(hit, program);
            return new(
                index,
                hit.Shape,
                hit.DiameterNm,
                hit.MajorDimensionNm,
                hit.Position.X,
                hit.Position.Y,
                machine.CenterXNm,
                machine.CenterYNm,
                machine.SlotStartXNm,
                machine.SlotStartYNm,
                machine.SlotEndXNm,
                machine.SlotEndYNm);
        }
    }
}
