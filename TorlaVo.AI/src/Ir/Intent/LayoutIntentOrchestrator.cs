using TorlaVo.AI.Acceptance.Review;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.IR.Schematic;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Library;
using Serilog;

namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// The maker-checker orchestrator wired into the compile chain at the layout-render seam: cache-hit -&gt;
/// author/check loop -&gt; degraded floor, where the C0 floor is the degraded-baseline compile with no
/// plan applied (Decision 16: the pre-codification byte-identity path).
/// </summary>
public static class LayoutIntentOrchestrator
{
    /// <summary>
    /// The refine-round cap (Decision 17): the initial authoring round plus at most this many refine
    /// rounds.
    /// </summary>
    public const int MaxRefineRounds = 2;

    /// <summary>
    /// The downstream-failure restore round cap (Decision A-1, specialist R3): at most one extra
    /// check-guarded author call per run, fired only when the accepted plan silently drops an
    /// intent-declared column or cluster that the prior round's rejection never named for correction.
    /// The general refine bound stays <see cref="MaxRefineRounds"/>; this restore round is a
    /// distinct, separately bounded failure mode (a downstream symptom, not a rejection finding).
    /// </summary>
    public const int MaxRestoreRounds = 1;

    /// <summary>
    /// The marker prefix on the attempt entries recorded by the restore round.
    /// </summary>
    internal const string RestoreAttemptPrefix = "[restore]";

    /// <summary>
    /// The marker prefix on the <see cref="IntentCompileOutcome"/> warning the restore round appends
    /// (Decision A-1): a merged, degraded-but-valid result names what a prior authored round silently
    /// dropped and the restore call could not bring back, rather than presenting as a fully-preserved
    /// accepted plan.
    /// </summary>
    public const string IntentDegradedPrefix = "INTENT-DEGRADED:";

    private static readonly ILogger s_log = Log.Logger.ForContext(typeof(LayoutIntentOrchestrator));

