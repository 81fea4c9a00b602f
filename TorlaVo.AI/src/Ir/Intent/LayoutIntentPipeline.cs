using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Quality;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// The end-to-end intent-driven compile pipeline. Snapshot the public
/// entry intent (via <see cref="LayoutIntentContext.Current"/>) and the un-merged C0 layout (compile, parse),
/// reconcile two planners, force a second compile through the supplied intent, then evaluate every
/// change through the deterministic <see cref="IntentCandidateGuard"/>. A candidate that passes is returned
/// as the new design; a rejected one is reverted (both the file snapshot AND the ambient intent) and the
/// original design ships unchanged.
/// </summary>
public static class LayoutIntentPipeline
{
    /// <summary>Reverted expert-LLM support-ownership hint (NOT part of the public legend).</summary>
    internal const string SupportOwnershipRevertedPrefix = "SUPPORT-OWNERSHIP-REVERTED:";

    /// <summary>Reverted expert-LLM template (NOT part of the public legend).</summary>
    internal const string TemplateRevertedPrefix = "TEMPLATE-REVERTED:";

    /// <summary>Reason reported when the C0 compile produced a sheet hierarchy.</summary>
    internal const string HierarchicalRefusalReason = "design compiled to a sheet hierarchy";

    /// <summary>Test-transform slot for <see cref="Evaluate"/>'s verdict.</summary>
    internal static readonly AsyncLocal<Func<IntentGuardVerdict, IntentGuardVerdict>?> GuardTransformForTests = new();

    /// <summary>
    /// Test-transform slot for the per-hint ownership gate.
    /// </summary>
    internal static readonly AsyncLocal<Func<SupportOwnershipHint, IReadOnlyList<string>, IReadOnlyList<string>>?> OwnershipCheckTransformForTests = new();

    /// <summary>Test-transform slot for the per-template triple-check verdict.</summary>
    internal static readonly
        AsyncLocal<Func<BlockLayoutTemplate, IReadOnlyList<string>, IReadOnlyList<string>>?>
        TemplateCheckTransformForTests = new();

    /// <summary>
    /// Off-synthesized-path detector. Anchor connectors are introduced by the synthesis expander.
    /// </summary>
    internal static bool IsOffSynthesizedPath(BoardDesign design) =>
        design.Parts.Any(p => p.IsAnchorConnector);

