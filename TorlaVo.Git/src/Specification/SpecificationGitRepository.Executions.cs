/*
 * Reads specification executions recorded as files inside exact Git commits and checks them, and
 * keeps operation receipts as commits under per-operation references. Public readers open the
 * repository, resolve a full lowercase commit ID and load the run plan. They then check each
 * workflow's sealed input JSON and design-spec JSON against that plan before building a view of
 * its stages and artifacts. Artifact reads and evaluations rebuild that view first, so bytes are
 * returned only for a path the exact commit declares available, with a matching blob ID and size.
 * Size caps bound every blob read, and receipts are single-parent commits holding one
 * operation.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using LibGit2Sharp;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

/// <summary>Stores specification input and deterministic receipts as ordinary reachable commits.</summary>
public sealed partial class SpecificationGitRepository
{
    /// <summary>
    /// Runs git for-each-ref from the bare repository path or the working directory and returns
    /// full reference names, one per output line, with empty lines and trailing carriage returns
    /// removed.
    /// </summary>
    private static string[] ReferenceNames(Repository repository, IReadOnlyList<string> prefixes)
    {
        string root = repository.Info.IsBare ? repository.Info.Path : repository.Info.WorkingDirectory;
        // The count is one above the 4096 limit, so an oversized inventory shows up as a 4097th
        // name instead of being silently cut off.
        List<string> arguments = ["for-each-ref", "--count=4097", "--format=%(refname)"];
        arguments.AddRange(prefixes);
        byte[] output = SpecificationGitTransferCommand.Run(root, [.. arguments], ReadOnlyMemory<byte>.Empty, 2097152, default);
        string[] names = Encoding.UTF8.GetString(output).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')).ToArray();
        // With the 4097 cap, exactly 4096 references pass; a 4097th name proves at least one more
        // exists.
        if (names.Length > 4096) throw new InvalidDataException("The workflow exceeds the supported reference inventory limit.");
        return names;
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so each operation gets its own reference
    /// under this workflow's namespace.
    /// </summary>
    private string OperationRef(Guid operationId) => $"refs/torlavo/spec-operations/{_workflowId}/{operationId:N}";

    private static string BaselinePath(Guid id) => $"baselines/{id:N}.json";

    /// <summary>
    /// The configured actor is used only when both name and email are set; otherwise the repository
    /// configuration is tried, then a fixed local identity, each stamped with the current UTC time.
    /// </summary>
    private Signature Signature(Repository repository)
    {
        if (_actorName is not null && _actorEmail is not null) return new Signature(_actorName, _actorEmail, DateTimeOffset.UtcNow);
        return repository.Config.BuildSignature(DateTimeOffset.UtcNow) ?? new Signature("TorlaVo local user", "local-user@torlavo.local", DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The format check runs before the lookup, so only full 40-character lowercase IDs ever reach
    /// it.
    /// </summary>
    private static Commit RequireCommit(Repository repository, string id)
    {
        ValidateOid(id);
        return repository.Lookup<Commit>(id) ?? throw new KeyNotFoundException("Exact specification commit is missing.");
    }

    /// <summary>
    /// Serializes the receipt canonically as operation.json in a fresh tree and commits it with the
    /// retained result as its only parent, which keeps that result reachable; no reference is moved
    /// here.
    /// </summary>
    private Commit CreateReceipt(Repository repository, OperationReceipt receipt, Commit retained)
    {
        using MemoryStream content = new(CanonicalDesignJson.SerializeToUtf8Bytes(receipt), false);
        TreeDefinition tree = new();
        tree.Add("operation.json", repository.ObjectDatabase.CreateBlob(content), Mode.NonExecutableFile);
        Signature signature = Signature(repository);
        return repository.ObjectDatabase.CreateCommit(signature, signature, "Specification operation receipt", repository.ObjectDatabase.CreateTree(tree), [retained], false);
    }

    /// <summary>
    /// Returns null when the operation reference has no direct target; otherwise the receipt must
    /// match the schema, the request hash and its single retained parent, or it throws.
    /// </summary>
    private static OperationReceipt? ReadReceipt(Repository repository, string operationRef, ArtifactHash requestHash)
    {
        string? target = DirectTarget(repository, operationRef);
        if (target is null) return null;
        Commit commit = RequireCommit(repository, target);
        OperationReceipt receipt = CanonicalDesignJson.Deserialize<OperationReceipt>(
            (commit.Tree["operation.json"]?.Target as Blob ?? throw new InvalidDataException("Operation receipt is missing.")).GetContentText());
        if (receipt.SchemaId != "torlavo.specification.operation-receipt" || receipt.SchemaVersion != "v1")
        {
            throw new InvalidDataException("Unsupported specification operation receipt.");
        }
        // Reusing an operation ID for a different request raises InvalidOperationException, which
        // is kept separate from the InvalidDataException used for damaged records.
        if (receipt.RequestHash != requestHash)
        {
            throw new InvalidOperationException("This operation ID was already used for different specification content or options.");
        }
        // The checkpoint commit takes precedence over the baseline metadata commit. Whichever
        // applies must be the receipt commit's one parent, as CreateReceipt writes it.
        string? retained = receipt.Checkpoint?.CommitId ?? receipt.Baseline?.MetadataCommit;
        if (commit.Parents.Count() != 1 || commit.Parents.Single().Sha != retained)
        {
            throw new InvalidDataException("Operation receipt does not retain its exact result commit.");
        }
        return receipt;
    }

    private static void ValidateOperation(Guid operationId)
    {
        if (operationId == Guid.Empty) throw new ArgumentException("Operation ID cannot be empty.", nameof(operationId));
    }

    private static void ValidateOid(string oid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(oid);
        // Requires exactly 40 lowercase hex characters; an uppercase ID or a 64-character ID is
        // rejected.
        if (oid.Length != 40 || !oid.All(character => char.IsAsciiHexDigit(character) && !char.IsUpper(character)))
        {
            throw new ArgumentException("Use an exact lowercase 40-character Git object ID.", nameof(oid));
        }
    }

    private static void ValidateSegment(string segment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(segment);
        // Only a–z, 0–9, underscore and hyphen are allowed, so a segment cannot contain '/' or '.'
        // and cannot add path levels when joined under ExecutionRoot.
        if (segment.Length > 80 || !segment.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-'))
        {
            throw new ArgumentException("Use 1–80 lowercase ASCII letters, digits, hyphens or underscores.", nameof(segment));
        }
    }

    /// <summary>Lists checkout-safe branch tips without exposing reserved TorlaVo operational references.</summary>
    public IReadOnlyList<SpecificationExecutionBranch> ExecutionBranches()
    {
        using Repository repository = OpenRepository();
        // Branches without a tip and names starting with "spec-" are dropped. The first 200 in
        // enumeration order are kept before sorting, and the current head is then placed first,
        // followed by the others in ordinal name order.
        return repository.Branches.Where(branch => branch.Tip is not null && !branch.FriendlyName.StartsWith("spec-", StringComparison.Ordinal))
            .Take(200).ToArray().OrderByDescending(branch => branch.IsCurrentRepositoryHead).ThenBy(branch => branch.FriendlyName, StringComparer.Ordinal)
            .Select(branch => new SpecificationExecutionBranch(branch.FriendlyName, branch.Tip!.Sha)).ToArray();
    }

    /// <summary>Discovers canonical executions for this plan at an exact commit and order by workflow ID.</summary>
    public IReadOnlyList<SpecificationExecutionView> Executions(SpecificationRunPlanIdentity planIdentity, string commitId)
    {
        using Repository repository = OpenRepository();
        SpecificationRunPlanView plan = ReadRunPlan(repository, planIdentity);
        Commit commit = RequireCommit(repository, commitId);
        // A commit without the execution root directory yields an empty list rather than an error;
        // the trailing slash is trimmed because tree lookups take a bare directory name.
        if (commit.Tree[ExecutionRoot.TrimEnd('/')] is not TreeEntry root || root.Target is not Tree trees) return [];
        // Taking 501 entries is enough to detect an oversized root without enumerating all of it.
        TreeEntry[] exactRoot = trees.Take(501).ToArray();
        if (exactRoot.Length > 500) throw new InvalidDataException("Too many workflow records in this commit.");
        List<SpecificationExecutionView> runs = [];
        long discoveryBytes = 0;
        // Only subdirectory names are treated as workflow IDs; ReadExecutionInput checks each one
        // with ValidateSegment before building paths.
        foreach (string id in exactRoot.Where(entry => entry.TargetType == TreeEntryTargetType.Tree).Select(entry => entry.Name))
        {
            string inputPath = ExecutionRoot + id + "/specification-run-input.json";
            if (commit.Tree[inputPath] is null) continue;
            // Blob sizes are added before anything is parsed: inputs may be up to 16 MiB and
            // design specs up to 4 MiB, with a 32 MiB total. For example, three 12 MiB inputs
            // reach 36 MiB and throw on the third.
            discoveryBytes += RequireExecutionBlob(commit, inputPath, 16777216).Size;
            if (discoveryBytes > 33554432L) throw new InvalidDataException("Execution discovery exceeds its read budget.");
            SpecificationRunInput input = ReadExecutionInput(commit, id);
            // Records belonging to another plan or specification workflow are skipped silently,
            // and their design specs are neither counted nor read.
            if (input.Origin?.Identity != plan.Identity || input.SpecificationWorkflowId != _workflowId) continue;
            discoveryBytes += RequireExecutionBlob(commit, ExecutionRoot + id + "/design-spec.json", 4194304).Size;
            if (discoveryBytes > 33554432L) throw new InvalidDataException("Execution discovery exceeds its read budget.");
            runs.Add(ReadExecution(commit, plan, id, input));
        }
        // Ordinal ordering by workflow ID makes the result independent of tree enumeration order.
        return [.. runs.OrderBy(run => run.Identity.WorkflowId, StringComparer.Ordinal)];
    }

    /// <summary>Reads one workflow at its exact canonical commit, not its branch's latest content.</summary>
    public SpecificationExecutionView ReadExecution(SpecificationRunPlanIdentity planIdentity, SpecificationExecutionIdentity identity)
    {
        // The workflow ID is checked before the repository is opened, so malformed identities fail
        // early.
        ValidateSegment(identity.WorkflowId);
        using Repository repository = OpenRepository();
        Commit commit = RequireCommit(repository, identity.CommitId);
        return ReadExecution(commit, ReadRunPlan(repository, planIdentity), identity.WorkflowId, ReadExecutionInput(commit, identity.WorkflowId));
    }

    /// <summary>Reads an available declared artifact from the exact execution commit without widening any filesystem boundary.</summary>
    public SpecificationExecutionArtifactBytes ReadExecutionArtifact(
        SpecificationRunPlanIdentity planIdentity,
        SpecificationExecutionIdentity identity,
        string path)
    {
        // Rebuilding the full view means the path must match a declared, available artifact
        // exactly as the view records it.
        SpecificationExecutionView view = ReadExecution(planIdentity, identity);
        SpecificationExecutionArtifact artifact = view.Artifacts.FirstOrDefault(item => item.Path == path && item.IsAvailable)
            ?? throw new ArgumentException("Choose an available artifact declared by this exact execution.", nameof(path));
        using Repository repository = OpenRepository();
        // The blob is read again from the commit under the same download limit and must match the
        // blob ID and size recorded in the view.
        Blob blob = RequireExecutionBlob(RequireCommit(repository, identity.CommitId), path, ExecutionArtifactLimit);
        byte[] bytes = BlobBytes(blob);
        if (blob.Id.Sha != artifact.BlobId || bytes.Length != artifact.Size) throw new InvalidDataException("The artifact identity changed.");
        return new SpecificationExecutionArtifactBytes(identity, path, blob.Id.Sha, ArtifactHash.Compute(bytes), bytes);
    }

    /// <summary>Evaluates one exact declared execution artifact against its retained project baseline.</summary>
    public SpecificationArtifactEvaluation EvaluateExecutionArtifact(
        SpecificationRunPlanIdentity planIdentity,
        SpecificationExecutionIdentity identity,
        string path,
        CancellationToken token = default)
    {
        SpecificationExecutionView execution = ReadExecution(planIdentity, identity);
        SpecificationExecutionArtifactBytes artifact = ReadExecutionArtifact(planIdentity, identity, path);
        using Repository repository = OpenRepository();
        return SpecificationArtifactEvaluator.Evaluate(ReadRunPlan(repository, planIdentity), execution, artifact, token);
    }

    /// <summary>Compares one exact execution artifact with one supplied reference, not the execution's retained source.</summary>
    public SpecificationArtifactEvaluation EvaluateExecutionArtifactAgainst(
        SpecificationRunPlanIdentity planIdentity,
        SpecificationExecutionIdentity identity,
        string path,
        SpecificationBaselineIdentity reference,
        CancellationToken token = default)
    {
        SpecificationExecutionView execution = ReadExecution(planIdentity, identity);
        SpecificationExecutionArtifactBytes artifact = ReadExecutionArtifact(planIdentity, identity, path);
        using Repository repository = OpenRepository();
        // Passes requireCurrentTag: true to ReadBaseline when loading the supplied reference,
        // unlike the retained-baseline path in EvaluateExecutionArtifact.
        return SpecificationArtifactEvaluator.EvaluateAgainst(
            ReadRunPlan(repository, planIdentity),
            execution,
            artifact,
            ReadBaseline(repository, reference, requireCurrentTag: true),
            token);
    }

    private static SpecificationRunInput ReadExecutionInput(Commit commit, string workflowId)
    {
        ValidateSegment(workflowId);
        // The UTF-8 text is parsed by SpecificationRunInput.Read; the 16 MiB cap matches the one
        // used during discovery.
        return SpecificationRunInput.Read(RequireExecutionBlob(commit, ExecutionRoot + workflowId + "/specification-run-input.json", 16777216).GetContentText(Encoding.UTF8));
    }

    private SpecificationExecutionView ReadExecution(Commit commit, SpecificationRunPlanView plan, string workflowId, SpecificationRunInput input)
    {
        string prefix = ExecutionRoot + workflowId + "/";
        // The raw input bytes are hashed here, and the design spec must record this same hash as
        // SpecificationRunInputHash.
        byte[] inputBytes = BlobBytes(RequireExecutionBlob(commit, prefix + "specification-run-input.json", 16777216));
        ArtifactHash inputHash = ArtifactHash.Compute(inputBytes);
        using JsonDocument document = JsonDocument.Parse(BlobBytes(RequireExecutionBlob(commit, prefix + "design-spec.json", 4194304)),
            new JsonDocumentOptions { AllowDuplicateProperties = false });
        // The parse above rejects duplicate property names, so a field cannot hold two conflicting
        // values.
        JsonElement root = document.RootElement;
        input.ValidateRunnerAssets();
        // The sealed input must match the plan's identity, content hash, baseline, revision and
        // source record hash. The design spec must be schema 1, name the same workflow, carry the
        // input hash and reproduce the engine hash.
        if (input.RunId == Guid.Empty || input.GitObjectFormat != "sha1" || input.DesignWorkflowId != workflowId || input.SpecificationWorkflowId != _workflowId ||
            input.Origin?.Identity != plan.Identity || input.Origin?.ContentHash != CanonicalDesignJson.ComputeHash(plan.Plan) || input.Baseline != plan.Baseline.Identity ||
            input.DesignRevisionHash != plan.Baseline.Snapshot.RevisionHash || input.BaselineRecordHash != plan.Plan.SourceRecordHash ||
            root.GetProperty("SchemaVersion").GetInt32() != 1 || Text(root, "WorkflowId") != workflowId || Text(root, "SpecificationRunInputHash") != inputHash.ToString() ||
            RecordedEngineHash(root) != input.EngineInputHash)
        {
            throw new InvalidDataException("The recorded execution disagrees with its exact plan or sealed source input.");
        }
        // The baseline snapshot's exported files are hashed and sorted by ordinal path, and the
        // input's SourceFiles must equal this list element by element, in the same order.
        SpecificationBaselineDependency[] sourceClosure = plan.Baseline.Snapshot.ExportFiles()
            .Select(file => new SpecificationBaselineDependency(file.Key, ArtifactHash.Compute(file.Value)))
            .OrderBy(file => file.Path, StringComparer.Ordinal).ToArray();
        if (input.SourceFiles is null || !sourceClosure.SequenceEqual(input.SourceFiles))
        {
            throw new InvalidDataException("The execution's retained source closure changed.");
        }
        // Every runner asset is re-hashed from the commit under the workflow directory, with a 1
        // MiB limit per asset.
        foreach (SpecificationBaselineDependency asset in input.RunnerAssets ?? [])
        {
            if (ArtifactHash.Compute(BlobBytes(RequireExecutionBlob(commit, prefix + asset.Path, 1048576))) != asset.ContentHash)
            {
                throw new InvalidDataException("A retained generator asset changed: " + asset.Path);
            }
        }
        string current = Text(root, "CurrentStage");
        if (current != "Complete" && !SpecificationExecutionView.StageIds.Contains(current))
        {
            throw new InvalidDataException("Unknown recorded workflow stage.");
        }
        // Normalizes the recorded project path; for example, "C:\proj\out\" becomes "C:/proj/out".
        // Each artifact path is resolved against this value.
        string workspace = Text(root, "ProjectPath").Replace('\\', '/').TrimEnd('/');
        JsonElement statuses = root.GetProperty("StageStatuses");
        JsonElement artifacts = root.GetProperty("Artifacts");
        JsonElement modes = root.GetProperty("StageGenerationModes");
        // This is the index of the last in-scope entry in StageIds: "schematic" keeps indices 0–4,
        // "board" keeps 0–6, and any other value keeps 0–7.
        int destination = plan.Plan.RequestedThrough switch
        {
            "schematic" => 4,
            "board" => 6,
            _ => 7
        };
        // Only StageStatuses may carry an extra "Complete" key, and its status must be known;
        // Artifacts and StageGenerationModes accept stage IDs only.
        if (statuses.EnumerateObject().Any(property => property.Name != "Complete" && !SpecificationExecutionView.StageIds.Contains(property.Name)) ||
            new[] { artifacts, modes }.Any(map => map.EnumerateObject().Any(property => !SpecificationExecutionView.StageIds.Contains(property.Name))) ||
            (statuses.TryGetProperty("Complete", out JsonElement complete) && !KnownStatus(complete.GetString())))
        {
            throw new InvalidDataException("Unknown stage in the recorded execution.");
        }
        // For "schematic", Take(5) means an unfinished run must be positioned at one of the first
        // five stages.
        if (current != "Complete" && !SpecificationExecutionView.StageIds.Take(destination + 1).Contains(current))
        {
            throw new InvalidDataException("Recorded progress exceeds the saved plan's requested destination.");
        }
        List<SpecificationExecutionStage> stages = [];
        int declaredArtifacts = 0;
        foreach (string stageId in SpecificationExecutionView.StageIds)
        {
            // A missing status means NotStarted. A JSON null becomes "", which then fails the
            // status check.
            string status = statuses.TryGetProperty(stageId, out JsonElement s) ? s.GetString() ?? "" : "NotStarted";
            if (!KnownStatus(status)) throw new InvalidDataException("Unknown recorded stage status.");
            List<SpecificationExecutionArtifact> stageArtifacts = [];
            if (artifacts.TryGetProperty(stageId, out JsonElement list))
            {
                foreach (JsonElement item in list.EnumerateArray())
                {
                    // The counter spans all stages, so the 129th declared artifact anywhere
                    // throws.
                    if (++declaredArtifacts > 128) throw new InvalidDataException("Too many declared execution artifacts.");
                    // A null relative path means the artifact lies outside the workspace; it is
                    // listed with a placeholder path and no blob.
                    string? rel = ArtifactPath(item.GetString() ?? throw new InvalidDataException("An execution artifact path is missing."), workspace);
                    TreeEntry? entry = rel is null ? null : commit.Tree[rel];
                    // Only regular non-executable files count as blobs, so executable files, links
                    // and directories are reported as an unsupported file type.
                    Blob? blob = entry is not null && entry.Mode == Mode.NonExecutableFile ? entry.Target as Blob : null;
                    // Availability is decided in this order: outside project, missing, unsupported
                    // type, over the download limit, then available.
                    string availability = rel is null ? "Outside project" : entry is null ? "Missing at this commit" : blob is null ? "Unsupported file type" : blob.Size > ExecutionArtifactLimit ? "Exceeds download limit" : "Available";
                    stageArtifacts.Add(new SpecificationExecutionArtifact(stageId, rel ?? "External artifact omitted", availability, blob?.Id.Sha, blob?.Size ?? 0));
                }
            }
            // The production export stage gets additional entries from ReadProductionFiles, which
            // receives the input hash and the artifacts already declared for that stage.
            if (stageId == "ProductionExport") stageArtifacts.AddRange(ReadProductionFiles(commit, workflowId, inputHash, stageArtifacts));
            string mode = modes.TryGetProperty(stageId, out JsonElement m) ? m.GetString() ?? "" : "";
            // stages.Count is the index of the current stage, so every stage beyond the
            // destination must be NotStarted, with no artifacts and no generation mode.
            if (stages.Count > destination && (status != "NotStarted" || stageArtifacts.Count != 0 || mode.Length != 0))
                throw new InvalidDataException("A recorded stage exceeds the saved plan's requested destination.");
            stages.Add(new SpecificationExecutionStage(stageId, SpecificationExecutionView.StageTitle(stageId), status, mode,
                stages.Count <= destination, stageArtifacts));
        }
        // Keeps at most 100 findings, using each Description or else the finding's raw JSON text,
        // and cuts each note to 2000 characters.
        string[] notes = root.TryGetProperty("Findings", out JsonElement findings)
            ? findings.EnumerateArray().Take(100).Select(note => note.TryGetProperty("Description", out JsonElement d) ? d.GetString() ?? "" : note.ToString()).Select(note => note.Length > 2000 ? note[..2000] : note).ToArray() : [];
        // The execution time is the commit's committer timestamp in Unix seconds, not a value from
        // the JSON.
        return new SpecificationExecutionView(new SpecificationExecutionIdentity(commit.Sha, workflowId), plan.Identity, inputHash,
            commit.Committer.When.ToUnixTimeSeconds(), current, stages, notes, RecordedConfigurationHash(root));
    }

    /// <summary>
    /// A missing property throws from GetProperty, while a JSON null becomes an
    /// InvalidDataException naming the field.
    /// </summary>
    private static string Text(JsonElement element, string name) => element.GetProperty(name).GetString() ?? throw new InvalidDataException("Missing execution field: " + name + ".");
    private static bool KnownStatus(string? status) => status is "NotStarted" or "InProgress" or "PendingApproval" or "Approved" or "Verified" or "Failed" or "Invalidated";

    /// <summary>The PCB engine's sealed input: family, specification, decisions and open questions, never project identity or prose-only fields.</summary>
    private static ArtifactHash RecordedEngineHash(JsonElement root)
    {
        using MemoryStream buffer = new();
        // The writer is disposed before ToArray so its buffered output is flushed; reading the
        // buffer earlier could hash incomplete JSON.
        using (Utf8JsonWriter writer = new(buffer))
        {
            writer.WriteStartObject();
            // The four properties are written in this fixed order, so the hash depends on that
            // order and on each value's JSON as written; a missing property throws.
            foreach (string name in new[] { "BoardFamily", "Spec", "Decisions", "OpenQuestions" })
            {
                writer.WritePropertyName(name);
                root.GetProperty(name).WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        return ArtifactHash.Compute(buffer.ToArray());
    }

    /// <summary>The specification controls for this workflow, independent of requested completion depth.</summary>
    private static ArtifactHash RecordedConfigurationHash(JsonElement root)
    {
        using MemoryStream buffer = new();
        using (Utf8JsonWriter writer = new(buffer))
        {
            // Only the Spec property is hashed, so changing the requested destination or other
            // fields leaves this hash unchanged.
            root.GetProperty("Spec").WriteTo(writer);
        }
        return ArtifactHash.Compute(buffer.ToArray());
    }
}