    /// <summary>
    /// Orchestrates one layout-intent compile: cache-hit -&gt; author/check loop -&gt; degraded floor,
    /// where the C0 floor is the degraded-baseline compile with no plan applied (Decision 16: the
    /// pre-codification byte-identity path).
    /// </summary>
    public static async Task<IntentOrchestrationResult> CompileAsync(
        string projectDir,
        string projectName,
        BoardDesign design,
        DesignSpec spec,
        ILayoutIntentAuthor author,
        ILlmBudget budget,
        LibraryService? library = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(budget);
        ct.ThrowIfCancellationRequested();

        List<(string ClusterId, IReadOnlyList<DesignPart> Parts)> blocks =
            ConnectorAnchoredLayoutPlanner.SynthesizedIntentBlocks(design);
        // Returning here keeps the signature, the cache and the budget untouched on the plain
        // path. No author call is reserved or spent.
        if (LayoutIntentPipeline.IsOffSynthesizedPath(design) || blocks.Count == 0)
        {
            // Blocker-3: no synthesized intent blocks means no floor-render path to codify against, so
            // compile the classic input byte-identically and return before any intent branch, cache, or
            // author work runs.
            IntentCompileOutcome floorOutcome = await CompileFloorAsync(projectDir, projectName, design, spec, library)
                .ConfigureAwait(false);
            return new(floorOutcome, Provenance: "none", Attempts: [], AuthorRounds: 0,
                UnprovokedDroppedDetails: [], ImplicatedDropCount: 0, RestoreRoundRan: false);
        }

        string signature = LayoutIntentSignature.For(design);
        LayoutIntentPlan? cached;
        try
        {
            cached = await LayoutIntentPlanStore.TryLoadAsync(projectDir, signature, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Decision 22 / Decision 7: a corrupt cache sidecar degrades to a miss (delete the entry,
            // re-author), never a crash on the compile path.
            s_log.Warning(ex, "Failed to read the cached layout-intent plan for signature {Signature}; treating as a miss.", signature);
            // The corrupt entry is not deleted here. A later rejected or failed compile may still
            // evict it, and the next accepted save overwrites it.
            cached = null;
        }

        if (cached is not null)
        {
            IntentCompileOutcome cacheOutcome;
            try
            {
                cacheOutcome = await CompileWithPlanAsync(projectDir, projectName, design, spec, cached, library)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Decision 20: an unexpected failure under a cached plan degrades to the floor for this
                // run rather than crashing the compile path; the cached entry is left untouched because
                // nothing about the cached plan itself was fully decided (the failure may be transient).
                s_log.Warning(ex,
                    "Failed to compile under the cached layout-intent plan for signature {Signature}; falling back to C0.",
                    signature);
                return new(
                    await CompileFloorAsync(projectDir, projectName, design, spec, library).ConfigureAwait(false),
                    Provenance: "none",
                    Attempts: [],
                    AuthorRounds: 0,
                    UnprovokedDroppedDetails: [],
                    ImplicatedDropCount: 0,
                    RestoreRoundRan: false);
            }

            // An accepted cached plan is returned without being re-saved and without degradation
            // detection.
            if (cacheOutcome.IntentAccepted)
            {
                return new(cacheOutcome, Provenance: "cache", Attempts: [], AuthorRounds: 0,
                    UnprovokedDroppedDetails: [], ImplicatedDropCount: 0, RestoreRoundRan: false);
            }

            // Decision 18 (refined in Decision 19): evict the rejected entry on cache-read before
            // re-authoring; the post-author commit to the exact signature happens only inside the
            // author/check loop when the freshly authored plan is accepted (Decision 10) — never on a
            // cache Check rejection. A failed Check under a cached plan re-authors fresh below.
            await RunStoreOperationBestEffortAsync(
                () => LayoutIntentPlanStore.EvictAsync(projectDir, signature),
                "Failed to evict the rejected cached layout-intent plan",
                signature).ConfigureAwait(false);
        }

        // Decision 23 / Decision 10 budget degrade rule: minimal test doubles and production wiring
        // that opt out of authoring entirely (no author supplied) or have no budget remaining degrade
        // straight to the floor without an author call.
        if (author is null || !budget.TryReserve())
        {
            return new(
                await CompileFloorAsync(projectDir, projectName, design, spec, library).ConfigureAwait(false),
                Provenance: "none",
                Attempts: [],
                AuthorRounds: 0,
                UnprovokedDroppedDetails: [],
                ImplicatedDropCount: 0,
                RestoreRoundRan: false);
        }

        return await RunAuthoredPathAsync(
                projectDir, projectName, design, spec, author, budget, library, blocks, signature, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the bounded author/check loop (Decisions 16/10/17) for the single declared diagram this
    /// orchestrator compiles: the initial round plus at most <see cref="MaxRefineRounds"/> refine
    /// rounds, rate-limited by <paramref name="budget"/> (decrement-before-send). A malformed round
    /// (<c>author</c> returned <see langword="null"/>) carries no plan and ends the loop with the last
    /// rejected outcome or the floor. Additionally runs the downstream-failure restore round
    /// (Decision A-1): an accepted plan whose layout silently drops an intent-declared column or
    /// cluster the prior round's rejection never named triggers at most
    /// <see cref="MaxRestoreRounds"/> extra check-guarded author call, with each remaining drop
    /// surfaced as a distinct <see cref="IntentDegradedPrefix"/> warning on the shipped outcome. The
    /// shipped accepted plan is committed to the cache here, per Decision 19's authored-round-only
    /// commit rule.
    /// </summary>
    private static async Task<IntentOrchestrationResult> RunAuthoredPathAsync(
        string projectDir,
        string projectName,
        BoardDesign design,
        DesignSpec spec,
        ILayoutIntentAuthor author,
        ILlmBudget budget,
        LibraryService? library,
        List<(string ClusterId, IReadOnlyList<DesignPart> Parts)> blocks,
        string signature,
        CancellationToken ct)
    {
        List<string> allAttempts = [];
        IReadOnlyList<string>? guardFindings = null;
        IntentCompileOutcome? lastOutcome = null;
        bool lastRoundFaulted = false;
        int round = 0;

        while (true)
        {
            // Decision 13: the partition result is recomputed here each round and handed to the author
            // together with the previous round's guard findings.
            LayoutIntentAuthorResult authored = await author
                .AuthorAsync(design, blocks, HierarchyPartitioner.Partition(design), guardFindings, ct)
                .ConfigureAwait(false);
            foreach (string attempt in authored.Attempts)
            {
                allAttempts.Add($"[round {round}] {attempt}");
            }

            // Decision 10 / Blocker-1: a malformed round (author returned null) either carries a
            // previous rejected compile to surface as the outcome, or degrades to the floor when
            // nothing has been compiled yet. Provenance is "none" when the previous round faulted at
            // compile time and "author" otherwise.
            if (authored.Plan is null)
            {
                // A malformed round ends the loop immediately, even when refine rounds and budget
                // remain.
                if (lastOutcome is not null)
                {
                    string faultProvenance = lastRoundFaulted ? "none" : "author";
                    // AuthorRounds reports the zero-based index of the malformed round. It is not
                    // a count of calls made.
                    return new(lastOutcome, Provenance: faultProvenance, Attempts: allAttempts, AuthorRounds: round,
                        UnprovokedDroppedDetails: [], ImplicatedDropCount: 0, RestoreRoundRan: false);
                }

                IntentCompileOutcome floorOutcome =
                    await CompileFloorAsync(projectDir, projectName, design, spec, library).ConfigureAwait(false);
                return new(floorOutcome, Provenance: "none", Attempts: allAttempts, AuthorRounds: round,
                    UnprovokedDroppedDetails: [], ImplicatedDropCount: 0, RestoreRoundRan: false);
            }

            IntentCompileOutcome outcome;
            try
            {
                outcome = await CompileWithPlanAsync(projectDir, projectName, design, spec, authored.Plan, library)
                    .ConfigureAwait(false);
                lastRoundFaulted = false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Decision 20: an execution failure under an authored plan degrades like a per-round
                // rejection — the guard reasons surface the failure, the negative cache is untouched.
                s_log.Warning(ex,
                    "Failed to compile under round {Round}'s authored layout-intent plan for signature {Signature}; degrading like a rejection.",
                    round, signature);
                IntentCompileOutcome floorOutcome =
                    await CompileFloorAsync(projectDir, projectName, design, spec, library).ConfigureAwait(false);
                // A faulted round is turned into a rejected-looking floor outcome. Its single
                // guard reason becomes the next round's findings, so the author sees the exception
                // message.
                outcome = floorOutcome with
                {
                    GuardReasons = [$"round {round} failed to compile/guard: {ex.Message}"]
                };
                // This flag controls the provenance reported if the loop ends on this outcome. A
                // floor render reports "none" rather than "author".
                lastRoundFaulted = true;
            }

            // Downstream-failure restore round (Decision A-1): Check passed for this plan, but its
            // compiled schematic silently drops an intent-declared column/cluster the prior round's
            // rejection never named for correction. Fire at most one more check-guarded author call,
            // merging the restored plan when it passes; otherwise the accepted plan ships unchanged
            // with the degradation surfaced on the shipped outcome.
            if (outcome.IntentAccepted)
            {
                LayoutIntentPlan shippedPlan;
                IntentCompileOutcome shippedOutcome;
                bool restoreRan;
                // With no earlier rejected outcome there is no prior intent to compare against.
                // Detection and restore are skipped, and the report below is None.
                if (lastOutcome is null)
                {
                    // First authored round accepted: there is nothing prior to degrade against.
                    shippedPlan = authored.Plan;
                    shippedOutcome = outcome;
                    restoreRan = false;
                }
                else
                {
                    (shippedPlan, shippedOutcome, restoreRan) = await ApplyDegradationGuardAsync(
                            projectDir, projectName, design, spec, author, budget, library, blocks,
                            authored.Plan, outcome, lastOutcome.Intent!,
                            guardFindings ?? [], allAttempts, ct)
                        .ConfigureAwait(false);
                }

                // Detection runs again against the outcome that actually ships, so the surfaced
                // drops reflect the restored plan when one was merged. It does not reflect the
                // drops that triggered the restore.
                IntentDegradationReport finalReport = lastOutcome is null
                    ? IntentDegradationReport.None
                    : IntentDegradationDetector.Detect(
                        lastOutcome.Intent!, shippedOutcome.Intent!, guardFindings ?? []);
                IReadOnlyList<string> unprovokedDrops = finalReport.DescribeUnprovokedDrops();
                foreach (string dropped in unprovokedDrops)
                {
                    string warning = IntentDegradedPrefix + " accepted plan dropped " + dropped
                        + " without the prior rejection implicating it";
                    // Warnings are appended to the shipped result in place, one per unprovoked
                    // drop, each starting with IntentDegradedPrefix.
                    shippedOutcome.Result.Warnings.Add(warning);
                    s_log.Warning(
                        "Layout-intent degradation for signature {Signature}: {Warning}", signature, warning);
                }

                // Only an outcome that passed Check reaches this save. Rejected and faulted rounds
                // never write the cache.
                await RunStoreOperationBestEffortAsync(
                    () => LayoutIntentPlanStore.SaveAsync(projectDir, shippedPlan, signature, ct),
                    "Failed to cache the accepted layout-intent plan",
                    signature).ConfigureAwait(false);
                return new(
                    shippedOutcome,
                    Provenance: "author",
                    Attempts: allAttempts,
                    AuthorRounds: round,
                    UnprovokedDroppedDetails: unprovokedDrops,
                    ImplicatedDropCount: finalReport.ImplicatedDropCount,
                    RestoreRoundRan: restoreRan);
            }

            // Recorded only after a non-accepted round. It is both the fallback outcome and the
            // prior intent for degradation detection in a later accepted round.
            lastOutcome = outcome;

            // The round that just ran was the last allowed attempt (round == MaxRefineRounds), or the
            // shared budget ran out of calls: stop the loop and keep the last rejected outcome rather
            // than soliciting another round.
            if (round >= MaxRefineRounds || !budget.TryReserve())
            {
                string exhaustedProvenance = lastRoundFaulted ? "none" : "author";
                return new(outcome, Provenance: exhaustedProvenance, Attempts: allAttempts, AuthorRounds: round,
                    UnprovokedDroppedDetails: [], ImplicatedDropCount: 0, RestoreRoundRan: false);
            }

            guardFindings = outcome.GuardReasons;
            round++;
        }
    }

    /// <summary>
    /// Detects whether <paramref name="acceptedOutcome"/> silently drops an intent-declared column or
    /// cluster that <paramref name="priorIntent"/> declared but the prior round's
    /// <paramref name="priorRejectionReasons"/> never named for correction (Decision A-1). At most one
    /// restore call fires per run. The restored authored plan is accepted only when its own compile
    /// passes Check again (so only a guard-passing plan is ever committed, Decision 19) AND it retains
    /// at least one of the dropped items; otherwise the degraded-but-valid accepted plan ships
    /// unchanged.
    /// </summary>
    private static async Task<(LayoutIntentPlan ShippedPlan, IntentCompileOutcome ShippedOutcome, bool RestoreRoundRan)>
        ApplyDegradationGuardAsync(
            string projectDir,
            string projectName,
            BoardDesign design,
            DesignSpec spec,
            ILayoutIntentAuthor author,
            ILlmBudget budget,
            LibraryService? library,
            List<(string ClusterId, IReadOnlyList<DesignPart> Parts)> blocks,
            LayoutIntentPlan acceptedPlan,
            IntentCompileOutcome acceptedOutcome,
            ReconciledIntent priorIntent,
            IReadOnlyList<string> priorRejectionReasons,
            List<string> allAttempts,
            CancellationToken ct)
    {
        IntentDegradationReport degradation =
            IntentDegradationDetector.Detect(priorIntent, acceptedOutcome.Intent!, priorRejectionReasons);
        // The budget is reserved only when there are unprovoked drops, so a clean accepted plan
        // spends no extra call. An exhausted budget ships the degraded plan without a restore
        // attempt.
        if (!degradation.HasUnprovokedDrops || !budget.TryReserve())
        {
            return (acceptedPlan, acceptedOutcome, RestoreRoundRan: false);
        }

        // Snapshot the accepted schematic before the restore compile runs, because that compile
        // writes to the same output and the snapshot is the only way to put back the accepted
        // render if the restore is rejected.
        byte[] acceptedBytes = await File.ReadAllBytesAsync(acceptedOutcome.Result.SchematicPath, ct)
            .ConfigureAwait(false);

        // Restore findings ride the standard guard-driven-refinement path Decision 17 already defines
        // for a Check rejection (finding rows on the next authoring turn); no parallel findings path.
        LayoutIntentAuthorResult restored = await author
            .AuthorAsync(design, blocks, HierarchyPartitioner.Partition(design), degradation.BuildRestoreFindings(), ct)
            .ConfigureAwait(false);
        foreach (string attempt in restored.Attempts)
        {
            allAttempts.Add($"{RestoreAttemptPrefix} {attempt}");
        }

        // This is set before the restore outcome is inspected, including on a compile fault,
        // because a faulted compile may already have partly overwritten the schematic.
        bool restoreCompileAttempted = false;
        if (restored.Plan is not null)
        {
            IntentCompileOutcome? restoredOutcome = null;
            try
            {
                restoredOutcome = await CompileWithPlanAsync(projectDir, projectName, design, spec, restored.Plan, library)
                    .ConfigureAwait(false);
                restoreCompileAttempted = true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Same Decision 20 execution-failure policy as the main authored loop: never crashes,
                // never writes the negative cache.
                restoreCompileAttempted = true;
                s_log.Warning(ex, "Restore-round compile failed for the layout-intent plan; keeping the accepted degraded plan.");
            }

            // A restore that passes Check but keeps none of the dropped items is treated as a
            // failure. Shipping it would swap one degraded plan for another with no gain.
            if (restoredOutcome is not null && restoredOutcome.IntentAccepted
                && degradation.CountRetainedIn(restoredOutcome.Intent!) > 0)
            {
                // Restore round merged (Decision A-1): the restored accepted intent retains at least one
                // of the dropped items, so it is the shipped plan.
                return (restored.Plan, restoredOutcome, RestoreRoundRan: true);
            }
        }

        // The restore compile failed Check, faulted, or brought nothing back: write back the
        // degraded-but-valid accepted schematic bytes so the shipped output is exactly the pre-restore
        // accepted render, and keep the original accepted plan. The caller names the degraded drops
        // against whatever outcome finally ships.
        if (restoreCompileAttempted)
        {
            // The bytes are written back only when a restore compile actually ran. A null restored
            // plan never touched the schematic, so there is nothing to undo.
            await File.WriteAllBytesAsync(acceptedOutcome.Result.SchematicPath, acceptedBytes, ct).ConfigureAwait(false);
        }

        // Reached only when a restore author call was sent, so RestoreRoundRan is true even though
        // the accepted plan ships unchanged. The caller still re-detects and names the drops
        // against this accepted outcome.
        return (acceptedPlan, acceptedOutcome, RestoreRoundRan: true);
    }

    private static async Task<IntentCompileOutcome> CompileFloorAsync(
        string projectDir,
        string projectName,
        BoardDesign design,
        DesignSpec spec,
        LibraryService? library)
    {
        // A null plan is what makes this the floor render. The gate is left as the caller set it,
        // unlike the plan path.
        return await LayoutIntentPipeline.CompileWithIntentAsync(projectDir, projectName, design, spec, plan: null, library)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a best-effort intent-store operation (Decision 7): a disk error must never abort the overall
    /// compile, so unexpected non-cancellation failures are logged and swallowed here.
    /// </summary>
    private static async Task RunStoreOperationBestEffortAsync(
        Func<Task> operation,
        string failureContext,
        string signature)
    {
        try
        {
            // Only the cache write is best effort. A cancellation raised inside the operation
            // still propagates to the caller.
            await operation().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            s_log.Warning(ex, "{FailureContext} for signature {Signature}.", failureContext, signature);
        }
    }

    /// <summary>
    /// Runs one layout-intent compile with the process-global gate enabled for the compile only and
    /// restored in a finally block, so neither a throw nor an early return can leak it.
    /// </summary>
    private static async Task<IntentCompileOutcome> CompileWithPlanAsync(
        string projectDir,
        string projectName,
        BoardDesign design,
        DesignSpec spec,
        LayoutIntentPlan plan,
        LibraryService? library)
    {
        // The gate is process-global, so concurrent compiles in the same process would see each
        // other's setting. Restoring the previous value rather than false keeps an enclosing
        // caller's enabled gate intact.
        bool previousGate = LayoutIntentContext.EnableLayoutIntent;
        LayoutIntentContext.EnableLayoutIntent = true;
        try
        {
            return await LayoutIntentPipeline.CompileWithIntentAsync(projectDir, projectName, design, spec, plan, library)
                .ConfigureAwait(false);
        }
        finally
        {
            LayoutIntentContext.EnableLayoutIntent = previousGate;
        }
    }
}
