/*
 * Builds a review for carrying saved research from one frozen plan into another plan of the same
 * workflow and root package. Create checks the plan pair, then RequireCaptured finds the capture
 * in the target baseline by evidence hash and confirms its bytes still match the recorded content
 * hash. Create then checks that the capture belongs to the source plan and that each source
 * document meets the requirement against the target snapshot. Only after these checks does it
 * construct the review and resolve its origin against the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorlaVo.Specification;

/// <summary>Reviewable identity-preserving continuation of captured discovery.</summary>
public sealed class SpecificationCircuitCarryReview
{
    /// <summary>
    /// Only Create calls this, after its checks. Origin ties the carry to the source plan identity,
    /// the evidence record hash, the captured file's content hash and the source baseline revision
    /// hash.
    /// </summary>
    private SpecificationCircuitCarryReview(
        SpecificationRunPlanView source,
        SpecificationRunPlanView target,
        SpecificationSavedCircuit saved,
        int addedSources)
    {
        Source = source;
        Target = target;
        Saved = saved;
        AddedSources = addedSources;
        Origin = new SpecificationCircuitOrigin(
            source.Identity,
            saved.Evidence.Record.EvidenceRecordHash.ToString()
                ?? throw new InvalidDataException("Missing research evidence hash."),
            saved.Evidence.Source.ContentHash.ToString(),
            source.Baseline.Snapshot.RevisionHash.ToString());
    }

    public SpecificationRunPlanView Source { get; }
    public SpecificationRunPlanView Target { get; }
    public SpecificationSavedCircuit Saved { get; }
    public SpecificationCircuitOrigin Origin { get; }
    public int AddedSources { get; }

    public string Title => "Continue " + Source.Plan.Name + " in " + Target.Plan.Name;

    /// <summary>
    /// With 4 facts, a null conversation and 1 added source, this reads "4 findings · 0 messages ·
    /// 1 added source". The plural s is dropped only for exactly one.
    /// </summary>
    public string Detail =>
        Saved.Record.Facts.Count + " findings · "
        + (Saved.Record.Conversation?.Count ?? 0) + " messages · "
        + AddedSources + " added source" + (AddedSources == 1 ? "" : "s");

    public IReadOnlyList<string> Questions => Saved.Record.Questions;
    public string Explanation =>
        "Earlier research and open questions will be rechecked against this frozen specification. "
        + "The complete original conversation stays in saved history. Component proposals and prior "
        + "coverage verdicts need a fresh review.";

    public static SpecificationCircuitCarryReview Create(
        SpecificationRunPlanView source,
        SpecificationRunPlanView target,
        string evidenceHash)
    {
        // Rejects the same plan passed twice, or two plans from different workflows or root
        // packages.
        if (source.Identity == target.Identity
            || source.Plan.WorkflowId != target.Plan.WorkflowId
            || source.Baseline.Snapshot.Root.PackageId != target.Baseline.Snapshot.Root.PackageId)
            throw new InvalidOperationException(
                "Choose a different saved plan for the same specification and workflow.");

        // The capture is looked up in the target baseline, so it must already be frozen there, yet
        // it must name the source plan as its owner.
        SpecificationSavedCircuit capture = RequireCaptured(target, evidenceHash);
        if (capture.Record.Plan != source.Identity)
            throw new InvalidDataException("Open the original plan belonging to this captured research.");

        SpecificationReadableDocuments sourceDoc = new(source.Baseline.Snapshot);
        SpecificationReadableDocuments targetDoc = new(target.Baseline.Snapshot);
        if (sourceDoc.Problems.Count != 0 || targetDoc.Problems.Count != 0)
            throw new InvalidDataException(
                "Resolve captured source problems before carrying research into another plan.");
        // Each source document is required in the target snapshot with its same evidence hash.
        foreach (SpecificationReadableDocument sourceEntry in sourceDoc.Entries)
            SpecificationReadableDocuments.Require(
                target.Baseline.Snapshot, sourceEntry.Document, sourceEntry.EvidenceHash);

        // AddedSources is the difference in entry counts. For example, 5 target entries against 3
        // source entries gives 2.
        SpecificationCircuitCarryReview review =
            new(source, target, capture, targetDoc.Entries.Count - sourceDoc.Entries.Count);
        review.Origin.Resolve(target);
        return review;
    }

    public static SpecificationSavedCircuit RequireCaptured(
        SpecificationRunPlanView target, string evidenceHash)
    {
        // SingleOrDefault yields null when nothing matches, which leads to the throw below, and
        // throws on its own if two captures share the hash.
        SpecificationSavedCircuit capture = SpecificationSavedCircuit
            .Read(target.Baseline.Snapshot)
            .SingleOrDefault(item =>
                item.Evidence.Record.EvidenceRecordHash.ToString() == evidenceHash)
            ?? throw new InvalidOperationException(
                "Save this research as evidence and include it in the new frozen baseline first.");
        if (capture.Record == null) throw new InvalidDataException(capture.Problem);
        // Recomputes the hash of the captured file's exported bytes and compares it with the
        // recorded content hash, so bytes changed since capture are refused.
        if (TorlaVo.Core.Design.Artifacts.ArtifactHash.Compute(
                target.Baseline.Snapshot.ExportFiles()[capture.Evidence.Source.RelativePath])
            != capture.Evidence.Source.ContentHash)
            throw new InvalidDataException(
                "The captured research bytes differ from their recorded identity.");
        return capture;
    }
}
