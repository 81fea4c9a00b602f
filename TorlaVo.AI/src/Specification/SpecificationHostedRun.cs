/*
 * Runs, resumes or republishes one hosted specification job whose state lives in a folder named
 * after its activation under the job root. The public entry points differ only in the publish and
 * receipt-required flags they pass to RunAsync. ExecuteAsync generates and publishes, PrepareAsync
 * generates without publishing, and PublishAsync only republishes an existing receipt. RunAsync
 * takes an exclusive lock file and pins the admitted inputs in request.json. It then either
 * validates and returns the committed-result receipt or, when none exists, hands the captured
 * request to SpecificationLocalRun with a callback that stores the receipt through WriteOnce.
 */
using TorlaVo.AI.Configuration;
using TorlaVo.Git.Specification;
using TorlaVo.Specification;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Specification;

/// <summary>Performs or resumes one server-owned admitted hosted specification workflow.</summary>
public static class SpecificationHostedRun
{
    /// <summary>
    /// JSON members that the target type does not map make deserialization fail, so a retained
    /// receipt carrying extra fields is rejected rather than partially read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public static Task<SpecificationLocalRunResult> ExecuteAsync(
        string repository,
        string workflow,
        SpecificationHostedRunRequest request,
        AiProviderSettings settings,
        string jobRoot,
        IProgress<SpecificationRunActivity>? progress = null,
        CancellationToken token = default)
        => ExecuteAsync(repository, workflow, request, settings, jobRoot, progress, null, token);

    /// <summary>
    /// RunAsync refuses to start generation unless layoutModel is supplied exactly when the request
    /// carries a layout profile and the settings enable layout intent.
    /// </summary>
    public static Task<SpecificationLocalRunResult> ExecuteAsync(
        string repository,
        string workflow,
        SpecificationHostedRunRequest request,
        AiProviderSettings settings,
        string jobRoot,
        IProgress<SpecificationRunActivity>? progress,
        Func<string, CancellationToken, Task<string>>? layoutModel,
        CancellationToken token = default)
        => RunAsync(repository, workflow, request, settings, jobRoot, true, false, progress, token, layoutModel);

    public static Task<SpecificationLocalRunResult> PrepareAsync(
        string repository,
        string workflow,
        SpecificationHostedRunRequest request,
        AiProviderSettings settings,
        string jobRoot,
        IProgress<SpecificationRunActivity>? progress = null,
        CancellationToken token = default)
        => PrepareAsync(repository, workflow, request, settings, jobRoot, progress, null, token);

    public static Task<SpecificationLocalRunResult> PrepareAsync(
        string repository,
        string workflow,
        SpecificationHostedRunRequest request,
        AiProviderSettings settings,
        string jobRoot,
        IProgress<SpecificationRunActivity>? progress,
        Func<string, CancellationToken, Task<string>>? layoutModel,
        CancellationToken token = default)
        => RunAsync(repository, workflow, request, settings, jobRoot, false, false, progress, token, layoutModel);

    /// <summary>
    /// Default settings and no layout model are enough here because requireReceipt makes RunAsync
    /// throw before generation whenever no receipt exists.
    /// </summary>
    public static Task<SpecificationLocalRunResult> PublishAsync(
        string repository,
        string workflow,
        SpecificationHostedRunRequest request,
        string jobRoot,
        CancellationToken token = default)
        => RunAsync(repository, workflow, request, new(), jobRoot, true, true, null, token);

    private static async Task<SpecificationLocalRunResult> RunAsync(
        string repository,
        string workflow,
        SpecificationHostedRunRequest request,
        AiProviderSettings settings,
        string jobRoot,
        bool publish,
        bool requireReceipt,
        IProgress<SpecificationRunActivity>? progress,
        CancellationToken token,
        Func<string, CancellationToken, Task<string>>? layoutModel = null)
    {
        var capture = SpecificationLaunchPreparation.CaptureHostedRequest(repository, workflow, request);
        var project = Path.TrimEndingDirectorySeparator(Path.GetFullPath(repository));
        // The activation id in "N" format (32 hex digits, no hyphens) names the job folder, so
        // repeated calls for the same activation share one directory, lock and receipt.
        var root = Path.Combine(Path.GetFullPath(jobRoot), request.ActivationId.ToString("N"));
        var relation = Path.GetRelativePath(project, root);
        // Rejects a job folder equal to or nested inside the repository, where the relative path
        // is "." or a plain descending path; a sibling like ../jobs, a parent (".."), or a rooted
        // result from another drive passes.
        if (relation == "." || !Path.IsPathRooted(relation) &&
            relation != ".." && !relation.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new ArgumentException("Keep worker storage outside the hosted bare repository.");
        }
        var work = Path.Combine(root, "work");
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(root);
        // The lock stays open with no sharing until the method returns, so a second concurrent run
        // for the same activation cannot open it and race on the receipt or workspace.
        using var lease = new FileStream(
            Path.Combine(root, "run.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // These bytes bind the schema tag, full repository path, workflow and whole request, so
        // any change in them yields different bytes.
        var admission = JsonSerializer.SerializeToUtf8Bytes(new Admission(
            "torlavo.specification.hosted-run.v1", project, workflow, request), JsonOptions);
        var admittedPath = Path.Combine(root, "request.json");
        // A retry must present byte-identical inputs; comparing lengths first avoids reading a
        // file that already differs.
        if (File.Exists(admittedPath))
        {
            if (new FileInfo(admittedPath).Length != admission.Length ||
                !(await File.ReadAllBytesAsync(admittedPath, token).ConfigureAwait(false)).AsSpan().SequenceEqual(admission))
            {
                throw new InvalidOperationException(
                    "This job identity already belongs to different reviewed inputs. Its retained work was preserved.");
            }
        }
        else
        {
            // Goes through a temporary file and a non-overwriting move, so request.json is either
            // absent or complete.
            WriteOnce(admittedPath, admission);
        }
        var resultPath = Path.Combine(root, "committed-result.json");
        SpecificationLocalRunResult result;
        // A receipt means generation already finished; this branch only revalidates and optionally
        // republishes it and never regenerates.
        if (File.Exists(resultPath))
        {
            // Caps the receipt at 1 MiB (1,048,576 bytes) before it is read whole into memory.
            if (new FileInfo(resultPath).Length > 1024 * 1024)
            {
                throw new InvalidDataException("The retained job receipt is too large.");
            }
            result = JsonSerializer.Deserialize<SpecificationLocalRunResult>(
                await File.ReadAllBytesAsync(resultPath, token).ConfigureAwait(false), JsonOptions) ??
                throw new InvalidDataException("The retained job receipt is empty.");
            // Rebuilds the workspace path and branch this request yields and requires the receipt
            // to name the same ones, so a receipt cannot point at another execution.
            var expected = SpecificationExecutionWorkspace.Retained(
                project, workflow, request.Plan, request.ProjectCommit, request.ActivationId, work, result.Identity, request.ResumeFrom);
            if (result.WorkspaceDirectory != expected.DirectoryPath ||
                result.Branch != expected.BranchName ||
                result.State is not ("Complete" or "Stopped" or "Needs attention"))
            {
                throw new InvalidDataException("The retained job receipt does not match its isolated execution.");
            }
            var git = new SpecificationGitRepository(expected.DirectoryPath, workflow);
            // A Complete receipt is accepted only when the Git execution record itself reached the
            // Complete stage.
            if (result.State == "Complete" &&
                git.ReadExecution(request.Plan, result.Identity).CurrentStage != "Complete")
            {
                throw new InvalidDataException("The retained execution does not confirm the receipt's completed state.");
            }
            // A fresh run keeps its hosted request under its own activation folder, while a
            // resumed run keeps it under the original workflow id, named after the new activation.
            var requestPath = request.ResumeFrom is null
                ? $".torlavo/design-workflows/{request.ActivationId:N}/hosted-run-request.json"
                : $".torlavo/design-workflows/{request.ResumeFrom.WorkflowId}/resume-{request.ActivationId:N}.json";
            // A committed request artifact must match the captured request byte for byte; only
            // Stopped or Needs attention receipts may lack it.
            if (git.ReadExecution(request.Plan, result.Identity).Artifacts.Any(file => file.Path == requestPath))
            {
                if (!git.ReadExecutionArtifact(request.Plan, result.Identity, requestPath).Content.AsSpan().SequenceEqual(capture.HostedRequest.Span))
                {
                    throw new InvalidDataException("The committed hosted request differs from the reviewed job.");
                }
            }
            else if (result.State == "Complete")
            {
                throw new InvalidDataException("The completed result has no committed hosted request.");
            }
            if (publish)
            {
                progress?.Report(new(
                    "Publication",
                    "Publishing the already committed result; generation is not repeated",
                    SpecificationRunActivityKind.Information));
                token.ThrowIfCancellationRequested();
                // Republishes the recorded commit, which also happens when ExecuteAsync is retried
                // and finds a receipt.
                expected.Publish(result.Identity.CommitId, token);
            }
            return result;
        }
        // PublishAsync ends here when nothing was committed, before any settings or layout checks
        // run.
        if (requireReceipt)
        {
            throw new InvalidOperationException(
                "No committed result is available for publication. Generation was not started.");
        }
        // A reviewed layout profile needs both the setting and a model, and a model without a
        // profile is refused.
        if (request.LayoutProfile is not null &&
            (!settings.EnableLayoutIntent || layoutModel is null))
        {
            throw new InvalidOperationException(
                "The reviewed layout model is unavailable; generation was not started.");
        }
        if (request.LayoutProfile is null && layoutModel is not null)
        {
            throw new InvalidOperationException(
                "Review the layout model profile before using hosted AI assistance.");
        }
        // Existing work for this activation without a receipt is left in place for inspection
        // instead of being generated over.
        if (Directory.Exists(Path.Combine(work, request.ActivationId.ToString("N"))))
        {
            throw new IOException(
                "This job has retained work without a committed-result receipt. Inspect that workspace before starting a new reviewed job; generation was not restarted.");
        }
        // The callback persists the final result as the receipt that later calls for this
        // activation validate and return.
        return await SpecificationLocalRun.ExecuteCapturedAsync(
            capture, settings, work, result =>
                WriteOnce(resultPath, JsonSerializer.SerializeToUtf8Bytes(result, JsonOptions)),
            progress, publish, token, layoutModel).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes through a uniquely named temporary file flushed to disk, then moves it into place
    /// without overwriting; if the target exists the move throws and the existing file stays.
    /// </summary>
    private static void WriteOnce(string path, byte[] bytes)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: false);
        }
        finally
        {
            // Removes the temporary file whenever the move did not happen, whether the write or
            // the move failed.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Serialized into request.json; its property order and values decide the bytes compared on
    /// retry.
    /// </summary>
    private sealed record Admission(
        string Schema,
        string Repository,
        string Workflow,
        SpecificationHostedRunRequest Request);
}
