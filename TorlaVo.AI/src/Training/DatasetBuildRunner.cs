using System.Text;
using TorlaVo.AI.Knowledge;

namespace TorlaVo.AI.Training;

/// <summary>
/// Runs one <b>explicit, human-approved</b> dataset build.
/// <para>
/// It does one bounded thing: read the persisted run artifacts, write three
/// deterministic files, and write one manifest. The caller must pass an
/// explicit reviewer and the output/manifest directories.
/// </para>
/// </summary>
public static class DatasetBuildRunner
{
    /// <summary>Canonical specialist SFT file name; part of the artifact contract.</summary>
    public const string SpecialistFileName = "specialist.jsonl";

    /// <summary>Canonical planner SFT file name.</summary>
    public const string PlannerFileName = "planner.jsonl";

    /// <summary>Canonical preference-pair file name.</summary>
    public const string PreferencePairsFileName = "preference-pairs.jsonl";

    /// <summary>UTF-8 without BOM, used for both the JSONL files and the manifest.</summary>
    private static readonly UTF8Encoding s_utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Builds a reviewed dataset from the supplied persisted attempt run
    /// directories and writes the canonical output files plus one manifest.
    /// </summary>
    /// <param name="runDirs">
    /// One or more frozen run directories.
    /// </param>
    /// <param name="outDir">
    /// Directory the three JSONL files are written into. Created if missing.
    /// </param>
    /// <param name="manifestsDir">
    /// Directory the dataset manifest is written into.
    /// </param>
    /// <param name="createdUtc">Pinned timestamp; the caller supplies it, never read from ambient time.</param>
    /// <param name="reviewer">
    /// Human approver recorded in every derived record's metadata and the
    /// manifest (see <see cref="DatasetManifest.Reviewer"/>). A blank value
    /// is a caller bug, not something this method tolerates or defaults.
    /// </param>
    /// <returns>
    /// The manifest, its path, whether that manifest was published, the
    /// written files, and every per-file validation error. A non-empty error
    /// list suppresses manifest output while preserving the complete
    /// file-written audit trail.
    /// </returns>
    public static DatasetBuildOutcome Run(
        IReadOnlyList<string> runDirs,
        string outDir,
        string manifestsDir,
        DateTimeOffset createdUtc,
        string reviewer)
    {
        ArgumentNullException.ThrowIfNull(runDirs);
        ArgumentNullException.ThrowIfNull(outDir);
        ArgumentNullException.ThrowIfNull(manifestsDir);
        // Reviewer is checked for whitespace as well as null, since it is stamped into every
        // approved record and the manifest.
        ArgumentException.ThrowIfNullOrWhiteSpace(reviewer);

        var runs = new List<RunArtifacts>(runDirs.Count);
        var sources = new List<ManifestSourceRun>(runDirs.Count);
        foreach (var runDir in runDirs)
        {
            // Loading comes before hashing, so a run directory that RunArtifacts.Load rejects
            // fails the whole build before any file is written.
            runs.Add(RunArtifacts.Load(runDir));

            // The manifest names the exact bytes of each run's report and call record.
            var report = File.ReadAllBytes(Path.Combine(runDir, "iteration-report.json"));
            // Both files must exist in every run directory; a missing one throws here and aborts
            // the build.
            var calls = File.ReadAllBytes(Path.Combine(runDir, "llm-calls.jsonl"));

            // The run id is taken from the artifacts just loaded, keeping each source hash paired
            // with its own run.
            sources.Add(new ManifestSourceRun(
                runs[runs.Count - 1].RunId,
                DatasetManifest.ComputeSha256(report),
                DatasetManifest.ComputeSha256(calls)));
        }

        var candidates = LoopDatasetBuilder.Build(runs);

        // ApprovalStatus = approved is set here against the caller's explicit reviewer.
        var approved = Approve(candidates, reviewer);

        // Output files are overwritten in place. Rerunning into the same directory replaces the
        // earlier files.
        Directory.CreateDirectory(outDir);
        var specialist = WriteSft(outDir, SpecialistFileName, approved.Specialist);
        var planner = WriteSft(outDir, PlannerFileName, approved.Planner);
        var pairs = WritePairs(outDir, PreferencePairsFileName, approved.PreferencePairs);

        // Validate every SFT line that was written; any error suppresses the manifest.
        var validationErrors = new List<string>();
        AppendValidationErrors(validationErrors, SpecialistFileName, specialist.ValidationErrors);
        AppendValidationErrors(validationErrors, PlannerFileName, planner.ValidationErrors);

        // The id is allocated from the UTC calendar date of the pinned timestamp, not the local
        // date. An input of 23:30 at -02:00 falls on the next UTC day. The manifests directory is
        // passed so allocation can take existing manifests there into account; it is read before
        // the directory is created below.
        var manifestId = DatasetManifest.AllocateDatasetId(
            System.DateOnly.FromDateTime(createdUtc.UtcDateTime),
            manifestsDir);

        var manifest = new DatasetManifest(
            DatasetId: manifestId,
            CreatedUtc: createdUtc.ToUniversalTime(),
            GeneratorVersion: DatasetManifest.ResolveGeneratorVersion(),
            Reviewer: reviewer,
            KnowledgeVersion: KnowledgeCatalog.KnowledgeVersion,
            KnowledgeBundleSha256: KnowledgeCatalog.BundleSha256,
            Records: approved.Specialist.Concat(approved.Planner)
                .Select(static record => new ManifestTrainingRecord(
                    ScenarioId: record.Metadata.ScenarioId,
                    ScenarioIntent: record.Metadata.ScenarioIntent,
                    ContentHash: record.Metadata.ContentHash,
                    ApprovalStatus: record.Metadata.ApprovalStatus,
                    Reviewer: record.Metadata.Reviewer,
                    KnowledgeIds: record.Metadata.KnowledgeIds,
                    SourceIds: record.Metadata.SourceIds))
                .ToList(),
            SourceRuns: sources,
            Outputs: new[] { specialist.Output, planner.Output, pairs.Output });

        var manifestPath = Path.Combine(manifestsDir, $"{manifestId}.json");
        var manifestPublished = false;
        // The JSONL files are already on disk by this point, whatever the validation result. Only
        // the manifest is withheld, so a failed build leaves outputs with no manifest naming them,
        // and the returned outcome still lists every written file.
        if (validationErrors.Count == 0)
        {
            Directory.CreateDirectory(manifestsDir);
            File.WriteAllText(
                manifestPath,
                manifest.ToJson(),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            manifestPublished = true;
        }

        return new DatasetBuildOutcome(
            manifest,
            manifestPath,
            manifestPublished,
            WrittenFiles: new[] { specialist.ResolvedPath, planner.ResolvedPath, pairs.ResolvedPath },
            validationErrors);
    }

    /// <summary>
    /// Promotes every candidate SFT record to approved against the caller's
    /// explicit reviewer; preference pairs pass through unchanged.
    /// </summary>
    private static DatasetBuild Approve(DatasetBuild candidates, string reviewer)
    {
        // Both the record and its metadata are copied with `with`, so the candidate build is left
        // untouched. Every SFT record gets the same reviewer regardless of what it held before.
        PcbaLlmRecord ApproveRecord(PcbaLlmRecord record) => record with
        {
            Metadata = record.Metadata with
            {
                ApprovalStatus = "approved",
                Reviewer = reviewer,
            },
        };

        return new DatasetBuild(
            candidates.Specialist.Select(ApproveRecord).ToList(),
            candidates.Planner.Select(ApproveRecord).ToList(),
            candidates.PreferencePairs);
    }

    private static (string ResolvedPath, ManifestOutput Output, IReadOnlyList<string> ValidationErrors) WriteSft(
        string outDir, string fileName, IReadOnlyList<PcbaLlmRecord> records)
    {
        var lines = records.Select(static r => r.ToJsonLine()).ToList();
        var (resolvedPath, bytes) = WriteJsonl(outDir, fileName, lines);

        // Provenance counts are grouped and ordered with ordinal comparison, so the manifest's
        // per-provenance map is independent of the current culture. Two records tagged "a" and one
        // tagged "b" give {a: 2, b: 1}.
        var byProvenance = records
            .GroupBy(static r => r.Metadata.Provenance, StringComparer.Ordinal)
            .OrderBy(static g => g.Key, StringComparer.Ordinal)
            .ToDictionary(static g => g.Key, static g => g.Count(), StringComparer.Ordinal);

        var output = new ManifestOutput(fileName, DatasetManifest.ComputeSha256(bytes), records.Count, byProvenance);

        // The third element carries the written JSON lines themselves, not errors;
        // AppendValidationErrors runs PcbaLlmRecord.ValidateLines over them, so every line that
        // reached disk is the one that gets checked.
        return (resolvedPath, output, lines);
    }

    private static (string ResolvedPath, ManifestOutput Output) WritePairs(
        string outDir, string fileName, IReadOnlyList<PreferencePair> pairs)
    {
        var lines = pairs.Select(static p => p.ToJsonLine()).ToList();
        var (resolvedPath, bytes) = WriteJsonl(outDir, fileName, lines);

        // Preference pairs carry no provenance breakdown and are never line-validated; only their
        // count and hash reach the manifest.
        var output = new ManifestOutput(fileName, DatasetManifest.ComputeSha256(bytes), pairs.Count, new Dictionary<string, int>(StringComparer.Ordinal));
        return (resolvedPath, output);
    }

    /// <summary>
    /// Writes <paramref name="lines"/> as a newline-terminated JSONL file (UTF-8,
    /// no BOM), one record per line. This is the one place trailing-newline
    /// discipline lives, so it cannot drift between the SFT and preference-pair
    /// writers. Returns the path and the bytes that were written.
    /// </summary>
    private static (string ResolvedPath, byte[] Bytes) WriteJsonl(string outDir, string fileName, List<string> lines)
    {
        // An empty record list yields a zero-byte file rather than a lone newline. Otherwise every
        // line, including the last, ends in "\n", so three records give three newline characters.
        var content = lines.Count == 0
            ? string.Empty
            : string.Join('\n', lines) + "\n";

        // Hashing these exact bytes, rather than re-reading the file, ties the manifest hash to
        // what this call wrote.
        var bytes = s_utf8NoBom.GetBytes(content);
        var resolvedPath = Path.Combine(outDir, fileName);
        File.WriteAllBytes(resolvedPath, bytes);
        return (resolvedPath, bytes);
    }

    private static void AppendValidationErrors(List<string> errors, string fileName, IReadOnlyList<string> lines)
    {
        foreach (var problem in PcbaLlmRecord.ValidateLines(lines))
        {
            errors.Add($"{fileName}: {problem}");
        }
    }
}
