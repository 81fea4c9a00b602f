/*
 * Runs one time-boxed slice of circuit research for a request and saves a checkpoint at each
 * boundary reported by the exploration. The inputs are first checked against the frozen plan, the
 * retained checkpoint and the previous record, and a retained checkpoint that is already complete
 * is returned at once. A new request saves an opening checkpoint, then reopens the exploration
 * against the library. A resumed one rebuilds it from the recorded checkpoint. Each save goes
 * through the caller's save delegate, and the latest saved view is returned. Expiry of the slice
 * ends the run quietly at the last checkpoint, while caller cancellation propagates.
 */
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Library;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>Runs one continuable specification-research slice and commits each completed boundary.</summary>
public static class SpecificationResearchRunner
{
    /// <summary>
    /// Upper bound on the slice argument, which must also be positive.
    /// </summary>
    public static readonly TimeSpan MaximumSlice = TimeSpan.FromSeconds(165);

    /// <summary>Opens the approved snapshot once, then makes one complete checkpoint visible at each read, measurement and reply.</summary>
    public static async Task<SpecificationResearchCheckpointView> RunAsync(
        SpecificationResearchRequest request, SpecificationRunPlanView plan, SpecificationCircuitRecord? previous,
        SpecificationResearchCheckpointView? retained, ISpecificationIntakeModel model,
        Func<CancellationToken, Task<LibraryService>> openLibrary,
        Func<SpecificationResearchCheckpoint, string?, CancellationToken, Task<SpecificationResearchCheckpointView>> save,
        IProgress<string>? activity, IProgress<SpecificationCircuitProgress>? findings, IProgress<SpecificationResearchCheckpointIdentity>? checkpoints,
        TimeSpan slice, CancellationToken token = default)
    {
        request.Validate();
        retained?.Checkpoint.Validate();
        if (slice <= TimeSpan.Zero || slice > MaximumSlice) throw new ArgumentOutOfRangeException(nameof(slice));
        if (request.Plan != plan.Identity) throw new InvalidOperationException("The investigation belongs to another frozen plan.");
        if (retained != null && (retained.Checkpoint.Request.ContentHash != request.ContentHash || retained.Identity.Id != request.Id))
            throw new InvalidOperationException("The investigation identity already belongs to another request.");
        // Only a fresh start compares against the previous record's exported hash. A resumed run
        // has already been tied to its request by the content hash check above.
        if (retained == null && request.PreviousHash != (previous == null ? null : ArtifactHash.Compute(previous.Export()).ToString()))
            throw new InvalidOperationException("The previous investigation differs from the original request.");
        token.ThrowIfCancellationRequested();
        if (retained?.Checkpoint.IsComplete == true) return retained;

        SpecificationResearchCheckpointView? latest = null;
        // The linked source is cancelled by the caller's token or by the slice timer. The catch
        // below uses this to tell the two apart.
        var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            budget.CancelAfter(slice);
            latest = retained;
            if (latest == null)
            {
                // Without a previous record, the run starts from an empty record in the given
                // schema, carrying the request history. It is saved before the library opens, so a
                // slice that expires during opening still leaves a checkpoint.
                var zero = previous ?? new("torlavo.specification.circuit-exploration.v13", plan.Identity, "Opening the research sources. The current response is unfinished.", [], default, null, [], [], request.History, null);
                await Persist(zero, [], 0, false, false).ConfigureAwait(false);
            }
            try
            {
                var library = await openLibrary(budget.Token).ConfigureAwait(false);
                // A fresh run reopens the record against the library. A resumed run only rebuilds
                // the exploration from what the checkpoint recorded.
                var exploration = retained == null
                    ? await SpecificationCircuitRestore.ReopenAsync(latest!.Checkpoint.Record, plan, library, budget.Token).ConfigureAwait(false)
                    : SpecificationCircuitRestore.ReadRecorded(latest!.Checkpoint.Record, plan);
                var result = await SpecificationCircuitAssistant.ExploreResumableAsync(model, plan, library, request.Message, request.History, exploration, activity, findings, latest.Checkpoint,
                    (boundary, _) => Persist(boundary.Record, boundary.PendingReads, boundary.ResponsesUsed, boundary.FocusedFunctionUpdate, false), budget.Token).ConfigureAwait(false);
                // Caller cancellation that lands right after exploration finishes still throws,
                // before the final save.
                token.ThrowIfCancellationRequested();
                var messages = request.History.Concat([new("user", request.Message), new("assistant", result.Message + (result.Questions.Count == 0 ? "" : "\n\n" + string.Join("\n", result.Questions)))]).ToArray();
                // The responses count is taken from the most recent boundary save, because the
                // result does not supply its own.
                await Persist(SpecificationCircuitRecord.Read(result.ExportEvidence(messages)), [], latest!.Checkpoint.ResponsesUsed, false, true).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested && budget.IsCancellationRequested)
            {
                activity?.Report("Research checkpoint saved. Continue from these findings; the current response is unfinished.");
            }
            // Persist reassigns latest through the closure, so this returns the most recent saved
            // checkpoint.
            return latest!;
        }
        finally { budget.Dispose(); }

        async Task Persist(SpecificationCircuitRecord record, IReadOnlyList<SpecificationCircuitLookup> pending, int responses, bool focused, bool complete)
        {
            if (latest != null)
            {
                var current = latest.Checkpoint;
                // A boundary identical to the latest checkpoint is not saved again, so repeated
                // boundaries do not raise the sequence.
                if (current.IsComplete == complete && current.ResponsesUsed == responses && current.FocusedFunctionUpdate == focused &&
                    current.PendingReads.SequenceEqual(pending) && current.Record.Export().AsSpan().SequenceEqual(record.Export())) return;
            }
            // Sequence numbers start at 1 and increase by one per actual save.
            var checkpoint = new SpecificationResearchCheckpoint("torlavo.specification.research-checkpoint.v1", request, (latest?.Checkpoint.Sequence ?? 0) + 1,
                complete ? "Complete" : "Working", record, pending, responses, focused);
            // Saves get their own ten-second timeout instead of the slice token, so slice expiry
            // does not cut off a write in progress.
            using var write = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The previous commit id is passed along, and it is null for the first save.
            latest = await save(checkpoint, latest?.Identity.CommitId, write.Token).ConfigureAwait(false);
            checkpoints?.Report(latest.Identity);
        }
    }
}