    /// <summary>
    /// Find-Block-Template-Score. STRICTLY ADDITIVE.
    /// </summary>
    public static async Task<IntentCompileOutcome> CompileWithIntentAsync(
        string projectDir, string projectName, BoardDesign design,
        DesignSpec spec, LayoutIntentPlan? plan,
        LibraryService? library = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        ArgumentNullException.ThrowIfNull(design);

        var entryIntent = LayoutIntentContext.Current;
        // C0 must be compiled with no ambient intent. Otherwise the baseline that every later
        // check compares against would already carry layout intent.
        LayoutIntentContext.Current = null;
        CompileResult c0;
        try
        {
            // Transport arranging is suppressed only for the C0 compile, so the baseline layout is
            // the un-arranged one.
            using (TorlaVo.AI.Ir.Placement.ArrangeTransports.Suppress())
            {
                c0 = library is null
                    ? await SchematicGenerator.CompileSchematicIntoProjectAsync(projectDir, projectName, design)
                        .ConfigureAwait(false)
                    : await SchematicGenerator.CompileSchematicIntoProjectAsync(
                        projectDir, projectName, design, library).ConfigureAwait(false);
            }
        }
        finally
        {
            // Restoring the caller's intent here, even when the plain compile throws, keeps the
            // ambient context unchanged for the caller and for every later step, so the
            // intent-free C0 compile never leaks out.
            LayoutIntentContext.Current = entryIntent;
        }

        // Every early return from here on ships c0 unchanged with Accepted false. Nothing has been
        // written yet, so no revert is needed.
        if (!LayoutIntentContext.EnableLayoutIntent || plan is null)
            return new IntentCompileOutcome(c0, false, ReconciledIntent.Empty,
                ["layout intent disabled or no plan supplied"]);

        var sch0 = KicadSchParser.ParseFile(c0.SchematicPath);
        // A design that compiled into sheets is refused here, so every comparison after this point
        // works on a single flat root sheet.
        if (sch0.Sheets.Count > 0)
            return new IntentCompileOutcome(c0, false, ReconciledIntent.Empty,
                [HierarchicalRefusalReason]);

        if (IsOffSynthesizedPath(design))
            return new IntentCompileOutcome(c0, false, ReconciledIntent.Empty,
                ["design is not on the synthesized path"]);

        // These are the C0 bytes that every probe and the final candidate overwrite. Every revert
        // path writes them back, so they must be captured before the first intent compile.
        var original = await File.ReadAllBytesAsync(c0.SchematicPath).ConfigureAwait(false);

        // Reconcile two layout planners.
        var intentBlocks = ConnectorAnchoredLayoutPlanner.SynthesizedIntentBlocks(design);
        var sheetPartition = HierarchyPartitioner.Partition(design);
        var intent = LayoutIntentReconciler.Reconcile(design, intentBlocks, sheetPartition, plan);

        // An empty reconciled intent would only reproduce C0, so the second compile is skipped.
        if (intent.IsEmpty)
            return new IntentCompileOutcome(c0, false, intent,
                ["reconciled intent is empty"]);

        // Optional expert support-ownership hints (P-b-2025-11.4): per-hint compile+check probe,
        // restoring the entry intent after each probe. A vetting failure restores the C0 file.
        List<string> ownershipReverted = [];
        if (intent.SupportOwnershipHints.Count > 0)
        {
            try
            {
                (intent, ownershipReverted) = await VetSupportOwnershipHintsAsync(
                    projectDir, projectName, design, intent, sch0, library, entryIntent)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                try
                {
                    // A vetting fault may leave a probe's output on disk, so the C0 file is
                    // restored before the original exception is rethrown.
                    await File.WriteAllBytesAsync(c0.SchematicPath, original).ConfigureAwait(false);
                }
                catch (Exception revertEx)
                {
                    // If the restore also fails, both exceptions are surfaced so the caller knows
                    // the file on disk is not C0.
                    throw new AggregateException(
                        "Failed to revert the schematic file after a support-ownership vetting failure.",
                        ex, revertEx);
                }

                // Plain throw keeps the original stack trace of the vetting failure.
                throw;
            }
        }

        // Optional expert templates (P-b-2025-11.3 amendment, IA-V2 Workstream 2): per-template
        // compile+check probe with a strict DQA gate plus the same cross-block identity check as
        // support-ownership hints.
        List<string> templateReverted = [];
        if (intent.Templates.Count > 0)
        {
            try
            {
                (intent, templateReverted) = await VetTemplatesAsync(
                    projectDir, projectName, design, intent, sch0, library, entryIntent)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                try
                {
                    await File.WriteAllBytesAsync(c0.SchematicPath, original).ConfigureAwait(false);
                }
                catch (Exception revertEx)
                {
                    throw new AggregateException(
                        "Failed to revert the schematic file after a template vetting failure.",
                        ex, revertEx);
                }

                throw;
            }
        }

        // P-b-2025-11.4 amendment: the surviving set — hints AND templates together — is replayed once
        // and evaluated through IntentCandidateGuard.Evaluate.
        LayoutIntentContext.Current = intent;
        CompileResult c1;
        IntentGuardVerdict candidateVerdict;
        try
        {
            c1 = library is null
                ? await SchematicGenerator.CompileSchematicIntoProjectAsync(projectDir, projectName, design)
                    .ConfigureAwait(false)
                : await SchematicGenerator.CompileSchematicIntoProjectAsync(
                    projectDir, projectName, design, library).ConfigureAwait(false);

            var sch1 = KicadSchParser.ParseFile(c1.SchematicPath);

            // Merge per-hint/per-template vetting messages into the candidate's warnings so they reach the
            // guard and surface in diagnostics.
            foreach (var w in ownershipReverted.Concat(templateReverted))
                c1.Warnings.Add(w);
            candidateVerdict = IntentCandidateGuard.Evaluate(design, spec, sch0, sch1, c0.Warnings, c1.Warnings);
            var guardOverride = GuardTransformForTests.Value;
            if (guardOverride is not null)
                candidateVerdict = guardOverride(candidateVerdict);
        }
        catch (Exception ex)
        {
            try
            {
                // A failed compile or guard run must not leave a half-written candidate in place
                // of C0.
                await File.WriteAllBytesAsync(c0.SchematicPath, original).ConfigureAwait(false);
            }
            catch (Exception revertEx)
            {
                throw new AggregateException(
                    "Failed to revert the schematic file after a compile/guard failure.",
                    ex, revertEx);
            }

            throw;
        }
        finally
        {
            // The ambient intent goes back to the entry value on every path, success or fault,
            // before the verdict is acted on.
            LayoutIntentContext.Current = entryIntent;
        }

        if (candidateVerdict.Accepted)
            return new IntentCompileOutcome(c1, true, intent, candidateVerdict.Reasons);

        // Rejected candidate: dump the rejected candidate's schematic for offline replay, then revert
        // to the verified C0 bytes.
        var dumpDirectory = LayoutIntentDiagnostics.RejectedCandidateDumpDirectory;
        // The dump runs before the revert because it reads the candidate file at the same path
        // that the revert overwrites.
        if (dumpDirectory is not null)
            await TryPersistRejectedCandidateAsync(dumpDirectory, projectName, c1.SchematicPath)
                .ConfigureAwait(false);

        // A rejected candidate ships C0. The file is rewritten with the captured bytes, and the
        // outcome still reports the intent that was tried along with the guard's reasons.
        await File.WriteAllBytesAsync(c0.SchematicPath, original).ConfigureAwait(false);
        return new IntentCompileOutcome(c0, false, intent, candidateVerdict.Reasons);
    }

    private static Task<CompileResult> CompileOnceAsync(
        string projectDir, string projectName, BoardDesign design, LibraryService? library)
        => library is null
            ? SchematicGenerator.CompileSchematicIntoProjectAsync(projectDir, projectName, design)
            : SchematicGenerator.CompileSchematicIntoProjectAsync(projectDir, projectName, design, library);

    /// <summary>
    /// Per-hint compile+check vetting. Each hint is added to the hints kept so far (templates cleared),
    /// compiled under that intent, and checked through <see cref="TripleCheckFailures"/>: zero ERC errors,
    /// consistent connectivity, and unchanged cross-block net partitions against the C0 baseline.
    /// A faulted probe is a reason to revert — the candidate never ships with that hint.
    /// </summary>
    private static async Task<(ReconciledIntent, List<string>)> VetSupportOwnershipHintsAsync(
        string projectDir, string projectName, BoardDesign design, ReconciledIntent intent,
        Schematic sch0, LibraryService? library, ReconciledIntent entryIntent)
    {
        var baseline = TorlaVo.Core.Erc.SchematicNetGraph.Build(sch0);
        var guardOverride = OwnershipCheckTransformForTests.Value;

        var kept = new List<SupportOwnershipHint>();
        var reverted = new List<string>();

        foreach (var hint in intent.SupportOwnershipHints)
        {
            IReadOnlyList<string> fails;
            try
            {
                // Each probe holds only the hints kept so far plus this one, with templates
                // cleared. Acceptance is therefore incremental and depends on order: a hint is
                // judged against the earlier survivors, never against later ones.
                var withHint = intent with
                {
                    SupportOwnershipHints = [.. kept, hint],
                    Templates = [],
                };
                var merged = withHint;
                LayoutIntentContext.Current = merged;
                CompileResult c1;
                try
                {
                    c1 = await CompileOnceAsync(projectDir, projectName, design, library)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // The ambient intent is restored right after each probe compile, so a probe
                    // intent never outlives its own compile.
                    LayoutIntentContext.Current = entryIntent;
                }

                var probe = KicadSchParser.ParseFile(c1.SchematicPath);
                fails = TripleCheckFailures(design, baseline, probe);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other fault rejects only this hint, and vetting goes on with the next one.
                fails = [$"probe compile/check faulted: {ex.GetType().Name}: {ex.Message}"];
            }

            // A test override sees the real failures and may replace them before the
            // keep-or-revert decision.
            if (guardOverride is not null)
                fails = guardOverride(hint, fails);

            if (fails.Count == 0)
            {
                kept.Add(hint);
            }
            else
            {
                reverted.Add(
                    $"{SupportOwnershipRevertedPrefix} hint '{hint.SupportRef}' -> '{hint.OwnerBlockId}' " +
                    $"reverted: {string.Join("; ", fails)}");
            }
        }

        // Only the surviving hints are carried forward. Templates are left untouched here and
        // vetted next.
        return (intent with { SupportOwnershipHints = kept }, reverted);
    }

    /// <summary>
    /// Per-template compile+check vetting. Each template is added to the templates kept so far, compiled
    /// under that intent, and checked through <see cref="TripleCheckFailures"/> plus a DQA score that must
    /// not fall below the un-merged C0's. A faulted probe is a reason to revert — never trust a template
    /// that could not be compiled+checked.
    /// </summary>
    private static async Task<(ReconciledIntent, List<string>)> VetTemplatesAsync(
        string projectDir, string projectName, BoardDesign design, ReconciledIntent intent,
        Schematic sch0, LibraryService? library, ReconciledIntent entryIntent)
    {
        var baseline = TorlaVo.Core.Erc.SchematicNetGraph.Build(sch0);
        // The DQA baseline is scored once from C0. A probe that scores lower is rejected, while an
        // equal score passes.
        var c0Dqa = DqaOverall(design, sch0);
        var guardOverride = TemplateCheckTransformForTests.Value;

        var kept = new List<BlockLayoutTemplate>();
        var reverted = new List<string>();

        foreach (var template in intent.Templates)
        {
            IReadOnlyList<string> fails;
            try
            {
                // Unlike the hint probes, templates keep the vetted hints in the intent, so each
                // template is judged together with the surviving hints.
                var withTemplate = intent with
                {
                    Templates = [.. kept, template],
                };
                var merged = withTemplate;
                LayoutIntentContext.Current = merged;
                CompileResult c1;
                try
                {
                    c1 = await CompileOnceAsync(projectDir, projectName, design, library)
                        .ConfigureAwait(false);
                }
                finally
                {
                    LayoutIntentContext.Current = entryIntent;
                }

                var probe = KicadSchParser.ParseFile(c1.SchematicPath);
                fails = TripleCheckFailures(design, baseline, probe);
                var dqa = DqaOverall(design, probe);
                if (dqa < c0Dqa)
                    fails = [.. fails, $"DQA regressed: probe {dqa.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} < " +
                                       $"C0 baseline {c0Dqa.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}"];
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                fails = [$"probe compile/check faulted: {ex.GetType().Name}: {ex.Message}"];
            }

            if (guardOverride is not null)
                fails = guardOverride(template, fails);

            if (fails.Count == 0)
            {
                kept.Add(template);
            }
            else
            {
                reverted.Add(
                    $"{TemplateRevertedPrefix} template for signature " +
                    $"'{ShortenSignature(template.Signature)}' reverted: {string.Join("; ", fails)}");
            }
        }

        return (intent with { Templates = kept }, reverted);
    }

    private static double DqaOverall(BoardDesign design, Schematic schematic)
    {
        var ann = SchematicAnnotationBuilder.Reattach(
            SchematicAnnotationBuilder.RecordFlatMembership(design), schematic);
        // Scoring uses the guard's intent-plane profile, so this gate and the final guard rate
        // layout on the same scale.
        return SchematicQualityEngine.CreateDefault().Run(schematic,
            new QualitySettings { Profile = IntentCandidateGuard.IntentPlaneScoringProfile },
            ann, netGraph: null, sheetName: "root").Overall;
    }

    /// <summary>
    /// Long signatures are cut to 48 characters plus "..." to keep revert messages short. A
    /// 60-character signature is shown as its first 48 characters followed by "...".
    /// </summary>
    private static string ShortenSignature(string? signature) =>
        signature is null ? "(null)" :
        signature.Length > 48 ? string.Concat(signature.AsSpan(0, 48), "...") : signature;

    /// <summary>
    /// Check a probe (single-candidate compile) against the C0 baseline graph: the assembled-design gate must
    /// report zero ERC errors and consistent connectivity, and the cross-block net partitions must be
    /// unchanged. Shared by both vetting loops so hints and templates carry the identical acceptance bar.
    /// </summary>
    private static List<string> TripleCheckFailures(
        BoardDesign design, TorlaVo.Core.Erc.SchematicNetGraph baselineGraph, Schematic probe)
    {
        var failures = new List<string>();
        var verdict = AssembledDesignGate.Evaluate(design, probe);
        // Any ERC error at all fails the probe. There is no tolerance.
        if (verdict.ErcErrors != 0)
            failures.Add($"ERC reported {verdict.ErcErrors} error(s)");
        if (!verdict.ConnectivityConsistent)
            failures.Add("semantic connectivity partition no longer matches the design's declared intent");

        // Connectivity can be consistent overall while a cross-block net still gains or loses
        // pins, so that is checked separately against the baseline.
        if (!CrossBlockPartitionsMatch(design, baselineGraph, SchematicNetGraph.Build(probe), out var detail))
            failures.Add(detail);

        return failures;
    }

    /// <summary>
    /// Cross-block net partitions unchanged against the C0 baseline. Compared over the
    /// named nets from <see cref="ConnectorAnchoredLayoutPlanner.CrossBlockSignalNets"/>.
    /// </summary>
    private static bool CrossBlockPartitionsMatch(
        BoardDesign design, TorlaVo.Core.Erc.SchematicNetGraph baseline,
        TorlaVo.Core.Erc.SchematicNetGraph candidate, out string detail)
    {
        // Ordinal ordering makes the first reported mismatch deterministic when several nets
        // differ.
        foreach (var net in ConnectorAnchoredLayoutPlanner.CrossBlockSignalNets(design)
                     .OrderBy(n => n, StringComparer.Ordinal))
        {
            var b = NamedNetPinSet(baseline, net);
            var c = NamedNetPinSet(candidate, net);
            // Pins are compared as a set of reference and pin-number pairs, not as counts. A swap
            // that keeps the count, such as 4 -> 4, still fails.
            if (!b.SetEquals(c))
            {
                detail = $"cross-block net '{net}' partition changed vs the un-merged C0 layout " +
                         $"({b.Count} -> {c.Count} pins)";
                return false;
            }
        }

        // On success the out detail is empty and is never added to the failures.
        detail = string.Empty;
        return true;
    }

    /// <summary>Net pins of <paramref name="net"/> as <c>(ref, PinNumber)</c> pairs (empty when absent).</summary>
    private static HashSet<(string Ref, string Pin)> NamedNetPinSet(
        TorlaVo.Core.Erc.SchematicNetGraph graph, string net) =>
        graph.Nets.TryGetValue(net, out var n)
            ? n.Pins.Select(p => (p.Symbol.Reference, p.PinNumber)).ToHashSet()
            : [];

    /// <summary>
    /// This is a best-effort dump. Only IO and permission errors are swallowed, so that the revert
    /// that follows still runs.
    /// </summary>
    private static async Task TryPersistRejectedCandidateAsync(
        string dumpDirectory, string projectName, string candidateSchematicPath)
    {
        try
        {
            Directory.CreateDirectory(dumpDirectory);
            var bytes = await File.ReadAllBytesAsync(candidateSchematicPath).ConfigureAwait(false);
            // The dump file name is fixed per project, so each rejection overwrites the previous
            // dump for that project.
            await File.WriteAllBytesAsync(Path.Combine(dumpDirectory, projectName + "-rejected-candidate.kicad_sch"), bytes).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // Diagnostics must never turn a clean revert into a hard failure.
        }
        catch (UnauthorizedAccessException)
        {
            // Likewise for permission problems.
        }
    }
}
